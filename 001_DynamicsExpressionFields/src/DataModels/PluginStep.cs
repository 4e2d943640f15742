/*
 * Represents a plugin processing step record as a bindable item for a WPF view. The constructor
 * reads the step's id, name, state, managed flag and message filter from a retrieved Entity, and
 * it keeps the owning PluginType. IsOk checks that type's name together with State and the Images
 * list to decide whether the step has the expected shape. IsCustom classifies the step by its name
 * prefix, and ToEntity turns the id, name and state back into a partial record for the service.
 * Every settable property raises PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using SL.Crm2013Sdk.CrmOrganizationService;
using System.Windows.Input;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace DynamicsExpressionFields.DataModels
{
    public class PluginStep : INotifyPropertyChanged
    {
        private Guid _id;
        private string _name;
        private PluginStepState _state;
        private bool _processing;
        private bool _isDisabled;
        private List<PluginImage> _images;
        private PluginType _parent;
        private Guid _filterId;
        private string _filterEntity;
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
        /// Backed by the _isDisabled field, but the constructor fills it from the record's
        /// "ismanaged" value.
        /// </summary>
        public bool IsManaged
        {
            get
            {
                return _isDisabled;
            }
            set
            {
                _isDisabled = value;
                OnNotifyPropertyChanged("IsManaged");
            }
        }

        public PluginStepState State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                OnNotifyPropertyChanged("State");
            }
        }

        public bool Processing
        {
            get
            {
                return _processing;
            }
            set
            {
                _processing = value;
                OnNotifyPropertyChanged("Processing");
            }
        }

        public List<PluginImage> Images
        {
            get
            {
                return _images;
            }
            set
            {
                _images = value;
                OnNotifyPropertyChanged("Images");
            }
        }

        public Guid FilterId
        {
            get
            {
                return _filterId;
            }
            set
            {
                _filterId = value;
                OnNotifyPropertyChanged("FilterId");
            }
        }

        public string FilterEntity
        {
            get
            {
                return _filterEntity;
            }
            set
            {
                _filterEntity = value;
                OnNotifyPropertyChanged("FilterEntity");
            }
        }

        /// <summary>
        /// True only when the step has the image count its parent type expects. For the eight
        /// listed type names an enabled step needs exactly one image, and for
        /// SynchronousPostUpdateStep an enabled step needs exactly two. A disabled step, or any
        /// other type name, gives false. Example: an enabled step under
        /// EasyPlugins.SynchronousPreCreateStep returns true when Images holds one item and false
        /// when it holds none. Requires the parent type passed to the constructor to be non-null.
        /// </summary>
        public bool IsOk
        {
            get
            {
                switch (_parent.Name)
                {
                    case "EasyPlugins.AsynchronousPostCreateStep":
                    case "EasyPlugins.AsynchronousPostUpdateStep":
                    case "EasyPlugins.AsynchronousPostDeleteStep":
                    case "EasyPlugins.SynchronousPostCreateStep":
                    case "EasyPlugins.SynchronousPostDeleteStep":
                    case "EasyPlugins.SynchronousPreCreateStep":
                    case "EasyPlugins.SynchronousPreUpdateStep":
                    case "EasyPlugins.SynchronousPreDeleteStep":
                        if (State == PluginStepState.Enabled) return Images.Count == 1;
                        // A disabled step in one of these eight types falls through to the final
                        // false.
                        break;
                    case "EasyPlugins.SynchronousPostUpdateStep":
                        if (State == PluginStepState.Disabled) return false;
                        return Images.Count == 2;
                    default:
                        return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Matches prefixes of Name, so a name such as "EasyPlugins.SynchronousPreUpdateStep of
        /// account" counts as not custom. Any name without one of these nine prefixes is custom.
        /// Name must be non-null.
        /// </summary>
        public bool IsCustom
        {
            get
            {
                if (Name.StartsWith("EasyPlugins.AsynchronousPostCreateStep")) return false;
                if (Name.StartsWith("EasyPlugins.AsynchronousPostUpdateStep")) return false;
                if (Name.StartsWith("EasyPlugins.AsynchronousPostDeleteStep")) return false;
                if (Name.StartsWith("EasyPlugins.SynchronousPostCreateStep")) return false;
                if (Name.StartsWith("EasyPlugins.SynchronousPostDeleteStep")) return false;
                if (Name.StartsWith("EasyPlugins.SynchronousPreCreateStep")) return false;
                if (Name.StartsWith("EasyPlugins.SynchronousPreUpdateStep")) return false;
                if (Name.StartsWith("EasyPlugins.SynchronousPreDeleteStep")) return false;
                if (Name.StartsWith("EasyPlugins.SynchronousPostUpdateStep")) return false;
                return true;
            }
        }
        
        public PluginStep(Entity entity, PluginType type, List<EntityMetadata> entities)
        {
            Id = entity.GetAttributeValue<Guid>("sdkmessageprocessingstepid");
            Name = entity.GetAttributeValue<string>("name");
            // A statecode of 1 maps to Disabled, and every other value maps to Enabled.
            State = (entity.GetAttributeValue<OptionSetValue>("statecode").Value == 1 ? PluginStepState.Disabled : PluginStepState.Enabled);
            IsManaged = entity.GetAttributeValue<bool>("ismanaged");
            // When there is no filter reference, FilterId is left as Guid.Empty.
            FilterId = entity.GetAttributeValue<EntityReference>("sdkmessagefilterid") != null ? entity.GetAttributeValue<EntityReference>("sdkmessagefilterid").Id : Guid.Empty;
            
            // The "f_." prefix marks a column from an entity linked in the retrieving query, and
            // such values arrive wrapped in AliasedValue. When the value is absent or not an
            // AliasedValue, FilterEntity stays null.
            object aliasedFilterEntity = entity.GetAttributeValue<object>("f_.primaryobjecttypecode");
            
            if (aliasedFilterEntity != null && aliasedFilterEntity is AliasedValue)
            {
                FilterEntity = ((AliasedValue)aliasedFilterEntity).Value.ToString();
            }

            // Images starts empty, so IsOk stays false until images are added to this list.
            Images = new List<PluginImage>();
            _parent = type;
        }

        /// <summary>
        /// Builds a partial sdkmessageprocessingstep entity with only the id, name and statecode.
        /// It maps Disabled to 1 and Enabled to 0, the inverse of the constructor's mapping. The
        /// other fields read in the constructor are not written back.
        /// </summary>
        public Entity ToEntity()
        {
            Entity result = new Entity();
            result.LogicalName = "sdkmessageprocessingstep";
            result.Attributes = new AttributeCollection();

            result.Attributes.Add(new SL.Crm2013Sdk.CrmOrganizationService.KeyValuePair<string, object>() {Key = "sdkmessageprocessingstepid", Value = Id});
            result.Attributes.Add(new SL.Crm2013Sdk.CrmOrganizationService.KeyValuePair<string, object>() { Key = "name", Value = Name });
            result.Attributes.Add(new SL.Crm2013Sdk.CrmOrganizationService.KeyValuePair<string, object>() { Key = "statecode", Value = new OptionSetValue() { Value = State == PluginStepState.Disabled ? 1 : 0 } });

            return result;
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
