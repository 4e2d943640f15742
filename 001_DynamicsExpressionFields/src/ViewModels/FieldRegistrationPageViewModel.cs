/*
 * Drives the trigger management page through a chain of server queries: customizable entities, the
 * current solution, plugin messages, plugin types, their steps and images, and finally the trigger
 * records. Each query starts from the previous query's callback, which first moves onto the UI
 * dispatcher. Every call goes through QueryFactory.ExecuteQuery, and its callback reads the
 * service from the first slot of the async state list and any passed state from the second. Bulk
 * work runs one request at a time: each callback marks its item done and re-enters the same method
 * until nothing is left. This covers enabling steps, saving trigger orders and the plugin repair
 * plan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.Statics;
using DynamicsExpressionFields.Views;
using SL.Crm2013Sdk;
using SL.Crm2013Sdk.CrmOrganizationService;
using SL.Crm2013Sdk.Utilities;
using DynamicsExpressionFields.DataModels;

namespace DynamicsExpressionFields.ViewModels
{
    /// <summary>
    /// Bound as the page's data context. Command can-execute states are refreshed explicitly from
    /// the property setters below whenever the data they depend on changes.
    /// </summary>
    public class FieldRegistrationPageViewModel : INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Customizable entities sorted by logical name, filled when the entity query returns. The
        /// same list is handed to triggers, plugin steps and dialogs when they are built, and it is
        /// the source for repair targets.
        /// </summary>
        private List<EntityMetadata> _entityList;
        public List<EntityMetadata> EntityList
        {
            get { return _entityList; }
            set
            {
                _entityList = value;
                OnNotifyPropertyChanged("EntityList");
            }
        }

        private EntityMetadata _selectedEntity;
        /// <summary>
        /// Choosing a non-null entity starts the attribute query, and that query's callback fills
        /// the Attributes of the selected entity; clearing the selection fetches nothing.
        /// </summary>
        public EntityMetadata SelectedEntity
        {
            get { return _selectedEntity; }
            set
            {
                _selectedEntity = value;
                OnNotifyPropertyChanged("SelectedEntity");
                if (value != null)
                {
                    RetrieveAllAttributeCommand.Execute(null);
                }
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set { _isBusy = value; OnNotifyPropertyChanged("IsBusy"); }
        }

        private string _busyContent;
        public string BusyContent
        {
            get { return _busyContent; }
            set { _busyContent = value; OnNotifyPropertyChanged("BusyContent"); }
        }

        private AttributeMetadata _selectedAttribute;
        public AttributeMetadata SelectedAttribute
        {
            get { return _selectedAttribute; }
            set { _selectedAttribute = value; OnNotifyPropertyChanged("SelectedAttribute"); }
        }

        /// <summary>
        /// Setting the list re-evaluates import and export, because export needs at least one
        /// loaded trigger.
        /// </summary>
        private List<FieldTrigger> _triggersList;
        public List<FieldTrigger> TriggersList
        {
            get { return _triggersList; }
            set 
            { 
                _triggersList = value; 
                OnNotifyPropertyChanged("TriggersList");
                ImportCommand.RaiseCanExecuteChanged();
                ExportCommand.RaiseCanExecuteChanged();
            }
        }

        private FieldTrigger _selectedTrigger;
        /// <summary>
        /// Every command that depends on the selection has its can-execute re-raised here. The last
        /// line writes the trigger's own Active value back through TriggerSelectionActive so that
        /// its binding is notified of the new selection.
        /// </summary>
        public FieldTrigger SelectedTrigger
        {
            get { return _selectedTrigger; }
            set
            {
                _selectedTrigger = value;
                ReloadCommand.RaiseCanExecuteChanged();
                OnNotifyPropertyChanged("SelectedTrigger");
                UpdateTriggerCommand.RaiseCanExecuteChanged();
                DeleteTriggerCommand.RaiseCanExecuteChanged();
                ActivateTriggerCommand.RaiseCanExecuteChanged();
                DeactivateTriggerCommand.RaiseCanExecuteChanged();
                MoveTopCommand.RaiseCanExecuteChanged();
                MoveUpCommand.RaiseCanExecuteChanged();
                MoveDownCommand.RaiseCanExecuteChanged();
                MoveBottomCommand.RaiseCanExecuteChanged();
                TriggerSelectionActive = SelectedTrigger != null ? SelectedTrigger.Active : (bool?)null;
            }
        }

        /// <summary>
        /// Reads null when nothing is selected. A non-null value written from the view goes
        /// straight into the selected trigger's Active flag, while a written null is not stored
        /// anywhere.
        /// </summary>
        public bool? TriggerSelectionActive
        {
            get { return SelectedTrigger != null ? SelectedTrigger.Active : (bool?)null; }
            set { if (value != null) SelectedTrigger.Active = (bool)value; OnNotifyPropertyChanged("TriggerSelectionActive"); }
        }

        private string _visualState;
        public string VisualState
        {
            get { return _visualState; }
            set { _visualState = value; OnNotifyPropertyChanged("VisualState"); }
        }

        public string Version
        {
            get { return string.Format("Version {0}", Statics.Statics.ActualVersion); }
        }

        public List<PluginType> Plugins
        {
            get { return _plugins; }
            set { _plugins = value; OnNotifyPropertyChanged("Plugins"); }
        }
        private List<PluginType> _plugins;

        /// <summary>
        /// Outside the constructor, where both start false, this flag and ShowDisablePluginsButton
        /// are always set as an opposite pair: after the plugin steps load, and after a bulk enable
        /// or disable finishes.
        /// </summary>
        public bool ShowEnablePluginsButton
        {
            get { return _showEnablePluginsButton; }
            set
            {
                _showEnablePluginsButton = value;
                OnNotifyPropertyChanged("ShowEnablePluginsButton");
            }
        }
        private bool _showEnablePluginsButton;

        public bool ShowDisablePluginsButton
        {
            get { return _showDisablePluginsButton; }
            set
            {
                _showDisablePluginsButton = value;
                OnNotifyPropertyChanged("ShowDisablePluginsButton");
            }
        }
        private bool _showDisablePluginsButton;

        /// <summary>
        /// Switched to a fixed highlight colour while any step of the active plugin group is
        /// disabled, and back to the main background otherwise.
        /// </summary>
        public Brush PageBackGround
        {
            get { return _pageBackGround; }
            set
            {
                _pageBackGround = value;
                OnNotifyPropertyChanged("PageBackGround");
            }
        }
        private Brush _pageBackGround;

        /// <summary>
        /// Maps trigger id to whether its upgraded rules have been saved. NeedsUpgrade resets it,
        /// UpgradeConfig fills it and UpgradeTriggerCompleted ticks entries off, so UpgradeConfig
        /// needs NeedsUpgrade to have run first.
        /// </summary>
        private Dictionary<Guid, bool> _upgradePool;

        /// <summary>
        /// Raw trigger records from the last load, kept for the upgrade dialog. _tempTriggers is
        /// the queue of triggers still to be saved by UpdateTriggerOrders. _pluginsFixDeclined is
        /// only ever set, never cleared, so once the repair prompt is refused it stays away for the
        /// life of this view model.
        /// </summary>
        private EntityCollection _tempCollection;
        private List<FieldTrigger> _tempTriggers;
        private bool _pluginsFixDeclined;

        /// <summary>
        /// Id, unique name and version come from the first record of the current-solution query.
        /// The id and version are passed into every step and image entity built during plugin
        /// repair.
        /// </summary>
        public Guid CurrentSolutionId
        {
            get { return _currentSolutionId; }
            set { _currentSolutionId = value; OnNotifyPropertyChanged("CurrentSolutionId"); }
        }
        private Guid _currentSolutionId;

        public string CurrentSolutionName
        {
            get { return _currentSolutionName; }
            set { _currentSolutionName = value; OnNotifyPropertyChanged("CurrentSolutionName"); }
        }
        private string _currentSolutionName;

        public string CurrentSolutionVersion
        {
            get { return _currentSolutionVersion; }
            set { _currentSolutionVersion = value; OnNotifyPropertyChanged("CurrentSolutionVersion"); }
        }
        private string _currentSolutionVersion;

        /// <summary>
        /// Message records from the load chain; pluginsFix_Execute finds Create, Update and Delete
        /// here by name, and their ids restrict the filter lookup. _crmFilters caches filter
        /// records found during repair, with no duplicate ids.
        /// </summary>
        private List<PluginMessage> _crmMessages;
        private List<PluginFilter> _crmFilters;
        /// <summary>
        /// Steps not flagged custom and the custom ones, both rebuilt after the images load.
        /// CustomPlugins decides which group counts as active for enabling, disabling, checking and
        /// highlighting.
        /// </summary>
        private List<PluginStep> _initialPluginSteps;
        private List<PluginStep> _customPluginSteps;
        /// <summary>
        /// True as soon as at least one custom step exists.
        /// </summary>
        public bool CustomPlugins
        {
            get { return _customPlugins; }
            set { _customPlugins = value; OnNotifyPropertyChanged("CustomPlugins"); }
        }
        private bool _customPlugins;
        /// <summary>
        /// Ordered repair operations. pluginsFix_Execute always runs the first entry, and each
        /// operation removes itself when its last item is done, so the list behaves as a queue.
        /// </summary>
        private List<PluginsOperation> _pluginsExecutionPlan;
        /// <summary>
        /// One creation item per new step, tracking its filter, step, image and update progress,
        /// plus the entities that receive custom steps.
        /// </summary>
        private List<PluginCreationItem> _pluginCreationNames;
        private List<EntityMetadata> _pluginCreationEntities;
        #endregion Properties

        #region Constructors

        /// <summary>
        /// The colour string defaults to white when none is passed. The exclusion list and main
        /// background live in static Statics, so each new instance resets them for all readers.
        /// Commands are created before the first query runs because setters and callbacks call into
        /// them.
        /// </summary>
        public FieldRegistrationPageViewModel(string bgColor = "#ffffff")
        {
            BusyContent = "Please wait...";
            Statics.Statics.Exclusions = new List<string> { FieldTriggerDefinition.EntityName, ScheduledTriggerDefinition.EntityName, "activitypointer" };
            Statics.Statics.MainBackground = ExtraUtilities.ConvertFromHtml(bgColor);
            PageBackGround = new SolidColorBrush() { Color = Statics.Statics.MainBackground };
            ShowEnablePluginsButton = false;
            ShowDisablePluginsButton = false;
            _crmFilters = new List<PluginFilter>();
            RetrieveAllEntitiesCommand = CommandFactory.CreateCommand("", RetrieveAllEntitiesCommandExecute);
            RetrieveAllAttributeCommand = CommandFactory.CreateCommand("", RetrieveAllAttributeCommandExecute);
            RetrieveAllTriggersCommand = CommandFactory.CreateCommand("", RetrieveAllTriggersCommandExecute);
            AddTriggerCommand = CommandFactory.CreateCommand("", AddTriggerCommandExecute);
            AddScheduleCommand = CommandFactory.CreateCommand("", AddScheduleCommandExecute);
            UpdateTriggerCommand = CommandFactory.CreateCommand("", UpdateTriggerCommandExecute, UpdateTriggerCommandCanExecute);
            DeleteTriggerCommand = CommandFactory.CreateCommand("", DeleteTriggerCommandExecute, DeleteTriggerCommandCanExecute);
            ActivateTriggerCommand = CommandFactory.CreateCommand("", ActivateTriggerCommandExecute,ActivateTriggerCommandCanExecute);
            DeactivateTriggerCommand = CommandFactory.CreateCommand("",DeactivateTriggerCommandExecute, DeactivateTriggerCommandCanExecute);
            AboutCommand = CommandFactory.CreateCommand("", AboutCommandExecute);
            ManagePluginsCommand = CommandFactory.CreateCommand("", ManagePluginsCommandExecute);
            ImportCommand = CommandFactory.CreateCommand("", ImportCommandExecute,ImportCommandCanExecute);
            ExportCommand = CommandFactory.CreateCommand("", ExportCommandExecute, ExportCommandCanExecute);
            ReloadCommand = CommandFactory.CreateCommand("", ReloadCommandExecute, ReloadCommandCanExecute);
            RestartProcessCommand = CommandFactory.CreateCommand("", RestartProcessCommandExecute);
            ResetScheduleTriggerCommand = CommandFactory.CreateCommand("", ResetScheduleTriggerCommandExecute);
            RetrieveCurrentSolutionCommand = CommandFactory.CreateCommand("", RetrieveCurrentSolutionCommandExecute);
            RetrieveAllPluginsMessagesCommand = CommandFactory.CreateCommand("", RetrieveAllPluginsMessagesCommandExecute);
            RetrieveAllPluginsCommand = CommandFactory.CreateCommand("", RetrieveAllPluginsCommandExecute);
            RetrieveAllPluginsMessagesCommand = CommandFactory.CreateCommand("", RetrieveAllPluginsMessagesCommandExecute);
            RetrieveAllPluginsImagesCommand = CommandFactory.CreateCommand("", RetrieveAllPluginsImagesCommandExecute);
            RetrieveAllPluginsStepsCommand = CommandFactory.CreateCommand("", RetrieveAllPluginsStepsCommandExecute);
            EnableAllPluginsCommand = CommandFactory.CreateCommand("", EnableAllPluginsCommandExecute);
            DisableAllPluginsCommand = CommandFactory.CreateCommand("", DisableAllPluginsCommandExecute);
            MoveTopCommand = CommandFactory.CreateCommand("", MoveTopCommandExecute, MoveTopCommandCanExecute);
            MoveUpCommand = CommandFactory.CreateCommand("", MoveUpCommandExecute, MoveUpCommandCanExecute);
            MoveDownCommand = CommandFactory.CreateCommand("", MoveDownCommandExecute, MoveDownCommandCanExecute);
            MoveBottomCommand = CommandFactory.CreateCommand("", MoveBottomCommandExecute, MoveBottomCommandCanExecute);

            // Starts the load chain. IsBusy stays true until a later link in the chain clears it,
            // normally when the trigger list is built.
            VisualState = "InitState";
            IsBusy = true;
            RetrieveAllEntitiesCommand.Execute(null);
        }

        #endregion Constructors

        #region Commands

        public IRaisableCommand AboutCommand { get; set; }
        public void AboutCommandExecute()
        {
            MyWindow win = new MyWindow() { Title = "About EasyPlugins", Width = 500, Height = 200 };
            AboutPage p = new AboutPage();
            win.Content = p;
            win.Show();
        }

        public IRaisableCommand ManagePluginsCommand { get; set; }
        /// <summary>
        /// Opens the manage dialog on the loaded plugin types and entity list. The actual work
        /// starts in win_Closed once the dialog is confirmed.
        /// </summary>
        public void ManagePluginsCommandExecute()
        {
            MyWindow win = new MyWindow() { Title = "Manage EasyPlugins", Width = 500, Height = 500 };
            ManagePlugins p = new ManagePlugins(win, Plugins, _entityList);
            win.Content = p;
            win.Closed += new EventHandler(win_Closed);
            win.Show();
        }
        /// <summary>
        /// Turns the dialog's choice into a repair plan. Custom mode disables the global steps,
        /// removes existing custom images and steps, then registers new custom steps for the picked
        /// entities. Global mode removes custom images and steps and re-enables the global ones. In
        /// both plans images are queued before the steps they hang from.
        /// </summary>
        void win_Closed(object sender, EventArgs e)
        {
            MyWindow win = sender as MyWindow;
            if (win.DialogResult == true && win.DialogResult != null)
            {
                IsBusy = true;
                _pluginsExecutionPlan = new List<PluginsOperation>();
                // The dialog content is read back after closing: IsCustom picks the mode, and the
                // IsSelected entities become the targets.
                var custom = (win.Content as ManagePlugins).ViewModel.IsCustom;
                var selectedEntities = (win.Content as ManagePlugins).ViewModel.AllEntities.Where(ent => ent.IsSelected);

                if (custom)
                {
                    // Picked entities are matched to metadata by logical name. Both trigger
                    // entities are then added if missing, so custom steps are registered for them
                    // too.
                    _pluginCreationEntities = EntityList.Where(en => selectedEntities.Select(s => s.EntityLogicalName).Contains(en.LogicalName)).ToList();

                    EntityMetadata scheduledTriggerMetadata = EntityList.FirstOrDefault(a => a.LogicalName == ScheduledTriggerDefinition.EntityName);
                    EntityMetadata fieldTriggerMetadata = EntityList.FirstOrDefault(a => a.LogicalName == FieldTriggerDefinition.EntityName);

                    if (!_pluginCreationEntities.Contains(scheduledTriggerMetadata))
                        _pluginCreationEntities.Add(scheduledTriggerMetadata);
                    if (!_pluginCreationEntities.Contains(fieldTriggerMetadata))
                        _pluginCreationEntities.Add(fieldTriggerMetadata);
                    _pluginsExecutionPlan.Add(PluginsOperation.DisableInitialsPlugins);
                    _pluginsExecutionPlan.Add(PluginsOperation.DeleteCustomImages);
                    _pluginsExecutionPlan.Add(PluginsOperation.DeleteCustomsPlugins);
                    _pluginsExecutionPlan.Add(PluginsOperation.CreateCustomsPlugins);
                    // Runs the first plan entry. Each operation chains to the next one, and an
                    // empty plan reloads everything from the entity query.
                    pluginsFix_Execute();
                }
                else
                {
                    _pluginsExecutionPlan.Add(PluginsOperation.DeleteCustomImages);
                    _pluginsExecutionPlan.Add(PluginsOperation.DeleteCustomsPlugins);
                    _pluginsExecutionPlan.Add(PluginsOperation.EnableInitialsPlugins);
                    pluginsFix_Execute();
                }
            }
        }

        public IRaisableCommand RetrieveAllEntitiesCommand { get; set; }
        /// <summary>
        /// First link of the load chain. It is also used to rebuild the whole page after an import
        /// or a repair.
        /// </summary>
        public void RetrieveAllEntitiesCommandExecute()
        {
            BusyContent = string.Format("Please wait...");
            IsBusy = true;
            QueryFactory.ExecuteQuery(QueryFactory.GetAllEntities(), RetrieveAllEntitiesCommandCompleted);
        }
        /// <summary>
        /// Callbacks may arrive off the UI thread, so each one marshals onto the dispatcher before
        /// touching bound properties. A missing state list ends the callback silently, and the same
        /// pattern is used in every callback below.
        /// </summary>
        public void RetrieveAllEntitiesCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;
                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                ObservableCollection<EntityMetadata> entities = (ObservableCollection<EntityMetadata>)response.Results[0].Value;

                // Keeps only customizable entities, sorted by logical name, then moves the chain
                // on to the current solution.
                EntityList = entities.Where(e => e.IsCustomizable.Value).OrderBy(e => e.LogicalName).ToList();
                RetrieveCurrentSolutionCommand.Execute(null);
            });
        }

        public IRaisableCommand RetrieveAllAttributeCommand { get; set; }
        public void RetrieveAllAttributeCommandExecute()
        {
            IsBusy = true;
            // Needs SelectedEntity to be non-null; the setter only calls this in that case.
            QueryFactory.ExecuteQuery(QueryFactory.GetAllAttributes(SelectedEntity.LogicalName), RetrieveAllAttributeCommandCompleted);
        }
        public void RetrieveAllAttributeCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;
                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                EntityMetadata metadata = (EntityMetadata)response.Results[0].Value;
                // Keeps only attributes flagged valid for read, sorted by logical name. A null
                // flag counts as not readable. The result is stored on whichever entity is
                // selected when the response is handled.
                SelectedEntity.Attributes = new ObservableCollection<AttributeMetadata>(metadata.Attributes.Where(a => a.IsValidForRead != null && a.IsValidForRead.Value).OrderBy(a => a.LogicalName));
                IsBusy = false;
            });
        }

        public IRaisableCommand RetrieveAllTriggersCommand { get; set; }
        /// <summary>
        /// Last link of the load chain, and the usual refresh after any change. It does not set
        /// IsBusy itself.
        /// </summary>
        public void RetrieveAllTriggersCommandExecute()
        {
            QueryFactory.ExecuteQuery(AppExtensions.GetAllTriggers(), RetrieveAllTriggersCommandCompleted);
        }
        /// <summary>
        /// Has three outcomes. Rules needing an upgrade raise an upgrade prompt. Otherwise, a
        /// plugin setup needing repair raises a fix prompt unless it was declined before. Otherwise
        /// the records become FieldTrigger objects. While a prompt is open, IsBusy is left as it
        /// was.
        /// </summary>
        public void RetrieveAllTriggersCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                EntityCollection triggersCollection = (EntityCollection)response.Results[0].Value;

                // Kept for upgradeWindow_Closed, which needs the raw records rather than converted
                // triggers.
                _tempCollection = triggersCollection;

                if (NeedsUpgrade(triggersCollection))
                {
                    MyWindow upgradeWindow = new MyWindow() { Height = 160, Width = 400, Title = "Info" };
                    upgradeWindow.Content = new UiMessage(CrmMessageType.Info, "Your configuration have to be upgraded.\nDo you want to continue ?", "Upgrade", "Cancel", upgradeWindow);
                    upgradeWindow.Closed += new EventHandler(upgradeWindow_Closed);
                    upgradeWindow.Show();
                }
                else if (!_pluginsFixDeclined && PluginsNeedsFix())
                {
                    MyWindow fixPluginsWindow = new MyWindow() { Height = 160, Width = 400, Title = "Info" };
                    fixPluginsWindow.Content = new UiMessage(CrmMessageType.Warning, "Your plugins configuration have to be fixed.\nDo you want to continue ?", "Fix", "Cancel", fixPluginsWindow);
                    fixPluginsWindow.Closed += new EventHandler(fixPluginsWindow_Closed);
                    fixPluginsWindow.Show();
                }else
                {
                    List<FieldTrigger> collection = (from entity in triggersCollection.Entities select entity.ToFieldTrigger(EntityList)).ToList();

                    // Each trigger gets the page's reload command for its own row.
                    collection.ForEach((FieldTrigger t) => { t.ReloadCommand = ReloadCommand; });
                    // In custom mode a plugin trigger has a live step only when some custom step
                    // filters on its entity. In global mode, and for scheduled triggers, the flag
                    // is always true.
                    collection.ForEach((FieldTrigger t) => { 
                        t.EnabledPluginStep =  (CustomPlugins && t.TriggerType == FieldTriggerDefinition.TriggerType.Plugin) ?
                            _customPluginSteps.Any(s => s.FilterEntity == t.Entity.LogicalName) : true; 
                    });

                    // When orders are not exactly 0..n-1 with each used once, they are rewritten
                    // to the list positions; for example, orders {0, 0, 3} become 0, 1, 2. Every
                    // trigger is then saved, and the save queue reloads the triggers when it
                    // finishes, so this pass stops here.
                    if (UpdateOrders(collection))
                    {
                        for (int i = 0; i < collection.Count; i++)
                        {
                            collection[i].Order = i;
                        }
                        _tempTriggers = collection;
                        UpdateTriggerOrders();
                        return;
                    }

                    // Scheduled triggers need two more queries, schedule records and then process
                    // states, before the list is shown. The full collection travels as query
                    // state. With no scheduled triggers the list is shown at once.
                    IEnumerable<FieldTrigger> scheduledTriggers = collection.Where(t => t.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled);

                    if (scheduledTriggers.Any())
                    {
                        QueryFactory.ExecuteQuery(AppExtensions.GetScheduledTriggersEntities(scheduledTriggers), GetScheduledTriggersEntitiesCompleted, collection);
                    }
                    else
                    {
                        TriggersList = collection.OrderBy(t => t.Order).ToList();
                        IsBusy = false;
                    }
                }
            });
        }

        /// <summary>
        /// Upgrading saves the rewritten rules and reloads once all saves return. Declining shows
        /// the triggers as converted, without the order check, step linking, reload command or
        /// scheduled-process lookups.
        /// </summary>
        void upgradeWindow_Closed(object sender, EventArgs e)
        {
            MyWindow win = sender as MyWindow;
            if (win.DialogResult == true && win.DialogResult != null)
            {
                if ((win.Content as UiMessage).ViewModel.DialogResult == UiMessageDialogResult.Button1)
                {
                    UpgradeConfig(_tempCollection);
                }
                else
                {
                    List<FieldTrigger> collection = (from t in _tempCollection.Entities select t.ToFieldTrigger(EntityList)).ToList();
                    TriggersList = collection;
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Links each schedule record to its trigger by comparing the record's trigger-id text with
        /// the trigger's CrmId, ignoring case. It copies the job id into ProcessId and the record
        /// id into ScheduleId.
        /// </summary>
        public void GetScheduledTriggersEntitiesCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                // The trigger collection passed as state to the schedule query.
                var collection = ls[1] as IEnumerable<FieldTrigger>;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                EntityCollection schedulesCollection = (EntityCollection)response.Results[0].Value;

                foreach (var sch in schedulesCollection.Entities)
                {
                    string schId = sch.GetString(ScheduledTriggerDefinition.Columns.TriggerId);
                    Guid trigId = Guid.Empty;
                    Guid.TryParse(schId, out trigId);
                    
                    string jobId = sch.GetString(ScheduledTriggerDefinition.Columns.JobId);
                    foreach (var trigger in collection.Where(t => t.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled && t.CrmId.ToString().ToLowerInvariant() == schId.ToString().ToLowerInvariant()))
                    {
                        trigger.ProcessId = jobId;
                        trigger.ScheduleId = sch.Id;
                    }
                }

                // Scheduled triggers whose ProcessId is still blank get NoScheduleEntity before
                // the process-state query. GetProcessStateCompleted keeps that state when no job
                // is found.
                foreach (var trigger in collection.Where(t => t.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled && string.IsNullOrWhiteSpace(t.ProcessId)))
                {
                    trigger.ProcessState = FieldTriggerDefinition.ProcessState.NoScheduleEntity;
                }

                QueryFactory.ExecuteQuery(AppExtensions.GetProcessState(collection), GetProcessStateCompleted, collection);
            });

        }

        /// <summary>
        /// Sets each scheduled trigger's process state from the returned job records, found by the
        /// id in ProcessId. An id that does not parse becomes Guid.Empty. The list is then shown
        /// ordered by Order.
        /// </summary>
        public void GetProcessStateCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                var collection = ls[1] as IEnumerable<FieldTrigger>;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                EntityCollection processCollection = (EntityCollection)response.Results[0].Value;

                foreach (var trigger in collection.Where(t => t.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled))
                {
                    Guid jobId = Guid.Empty;
                    Guid.TryParse(trigger.ProcessId, out jobId);

                    var jobStatus = processCollection.Entities.FirstOrDefault(e => e.Id == jobId);
                    // A job counts as running only when its status code is in this fixed list;
                    // code 10 is handled separately below.
                    var validStates = new List<int> {0, 10, 20, 21, 22};

                    var jobRunning = processCollection.Entities.FirstOrDefault(e => 
                        e.Id == jobId 
                        && validStates.Contains(e.GetOptionSetValue("statuscode")));

                    // A status of 10 shows the postponeuntil time in local time as yyyy-MM-dd
                    // HH:mm, or blank when the date is DateTime.MinValue; any other listed status
                    // shows Working. Both cases count as Ok.
                    if (jobRunning != null)
                    {
                        if (processCollection.Entities.FirstOrDefault(e => e.Id == jobId && e.GetOptionSetValue("statuscode") == 10) != null)
                        {
                            var execDt = jobStatus.GetDate("postponeuntil");
                            trigger.ExecDate = execDt;
                            trigger.ProcessNextExec = execDt == DateTime.MinValue ? "" : execDt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                            trigger.ProcessState = FieldTriggerDefinition.ProcessState.Ok;
                        }
                        else
                        {
                            var execDt = jobStatus.GetDate("postponeuntil");
                            trigger.ExecDate =execDt;
                            trigger.ProcessNextExec = "Working";
                            trigger.ProcessState = FieldTriggerDefinition.ProcessState.Ok;
                        }
                    }
                    else
                    {
                        // A job found with an unlisted status is ProcessStopped. No job at all
                        // gives NoProcess, except that NoScheduleEntity from the schedule step is
                        // kept.
                        if (jobStatus != null)
                        {
                            trigger.ProcessState = FieldTriggerDefinition.ProcessState.ProcessStopped;
                        }
                        else if (trigger.ProcessState != FieldTriggerDefinition.ProcessState.NoScheduleEntity)
                        {
                            trigger.ProcessState = FieldTriggerDefinition.ProcessState.NoProcess;
                        }
                    }

                    // ProcessOk feeds ReloadCommandCanExecute, so only triggers that are not Ok
                    // can be reloaded.
                    trigger.ProcessOk = trigger.ProcessState == FieldTriggerDefinition.ProcessState.Ok;
                }

                // Scheduled and plugin triggers share one numbering, so one sort orders the whole
                // list.
                TriggersList = collection.OrderBy(t => t.Order).ToList();
                IsBusy = false;
            });

        }

        public IRaisableCommand AddTriggerCommand { get; set; }
        public void AddTriggerCommandExecute()
        {
            // The new trigger goes after the highest order: orders 0..4 give 5, and an empty list
            // gives 1.
            int currMax = TriggersList.Count > 0  ? TriggersList.Max(t => t.Order ) : 0;
            AppExtensions.NavigateForward(new TriggerPage(EntityList, currMax + 1, FieldTriggerDefinition.TriggerType.Plugin));
        }

        public IRaisableCommand AddScheduleCommand { get; set; }
        public void AddScheduleCommandExecute()
        {
            int currMax = TriggersList.Count > 0 ? TriggersList.Max(t => t.Order) : 0;
            AppExtensions.NavigateForward(new TriggerPage(EntityList, currMax + 1, FieldTriggerDefinition.TriggerType.Scheduled));
        }

        public IRaisableCommand UpdateTriggerCommand { get; set; }
        public void UpdateTriggerCommandExecute()
        {
            AppExtensions.NavigateForward(new TriggerPage(SelectedTrigger, EntityList));
        }
        public bool UpdateTriggerCommandCanExecute()
        {
            return SelectedTrigger != null;
        }

        public IRaisableCommand DeleteTriggerCommand { get; set; }
        /// <summary>
        /// Only asks for confirmation. The delete request is sent from DeleteTriggerWindow_Closed,
        /// and only when the first button was pressed.
        /// </summary>
        public void DeleteTriggerCommandExecute()
        {
            MyWindow win = new MyWindow() { Height = 160, Width = 400, Title = "Warning" };
            win.Content = new UiMessage(CrmMessageType.Info, string.Format("You are about to delete '{0}' Trigger\nContinue ?", SelectedTrigger.Name), "Continue", "Cancel", win);
            win.Closed += new EventHandler(DeleteTriggerWindow_Closed);
            win.Show();
        }
        public bool DeleteTriggerCommandCanExecute()
        {
            return SelectedTrigger != null;
        }
        /// <summary>
        /// Completes the request and reloads, so the list is rebuilt from the server rather than
        /// edited locally.
        /// </summary>
        public void DeleteTriggerCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;
                ((IOrganizationService)ls[0]).EndExecute(result);
                RetrieveAllTriggersCommand.Execute(null);
            });
        }
        /// <summary>
        /// The trigger that is selected when the window closes is the one deleted.
        /// </summary>
        void DeleteTriggerWindow_Closed(object sender, EventArgs e)
        {
            MyWindow win = sender as MyWindow;
            if (win != null && win.DialogResult == true && win.DialogResult != null)
            {
                UiMessage ui = (win.Content) as UiMessage;
                if (ui != null && ui.ViewModel.DialogResult == UiMessageDialogResult.Button1)
                {
                    IsBusy = true;
                    QueryFactory.ExecuteQuery(AppExtensions.GetDeleteTriggerRequest(SelectedTrigger), DeleteTriggerCommandCompleted, null);
                }
            }
        }

        public IRaisableCommand ActivateTriggerCommand { get; set; }
        /// <summary>
        /// Plugin triggers can always be activated. Scheduled triggers must be inactive, and a
        /// one-off schedule also needs its start date still in the future. For example, an inactive
        /// one-off trigger due yesterday stays disabled.
        /// </summary>
        public bool ActivateTriggerCommandCanExecute()
        {
            return (SelectedTrigger != null
                            && (SelectedTrigger.TriggerType == FieldTriggerDefinition.TriggerType.Plugin
                                || (SelectedTrigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled
                                    && !SelectedTrigger.IsPeriodic
                                    && !SelectedTrigger.Active
                                    && SelectedTrigger.StartDate.ToLocalTime() > DateTime.Now.ToLocalTime())
                                || (SelectedTrigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled
                                    && SelectedTrigger.IsPeriodic
                                    && !SelectedTrigger.Active)));
        }
        public void ActivateTriggerCommandExecute()
        {
            
            IsBusy = true;
            // The true passed as state tells UpdateActivenessTriggerCommandCompleted that this was
            // an activation.
            QueryFactory.ExecuteQuery(AppExtensions.GetUpdateActivenessTriggerRequest(SelectedTrigger, true), UpdateActivenessTriggerCommandCompleted, true);
        }

        public IRaisableCommand DeactivateTriggerCommand { get; set; }
        /// <summary>
        /// Deactivation is offered for any selection, active or not.
        /// </summary>
        public bool DeactivateTriggerCommandCanExecute()
        {
            return SelectedTrigger != null;
        }
        public void DeactivateTriggerCommandExecute()
        {
            IsBusy = true;
            QueryFactory.ExecuteQuery(AppExtensions.GetUpdateActivenessTriggerRequest(SelectedTrigger, false), UpdateActivenessTriggerCommandCompleted, false);
        }

        public IRaisableCommand ImportCommand { get; set; }
        /// <summary>
        /// Import is offered even when no triggers are loaded.
        /// </summary>
        public bool ImportCommandCanExecute()
        {
            return true;
        }
        public void ImportCommandExecute()
        {
            // The window height follows the host's current height less 100. A confirmed import
            // reloads the whole chain from the entity query.
            MyWindow win = new MyWindow() { Title = "Import triggers", Width = 600, Height = Application.Current.Host.Content.ActualHeight - 100 };
            win.Content = new XportPage(win,true, TriggersList);
            win.Closed += (sender, args) =>
            {
                MyWindow mw = sender as MyWindow;
                if (mw != null && mw.DialogResult == true && mw.DialogResult != null)
                {
                    IsBusy = true;
                    RetrieveAllEntitiesCommand.Execute(null);
                }
            };
            win.Show();
        }

        public IRaisableCommand ExportCommand { get; set; }
        public bool ExportCommandCanExecute()
        {
            return TriggersList != null && TriggersList.Count > 0;
        }
        /// <summary>
        /// Export shows the current list; closing the window changes nothing here.
        /// </summary>
        public void ExportCommandExecute()
        {
            MyWindow win = new MyWindow() { Title = "Export triggers", Width = 600, Height = Application.Current.Host.Content.ActualHeight - 100 };
            win.Content = new XportPage(win, false, TriggersList);
            win.Show();
        }

        public IRaisableCommand ReloadCommand { get; set; }
        public bool ReloadCommandCanExecute()
        {
            return SelectedTrigger != null && !SelectedTrigger.ProcessOk;
        }
        /// <summary>
        /// Stopped or missing processes go through RestartProcessCommand, and a missing schedule
        /// record through ResetScheduleTriggerCommand. Other states do nothing.
        /// </summary>
        public void ReloadCommandExecute()
        {
            if (SelectedTrigger != null)
            {
                switch (SelectedTrigger.ProcessState)
                {
                    case FieldTriggerDefinition.ProcessState.ProcessStopped:
                        RestartProcessCommand.Execute(null);
                        break;
                    case FieldTriggerDefinition.ProcessState.NoProcess:
                        RestartProcessCommand.Execute(null);
                        break;
                    case FieldTriggerDefinition.ProcessState.NoScheduleEntity:
                        ResetScheduleTriggerCommand.Execute(null);
                        break;
                }
            }
        }

        public IRaisableCommand RestartProcessCommand { get; set; }
        /// <summary>
        /// Needs a linked schedule record, whose ScheduleId is set by
        /// GetScheduledTriggersEntitiesCompleted. It sends the request built by
        /// GetDeleteTriggerScheduleRequest and reloads the triggers when that returns.
        /// </summary>
        public void RestartProcessCommandExecute()
        {
            if (SelectedTrigger != null && SelectedTrigger.ScheduleId != Guid.Empty)
            {
                IsBusy = true;
                QueryFactory.ExecuteQuery(AppExtensions.GetDeleteTriggerScheduleRequest(SelectedTrigger), RestartProcessCommandCompleted);
            }
        }
        public void RestartProcessCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                RetrieveAllTriggersCommand.Execute(null);
            });
        }

        public IRaisableCommand ResetScheduleTriggerCommand { get; set; }
        /// <summary>
        /// Sends the request built by GetCreateTriggerScheduleRequest for the selected trigger,
        /// then reloads so the new schedule record gets linked.
        /// </summary>
        public void ResetScheduleTriggerCommandExecute()
        {
            if (SelectedTrigger != null)
            {
                IsBusy = true;
                QueryFactory.ExecuteQuery(AppExtensions.GetCreateTriggerScheduleRequest(SelectedTrigger), ResetScheduledTriggerCommandCompleted);
            }
        }
        public void ResetScheduledTriggerCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                RetrieveAllTriggersCommand.Execute(null);
            });
        }

        public IRaisableCommand RetrieveCurrentSolutionCommand { get; set; }
        public void RetrieveCurrentSolutionCommandExecute()
        {
            QueryFactory.ExecuteQuery(AppExtensions.GetCurrentSolution(), RetrieveCurrentSolutionCommandCompleted);
            IsBusy = true;
        }
        /// <summary>
        /// Takes the first returned record as the current solution. When none comes back, the chain
        /// goes no further, so plugins and triggers are not loaded.
        /// </summary>
        public void RetrieveCurrentSolutionCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;
                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                EntityCollection collection = (EntityCollection)response.Results[0].Value;
                if (collection.Entities.Count > 0)
                {
                    CurrentSolutionId = collection.Entities[0].Id;
                    CurrentSolutionName = collection.Entities[0].GetAttributeValue<string>("uniquename");
                    CurrentSolutionVersion = collection.Entities[0].GetAttributeValue<string>("version");
                    RetrieveAllPluginsMessagesCommand.Execute(null);
                }
            });
        }

        public IRaisableCommand RetrieveAllPluginsMessagesCommand { get; set; }
        public void RetrieveAllPluginsMessagesCommandExecute()
        {
            QueryFactory.ExecuteQuery(AppExtensions.GetAllPluginsMessages(), RetrieveAllPluginsMessagesCommandCompleted);
            IsBusy = true;
        }
        /// <summary>
        /// Every message record is wrapped and kept in _crmMessages, replacing the previous list,
        /// before plugin types are queried.
        /// </summary>
        public void RetrieveAllPluginsMessagesCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;
                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                EntityCollection collection = (EntityCollection)response.Results[0].Value;
                _crmMessages = new List<PluginMessage>();
                foreach (var entity in collection.Entities)
                {
                    _crmMessages.Add(new PluginMessage(entity));
                }
                RetrieveAllPluginsCommand.Execute(null);
            });
        }

        public IRaisableCommand RetrieveAllPluginsCommand { get; set; }
        public void RetrieveAllPluginsCommandExecute()
        {
            QueryFactory.ExecuteQuery(AppExtensions.GetAllPlugins(), RetrieveAllPluginsCommandExecuteCompleted);
            IsBusy = true;
        }
        /// <summary>
        /// Plugins is rebuilt from the returned records, and the next query asks for the steps of
        /// exactly these type ids.
        /// </summary>
        public void RetrieveAllPluginsCommandExecuteCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;
                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                EntityCollection collection = (EntityCollection)response.Results[0].Value;

                Plugins = (from entity in collection.Entities select new PluginType(entity)).ToList();
                RetrieveAllPluginsStepsCommand.Execute(null);
            });
        }

        public IRaisableCommand RetrieveAllPluginsStepsCommand { get; set; }
        public void RetrieveAllPluginsStepsCommandExecute()
        {
            QueryFactory.ExecuteQuery(AppExtensions.GetAllPluginsSteps(Plugins.Select(p => (object)p.Id)), RetrieveAllPluginsStepsCommandCompleted);
            IsBusy = true;
        }
        /// <summary>
        /// Each step joins the Steps of the plugin type named by its plugintypeid reference, so
        /// Plugins must already hold that type.
        /// </summary>
        public void RetrieveAllPluginsStepsCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;
                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                EntityCollection collection = (EntityCollection)response.Results[0].Value;

                foreach (var entity in collection.Entities)
                {
                    Guid parentId = entity.GetAttributeValue<EntityReference>("plugintypeid").Id;
                    PluginType parent = Plugins.FirstOrDefault(p => p.Id == parentId);
                    var step = new PluginStep(entity, parent, EntityList);
                    parent.Steps.Add(step);
                }

                RetrieveAllPluginsImagesCommand.Execute(null);
            });
        }

        public IRaisableCommand RetrieveAllPluginsImagesCommand { get; set; }
        /// <summary>
        /// Flattens the step ids of all plugin types into one list for the image query; for
        /// example, two types with 3 and 2 steps give 5 ids.
        /// </summary>
        public void RetrieveAllPluginsImagesCommandExecute()
        {
            var tempIds = Plugins.Select(p => p.Steps.Select(s => (object)s.Id));
            var parentIds = new List<object>();
            foreach (var ids in tempIds)
                parentIds.AddRange(ids);

            QueryFactory.ExecuteQuery(AppExtensions.GetAllPluginsImages(parentIds), RetrieveAllPluginsImagesCommandCompleted);
            IsBusy = true;
        }
        /// <summary>
        /// Attaches the images, splits steps into global and custom groups and sets CustomPlugins.
        /// The buttons and background are set from the active group, and then the chain moves on to
        /// the triggers.
        /// </summary>
        public void RetrieveAllPluginsImagesCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                EntityCollection collection = (EntityCollection)response.Results[0].Value;

                foreach (var entity in collection.Entities)
                {
                    Guid parentId = entity.GetAttributeValue<EntityReference>("sdkmessageprocessingstepid").Id;
                    PluginStep parent = null;
                    // The owning step is searched for across all plugin types; if several match,
                    // the last one found wins.
                    foreach (var p in Plugins)
                    {
                        var ticks = p.Steps.Where(s => s.Id == parentId);
                        if (ticks.Count() > 0)
                            parent = ticks.First();
                    }
                    var image = new PluginImage(entity);
                    parent.Images.Add(image);
                }

                _initialPluginSteps = new List<PluginStep>();
                _customPluginSteps = new List<PluginStep>();

                foreach (var p in Plugins)
                {
                    _initialPluginSteps.AddRange(p.Steps.Where(s => !s.IsCustom));
                    _customPluginSteps.AddRange(p.Steps.Where(s => s.IsCustom));
                }

                // Custom mode is read purely from existing steps: one custom step is enough.
                CustomPlugins = _customPluginSteps.Count > 0;

                // Only the active group drives the buttons. With any disabled step, Enable shows
                // and Disable hides; otherwise it is the reverse.
                if (CustomPlugins)
                {
                    bool customStepsDisabled = _customPluginSteps.Any(p=>p.State == PluginStepState.Disabled);
                    ShowDisablePluginsButton = !customStepsDisabled;
                    ShowEnablePluginsButton = customStepsDisabled;
                }
                else
                {
                    bool initialStepsDisabled = _initialPluginSteps.Any(p => p.State == PluginStepState.Disabled);
                    ShowDisablePluginsButton = !initialStepsDisabled;
                    ShowEnablePluginsButton = initialStepsDisabled;
                }

                _pluginCreationEntities = new List<EntityMetadata>();
                // The entities that current custom steps filter on. The repair prompt uses this
                // list to recreate custom steps without going through the manage dialog.
                _pluginCreationEntities = EntityList.Where(e => _customPluginSteps.Select(s => s.FilterEntity).Contains(e.LogicalName)).ToList();

                bool disabledStepsExist = CustomPlugins ? _customPluginSteps.Any(p => p.State == PluginStepState.Disabled) : _initialPluginSteps.Any(p => p.State == PluginStepState.Disabled);

                PageBackGround = new SolidColorBrush() {Color = disabledStepsExist ? ExtraUtilities.ConvertFromHtml("#FFFF8585") : Statics.Statics.MainBackground};

                RetrieveAllTriggersCommand.Execute(null);
            });
        }

        public IRaisableCommand EnableAllPluginsCommand { get; set; }
        /// <summary>
        /// Enabling starts at once, while disabling asks for confirmation first.
        /// </summary>
        public void EnableAllPluginsCommandExecute()
        {
            IsBusy = true;
            ChangeAllPluginsState(true);
        }

        public IRaisableCommand DisableAllPluginsCommand { get; set; }
        public void DisableAllPluginsCommandExecute()
        {
            MyWindow win = new MyWindow() { Height = 160, Width = 400, Title = "Warning" };
            win.Content = new UiMessage(CrmMessageType.Info, "You are about to suspend EasyPlugins Execution\nContinue ?", "Continue", "Cancel", win);
            win.Closed += new EventHandler(DisableAllPluginsWindow_Closed);
            win.Show();
        }
        /// <summary>
        /// Only the first button on a confirmed window starts the bulk disable.
        /// </summary>
        void DisableAllPluginsWindow_Closed(object sender, EventArgs e)
        {
            MyWindow win = sender as MyWindow;
            if (win.DialogResult != null && win.DialogResult == true)
            {
                if ((win.Content as UiMessage).ViewModel.DialogResult == UiMessageDialogResult.Button1)
                {
                    IsBusy = true;
                    ChangeAllPluginsState(false);
                }
            }
        }
        public IRaisableCommand MoveTopCommand { get; set; }
        /// <summary>
        /// The selected trigger takes order 0, and the others are renumbered from 1 upward in their
        /// current order. All triggers are then saved one by one.
        /// </summary>
        public void MoveTopCommandExecute()
        {
            IsBusy = true;
            _tempTriggers = new List<FieldTrigger>();
            SelectedTrigger.Order = 0;
            int currentOrder = 0;
            foreach (var trigger in TriggersList.Where(t => t != SelectedTrigger).OrderBy(t => t.Order))
            {
                // The renumbering skips the slot that the selected trigger now holds.
                if (currentOrder == SelectedTrigger.Order)
                    currentOrder++;
                trigger.Order = currentOrder++;
            }
            _tempTriggers.AddRange(TriggersList);
            UpdateTriggerOrders();
        }

        /// <summary>
        /// Compares against the list's first item, so it relies on TriggersList being sorted by
        /// Order, as the load path sorts it.
        /// </summary>
        public bool MoveTopCommandCanExecute()
        {
            return SelectedTrigger != null && TriggersList.Count > 0 && TriggersList.FirstOrDefault() != SelectedTrigger;
        }

        public IRaisableCommand MoveUpCommand { get; set; }
        /// <summary>
        /// Example with A=0, B=1, C=2 and C selected: C becomes 1 and A keeps 0. The counter
        /// reaches 1 at B and skips it, so B gets 2, giving the order A, C, B.
        /// </summary>
        public void MoveUpCommandExecute()
        {
            IsBusy = true;
            _tempTriggers = new List<FieldTrigger>();
            SelectedTrigger.Order = SelectedTrigger.Order - 1;
            int currentOrder = 0;
            foreach (var trigger in TriggersList.Where(t => t != SelectedTrigger).OrderBy(t => t.Order))
            {
                if (currentOrder == SelectedTrigger.Order)
                    currentOrder++;
                trigger.Order = currentOrder++;
            }
            _tempTriggers.AddRange(TriggersList);
            UpdateTriggerOrders();
        }
        public bool MoveUpCommandCanExecute()
        {
            return SelectedTrigger != null && TriggersList.Count > 0 && TriggersList.FirstOrDefault() != SelectedTrigger;
        }

        public IRaisableCommand MoveDownCommand { get; set; }
        /// <summary>
        /// Example with A=0, B=1, C=2 and A selected: A becomes 1, B is the first of the others and
        /// gets 0, and the counter then hits 1 and skips to 2 for C, giving the order B, A, C.
        /// </summary>
        public void MoveDownCommandExecute()
        {
            IsBusy = true;
            _tempTriggers = new List<FieldTrigger>();
            SelectedTrigger.Order = SelectedTrigger.Order + 1;
            int currentOrder = 0;
            foreach (var trigger in TriggersList.Where(t => t != SelectedTrigger).OrderBy(t => t.Order))
            {
                if (currentOrder == SelectedTrigger.Order)
                    currentOrder++;
                trigger.Order = currentOrder++;
            }
            _tempTriggers.AddRange(TriggersList);
            UpdateTriggerOrders();
        }
        public bool MoveDownCommandCanExecute()
        {
            return SelectedTrigger != null && TriggersList.Count > 0 && TriggersList.LastOrDefault() != SelectedTrigger;
        }

        public IRaisableCommand MoveBottomCommand { get; set; }
        /// <summary>
        /// The selected trigger takes Count - 1, and the others fill 0 to Count - 2 in their
        /// current order.
        /// </summary>
        public void MoveBottomCommandExecute()
        {
            IsBusy = true;
            _tempTriggers = new List<FieldTrigger>();
            SelectedTrigger.Order = TriggersList.Count - 1;
            int currentOrder = 0;
            foreach (var trigger in TriggersList.Where(t => t != SelectedTrigger).OrderBy(t => t.Order))
            {
                if (currentOrder == SelectedTrigger.Order)
                    currentOrder++;
                trigger.Order = currentOrder++;
            }
            _tempTriggers.AddRange(TriggersList);
            UpdateTriggerOrders();
        }
        public bool MoveBottomCommandCanExecute()
        {
            return SelectedTrigger != null && TriggersList.Count > 0 && TriggersList.LastOrDefault() != SelectedTrigger;
        }
        #endregion Commands


        /// <summary>
        /// Handles one step per call. It collects the active group's steps that are in the opposite
        /// state and not already processing, flags the first one and sends its request. The
        /// callback records the new state and calls back in. When nothing is left the buttons swap
        /// and the background follows; after enabling, for example, Disable shows and the main
        /// background returns.
        /// </summary>
        public void ChangeAllPluginsState(bool enable)
        {
            var pluginSteps = new List<PluginStep>();
            foreach (var type in Plugins)
            {
                if (CustomPlugins)
                {
                    pluginSteps.AddRange(type.Steps.Where(s => s.IsCustom && s.State == (enable ? PluginStepState.Disabled : PluginStepState.Enabled) && !s.Processing));
                }else
                {
                    pluginSteps.AddRange(type.Steps.Where(s => !s.IsCustom && s.State == (enable ? PluginStepState.Disabled : PluginStepState.Enabled) && !s.Processing));
                }
            }
            if (pluginSteps.Any())
            {
                var step = pluginSteps.First();
                step.Processing = true;
                if (enable)
                {
                    QueryFactory.ExecuteQuery(AppExtensions.GetEnablePluginRequest(step), EnablePluginCommandExecuteCompleted, step);
                }
                else
                {
                    QueryFactory.ExecuteQuery(AppExtensions.GetDisablePluginRequest(step), DisablePluginCommandExecuteCompleted, step);
                }

            }
            else
            {
                IsBusy = false;
                ShowEnablePluginsButton = !enable;
                ShowDisablePluginsButton = enable;
                PageBackGround = new SolidColorBrush() { Color = enable ? Statics.Statics.MainBackground : ExtraUtilities.ConvertFromHtml("#FFFF8585") };
            }
        }
        /// <summary>
        /// Setting the step's State before recursing is what drops it from the next selection.
        /// Without it the same step would be sent again.
        /// </summary>
        public void EnablePluginCommandExecuteCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                var step = ls[1] as PluginStep;
                step.Processing = false;
                step.State = PluginStepState.Enabled;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                ChangeAllPluginsState(true);
            });


        }

        public void DisablePluginCommandExecuteCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                var step = ls[1] as PluginStep;
                step.Processing = false;
                step.State = PluginStepState.Disabled;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                ChangeAllPluginsState(false);
            });
        }

        /// <summary>
        /// Activating a scheduled trigger flagged ProcessToUpdate whose process is Ok restarts that
        /// process, and the restart reloads afterwards. Every other case reloads directly.
        /// </summary>
        public void UpdateActivenessTriggerCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                // The activation flag passed as state: true for activate, false for deactivate.
                var wasActivated = ls[1] as bool?;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                if (wasActivated.Value && SelectedTrigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled && SelectedTrigger.ProcessToUpdate)
                {
                    if (SelectedTrigger.ProcessState == FieldTriggerDefinition.ProcessState.Ok)
                    {
                        RestartProcessCommand.Execute(null);
                    }
                    else
                    {
                        RetrieveAllTriggersCommand.Execute(null);
                    }
                }
                else
                {
                    RetrieveAllTriggersCommand.Execute(null);
                }
            });
        }

        /// <summary>
        /// Returns true when any trigger's rules XML contains a ResultType attribute with a quoted,
        /// letters-only value, matched ignoring case; for example, resulttype="String" matches. It
        /// also resets _upgradePool for UpgradeConfig to fill.
        /// </summary>
        public bool NeedsUpgrade(EntityCollection triggersCollection)
        {
            _upgradePool = new Dictionary<Guid, bool>();
            bool ret = false;

            var regex = new System.Text.RegularExpressions.Regex("ResultType(?<ok>=\\\"[a-zA-Z]+\\\")", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);
            foreach (var entity in triggersCollection.Entities)
            {
                var rulesXml = entity.GetString(FieldTriggerDefinition.Columns.RulesXml);
                var matches = regex.IsMatch(rulesXml);
                if (matches)
                {
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Renames each match while keeping its value through group 1; for example,
        /// ResultType="Double" becomes ReturnType="Double". Every changed trigger is queued in
        /// _upgradePool as unsaved, and all updates are sent at once rather than serially. Returns
        /// whether anything changed.
        /// </summary>
        public bool UpgradeConfig(EntityCollection triggersCollection)
        {
            bool ret = false;
            var regex = new System.Text.RegularExpressions.Regex("ResultType(?<ok>=\\\"[a-zA-Z]+\\\")", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);
            foreach (var entity in triggersCollection.Entities)
            {
                var rulesXml = entity.GetString(FieldTriggerDefinition.Columns.RulesXml);
                var matches = regex.IsMatch(rulesXml);
                if (matches)
                {
                    ret = true;
                    _upgradePool.Add(entity.Id, false);
                    entity[FieldTriggerDefinition.Columns.RulesXml] = regex.Replace(rulesXml, "ReturnType$1");
                }
            }
            if (ret)
            {
                foreach (var trigger in _upgradePool.Select(upgrd => triggersCollection.Entities.FirstOrDefault((t => t.Id == upgrd.Key))))
                {
                    QueryFactory.ExecuteQuery(AppExtensions.GetUpdateEntityTriggerRequest(trigger), UpgradeTriggerCompleted, trigger);
                }
            }
            return ret;
        }

        /// <summary>
        /// Marks the saved trigger as done. The reload happens only when the last outstanding
        /// update returns, whatever order the updates complete in.
        /// </summary>
        public void UpgradeTriggerCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                var trigger = ls[1] as Entity;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                _upgradePool[trigger.Id] = true;

                if (_upgradePool.Count(u => u.Value == false) == 0)
                {
                    RetrieveAllTriggersCommand.Execute(null);
                }
            });
        }

        /// <summary>
        /// Returns true when the orders are not a permutation of 0..n-1, that is, when some value
        /// from 0 to n-1 is not held by exactly one trigger. For example, {0, 2, 1} passes, while
        /// {1, 2, 3} fails because no trigger has 0. An empty list passes.
        /// </summary>
        public bool UpdateOrders(IEnumerable<FieldTrigger> triggers)
        {
            Dictionary<int, List<Guid>> orderIds = new Dictionary<int, List<Guid>>();
            for (int i = 0; i < triggers.Count(); i++)
            {
                if (triggers.Count(t => t.Order == i) != 1)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Saves the first queued trigger. UpdateTriggerOrderCompleted removes it and calls back
        /// in, so saves run one at a time, and the final empty check reloads the triggers.
        /// </summary>
        public void UpdateTriggerOrders()
        {
            if (_tempTriggers.Count > 0)
            {
                FieldTrigger trigger = _tempTriggers.FirstOrDefault();
                QueryFactory.ExecuteQuery(AppExtensions.GetSaveTriggerRequest(trigger), UpdateTriggerOrderCompleted, trigger);
            }
            else
            {
                RetrieveAllTriggersCommand.Execute(null);
            }
        }
        /// <summary>
        /// Removal is by reference: the trigger passed as state is the same object that was queued.
        /// </summary>
        public void UpdateTriggerOrderCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                var triggerToRm = ls[1] as FieldTrigger;
                _tempTriggers.Remove(triggerToRm);
                UpdateTriggerOrders();
            });
        }

        /// <summary>
        /// Builds the same plans as win_Closed, but the mode comes from the current CustomPlugins.
        /// Custom creation uses _pluginCreationEntities from the load, that is, the entities
        /// already covered by custom steps.
        /// </summary>
        void fixPluginsWindow_Closed(object sender, EventArgs e)
        {
            MyWindow win = sender as MyWindow;
            if (win.DialogResult == true && win.DialogResult != null)
            {
                if ((win.Content as UiMessage).ViewModel.DialogResult == UiMessageDialogResult.Button1)
                {
                    _pluginsExecutionPlan = new List<PluginsOperation>();
                    if (CustomPlugins)
                    {
                        _pluginsExecutionPlan.Add(PluginsOperation.DisableInitialsPlugins);
                        _pluginsExecutionPlan.Add(PluginsOperation.DeleteCustomImages);
                        _pluginsExecutionPlan.Add(PluginsOperation.DeleteCustomsPlugins);
                        _pluginsExecutionPlan.Add(PluginsOperation.CreateCustomsPlugins);
                        pluginsFix_Execute();
                    }
                    else
                    {
                        _pluginsExecutionPlan.Add(PluginsOperation.DeleteCustomImages);
                        _pluginsExecutionPlan.Add(PluginsOperation.DeleteCustomsPlugins);
                        _pluginsExecutionPlan.Add(PluginsOperation.EnableInitialsPlugins);
                        pluginsFix_Execute();
                    }
                }
                else
                {
                    // Declining the fix loads the triggers without asking again.
                    _pluginsFixDeclined = true;
                    RetrieveAllTriggersCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// In global mode every plugin type must have exactly one enabled step. In either mode, an
        /// IsOk step from the inactive group calls for a fix. Then, for each known type name,
        /// global mode needs exactly one IsOk global step with one image, and custom mode needs at
        /// least one IsOk custom step with one image. Types with other names get only the first
        /// checks.
        /// </summary>
        public bool PluginsNeedsFix()
        {
            foreach (var pluginType in Plugins)
            {
                if (!CustomPlugins)
                {
                    if (pluginType.Steps.Count(p => p.State == PluginStepState.Enabled) != 1)
                        return true;
                }
                if (pluginType.Steps.Count(s => s.IsOk && s.IsCustom != CustomPlugins) > 0)
                    return true;

                switch (pluginType.Name)
                {
                    case "EasyPlugins.AsynchronousPostCreateStep":
                        {
                            if (!CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && !s.IsCustom && s.Images.Count == 1) != 1)
                                    return true;
                            }
                            if (CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && s.IsCustom && s.Images.Count == 1) == 0)
                                    return true;
                            }
                            break;
                        }
                    case "EasyPlugins.AsynchronousPostUpdateStep":
                        {
                            if (!CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && !s.IsCustom && s.Images.Count == 1) != 1)
                                    return true;
                            }
                            if (CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && s.IsCustom && s.Images.Count == 1) == 0)
                                    return true;
                            }
                            break;
                        }
                    case "EasyPlugins.AsynchronousPostDeleteStep":
                        {
                            if (!CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && !s.IsCustom && s.Images.Count == 1) != 1)
                                    return true;
                            }
                            if (CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && s.IsCustom && s.Images.Count == 1) == 0)
                                    return true;
                            }
                            break;
                        }
                    case "EasyPlugins.SynchronousPostCreateStep":
                        {
                            if (!CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && !s.IsCustom && s.Images.Count == 1) != 1)
                                    return true;
                            }
                            if (CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && s.IsCustom && s.Images.Count == 1) == 0)
                                    return true;
                            }
                            break;
                        }
                    case "EasyPlugins.SynchronousPostDeleteStep":
                        {
                            if (!CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && !s.IsCustom && s.Images.Count == 1) != 1)
                                    return true;
                            }
                            if (CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && s.IsCustom && s.Images.Count == 1) == 0)
                                    return true;
                            }
                            break;
                        }
                    case "EasyPlugins.SynchronousPreCreateStep":
                        {
                            if (!CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && !s.IsCustom && s.Images.Count == 1) != 1)
                                    return true;
                            }
                            if (CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && s.IsCustom && s.Images.Count == 1) == 0)
                                    return true;
                            }
                            break;
                        }
                    case "EasyPlugins.SynchronousPreUpdateStep":
                        {
                            if (!CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && !s.IsCustom && s.Images.Count == 1) != 1)
                                    return true;
                            }
                            if (CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && s.IsCustom && s.Images.Count == 1) == 0)
                                    return true;
                            }
                            break;
                        }
                    case "EasyPlugins.SynchronousPreDeleteStep":
                        {
                            if (!CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && !s.IsCustom && s.Images.Count == 1) != 1)
                                    return true;
                            }
                            if (CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && s.IsCustom && s.Images.Count == 1) == 0)
                                    return true;
                            }
                            break;
                        }
                    // The only type checked for two images, matching the two images that
                    // pluginsFix_Execute creates for this step.
                    case "EasyPlugins.SynchronousPostUpdateStep":
                        {
                            if (!CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && !s.IsCustom && s.Images.Count == 2) != 1)
                                    return true;
                            }
                            if (CustomPlugins)
                            {
                                if (pluginType.Steps.Count(s => s.IsOk && s.IsCustom && s.Images.Count == 2) == 0)
                                    return true;
                            }
                            break;
                        }
                }
            }
            return false;
        }

        /// <summary>
        /// Dispatches the first plan entry. Each handler removes its own entry when done and calls
        /// back here, and an empty plan reloads the page from the entity query so that steps,
        /// images and triggers are read again.
        /// </summary>
        public void pluginsFix_Execute()
        {
            // Looked up by name on every call; CreateCustomsPlugins needs all three.
            PluginMessage createMessage = _crmMessages.FirstOrDefault(m => m.Name == "Create");
            PluginMessage updateMessage = _crmMessages.FirstOrDefault(m => m.Name == "Update");
            PluginMessage deleteMessage = _crmMessages.FirstOrDefault(m => m.Name == "Delete");
            if (_pluginsExecutionPlan.Count > 0)
            {
                PluginsOperation p = _pluginsExecutionPlan.First();
                switch (p)
                {
                    case PluginsOperation.EnableInitialsPlugins:
                        PluginsFix_EnableInitials();
                        break;
                    case PluginsOperation.DisableInitialsPlugins:
                        PluginsFix_DisableInitials();
                        break;
                    case PluginsOperation.DeleteCustomImages:
                        PluginsFix_DeleteCustomsImages();
                        break;
                    case PluginsOperation.DeleteCustomsPlugins:
                        PluginsFix_DeleteCustoms();
                        break;
                    case PluginsOperation.CreateCustomsPlugins:
                        {
                            // Nine steps per entity, each with its message and image specs and
                            // with Processing starting true. For example, three entities give 27
                            // items and 30 image specs, because the synchronous post-update step
                            // has two images.
                            _pluginCreationNames = new List<PluginCreationItem>();
                            foreach (var entityMetadataMetadata in _pluginCreationEntities)
                            {
                                _pluginCreationNames.Add(new PluginCreationItem()
                                {
                                    Name = "CustomPlugins.AsynchronousPostCreateStep",
                                    MessageId = createMessage.Id,
                                    Entity = entityMetadataMetadata,
                                    Processing = true,
                                    ImagesIds = new List<PluginCreationImageItem>() { new PluginCreationImageItem() { Post = true, PropertyName = "Id" } }
                                });
                                _pluginCreationNames.Add(new PluginCreationItem()
                                {
                                    Name = "CustomPlugins.AsynchronousPostDeleteStep",
                                    MessageId = deleteMessage.Id,
                                    Entity = entityMetadataMetadata,
                                    Processing = true,
                                    ImagesIds = new List<PluginCreationImageItem>() { new PluginCreationImageItem() { Post = false, PropertyName = "Target" } }
                                });
                                _pluginCreationNames.Add(new PluginCreationItem()
                                {
                                    Name = "CustomPlugins.AsynchronousPostUpdateStep",
                                    MessageId = updateMessage.Id,
                                    Entity = entityMetadataMetadata,
                                    Processing = true,
                                    ImagesIds = new List<PluginCreationImageItem>() { new PluginCreationImageItem() { Post = false, PropertyName = "Target" } }
                                });
                                _pluginCreationNames.Add(new PluginCreationItem()
                                {
                                    Name = "CustomPlugins.SynchronousPostCreateStep",
                                    MessageId = createMessage.Id,
                                    Entity = entityMetadataMetadata,
                                    Processing = true,
                                    ImagesIds = new List<PluginCreationImageItem>() { new PluginCreationImageItem() { Post = true, PropertyName = "Id" } }
                                });
                                _pluginCreationNames.Add(new PluginCreationItem()
                                {
                                    Name = "CustomPlugins.SynchronousPostDeleteStep",
                                    MessageId = deleteMessage.Id,
                                    Entity = entityMetadataMetadata,
                                    Processing = true,
                                    ImagesIds = new List<PluginCreationImageItem>() { new PluginCreationImageItem() { Post = false, PropertyName = "Target" } }
                                });
                                _pluginCreationNames.Add(new PluginCreationItem()
                                {
                                    Name = "CustomPlugins.SynchronousPostUpdateStep",
                                    MessageId = updateMessage.Id,
                                    Entity = entityMetadataMetadata,
                                    Processing = true,
                                    ImagesIds = new List<PluginCreationImageItem>() { new PluginCreationImageItem() { Post = false, PropertyName = "Target" }, new PluginCreationImageItem() { Post = true, PropertyName = "Target" } }
                                });
                                _pluginCreationNames.Add(new PluginCreationItem()
                                {
                                    Name = "CustomPlugins.SynchronousPreCreateStep",
                                    MessageId = createMessage.Id,
                                    Entity = entityMetadataMetadata,
                                    Processing = true,
                                    ImagesIds = new List<PluginCreationImageItem>() { new PluginCreationImageItem() { Post = true, PropertyName = "Id" } }
                                });
                                _pluginCreationNames.Add(new PluginCreationItem()
                                {
                                    Name = "CustomPlugins.SynchronousPreDeleteStep",
                                    MessageId = deleteMessage.Id,
                                    Entity = entityMetadataMetadata,
                                    Processing = true,
                                    ImagesIds = new List<PluginCreationImageItem>() { new PluginCreationImageItem() { Post = false, PropertyName = "Target" } }
                                });
                                _pluginCreationNames.Add(new PluginCreationItem()
                                {
                                    Name = "CustomPlugins.SynchronousPreUpdateStep",
                                    MessageId = updateMessage.Id,
                                    Entity = entityMetadataMetadata,
                                    Processing = true,
                                    ImagesIds = new List<PluginCreationImageItem>() { new PluginCreationImageItem() { Post = false, PropertyName = "Target" } }
                                });
                            }
                            // The creation run then advances itself through
                            // PluginsFix_CreateCustomsCompleted until every item is done or marked
                            // Error.
                            PluginsFix_CreateCustoms();
                            break;
                        }
                }
            }
            else
            {
                RetrieveAllEntitiesCommand.Execute(null);
            }

        }
        /// <summary>
        /// Enables one disabled global step per round trip. The callback marks the step Enabled so
        /// the next call picks the following one, and when none remain disabled the operation
        /// leaves the plan.
        /// </summary>
        public void PluginsFix_EnableInitials()
        {
            BusyContent = string.Format("Enabling global plugins...");
            var enabledSteps = _initialPluginSteps.Where(s => s.State == PluginStepState.Disabled);

            if (enabledSteps.Any())
            {
                PluginStep step = enabledSteps.First();
                step.Processing = true;
                QueryFactory.ExecuteQuery(AppExtensions.GetEnablePluginRequest(step), PluginsFix_EnableInitialsCompleted, step);
            }
            else
            {
                _pluginsExecutionPlan.Remove(PluginsOperation.EnableInitialsPlugins);
                pluginsFix_Execute();
            }

        }
        public void PluginsFix_EnableInitialsCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                var step = ls[1] as PluginStep;
                step.Processing = false;
                step.State = PluginStepState.Enabled;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                PluginsFix_EnableInitials();
            });
        }

        /// <summary>
        /// Mirror of PluginsFix_EnableInitials: disables one enabled global step per round trip
        /// until none remain, then leaves the plan.
        /// </summary>
        public void PluginsFix_DisableInitials()
        {
            BusyContent = string.Format("Disabling global plugins...");
            var enabledSteps = _initialPluginSteps.Where(s => s.State == PluginStepState.Enabled);

            if (enabledSteps.Any())
            {
                PluginStep step = enabledSteps.First();
                step.Processing = true;
                QueryFactory.ExecuteQuery(AppExtensions.GetDisablePluginRequest(step), PluginsFix_DisableInitialsCompleted, step);
            }
            else
            {
                _pluginsExecutionPlan.Remove(PluginsOperation.DisableInitialsPlugins);
                pluginsFix_Execute();
            }

        }
        public void PluginsFix_DisableInitialsCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                var step = ls[1] as PluginStep;
                step.Processing = false;
                step.State = PluginStepState.Disabled;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);

                PluginsFix_DisableInitials();
            });
        }

        public void PluginsFix_CreateCustoms()
        {
            BusyContent = string.Format("Preparing registration...");
            var notCreatedFilters = _pluginCreationNames.Where(c => !c.Error && c.FilterId == Guid.Empty);

            if (notCreatedFilters.Any())
            {
                var filter = notCreatedFilters.First();

                // The filter query is per entity and covers all known message ids, so one answer
                // can fill every item of that entity.
                QueryFactory.ExecuteQuery(
                    AppExtensions.GetPluginFilters(filter.Entity, _crmMessages.Select(m => m.Id)),
                    PluginsFix_CreateCustomsCompleted,
                    new Tuple<string, object>("F", filter)
                    );
            }
            else
            {
                var notCreatedSteps = _pluginCreationNames.Where(c => !c.Error && c.StepId == Guid.Empty);
                var logicalNames = new List<string>() { FieldTriggerDefinition.EntityName, ScheduledTriggerDefinition.EntityName };

                if (notCreatedSteps.Any())
                {
                    var step = notCreatedSteps.First();
                    // The busy text names the entity, except for the two trigger entities, which
                    // are shown as internal.
                    BusyContent = string.Format("Registering {0}...", logicalNames.Contains(step.Entity.LogicalName) ? "internal plugin" : step.Entity.LogicalName);
                    QueryFactory.ExecuteQuery(AppExtensions.GetCreateEntity(step.ToStepEntity(Plugins, CurrentSolutionId, CurrentSolutionVersion, step.Name)),
                        PluginsFix_CreateCustomsCompleted,
                        new Tuple<string, object>("S", step)
                        );
                }
                else
                {
                    var notCreatedImages = _pluginCreationNames.Where(c => !c.Error && c.ImagesIds.Count(i => i.ImageId == Guid.Empty) > 0);
                    if (notCreatedImages.Any())
                    {
                        var image = notCreatedImages.First();
                        // One image per request: the first unsaved image of the first item that
                        // still has one.
                        var futureImage = image.ImagesIds.Where(i => i.ImageId == Guid.Empty).First();
                        BusyContent = string.Format("Registering {0} image...", logicalNames.Contains(image.Entity.LogicalName) ? "internal" : image.Entity.LogicalName);
                        QueryFactory.ExecuteQuery(AppExtensions.GetCreateEntity(image.ToImageEntity(futureImage, CurrentSolutionId, CurrentSolutionVersion)), PluginsFix_CreateCustomsCompleted,
                            new Tuple<string, object>("I", futureImage)
                            );
                    }
                    else
                    {
                        // Only items whose filter was found are updated, and the Updated flag
                        // marks them done.
                        var notUpdatedSteps = _pluginCreationNames.Where(c => !c.Error && !c.Updated && c.FilterId != Guid.Empty);
                        if (notUpdatedSteps.Any())
                        {
                            var st = notUpdatedSteps.First();
                            BusyContent = string.Format("Completing {0} registration...", logicalNames.Contains(st.Entity.LogicalName) ? "internal plugin" : st.Entity.LogicalName);
                            QueryFactory.ExecuteQuery(AppExtensions.GetUpdatePluginStepFilterRequest(st),
                                PluginsFix_CreateCustomsCompleted,
                                new Tuple<string, object>("SU", st));
                        }
                        else
                        {
                            // All phases are complete for every item not marked Error.
                            _pluginsExecutionPlan.Remove(PluginsOperation.CreateCustomsPlugins);
                            pluginsFix_Execute();
                        }
                    }
                }
            }
        }
        public void PluginsFix_CreateCustomsCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);
                var data = ls[1] as Tuple<string, object>;
                
                // Caches each returned filter once by id and gives its id to every waiting item
                // with the same entity type code and message.
                if (data.Item1 == "F")
                {
                    PluginCreationItem filter = data.Item2 as PluginCreationItem;

                    EntityCollection collection = (EntityCollection)response.Results[0].Value;
                    foreach (var entity in collection.Entities)
                    {
                        PluginFilter fil = new PluginFilter()
                                               {Id = entity.Id, EntityTypeCode = filter.Entity.ObjectTypeCode.Value, MessageId = ((EntityReference) entity["sdkmessageid"]).Id};
                        if(!_crmFilters.Select(f=>f.Id).Contains(fil.Id))
                            _crmFilters.Add(fil);
                        foreach (var item in _pluginCreationNames.Where(p => p.Entity.ObjectTypeCode.Value == fil.EntityTypeCode && p.MessageId == fil.MessageId && p.FilterId == Guid.Empty))
                        {
                            item.FilterId = fil.Id;
                        }
                    }
                    // Fewer than three filters means some of Create, Update or Delete is missing
                    // for the entity. If only Create and Update come back, for example, the text
                    // reads that (Delete) trigger is not supported. All items of the entity are
                    // marked Error, which also takes them out of the filter phase.
                    if (collection.Entities.Count < 3)
                    {
                        var availableMessages = collection.Entities.Select(e => (e.GetAttributeValue<EntityReference>("sdkmessageid") == null)? string.Empty:  e.GetAttributeValue<EntityReference>("sdkmessageid").Name).Distinct();
                        var neededMessages = new List<string>() { "Create", "Update", "Delete" };
                        var unavailableMessages = neededMessages.Where(m => !availableMessages.Contains(m));
                        var errmsg = string.Format("({0}) trigger{1} {2} not supported for {3} entity", string.Join(", ", unavailableMessages), unavailableMessages.Count() > 1 ? "s" : "", unavailableMessages.Count() > 1 ? "are" : "is", filter.Entity.LogicalName);

                        foreach (var p in _pluginCreationNames.Where(p=>p.Entity.ObjectTypeCode == filter.Entity.ObjectTypeCode))
                        {
                            p.Error = true;
                            p.ErrorText = errmsg;
                        }

                        MessageBox.Show(errmsg);
                    }

                }

                if (data.Item1 == "S")
                {
                    PluginCreationItem step = data.Item2 as PluginCreationItem;
                    // The id in the create response is the new record's id, so later phases treat
                    // this step as created.
                    step.StepId = (Guid)response["id"];
                }
                if (data.Item1 == "SU")
                {
                    PluginCreationItem step = data.Item2 as PluginCreationItem;
                    step.Updated = true;
                }
                if (data.Item1 == "I")
                {
                    PluginCreationImageItem image = data.Item2 as PluginCreationImageItem;
                    // Same for an image: once ImageId is set, the image phase moves on to the next
                    // unsaved one.
                    image.ImageId = (Guid)response["id"];
                }
                PluginsFix_CreateCustoms();
            });
        }

        /// <summary>
        /// Deletes custom steps one per round trip. The callback sets _deleted, which takes the
        /// step out of the next selection.
        /// </summary>
        public void PluginsFix_DeleteCustoms()
        {
            var deletedSteps = _customPluginSteps.Where(s => !s._deleted);
            var logicalNames = new List<string>() { FieldTriggerDefinition.EntityName, ScheduledTriggerDefinition.EntityName };

            if (deletedSteps.Any())
            {
                var step = deletedSteps.First();
                step.Processing = true;
                BusyContent = string.Format("Unregistering {0}...", logicalNames.Contains(step.FilterEntity) ? "internal plugin" : step.FilterEntity);
                QueryFactory.ExecuteQuery(
                    AppExtensions.GetDeleteEntityRequest("sdkmessageprocessingstep", step.Id),
                    PluginsFix_DeleteCustomsCompleted,
                    step
                    );
            }
            else
            {
                _pluginsExecutionPlan.Remove(PluginsOperation.DeleteCustomsPlugins);
                pluginsFix_Execute();
            }
        }

        public void PluginsFix_DeleteCustomsCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                var step = ls[1] as PluginStep;
                step._deleted = true;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);

                PluginsFix_DeleteCustoms();
            });
        }

        /// <summary>
        /// Gathers the images of all custom steps not yet deleted on each call and deletes the
        /// first. The owning step is looked up only for the busy text.
        /// </summary>
        public void PluginsFix_DeleteCustomsImages()
        {
            var images = new List<PluginImage>();

            foreach (var step in _customPluginSteps)
            {
                images.AddRange(step.Images.Where(i => !i._deleted));
            }
            var logicalNames = new List<string>() { FieldTriggerDefinition.EntityName, ScheduledTriggerDefinition.EntityName };

            if (images.Any())
            {
                var image = images.First();
                var step = _customPluginSteps.FirstOrDefault(s => s.Images.Contains(image));
                BusyContent = string.Format("Unregistering {0} image...", logicalNames.Contains(step.FilterEntity)?"internal":step.FilterEntity);
                QueryFactory.ExecuteQuery(
                    AppExtensions.GetDeleteEntityRequest("sdkmessageprocessingstepimage", image.Id),
                    PluginsFix_DeleteCustomsImagesCompleted,
                    image
                    );
            }
            else
            {
                _pluginsExecutionPlan.Remove(PluginsOperation.DeleteCustomImages);
                pluginsFix_Execute();
            }
        }

        public void PluginsFix_DeleteCustomsImagesCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                List<object> ls = result.AsyncState as List<object>;
                if (ls == null)
                    return;

                var image = ls[1] as PluginImage;
                // Flagging the image as deleted removes it from the next gathering, so the loop
                // moves forward.
                image._deleted = true;

                OrganizationResponse response = ((IOrganizationService)ls[0]).EndExecute(result);

                PluginsFix_DeleteCustomsImages();
            });
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name; each bindable setter above calls it after
        /// storing its value.
        /// </summary>
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }
        #endregion INotifyPropertyChanged
    }
}
