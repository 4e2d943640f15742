/*
 * Describes one FieldTrigger in a form that XmlSerializer can write and read, with Xport as the
 * root element. Scalar settings become XML attributes, and the rules and actions become element
 * text. The FieldTrigger constructor flattens a live trigger into these strings and numbers. The
 * parameterless constructor is the one the serializer uses, and it marks the item selected. The
 * serializer ignores Selected, Command and Resume, which serve a bound selection list where
 * changing Selected also runs the attached command.
 */
using System;
using System.ComponentModel;
using SL.Crm2013Sdk.CrmOrganizationService;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace DynamicsExpressionFields.DataModels
{
    [XmlRootAttribute("Xport")]
    public class XportObject : INotifyPropertyChanged
    {
        private bool _selected;
        
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Holds the string produced by SerializeRules rather than structured XML, so the
        /// serializer writes it as escaped element text.
        /// </summary>
        [XmlElement("Rules")]
        public string Rules { get; set; }

        [XmlElement("Actions")]
        public string Actions { get; set; }

        [XmlAttribute("Active")]
        public bool Active { get; set; }

        [XmlAttribute("Entity")]
        public string Entity { get; set; }

        [XmlAttribute("PreCreate")]
        public bool PreCreate { get; set; }

        [XmlAttribute("PostCreate")]
        public bool PostCreate { get; set; }

        [XmlAttribute("PreUpdate")]
        public bool PreUpdate { get; set; }

        [XmlAttribute("PostUpdate")]
        public bool PostUpdate { get; set; }

        [XmlAttribute("PreDelete")]
        public bool PreDelete { get; set; }

        [XmlAttribute("PostDelete")]
        public bool PostDelete { get; set; }

        [XmlAttribute("Synchronous")]
        public bool Synchronous { get; set; }

        [XmlAttribute("Order")]
        public int Order { get; set; }

        /// <summary>
        /// Stores the FieldTrigger's TriggerType enum as its integer value.
        /// </summary>
        [XmlAttribute("TriggerType")]
        public int TriggerType { get; set; }

        [XmlAttribute("IsPeriodic")]
        public bool IsPeriodic { get; set; }

        [XmlAttribute("Period")]
        public int Period { get; set; }

        [XmlAttribute("PeriodUnit")]
        public int PeriodUnit { get; set; }

        /// <summary>
        /// Serialized as an xs:dateTime attribute; the FieldTrigger constructor first converts the
        /// trigger's value to local time.
        /// </summary>
        [XmlAttribute("StartDate")]
        public DateTime StartDate { get; set; }

        [XmlIgnoreAttribute]
        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                _selected = value;
                OnNotifyPropertyChanged("Selected");
                if (Command != null) Command.Execute(null);
            }
        }

        [XmlIgnoreAttribute]
        public IRaisableCommand Command { get; set; }

        [XmlIgnoreAttribute]
        public string Resume
        {
            get
            {
                return Name;
            }
        }

        public XportObject(FieldTrigger trigger)
        {
            // Adds the " (imported)" suffix, so a trigger named "Close case" is written as "Close
            // case (imported)".
            Name = trigger.Name + " (imported)";
            Rules = trigger.Rules.SerializeRules();
            Actions = trigger.Actions.SerializeActions();
            // Exported items are always written as inactive, whatever the source trigger's state.
            Active = false;
            // A trigger without an entity gets an empty string rather than null.
            Entity = trigger.Entity != null ? trigger.Entity.LogicalName : "";
            PreCreate = trigger.PreCreate;
            PostCreate = trigger.PostCreate;
            PreUpdate = trigger.PreUpdate;
            PostUpdate = trigger.PostUpdate;
            PreDelete = trigger.PreDelete;
            PostDelete = trigger.PostDelete;
            Synchronous = trigger.Synchronous;
            Order = trigger.Order;
            TriggerType = (int)trigger.TriggerType;
            IsPeriodic = trigger.IsPeriodic;
            Period = trigger.Period;
            PeriodUnit = trigger.PeriodUnit;
            StartDate = trigger.StartDate.ToLocalTime();
        }

        public XportObject()
        {
            // Goes through the property, so PropertyChanged is raised and Command would run. At
            // this point, though, no handler is attached and Command is null. Items built from a
            // FieldTrigger keep Selected false.
            Selected = true;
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
