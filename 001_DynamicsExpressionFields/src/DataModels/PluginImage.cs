/*
 * Wraps a plugin image record read from the organization service as a bindable item that holds its
 * id and name. Both values are copied from the entity once, in the constructor. Each property
 * setter raises PropertyChanged so a bound WPF view refreshes.
 */
using System;
using System.ComponentModel;
using SL.Crm2013Sdk.CrmOrganizationService;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace DynamicsExpressionFields.DataModels
{
    public class PluginImage : INotifyPropertyChanged
    {
        private Guid _id;
        private string _name;
        public bool _deleted;

        public Guid Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
                OnNotifyPropertyChanged("Id");
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                OnNotifyPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Reads the record's own Id and its "name" attribute. The setters raise PropertyChanged
        /// here too, but no handler can be attached yet during construction.
        /// </summary>
        public PluginImage(Entity entity)
        {
            Id = entity.Id;
            Name = entity.GetAttributeValue<string>("name");
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given property name only when at least one handler is
        /// subscribed.
        /// </summary>
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }
        #endregion INotifyPropertyChanged Members
    }
} 
