/*
 * Defines Snippet, a code fragment with a two-part group and a description, and
 * FieldTriggerContainer, which wraps a FieldTrigger as a selectable item in a bound list. Changing
 * Selected raises PropertyChanged and then runs the attached command with a null parameter.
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
    public class Snippet
    {
        public Tuple<string, string> Group { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }
    
    
    public class FieldTriggerContainer : INotifyPropertyChanged
    {
        private bool _selected;
        private FieldTrigger _trigger;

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
                // Runs on every assignment, even when the value does not change, and is skipped
                // when no command is attached.
                if (Command != null) Command.Execute(null);
            }
        }

        public FieldTrigger Trigger
        {
            get
            {
                return _trigger;
            }
            set
            {
                _trigger = value;
                OnNotifyPropertyChanged("Trigger");
            }
        }

        public string Resume
        {
            get
            {
                // Requires Trigger to be non-null.
                return Trigger.Name;
            }
        }

        public IRaisableCommand Command { get; set; }

        public FieldTriggerContainer(FieldTrigger trigger, IRaisableCommand command)
        {
            Command = command;
            Trigger = trigger;
            // Sets the field directly, so the item starts selected without raising PropertyChanged
            // or running the command during construction.
            _selected = true;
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
