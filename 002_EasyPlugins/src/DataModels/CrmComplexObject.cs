/*
 * Holds one of two kinds of CRM value for binding: an option set, given by a code and a label, or
 * an entity reference, given by an id, a logical name and a name. The constructor chooses the kind
 * and records it in Type. Each setter raises PropertyChanged with its property's name, so bound
 * views see changes. ToString reads Type to pick which pair of fields to print.
 */
using System.ComponentModel;
using System;
namespace EasyPlugins.DataModels
{
    public class CrmComplexObject : INotifyPropertyChanged
    {
        private CrmComplexType _type;
        private int _code;
        private String _label;
        private string _name;
        private Guid _id;
        private string _logicalName;

        public CrmComplexType Type
        {
            get { return _type; }
            set { _type = value; OnNotifyPropertyChanged("Type"); }
        }
        public int Code
        {
            get { return _code; }
            set { _code = value; OnNotifyPropertyChanged("Code"); }
        }
        public String Label
        {
            get { return _label; }
            set { _label = value; OnNotifyPropertyChanged("Label"); }
        }
        public Guid Id
        {
            get { return _id; }
            set { _id = value; OnNotifyPropertyChanged("Id"); }
        }
        public string LogicalName
        {
            get { return _logicalName; }
            set { _logicalName = value; OnNotifyPropertyChanged("LogicalName"); }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; OnNotifyPropertyChanged("Name"); }
        }

        /// <summary>
        /// Only Type, Code and Label are set; Id stays Guid.Empty and LogicalName and Name stay
        /// null.
        /// </summary>
        public CrmComplexObject(int osId, string osName)
        {
            Type = CrmComplexType.OptionSet;
            Code = osId;
            Label = osName;
        }
        /// <summary>
        /// Code stays 0 and Label stays null.
        /// </summary>
        public CrmComplexObject(Guid erId, string erLogicalName, string erName)
        {
            Type = CrmComplexType.EntityReference;
            Id = erId;
            LogicalName = erLogicalName;
            Name = erName;
        }

        /// <summary>
        /// For example, an option set with code 3 and label "Open" prints "3:Open", and a reference
        /// to account named "Contoso" prints "account:Contoso". Any other Type, set after
        /// construction, falls back to the type's name.
        /// </summary>
        public override string ToString()
        {
            if (Type == CrmComplexType.EntityReference)
            {
                return string.Format("{0}:{1}", LogicalName,Name);
            }
            else if (Type == CrmComplexType.OptionSet)
            {
                return string.Format("{0}:{1}", Code, Label);
            }
            return base.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(String nomPropriete)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }
    }
}
