/*
 * Wraps a plugin type record as a bindable object holding its id, its name attribute and a list of
 * steps. The constructor copies the id and name from the given Entity and starts the step list
 * empty; nothing in this class fills it. Replacing Steps raises PropertyChanged, but adding to the
 * existing list does not.
 */
using System;
using System.Collections.Generic;
using SL.Crm2013Sdk.CrmOrganizationService;
using System.ComponentModel;
using DynamicsExpressionFields.Commanding;

namespace DynamicsExpressionFields.DataModels
{
    public class PluginType : INotifyPropertyChanged
    {

        private Guid _id;
        private string _name;
        private List<PluginStep> _steps;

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
        public List<PluginStep> Steps
        {
            get { return _steps; }
            set { _steps = value; OnNotifyPropertyChanged("Steps"); }
        }

        public PluginType(Entity entity)
        {
            Id = entity.Id;
            Name = entity.GetAttributeValue<String>("name");
            Steps = new List<PluginStep>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(String nomPropriete)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }

    }
}
