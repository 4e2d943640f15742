/*
 * Wraps a plugin message record as a bindable pair of its id and name attribute, both read once
 * from the given Entity in the constructor; both setters raise PropertyChanged.
 */
using System;
using SL.Crm2013Sdk.CrmOrganizationService;
using System.ComponentModel;

namespace DynamicsExpressionFields.DataModels
{
    public class PluginMessage : INotifyPropertyChanged
    {
        private Guid _id;
        private string _name;

        public Guid Id
        {
            get { return _id; }
            set { _id = value; OnNotifyPropertyChanged("Id"); }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; OnNotifyPropertyChanged("Name"); }
        }

        /// <summary>
        /// A null entity throws on the Id read; the name attribute is read as a string.
        /// </summary>
        public PluginMessage(Entity entity)
        {
            Id = entity.Id;
            Name = entity.GetAttributeValue<String>("name");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(String nomPropriete)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }
    }
}
