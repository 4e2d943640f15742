/*
 * Backs a dialog that picks which entities get custom plugin steps. The constructor gathers every
 * custom step from the given plugins and builds one PluginStepConfig per entity. Entities in the
 * exclusion list, or unable to trigger workflow, are left out, and an entity is preselected when a
 * custom step already filters on it. It then stores the starting mode and selection in initalConf.
 * Typing in FilterText narrows FilteredEntities, whose setter refreshes the selection count and
 * re-evaluates ValidateCommand. That command is enabled only when the current state differs from
 * the snapshot, and running it closes the window with DialogResult true.
 */
#region usings

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Statics;
using DynamicsExpressionFields.Views;
using SL.Crm2013Sdk.CrmOrganizationService;

#endregion

namespace DynamicsExpressionFields.ViewModels
{
    public class ManagePluginsViewModel : INotifyPropertyChanged
    {
        #region Properties

        private MyWindow _win;
        /// <summary>
        /// Snapshot of the starting state: Item1 is the custom mode, Item2 the logical names
        /// selected at construction.
        /// </summary>
        private Tuple<bool, List<string>> initalConf;

        private bool _isCustom;
        public bool IsCustom
        {
            get { return _isCustom; }
            set
            {
                _isCustom = value;
                OnNotifyPropertyChanged("IsCustom");
                // Requires ValidateCommand to exist, so the constructor creates the commands
                // before it first assigns IsCustom.
                ValidateCommand.RaiseCanExecuteChanged();
            }
        }
		
        private string _selectedCount;
        public string SelectedCount
        {
            get { return _selectedCount; }
            set
            {
                _selectedCount = value;
                OnNotifyPropertyChanged("SelectedCount");
            }
        }

        private List<PluginStepConfig> _allEntities;
        public List<PluginStepConfig> AllEntities
        {
            get { return _allEntities; }
            set
            {
                _allEntities = value;
                OnNotifyPropertyChanged("AllEntities");
            }
        }

        private List<PluginStepConfig> _filteredEntities;
        public List<PluginStepConfig> FilteredEntities
        {
            get { return _filteredEntities; }
            set
            {
                _filteredEntities = value;
                OnNotifyPropertyChanged("FilteredEntities");
                // The count is taken over AllEntities, so selections hidden by the current filter
                // are still counted.
                UpdateSelectedCount();
            }
        }

        public IRaisableCommand ClearFilterTextCommand { get; set; }
        public void ClearFilterTextCommandExecute()
        {
            FilterText = string.Empty;
        }

        public IRaisableCommand ValidateCommand { get; set; }
        public void ValidateCommandExecute()
        {
            _win.DialogResult = true;
        }
        /// <summary>
        /// Example: the start is custom with account and contact selected, and the user swaps
        /// contact for lead. Mode is unchanged and the count is still 2, but lead is not in the
        /// snapshot, so the method returns true. Custom mode with nothing selected always returns
        /// false.
        /// </summary>
        public bool ValidateCommandCanExecute()
        {
            if (IsCustom && AllEntities.Count(e => e.IsSelected) == 0)
            {
                return false;
            }

            if (initalConf.Item1 != IsCustom)
                return true;

            if (initalConf.Item2.Count != AllEntities.Count(e => e.IsSelected))
                return true;

            // Reached only when both counts are equal, so any selected name missing from the
            // snapshot means the selection was swapped rather than grown or shrunk.
            if ((from a in AllEntities where a.IsSelected select a.EntityLogicalName).Any(c => !initalConf.Item2.Contains(c)))
                return true;

            return false;
        }

        private string _filterText;
        public string FilterText
        {
            get { return _filterText; }
            set
            {
                _filterText = value;
                OnNotifyPropertyChanged("FilterText");

                // A null or whitespace filter shows every entity, copied into a new list rather
                // than sharing AllEntities.
                if (string.IsNullOrWhiteSpace(_filterText))
                {
                    FilteredEntities = AllEntities.ToList();
                }
                else
                {
                    // Case-insensitive substring match on either the logical or the display name,
                    // with both sides trimmed; for example " Acc" matches "account".
                    FilteredEntities = AllEntities.Where(e => e.EntityLogicalName.ToLowerInvariant().Trim().Contains(FilterText.ToLowerInvariant().Trim()) ||
                                                              e.EntityDisplayName.ToLowerInvariant().Trim().Contains(FilterText.ToLowerInvariant().Trim())).ToList();
                }
            }
        }

        #endregion

        #region Constructor

        public ManagePluginsViewModel(MyWindow win, List<PluginType> allPlugins, List<EntityMetadata> entities)
        {
            ClearFilterTextCommand = CommandFactory.CreateCommand("", ClearFilterTextCommandExecute);
            ValidateCommand = CommandFactory.CreateCommand("", ValidateCommandExecute, ValidateCommandCanExecute);
            _win = win;

            List<PluginStep> customSteps = new List<PluginStep>();
            foreach (var plugin in allPlugins)
            {
                customSteps.AddRange(plugin.Steps.Where(p => p.IsCustom));
            }

            // Custom mode starts on when at least one custom step exists across all plugins.
            IsCustom = customSteps.Count > 0;

            // Display name falls back to the logical name when there is no user-localized label.
            // Parent gives each item a reference back to this view model.
            AllEntities = entities.Where(a => !Statics.Statics.Exclusions.Contains(a.LogicalName))
                                                      .Select(a => new PluginStepConfig
                                                      {
                                                          Parent = this,
                                                          EntityTypeCode = a.ObjectTypeCode.Value,
                                                          EntityLogicalName = a.LogicalName,
                                                          CanTriggerWorkflow = a.CanTriggerWorkflow ?? false,
                                                          EntityDisplayName =
                                                              a.DisplayName.UserLocalizedLabel == null
                                                                  ? a.LogicalName
                                                                  : a.DisplayName.UserLocalizedLabel.Label,
                                                          IsSelected =
                                                              customSteps.Any(s => s.FilterEntity == a.LogicalName)
                                                      }).ToList();

            // A null CanTriggerWorkflow was mapped to false above, so those entities are dropped
            // here.
            AllEntities = AllEntities.Where(a => a.CanTriggerWorkflow).ToList();
            // Setting AllEntities does not refresh FilteredEntities, so this assignment fills the
            // visible list and the count.
            FilterText = string.Empty;

            // Taken after every assignment above, so later edits are compared against the final
            // starting state.
            initalConf = new Tuple<bool, List<string>>(_isCustom, AllEntities.Where(e => e.IsSelected).Select(e => e.EntityLogicalName).ToList());
        }
        #endregion

        public void UpdateSelectedCount()
        {
            if (AllEntities == null) return;
            // For example, 3 selected items give "(3 Selected)" and zero gives "(None Selected)".
            // The command is re-evaluated after each recount.
            SelectedCount = AllEntities.Count(a => a.IsSelected) == 0 ? "(None Selected)" : "(" + AllEntities.Count(a => a.IsSelected) + " Selected)";
            ValidateCommand.RaiseCanExecuteChanged();
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when at least one handler is attached.
        /// </summary>
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }

        #endregion
    }
}
