/*
 * Holds one target attribute with its expression, its rule return type, its CRM attribute type
 * code and a Targets string, all stored as XML attributes for XmlSerializer. Every property setter
 * raises PropertyChanged with the property's own name, so a bound view sees each change.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Microsoft.Xrm.Sdk.Metadata;

namespace EasyPlugins.DataModels
{
    /// <summary>
    /// Cette classe représente un attribut avec son expression qui sera exécutée
    /// </summary>
    [XmlRoot("FieldExpression")]
    public class FieldExpression : INotifyPropertyChanged
    {
        /// <summary>
        /// These fields have no initializers, so the strings start null and the enum fields start
        /// at their zero values until set.
        /// </summary>
        private string _attributeLogicalName;
        private CrmRuleReturnType _type;
        private AttributeTypeCode _attributeTypeCode;
        private string _expression;
        private string _targets;

        [XmlAttribute("AttributeLogicalName")]
        public string AttributeLogicalName { get { return _attributeLogicalName; } set { _attributeLogicalName = value; OnNotifyPropertyChanged("AttributeLogicalName"); } }

        [XmlAttribute("Type")]
        public CrmRuleReturnType Type { get { return _type; } set { _type = value; OnNotifyPropertyChanged("Type"); } }

        [XmlAttribute("Expression")]
        public string Expression { get { return _expression; } set { _expression = value; OnNotifyPropertyChanged("Expression"); } }

        [XmlAttribute("AttributeTypeCode")]
        public AttributeTypeCode AttributeTypeCode { get { return _attributeTypeCode; } set { _attributeTypeCode = value; OnNotifyPropertyChanged("AttributeTypeCode"); } }

        [XmlAttribute("Targets")]
        public string Targets { get { return _targets; } set { _targets = value; OnNotifyPropertyChanged("Targets"); } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            // The event is null when nobody has subscribed, and skipping the call avoids a
            // NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }
    }
}
