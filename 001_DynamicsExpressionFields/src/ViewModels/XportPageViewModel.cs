/*
 * Drives a dialog that exports field triggers to text or imports them from text. In export mode
 * the constructor wraps the given triggers in FieldTriggerContainer items and ExportCommand
 * serializes the selected ones into Data; in import mode, assigning Data deserializes the text
 * into XportObject items. CheckAll and UpdateCheckAllCommand keep the master checkbox and the item
 * selections in step, using _manageCheckAll so neither pushes its change back into the other.
 * Import sends the selected items one request at a time: ImportList sends the head of a queue, and
 * the completion callback records the outcome and calls ImportList again until the queue is empty.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.Views;
using System.ComponentModel;
using System.Windows.Controls;
using SL.Crm2013Sdk.CrmOrganizationService;
using SL.Crm2013Sdk.Utilities;

#endregion

namespace DynamicsExpressionFields.ViewModels
{
    public class XportPageViewModel : INotifyPropertyChanged
    {
        #region private fields

        /// <summary>
        /// Serialized trigger text: the export output in export mode, or the user's input in import
        /// mode.
        /// </summary>
        private string _data;
        private bool _import;
        private bool _isBusy;
        private bool _optionsOpen;
        private bool _checkAll;
        /// <summary>
        /// Triggers passed to the constructor; import reads their Order values to number the
        /// imported items after them.
        /// </summary>
        private List<FieldTrigger> _currentTriggers;
        /// <summary>
        /// Holds XportObject items in import mode and FieldTriggerContainer items in export mode,
        /// so every cast on it depends on Import.
        /// </summary>
        private List<object> _triggers;
        /// <summary>
        /// While false, the CheckAll setter leaves the items alone and UpdateCheckAllCommand skips
        /// recomputing CheckAll; each path clears it around its own writes and sets it back
        /// afterwards.
        /// </summary>
        private bool _manageCheckAll;
        private MyWindow _win;
        /// <summary>
        /// Queue of items still to send; ImportList takes items from the front.
        /// </summary>
        private List<XportObject> _dataToImport;
        /// <summary>
        /// One entry per finished request, true for success, counted for the final summary.
        /// </summary>
        private List<bool> _dataImportStatus;
        #endregion

        #region Public fields

        public string Data
        {
            get { return _data; }
            set
            {
                _data = value;
                OnNotifyPropertyChanged("Data");
                // Passing UpdateCheckAllCommand into deserialization gives the new items the
                // command that refreshes the master checkbox.
                if (Import)
                    Triggers = _data.DeserializeXport(UpdateCheckAllCommand).Cast<object>().ToList();

                // After the content changes, re-derive CheckAll and whether import is allowed.
                UpdateCheckAllCommand.Execute(null);
                ImportCommand.RaiseCanExecuteChanged();
            }
        }

        public bool Import
        {
            get { return _import; }
            set
            {
                _import = value;
                OnNotifyPropertyChanged("Import");
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnNotifyPropertyChanged("IsBusy");
            }
        }

        public bool OptionsOpen
        {
            get { return _optionsOpen; }
            set
            {
                _optionsOpen = value;
              OnNotifyPropertyChanged("OptionsOpen");
            }
        }

        public List<object> Triggers
        {
            get { return _triggers; }
            set
            {
                _triggers = value;
                OnNotifyPropertyChanged("Triggers");
            }
        }

        public bool CheckAll
        {
            get { return _checkAll; }
            set
            {
                _checkAll = value;
                OnNotifyPropertyChanged("CheckAll");
                // With the flag cleared during the loop, selection changes that call back into
                // UpdateCheckAllCommand do not recompute CheckAll halfway through the loop.
                if (_manageCheckAll)
                {
                    if (Import)
                    {
                         _manageCheckAll = false;
                         foreach (XportObject t in Triggers)
                         {
                             t.Selected = value;
                         }
                         _manageCheckAll = true;
                    }
                    else
                    {
                           _manageCheckAll = false;
                         foreach (FieldTriggerContainer t in Triggers)
                         {
                             t.Selected = value;
                         }
                         _manageCheckAll = true;
                    }
                 
                }
            }
        }

        #endregion

        #region Commands

        public IRaisableCommand ImportCommand { get; set; }

        /// <summary>
        /// True once at least one item is selected, e.g. one of three ticked gives true; null
        /// Triggers gives false.
        /// </summary>
        public bool ImportCommandCanExecute()
        {

            if (Triggers != null)
            {
                if (Import)
                {
                    if (Triggers.Cast<XportObject>().Count(x => x.Selected) > 0) return true;
                }
                else
                {
                    if (Triggers.Cast<FieldTriggerContainer>().Count(x => x.Selected) > 0) return true;
                }
            }

            return false;
        }

        public void ImportCommandExecute()
        {
            IsBusy = true;
            
	    try
            {
                // Casts to XportObject, so this runs correctly only in import mode.
                List<XportObject> triggers = Triggers.Cast<XportObject>().Where(x => x.Selected).ToList();

                _dataToImport = new List<XportObject>();
                _dataImportStatus = new List<bool>();

                // New items are numbered after the highest existing Order: existing orders 3, 7
                // and 5 give 8, 9 and so on for the selected items, and no existing triggers start
                // them at 1.
                int order = (_currentTriggers.Count > 0) ? _currentTriggers.Select(t => t.Order).Max() + 1 : 1;
                foreach (XportObject t in triggers)
                {
                    t.Order = order++;
                    _dataToImport.Add(t);
                }

                // Starts the request chain; IsBusy stays true until the callback handles the last
                // item.
                ImportList();

                
            }
            catch
            {
                // Reached only for exceptions thrown here while preparing or sending the first
                // request; failures reported by later requests are counted in the callback
                // instead.
                AppExtensions.OpenMessage(CrmMessageType.Error, "Deserialization error", null);
                IsBusy = false;
            }

        }

        public void ImportList()
        {
            // On an empty queue nothing is sent.
            if (_dataToImport.Count > 0)
            {
                XportObject xport = _dataToImport.First();
                AppExtensions.PushDate(xport, true);
                QueryFactory.ExecuteQuery(AppExtensions.GetImportTriggerRequest(xport), ImportCommandExecuteCompleted, null);
                // The item is dequeued right after its request is sent, so when the callback runs
                // the count shows only the items still waiting.
                _dataToImport.Remove(xport);
            }
        }

        public void ImportCommandExecuteCompleted(IAsyncResult result)
        {
            // The completion may arrive off the UI thread, so the work is marshalled to the
            // dispatcher before bound properties and the status lists are touched.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                IOrganizationService service = null;
                try
                {
                    var requestData = result.AsyncState as List<object>;
                    // Expects the service at index 0 of the async state; otherwise it returns
                    // without recording a status or sending the next item.
                    if (requestData == null) return;

                    service = (IOrganizationService)requestData[0];
                    // EndExecute throws when the request failed, which lands in the catch and
                    // records false.
                    service.EndExecute(result);
                    _dataImportStatus.Add(true);
                }
                catch
                {
                    _dataImportStatus.Add(false);
                }

                // Example: three items where two succeed and one fails give "Import completed (2
                // success, 1 errors)".
                if (_dataToImport.Count == 0)
                {
                    IsBusy = false;
                    int ok = _dataImportStatus.Count(x => x);
                    int ko = _dataImportStatus.Count(x => !x);
                    AppExtensions.OpenMessage(CrmMessageType.Info, string.Format("Import completed ({0} success, {1} errors)", ok, ko), null);
                    _win.DialogResult = true;
                }
                else ImportList();
            });


        }

     
       

        public IRaisableCommand ExportCommand { get; set; }

        public bool ExportCommandCanExecute()
        {
            return true;

        }

        /// <summary>
        /// Only selected containers are serialized; in export mode the Data setter does not
        /// deserialize, so Triggers is untouched.
        /// </summary>
        public void ExportCommandExecute()
        {
            IsBusy = true;
            Data =
                _triggers.Cast<FieldTriggerContainer>()
                         .Where(t => t.Selected)
                         .Select(t => t.Trigger)
                         .ToList()
                         .ExportTriggers();

            // Re-derives CheckAll after export; the Data setter has already run it once.
            UpdateCheckAllCommand.Execute(null);

            IsBusy = false;
        }

        public IRaisableCommand OpenOptionsCommand { get; set; }

        public void OpenOptionsCommandExecute()
        {
            OptionsOpen = !OptionsOpen;
        }

        public IRaisableCommand UpdateCheckAllCommand { get; set; }

        /// <summary>
        /// An empty list forces CheckAll false, with the flag cleared so the setter does not loop
        /// over the items. Otherwise CheckAll becomes true only when every item is selected, and
        /// the flag is cleared before assigning so the setter does not overwrite the item
        /// selections. If the flag is already false, as during the CheckAll loop, only the import
        /// availability is refreshed.
        /// </summary>
        public void UpdateCheckAllCommandExecute()
        {
            if(Triggers.Count == 0)
            {
                _manageCheckAll = false;
                CheckAll = false;
                _manageCheckAll = true;
            }
            else if (_manageCheckAll)
            {
                if (Import)
                {
                    if (Triggers.Cast<XportObject>().All(x => x.Selected)) { _manageCheckAll = false; CheckAll = true; }
                    else { _manageCheckAll = false; CheckAll = false; }

                }
                else if (Triggers.Cast<FieldTriggerContainer>().All(x => x.Selected)) {_manageCheckAll = false; CheckAll = true;}
                else {_manageCheckAll = false; CheckAll = false;}
                
                _manageCheckAll = true;
            }

            ImportCommand.RaiseCanExecuteChanged();
        }

        #endregion
        #region Constructor

        /// <summary>
        /// Commands are created before Triggers is filled because the Data setter and the item
        /// containers use them. In import mode Triggers stays null until Data is assigned.
        /// </summary>
        public XportPageViewModel(MyWindow win, bool import, List<FieldTrigger> triggers)
        {

            _win = win;
            _currentTriggers = triggers;
            Import = import;
            // Must be true before any CheckAll change, or selection syncing would never run.
            _manageCheckAll = true;
            ExportCommand = CommandFactory.CreateCommand("", ExportCommandExecute);
            ImportCommand = CommandFactory.CreateCommand("", ImportCommandExecute, ImportCommandCanExecute);
            OpenOptionsCommand = CommandFactory.CreateCommand("", OpenOptionsCommandExecute);
            UpdateCheckAllCommand = CommandFactory.CreateCommand("", UpdateCheckAllCommandExecute);
            if (!import)
            {
                 List<object> currentTriggers = new List<object>();

                foreach (FieldTrigger trigger in triggers)
                {
                    // This loop runs only when import is false, so every container receives
                    // ExportCommand.
                    currentTriggers.Add(new FieldTriggerContainer(trigger, import ? ImportCommand : ExportCommand));
                }
                Triggers = currentTriggers;
                // Runs the first export right away so Data shows the text for the triggers that
                // start out selected.
                ExportCommand.Execute(null);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }
        #endregion


    }
}
