/*
 * Holds two data shapes. PluginFilter is a plain record of a message filter. PluginStepConfig is a
 * bindable row describing an entity that the user can select. Selecting or clearing a row notifies
 * the view, then asks the owning ManagePluginsViewModel, if one is set, to recount its selected
 * rows.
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
    /// <summary>
    /// Stores a filter's id, the message it applies to and the entity type code, and raises no
    /// change events.
    /// </summary>
    public class PluginFilter
    {
        public Guid Id { get; set; }
        public Guid MessageId { get; set; }
        public int EntityTypeCode { get; set; }
    }

    public class PluginStepConfig : INotifyPropertyChanged
    {
        /// <summary>
        /// Optional back-reference; when it is null, IsSelected changes are not reported to any
        /// view model.
        /// </summary>
        public ManagePluginsViewModel Parent { get; set; }
        private int _entityTypeCode;
        private string _entityLogicalName;
        private string _entityDisplayName;
        private bool _entityIsBusinessEnabled;
        private bool _isSelected;

        public int EntityTypeCode
        {
            get
            {
                return _entityTypeCode;
            }
            set
            {
                _entityTypeCode = value;
                OnNotifyPropertyChanged("EntityTypeCode");
            }
        }

        public string EntityLogicalName
        {
            get
            {
                return _entityLogicalName;
            }
            set
            {
                _entityLogicalName = value;
                OnNotifyPropertyChanged("EntityLogicalName");
            }
        }

        public string EntityDisplayName
        {
            get
            {
                return _entityDisplayName;
            }
            set
            {
                _entityDisplayName = value;
                OnNotifyPropertyChanged("EntityDisplayName");
            }
        }

        /// <summary>
        /// Exposed under this name but stored in _entityIsBusinessEnabled.
        /// </summary>
        public bool CanTriggerWorkflow
        {
            get
            {
                return _entityIsBusinessEnabled;
            }
            set
            {
                _entityIsBusinessEnabled = value;
                OnNotifyPropertyChanged("CanTriggerWorkflow");
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                OnNotifyPropertyChanged("IsSelected");
                // Runs after the field is updated, so the parent's recount already sees this row's
                // new value.
                if (Parent != null) Parent.UpdateSelectedCount();
            }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }
        #endregion INotifyPropertyChanged Members
    }
} 
