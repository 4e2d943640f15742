/*
 * Drives the editing page for one field trigger. It holds the trigger, its entity and name, its
 * schedule unit, its params (rules) and its ordered actions, and it exposes one command for each
 * editing step. The add and edit commands open a window around a rule or action page. When that
 * window closes with a true DialogResult, they build a new rule or update the action and assign a
 * fresh list back to the trigger. After a change to actions or to request and calculated params,
 * UpdateRulesUtilisation reruns CheckWarnings and recomputes which params are referenced, which
 * enables or disables param editing and deletion. Validate checks the form, sends an asynchronous
 * save request and navigates back when it completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.Statics;
using SL.Crm2013Sdk.CrmOrganizationService;
using SL.Crm2013Sdk.Utilities;
using SDKOrganizationRequest=SL.Crm2013Sdk.CrmOrganizationService.OrganizationRequest;
using System.Collections.ObjectModel;
using System.Windows;
using DynamicsExpressionFields.Views;

using FieldTriggerDefinition = DynamicsExpressionFields.Statics.FieldTriggerDefinition;

namespace DynamicsExpressionFields.ViewModels
{
    /// <summary>
    /// Exposes its state to data binding through INotifyPropertyChanged. Each settable property
    /// raises PropertyChanged under its own name, and the computed ShowScreen is raised from the
    /// setters it depends on. Several setters also write through to the trigger or refresh command
    /// availability, so assigning a property can have effects beyond the backing field.
    /// </summary>
    public class TriggerPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The trigger being edited. Most members read it without a null check, so it must be set
        /// before the entity, name, commands or warnings are used, as the constructor arranges.
        /// </summary>
        private FieldTrigger _trigger;
        private bool _isBusy;
        private List<EntityMetadata> _entitiesList;
        private CrmRule _selectedRule;
        private CrmAction _selectedAction;
        private EntityMetadata _selectedEntity;
        private bool _isCreation;
        private bool _isDropDownOpen;
        /// <summary>
        /// Name of the page's visual state: "InitState" after construction and "QuitState" just
        /// before leaving through validate or cancel.
        /// </summary>
        private string _visualState;
        private string _selectedName;
        /// <summary>
        /// Messages rebuilt by each CheckWarnings run. It may hold error messages as well as
        /// warnings.
        /// </summary>
        private List<CrmMessage> _warnings;
        private bool _isWarning;
        /// <summary>
        /// Period unit choices as (code, label) pairs. Code 0 is the blank entry, which CheckForm
        /// treats as no unit chosen.
        /// </summary>
        private List<Tuple<int, string>> _periodUnitsList;
        /// <summary>
        /// The chosen unit. CheckForm copies its code into Trigger.PeriodUnit only during
        /// validation, so editing it alone does not change the trigger.
        /// </summary>
        private Tuple<int, string> _selectedPeriodUnit;

        public FieldTrigger Trigger
        {
            get { return _trigger; }
            set
            {
                _trigger = value;
                OnNotifyPropertyChanged("Trigger");

                // ShowScreen is computed from the trigger type, so replacing the trigger must also
                // refresh it for bound views.
                OnNotifyPropertyChanged("ShowScreen");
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

        public List<EntityMetadata> EntitiesList
        {
            get { return _entitiesList; }
            set
            {
                _entitiesList = value;
                OnNotifyPropertyChanged("EntitiesList");
            }
        }

        public CrmRule SelectedRule
        {
            get { return _selectedRule; }
            set
            {
                _selectedRule = value;
                OnNotifyPropertyChanged("SelectedRule");

                // Editing and deleting depend on the selected rule, so both commands re-evaluate
                // whenever the selection changes, including when it is cleared to null after an
                // add or edit.
                EditParamCommand.RaiseCanExecuteChanged();
                DeleteParamCommand.RaiseCanExecuteChanged();
            }
        }

        public CrmAction SelectedAction
        {
            get { return _selectedAction; }
            set
            {
                _selectedAction = value;
                OnNotifyPropertyChanged("SelectedAction");

                EditActionCommand.RaiseCanExecuteChanged();
                DeleteActionCommand.RaiseCanExecuteChanged();

                // The move commands compare the selection with the first and last list entries, so
                // they must re-evaluate too. The move methods rely on this when they reselect the
                // moved action through this setter.
                MoveTopCommand.RaiseCanExecuteChanged();
                MoveUpCommand.RaiseCanExecuteChanged();
                MoveDownCommand.RaiseCanExecuteChanged();
                MoveBottomCommand.RaiseCanExecuteChanged();
            }
        }

        public EntityMetadata SelectedEntity
        {
            get {return _selectedEntity;}
            set
            {
                _selectedEntity = value;
                OnNotifyPropertyChanged("SelectedEntity");
                OnNotifyPropertyChanged("ShowScreen");

                // The entity is written straight into the trigger, so Trigger must already be
                // non-null. The entity is also one of the Validate conditions, hence the refresh
                // below.
                Trigger.Entity = value;

                ValidateCommand.RaiseCanExecuteChanged();
            }
        }

        public bool ShowScreen
        {
            get
            {
                // An entity trigger shows its editing screen only once an entity is chosen, a
                // scheduled trigger needs no entity, and any other trigger type hides the screen.
                if(Trigger.TriggerType == FieldTriggerDefinition.TriggerType.EntityTrigger)
                    return SelectedEntity != null;
                if (Trigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled)
                    return true;

                return false;
            }
        }

        public List<Tuple<int, string>> PeriodUnitsList
        {
            get { return _periodUnitsList; }
            set
            {
                _periodUnitsList = value;
                OnNotifyPropertyChanged("PeriodUnitsList");
            }
        }

        public Tuple<int, string> SelectedPeriodUnit
        {
            get { return _selectedPeriodUnit; }
            set
            {
                _selectedPeriodUnit = value;
                OnNotifyPropertyChanged("SelectedPeriodUnit");
            }
        }

        public bool IsCreation
        {
            get { return _isCreation; }
            set
            {
                _isCreation = value;
                OnNotifyPropertyChanged("IsCreation");
            }
        }

        public bool IsDropDownOpen
        {
            get { return _isDropDownOpen; }
            set
            {
                _isDropDownOpen = value;
                OnNotifyPropertyChanged("IsDropDownOpen");

                // Opening the entity list asks for confirmation only when an entity is already set
                // and at least one param or action exists, because params and actions are built
                // against the current entity's name. For example, 2 rules and 0 actions give a sum
                // of 2 and prompt, while an empty trigger opens the list without asking.
                if (value && SelectedEntity != null && Trigger.Rules.Count + Trigger.Actions.Count > 0)
                {
                    MessageBoxResult result = MessageBox.Show("Changing target entity will clear all defined params et actions\nContinue anyway ?", "Warning", MessageBoxButton.OKCancel);

                    // OK replaces both lists with empty ones; the entity itself changes only when
                    // a new one is picked. On Cancel, the setter re-enters itself with false,
                    // which skips this prompt and raises the notification that closes the bound
                    // list.
                    if (result == MessageBoxResult.OK)
                    {
                        Trigger.Actions = new List<CrmAction>();
                        Trigger.Rules = new List<CrmRule>();
                    }
                    else
                        IsDropDownOpen = false;
                }
            }
        }

        public string VisualState
        {
            get { return _visualState; }
            set
            {
                _visualState = value;
                OnNotifyPropertyChanged("VisualState");
            }
        }

        public string SelectedName
        {
            get { return _selectedName; }
            set
            {
                _selectedName = value;
                OnNotifyPropertyChanged("SelectedName");
                // The name is written through to the trigger. Together with the entity, it decides
                // whether Validate is enabled.
                Trigger.Name = value;
                ValidateCommand.RaiseCanExecuteChanged();
            }
        }

        public List<CrmMessage> Warnings
        {
            get { return _warnings; }
            set
            {
                _warnings = value;
                OnNotifyPropertyChanged("Warnings");
            }
        }

        public bool IsWarning
        {
            get
            {
                return _isWarning;
            }
            set
            {
                _isWarning = value;
                OnNotifyPropertyChanged("IsWarning");
            }
        }

        public IRaisableCommand RetrieveAllAttributeCommand { get; set; }

        /// <summary>
        /// Asks the service for the full metadata of the trigger's entity. The result arrives in
        /// RetrieveAllAttributeCommandCompleted. Trigger.Entity must be set, which the can-execute
        /// check below enforces.
        /// </summary>
        public void RetrieveAllAttributeCommandExecute()
        {
            QueryFactory.ExecuteQuery(
                QueryFactory.GetAllAttributes(Trigger.Entity.LogicalName), RetrieveAllAttributeCommandCompleted, null);
        }

        public bool RetrieveAllAttributeCommandCanExecute()
        {
            return Trigger.Entity != null;
        }

        /// <summary>
        /// Completion callback for the attribute query. The work is posted to the Silverlight
        /// dispatcher so that bound properties and collections are changed on the UI thread.
        /// </summary>
        public void RetrieveAllAttributeCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(
            () =>
            {
                // The async state is expected to be a list whose first item is the organization
                // service that issued the call. With any other state, the method returns without
                // changing attributes.
                var asyncState = result.AsyncState as List<object>;
                if (asyncState == null)
                    return;

                // EndExecute completes the call and throws here if the service faulted. The first
                // result value holds the entity metadata.
                var resultService = ((IOrganizationService)asyncState[0]).EndExecute(result);
                var desc = (EntityMetadata)resultService.Results[0].Value;

                // Keeps only attributes whose IsValidForUpdate is true, so false and null are both
                // dropped. The kept attributes are sorted by logical name and replace the entity's
                // attribute collection as a new observable collection.
                Trigger.Entity.Attributes = new ObservableCollection<AttributeMetadata>(desc.Attributes.Where(a => a.IsValidForUpdate == true).OrderBy(a => a.LogicalName));

                IsBusy = false;
            });
        }

        public IRaisableCommand AddRequestParamCommand { get; set; }

        /// <summary>
        /// Opens the request param window, sized to the host height minus 100 pixels. The page
        /// receives the entity name (empty when no entity is set), the current rules, false for the
        /// used flag and 0 for the param number, because a new param is neither used nor numbered
        /// yet.
        /// </summary>
        public void AddRequestParamCommandExecute()
        {
            MyWindow win = new MyWindow
            {
                Title = "Request param",
                Width = 600,
                Height = Application.Current.Host.Content.ActualHeight - 100
            };

            var page = new CrmRulePage(win, CrmRuleType.Request, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, Trigger.Rules, false, 0);
            // The rule is built only when the window closes with DialogResult true. Any other way
            // of closing leaves the rules untouched.
            win.Closed += (sender, args) =>
            {
                if (win.DialogResult == true && win.DialogResult.HasValue)
                {
                    var types = new List<CrmRuleReturnType>();

                    // Without an attribute type map, no per-attribute types are recorded and the
                    // rule gets an empty array.
                    if (page.ViewModel.AttributesTypes != null)
                    {
                        // One return type per entry of Attributes, in FetchXml order, as the edit
                        // path records them.
                        foreach (var tuple in page.ViewModel.Attributes)
                        {
                            // An attribute with a blank fifth item takes its type from the map,
                            // looked up by the tuple's first and then second item. Any other
                            // attribute is recorded as Number.
                            if (string.IsNullOrWhiteSpace(tuple.Item5))
                            {
                                types.Add(page.ViewModel.AttributesTypes[tuple.Item1][tuple.Item2]);
                            }
                            else
                            {
                                types.Add(CrmRuleReturnType.Number);
                            }
                        }
                    }

                    // A new param is numbered one past the highest existing ParamNumber, starting
                    // at 2 on an empty list. For rules numbered 2, 3 and 7, the new one gets 8.
                    // Existing params are never renumbered, so expressions that cite a number keep
                    // pointing at the same param.
                    var rule = new CrmRule
                                   {
                                       Type = CrmRuleType.Request,
                                       LineFunction = page.ViewModel.SelectedLineFunction,
                                       FetchXml = page.ViewModel.FetchXml,
                                       ReturnCount = page.ViewModel.ReturnCount,
                                       ReturnType = page.ViewModel.ReturnType,
                                       LineSeparator = page.ViewModel.LineSeparator,
                                       ParamNumber = Trigger.Rules.Count > 0 ? Trigger.Rules.Max(r => r.ParamNumber) + 1: 2,
                                       AttributesReturnTypes = types.ToArray(),
                                       AsAdmin = page.ViewModel.AsAdmin
                                   };

                    // Builds a new list instead of adding to the existing one, so the assignment
                    // goes through the Rules setter with a different instance than before.
                    var crmRules = new List<CrmRule>();
                    crmRules.AddRange(Trigger.Rules);
                    crmRules.Add(rule);

                    Trigger.Rules = crmRules;
                    // Clearing the selection also re-evaluates edit and delete through the
                    // SelectedRule setter.
                    SelectedRule = null;
                    // Recomputes used flags and warnings now that the new param may refer to other
                    // params.
                    UpdateRulesUtilisation();
                }
            };

            win.Content = page;
            win.Show();
        }

        public IRaisableCommand AddAttributeParamCommand { get; set; }

        /// <summary>
        /// Same flow as the request param, for a single attribute value. The window is 220 pixels
        /// high, ReturnCount is fixed at 1 and the before/after state comes from the page.
        /// </summary>
        public void AddAttributeParamCommandExecute()
        {
            MyWindow win = new MyWindow
            {
                Title = "Attribute param",
                Height = 220
            };

            var page = new CrmRulePage(win, CrmRuleType.Attribute, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, Trigger.Rules, false, 0);
            win.Closed += (sender, args) =>
            {
                if (win.DialogResult == true && win.DialogResult.HasValue)
                {
                    // SelectedAttribute must be set on the page whenever the dialog returns true,
                    // because its LogicalName is read without a check.
                    var rule = new CrmRule
                                   {
                                       AttributeState = page.ViewModel.State,
                                       Type = CrmRuleType.Attribute,
                                       LogicalName = page.ViewModel.SelectedAttribute.LogicalName,
                                       ReturnType = page.ViewModel.ReturnType,
                                       ReturnCount = 1,
                                       ParamNumber = Trigger.Rules.Count > 0 ? Trigger.Rules.Max(r => r.ParamNumber) + 1: 2
                                   };

                    var crmRules = new List<CrmRule>();
                    crmRules.AddRange(Trigger.Rules);
                    crmRules.Add(rule);

                    // The rule is appended at the end, with its number computed as in the request
                    // path.
                    Trigger.Rules = crmRules;
                    SelectedRule = null;
                }
            };

            win.Content = page;
            win.Show();
        }

        public IRaisableCommand AddCalculatedParamCommand { get; set; }

        /// <summary>
        /// Opens the calculated param window (600 by 400). A calculated param stores only an
        /// expression and a return type.
        /// </summary>
        public void AddCalculatedParamCommandExecute()
        {
            MyWindow win = new MyWindow
            {
                Title = "Calculated param",
                Width = 600,
                Height = 400
            };

            var page = new CrmRulePage(win, CrmRuleType.Calculated, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, Trigger.Rules, false, 0);
            win.Closed += (sender, args) =>
            {
                if (win.DialogResult == true && win.DialogResult.HasValue)
                {
                    // AttributeState is fixed to After and ReturnCount to 1, whatever the page
                    // shows.
                    var rule = new CrmRule
                                   {
                                       AttributeState = AttributeState.After,
                                       Type = CrmRuleType.Calculated,
                                       Expression = page.ViewModel.Expression,
                                       ReturnType = page.ViewModel.ReturnType,
                                       ReturnCount = 1,
                                       ParamNumber = Trigger.Rules.Count > 0 ? Trigger.Rules.Max(r => r.ParamNumber) + 1: 2
                                   };

                    var crmRules = new List<CrmRule>();
                    crmRules.AddRange(Trigger.Rules);
                    crmRules.Add(rule);

                    Trigger.Rules = crmRules;
                    SelectedRule = null;
                    UpdateRulesUtilisation();
                }
            };

            win.Content = page;
            win.Show();
        }

        public IRaisableCommand EditParamCommand { get; set; }

        /// <summary>
        /// Opens the window matching the selected rule's type, pre-filled from that rule. The page
        /// also receives the rule's Used flag and ParamNumber. CurrentID and CallingUser rules
        /// never reach this method because EditParamCommandCanExecute excludes them.
        /// </summary>
        public void EditParamCommandExecute()
        {
            if (SelectedRule.Type == CrmRuleType.Attribute)
            {
                // A used param's window is 10 pixels taller: 220 pixels when unused, 230 when
                // used.
                MyWindow win = new MyWindow
                                   {
                                       Title = "Attribute param",
                                       Height = 220 + (SelectedRule.Used ? 10 : 0)
                                   };

                // The initializer preselects the attribute by logical name. Each state flag is set
                // true only when AttributeState matches it.
                var page = new CrmRulePage(win, CrmRuleType.Attribute, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, Trigger.Rules, SelectedRule.Used, SelectedRule.ParamNumber)
                                   {
                                       ViewModel =
                                           {
                                               SelectAttribute = SelectedRule.LogicalName,
                                               StateAfter = SelectedRule.AttributeState == AttributeState.After,
                                               StateBefore = SelectedRule.AttributeState == AttributeState.Before
                                           }
                                   };

                win.Closed += (sender, args) =>
                {
                    if (win.DialogResult == true && win.DialogResult.HasValue)
                    {
                        // The replacement keeps the original ParamNumber, so expressions that
                        // refer to this param still resolve to it after the edit.
                        var rule = new CrmRule
                        {
                            AttributeState = page.ViewModel.State,
                            Type = CrmRuleType.Attribute,
                            LogicalName = page.ViewModel.SelectedAttribute.LogicalName,
                            ReturnType = page.ViewModel.ReturnType,
                            ReturnCount = 1,
                            ParamNumber = SelectedRule.ParamNumber
                        };

                        // Swaps the edited rule in at the same position. Every other rule object
                        // is kept as it is.
                        var rules = Trigger.Rules.Select(crmRule => crmRule == SelectedRule ? rule : crmRule).ToList();

                        Trigger.Rules = rules;
                        SelectedRule = null;
                        UpdateRulesUtilisation();
                    }
                };

                win.Content = page;
                win.Show();
            }

            // The request branch follows the same pattern with its own window size, matching the
            // add path.
            if (SelectedRule.Type == CrmRuleType.Request)
            {
                MyWindow win = new MyWindow
                                   {
                                       Title = "Request param",
                                       Width = 600,
                                       Height =Application.Current.Host.Content.ActualHeight - 100
                                   };

                // Only FetchXml, the line function, the separator and AsAdmin are pre-filled.
                // ReturnCount, ReturnType and the attribute types are read back from the page when
                // it closes.
                var page = new CrmRulePage(win, CrmRuleType.Request, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, Trigger.Rules, SelectedRule.Used, SelectedRule.ParamNumber)
                               {
                                   ViewModel =
                                       {
                                           FetchXml = SelectedRule.FetchXml,
                                           SelectedLineFunction = SelectedRule.LineFunction,
                                           LineSeparator = SelectedRule.LineSeparator,
                                           AsAdmin = SelectedRule.AsAdmin

                                       }
                               };

                win.Closed += (sender, args) =>
                {
                    if (win.DialogResult == true && win.DialogResult.HasValue)
                    {
                        // Attribute return types are built the same way as in the add path, one
                        // entry per attribute in the page's list.
                        var types = new List<CrmRuleReturnType>();

                        if (page.ViewModel.AttributesTypes != null)
                        {
                            foreach (var tuple
                                in page.ViewModel.Attributes)
                            {
                                if (string.IsNullOrWhiteSpace(tuple.Item5))
                                {
                                    types.Add(page.ViewModel.AttributesTypes[tuple.Item1][tuple.Item2]);
                                }
                                else
                                {
                                    types.Add(CrmRuleReturnType.Number);
                                }
                            }
                        }

                        var rule = new CrmRule
                        {
                            Type = CrmRuleType.Request,
                            LineFunction = page.ViewModel.SelectedLineFunction,
                            FetchXml = page.ViewModel.FetchXml,
                            ReturnCount = page.ViewModel.ReturnCount,
                            ReturnType = page.ViewModel.ReturnType,
                            LineSeparator = page.ViewModel.LineSeparator,
                            AttributesReturnTypes = types.ToArray(),
                            ParamNumber = SelectedRule.ParamNumber,
                            AsAdmin = page.ViewModel.AsAdmin
                        };

                        // Replaced in place, like the attribute edit, so param numbering and list
                        // order stay the same.
                        var rules = Trigger.Rules.Select(crmRule => crmRule == SelectedRule ? rule : crmRule).ToList();

                        Trigger.Rules = rules;
                        SelectedRule = null;
                        UpdateRulesUtilisation();
                    }
                };

                win.Content = page;
                win.Show();
            }

            // The calculated branch pre-fills only the expression.
            if (SelectedRule.Type == CrmRuleType.Calculated)
            {
                MyWindow win = new MyWindow
                                   {
                                       Title = "Calculated param",
                                       Width = 600,
                                       Height = 400
                                   };

                var page = new CrmRulePage(win, CrmRuleType.Calculated, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, Trigger.Rules, SelectedRule.Used, SelectedRule.ParamNumber)
                               {
                                   ViewModel =
                                       {
                                           Expression = SelectedRule.Expression
                                       }
                               };

                win.Closed += (sender, args) =>
                {
                    if (win.DialogResult == true && win.DialogResult.HasValue)
                    {
                        var types = new List<CrmRuleReturnType>();

                        if (page.ViewModel.AttributesTypes != null)
                        {
                            foreach (var pair in page.ViewModel.AttributesTypes)
                            {
                                types.AddRange(pair.Value.Select(crmRuleReturnType => crmRuleReturnType.Value));
                            }
                        }

                        // As when adding, AttributeState stays After and ReturnCount stays 1. Only
                        // the expression and return type come from the page.
                        var rule = new CrmRule
                        {
                            AttributeState = AttributeState.After,
                            ReturnCount = 1,
                            Type = CrmRuleType.Calculated,
                            Expression = page.ViewModel.Expression,
                            ParamNumber = SelectedRule.ParamNumber,
                            ReturnType = page.ViewModel.ReturnType
                        };

                        var rules = Trigger.Rules.Select(crmRule => crmRule == SelectedRule ? rule : crmRule).ToList();

                        Trigger.Rules = rules;
                        SelectedRule = null;
                        UpdateRulesUtilisation();
                    }
                };

                win.Content = page;
                win.Show();
            }
        }

        /// <summary>
        /// CurrentID and CallingUser params cannot be edited. Any other selected rule can.
        /// </summary>
        public bool EditParamCommandCanExecute()
        {
            return SelectedRule != null && SelectedRule.Type != CrmRuleType.CurrentID && SelectedRule.Type != CrmRuleType.CallingUser;
        }

        public IRaisableCommand DeleteParamCommand { get; set; }

        /// <summary>
        /// Removes the selected rule by rebuilding the list without it. The remaining rules keep
        /// their ParamNumbers, so gaps can appear: deleting #p3 from 2, 3 and 4 leaves 2 and 4.
        /// </summary>
        public void DeleteParamCommandExecute()
        {
            List<CrmRule> rules = new List<CrmRule>();
            rules.AddRange(Trigger.Rules.Where(r => r != SelectedRule));

            Trigger.Rules = rules;
            SelectedRule = null;
            UpdateRulesUtilisation();
        }

        /// <summary>
        /// Only params that no expression refers to can be deleted. UpdateRulesUtilisation always
        /// marks CurrentID and CallingUser as used, so those can never be deleted.
        /// </summary>
        public bool DeleteParamCommandCanExecute()
        {
            return SelectedRule != null && !(SelectedRule.Used);
        }

        public IRaisableCommand AddCreateActionCommand { get; set; }

        /// <summary>
        /// Opens the create action window. The page receives the trigger type, the entity name
        /// (empty when none), the filtered entity list and the current rules. The page's ToAction
        /// builds the action; this method only assigns its position and appends it.
        /// </summary>
        public void AddCreateActionCommandExecute()
        {
            MyWindow win = new MyWindow
            {
                Title = "Create action",
                Height = Application.Current.Host.Content.ActualHeight - 50,
                Width = 650
            };

            var page = new CrmActionPage(win, CrmActionType.Create, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules);
            win.Closed += (sender, args) =>
                              {
                                  if (win.DialogResult == true && win.DialogResult.HasValue)
                                  {
                                      var action = page.ViewModel.ToAction();
                                      // An action's Order is one past the highest existing Order,
                                      // or 0 for the first action, so with orders 0, 1 and 2 the
                                      // new action gets 3. Appending at the end keeps the list
                                      // sorted by Order, which the move commands' first and last
                                      // checks rely on.
                                      action.Order = Trigger.Actions.Count > 0 ? Trigger.Actions.Max(a => a.Order) + 1 : 0;

                                      var actions = new List<CrmAction>();
                                      actions.AddRange(Trigger.Actions);

                                      actions.Add(action);

                                      // A new list is assigned, as with rules, so the Actions
                                      // setter runs.
                                      Trigger.Actions = actions;

                                      // A new action can reference params, so used flags and
                                      // warnings are recomputed.
                                      UpdateRulesUtilisation();
                                  }
                              };

            win.Content = page;
            win.Show();
        }

        public IRaisableCommand AddUpdateActionCommand { get; set; }

        /// <summary>
        /// Same flow as create, with the Update action type and the same window size.
        /// </summary>
        public void AddUpdateActionCommandExecute()
        {
            MyWindow win = new MyWindow
            {
                Title = "Update action",
                Height = Application.Current.Host.Content.ActualHeight - 50,
                Width = 650
            };

            var page = new CrmActionPage(win, CrmActionType.Update, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules);
            win.Closed += (sender, args) =>
            {
                if (win.DialogResult == true && win.DialogResult.HasValue)
                {
                    var action = page.ViewModel.ToAction();
                    action.Order = Trigger.Actions.Count > 0 ? Trigger.Actions.Max(a => a.Order) + 1 : 0;

                    var actions = new List<CrmAction>();
                    actions.AddRange(Trigger.Actions);

                    actions.Add(action);

                    Trigger.Actions = actions;

                    UpdateRulesUtilisation();
                }
            };

            win.Content = page;
            win.Show();
        }

        public IRaisableCommand AddDeleteActionCommand { get; set; }

        /// <summary>
        /// Same flow for a Delete action in a smaller, fixed-size window.
        /// </summary>
        public void AddDeleteActionCommandExecute()
        {
            MyWindow win = new MyWindow
            {
                Title = "Delete action",
                Height = 250,
                Width = 500
            };

            var page = new CrmActionPage(win, CrmActionType.Delete, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules);
            win.Closed += (sender, args) =>
            {
                if (win.DialogResult == true && win.DialogResult.HasValue)
                {
                    var action = page.ViewModel.ToAction();
                    action.Order = Trigger.Actions.Count > 0 ? Trigger.Actions.Max(a => a.Order) + 1 : 0;

                    var actions = new List<CrmAction>();
                    actions.AddRange(Trigger.Actions);

                    actions.Add(action);

                    Trigger.Actions = actions;

                    UpdateRulesUtilisation();
                }
            };

            win.Content = page;
            win.Show();
        }

        public IRaisableCommand AddAssociateActionCommand { get; set; }

        /// <summary>
        /// Same flow for an Associate action.
        /// </summary>
        public void AddAssociateActionCommandExecute()
        {
            MyWindow win = new MyWindow
            {
                Title = "Associate action",
                Height = 250,
                Width = 500
            };

            var page = new CrmActionPage(win, CrmActionType.Associate, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules);
            win.Closed += (sender, args) =>
            {
                if (win.DialogResult == true && win.DialogResult.HasValue)
                {
                    var action = page.ViewModel.ToAction();
                    action.Order = Trigger.Actions.Count > 0 ? Trigger.Actions.Max(a => a.Order) + 1 : 0;

                    var actions = new List<CrmAction>();
                    actions.AddRange(Trigger.Actions);

                    actions.Add(action);

                    Trigger.Actions = actions;

                    UpdateRulesUtilisation();
                }
            };

            win.Content = page;
            win.Show();
        }

        public IRaisableCommand AddDisassociateActionCommand { get; set; }

        /// <summary>
        /// Same flow for a Disassociate action.
        /// </summary>
        public void AddDisassociateActionCommandExecute()
        {
            MyWindow win = new MyWindow
            {
                Title = "Disassociate action",
                Height = 250,
                Width = 500
            };

            var page = new CrmActionPage(win, CrmActionType.Disassociate, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules);
            win.Closed += (sender, args) =>
            {
                if (win.DialogResult == true && win.DialogResult.HasValue)
                {
                    var action = page.ViewModel.ToAction();
                    action.Order = Trigger.Actions.Count > 0 ? Trigger.Actions.Max(a => a.Order) + 1 : 0;

                    var actions = new List<CrmAction>();
                    actions.AddRange(Trigger.Actions);

                    actions.Add(action);

                    Trigger.Actions = actions;

                    UpdateRulesUtilisation();
                }
            };

            win.Content = page;
            win.Show();
        }

        public IRaisableCommand AddAbortMessageCommand { get; set; }

        /// <summary>
        /// An abort action is not tied to the trigger's entity, so its page gets an empty entity
        /// name.
        /// </summary>
        public void AddAbortMessageCommandExecute()
        {
            MyWindow win = new MyWindow
            {
                Title = "Abort Message action",
                Height = 250,
                Width = 500
            };

            var page = new CrmActionPage(win, CrmActionType.Abort, Trigger.TriggerType, string.Empty, EntitiesList, Trigger.Rules);
            win.Closed += (sender, args) =>
            {
                if (win.DialogResult == true && win.DialogResult.HasValue)
                {
                    var action = page.ViewModel.ToAction();
                    action.Order = Trigger.Actions.Count > 0 ? Trigger.Actions.Max(a => a.Order) + 1 : 0;

                    var actions = new List<CrmAction>();
                    actions.AddRange(Trigger.Actions);

                    actions.Add(action);

                    Trigger.Actions = actions;

                    UpdateRulesUtilisation();
                }
            };

            win.Content = page;
            win.Show();
        }

        public IRaisableCommand AddSetStateCommand { get; set; }

        /// <summary>
        /// A set-state action also starts with an empty entity name. When it is edited later, the
        /// page is given the action's entity through SelectedEntity.
        /// </summary>
        public void AddSetStateCommandExecute()
        {
            MyWindow win = new MyWindow
            {
                Title = "Set state action",
                Height = 250,
                Width = 500
            };

            var page = new CrmActionPage(win, CrmActionType.SetState, Trigger.TriggerType, string.Empty, EntitiesList, Trigger.Rules);
            win.Closed += (sender, args) =>
            {
                if (win.DialogResult == true && win.DialogResult.HasValue)
                {
                    var action = page.ViewModel.ToAction();
                    action.Order = Trigger.Actions.Count > 0 ? Trigger.Actions.Max(a => a.Order) + 1 : 0;

                    var actions = new List<CrmAction>();
                    actions.AddRange(Trigger.Actions);

                    actions.Add(action);

                    Trigger.Actions = actions;

                    UpdateRulesUtilisation();
                }
            };

            win.Content = page;
            win.Show();
        }

        public IRaisableCommand EditActionCommand { get; set; }

        /// <summary>
        /// Opens the window for the selected action's type, pre-filled from that action. On a true
        /// DialogResult, it copies the page's values onto the existing action object instead of
        /// replacing it, so the action keeps its Order and its position in the list.
        /// </summary>
        public void EditActionCommandExecute()
        {
            if (SelectedAction.Type == CrmActionType.Create)
            {
                // Kept in a local so the initializer reads the action as it was when the window
                // opened.
                var action = SelectedAction;

               
                MyWindow win = new MyWindow
                {
                    Title = "Create action",
                    Height = Application.Current.Host.Content.ActualHeight - 50,
                    Width = 650
                };

                // The entity metadata is looked up by logical name in the filtered EntitiesList.
                // If the action's entity is not in that list, SelectedEntity ends up null.
                var page = new CrmActionPage(win, CrmActionType.Create, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules)
                               {
                                   ViewModel =
                                       {
                                           LoadExpressions = action.FieldExpressions,
                                           SelectedEntity = EntitiesList.FirstOrDefault(e => e.LogicalName == action.EntityLogicalName),
                                           MaxExecutionDepth = action.MaxDepth,
                                           AsAdmin = action.AsAdmin
                                       }
                               };

                // A null condition leaves the page's own default condition in place.
                if (action.ConditionExpression != null)
                {
                    page.ViewModel.ConditionExpression = action.ConditionExpression;
                }

                win.Closed += (sender, args) =>
                {
                    if (win.DialogResult == true && win.DialogResult.HasValue)
                    {
                        // ToAction builds a fresh action from the page. Only the fields assigned
                        // below are copied onto the existing action; Order and the condition are
                        // not.
                        var newAction = page.ViewModel.ToAction();
                        SelectedAction.MaxDepth = page.ViewModel.MaxExecutionDepth;
                        SelectedAction.AsAdmin = page.ViewModel.AsAdmin;
                        SelectedAction.EntityLogicalName = newAction.EntityLogicalName;
                        SelectedAction.FieldExpressions = newAction.FieldExpressions;
                        SelectedAction.ForEachParamNumber = newAction.ForEachParamNumber;

                        // The same action objects are copied into a new list and assigned, so the
                        // Actions setter runs even though only an item's fields changed.
                        var actions = new List<CrmAction>();
                        actions.AddRange(Trigger.Actions);

                        Trigger.Actions = actions;

                        UpdateRulesUtilisation();
                    }
                };

                win.Content = page;
                win.Show();
            }

            // The update branch also loads and copies back the id expression.
            if (SelectedAction.Type == CrmActionType.Update)
            {
                var action = SelectedAction;
                MyWindow win = new MyWindow
                {
                    Title = "Update action",
                    Height = Application.Current.Host.Content.ActualHeight - 50,
                    Width = 650
                };

                var page = new CrmActionPage(win, CrmActionType.Update, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules)
                               {
                                   ViewModel =
                                       {
                                           LoadExpressions = action.FieldExpressions,
                                           SelectedEntity = EntitiesList.FirstOrDefault(e => e.LogicalName == action.EntityLogicalName),
                                           MaxExecutionDepth = action.MaxDepth,
                                           AsAdmin = action.AsAdmin
                                       }
                               };

                // Passes the action's id expression to the page after the initializer has set the
                // entity and field expressions.
                page.ViewModel.UpdateParamsList(action.ExpressionId.Expression);

                if (action.ConditionExpression != null)
                {
                    page.ViewModel.ConditionExpression = action.ConditionExpression;
                }

                win.Closed += (sender, args) =>
                {
                    if (win.DialogResult == true && win.DialogResult.HasValue)
                    {
                        var newAction = page.ViewModel.ToAction();
                        SelectedAction.EntityLogicalName = newAction.EntityLogicalName;
                        SelectedAction.FieldExpressions = newAction.FieldExpressions;
                        SelectedAction.ExpressionId = newAction.ExpressionId;
                        SelectedAction.ForEachParamNumber = newAction.ForEachParamNumber;
                        SelectedAction.MaxDepth = newAction.MaxDepth;
                        SelectedAction.AsAdmin = page.ViewModel.AsAdmin;

                        var actions = new List<CrmAction>();
                        actions.AddRange(Trigger.Actions);

                        Trigger.Actions = actions;

                        UpdateRulesUtilisation();
                    }
                };

                win.Content = page;
                win.Show();
            }

            // Delete actions load no field expressions. Only the entity, id expression, for-each
            // param, depth and admin flag are copied back.
            if (SelectedAction.Type == CrmActionType.Delete)
            {
                var action = SelectedAction;

                MyWindow win = new MyWindow
                {
                    Title = "Delete action",
                    Height = 250,
                    Width = 500
                };

                var page = new CrmActionPage(win, CrmActionType.Delete, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules)
                               {
                                   ViewModel =
                                       {
                                           SelectedEntity = EntitiesList.FirstOrDefault(e => e.LogicalName == action.EntityLogicalName),
                                           MaxExecutionDepth = action.MaxDepth,
                                           AsAdmin = action.AsAdmin
                                       }
                               };

                page.ViewModel.UpdateParamsList(action.ExpressionId.Expression);

                if (action.ConditionExpression != null)
                {
                    page.ViewModel.ConditionExpression = action.ConditionExpression;
                }

                win.Closed += (sender, args) =>
                {
                    if (win.DialogResult == true && win.DialogResult.HasValue)
                    {
                        var newAction = page.ViewModel.ToAction();
                        SelectedAction.EntityLogicalName = newAction.EntityLogicalName;
                        SelectedAction.ExpressionId = newAction.ExpressionId;
                        SelectedAction.ForEachParamNumber = newAction.ForEachParamNumber;
                        SelectedAction.MaxDepth = newAction.MaxDepth;
                        SelectedAction.AsAdmin = page.ViewModel.AsAdmin;

                        var actions = new List<CrmAction>();
                        actions.AddRange(Trigger.Actions);

                        Trigger.Actions = actions;

                        UpdateRulesUtilisation();
                    }
                };

                win.Content = page;
                win.Show();
            }

            // Associate and disassociate actions also carry a relationship name, which is loaded
            // into the page and copied back on close.
            if (SelectedAction.Type == CrmActionType.Associate)
            {
                var action = SelectedAction;

                MyWindow win = new MyWindow
                {
                    Title = "Associate action",
                    Height = 250,
                    Width = 500
                };

                var page = new CrmActionPage(win, CrmActionType.Associate, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules)
                               {
                                   ViewModel =
                                       {
                                           LoadRelationship = action.RelationshipLogicalName,
                                           LoadExpressions = action.FieldExpressions,
                                           SelectedEntity = EntitiesList.FirstOrDefault(e => e.LogicalName == action.EntityLogicalName),
                                           MaxExecutionDepth = action.MaxDepth,
                                           AsAdmin = action.AsAdmin
                                       }
                               };

                page.ViewModel.UpdateParamsList(action.ExpressionId.Expression);

                if (action.ConditionExpression != null)
                {
                    page.ViewModel.ConditionExpression = action.ConditionExpression;
                }

                win.Closed += (sender, args) =>
                {
                    if (win.DialogResult == true && win.DialogResult.HasValue)
                    {
                        var newAction = page.ViewModel.ToAction();
                        SelectedAction.EntityLogicalName = newAction.EntityLogicalName;
                        SelectedAction.RelationshipLogicalName = newAction.RelationshipLogicalName;
                        SelectedAction.FieldExpressions = newAction.FieldExpressions;
                        SelectedAction.ExpressionId = newAction.ExpressionId;
                        SelectedAction.ForEachParamNumber = newAction.ForEachParamNumber;
                        SelectedAction.MaxDepth = newAction.MaxDepth;
                        SelectedAction.AsAdmin = page.ViewModel.AsAdmin;

                        var actions = new List<CrmAction>();
                        actions.AddRange(Trigger.Actions);

                        Trigger.Actions = actions;

                        UpdateRulesUtilisation();
                    }
                };

                win.Content = page;
                win.Show();
            }

            if (SelectedAction.Type == CrmActionType.Disassociate)
            {
                var action = SelectedAction;

                MyWindow win = new MyWindow
                {
                    Title = "Disassociate action",
                    Height = 250,
                    Width = 500
                };

                var page = new CrmActionPage(win, CrmActionType.Disassociate, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules)
                               {
                                   ViewModel =
                                       {
                                           LoadRelationship = action.RelationshipLogicalName,
                                           LoadExpressions = action.FieldExpressions,
                                           SelectedEntity = EntitiesList.FirstOrDefault(e => e.LogicalName == action.EntityLogicalName),
                                           MaxExecutionDepth = action.MaxDepth,
                                           AsAdmin = action.AsAdmin
                                       }
                               };

                page.ViewModel.UpdateParamsList(action.ExpressionId.Expression);

                if (action.ConditionExpression != null)
                {
                    page.ViewModel.ConditionExpression = action.ConditionExpression;
                }

                win.Closed += (sender, args) =>
                {
                    if (win.DialogResult == true && win.DialogResult.HasValue)
                    {
                        var newAction = page.ViewModel.ToAction();
                        SelectedAction.EntityLogicalName = newAction.EntityLogicalName;
                        SelectedAction.RelationshipLogicalName = newAction.RelationshipLogicalName;
                        SelectedAction.FieldExpressions = newAction.FieldExpressions;
                        SelectedAction.ExpressionId = newAction.ExpressionId;
                        SelectedAction.ForEachParamNumber = newAction.ForEachParamNumber;
                        SelectedAction.MaxDepth = newAction.MaxDepth;
                        SelectedAction.AsAdmin = page.ViewModel.AsAdmin;

                        var actions = new List<CrmAction>();
                        actions.AddRange(Trigger.Actions);

                        Trigger.Actions = actions;

                        UpdateRulesUtilisation();
                    }
                };

                win.Content = page;
                win.Show();
            }

            // The abort message is the action's id expression, handed to the page as
            // MessageExpression. The entity name stays empty, as in the add path.
            if (SelectedAction.Type == CrmActionType.Abort)
            {
                var action = SelectedAction;

                MyWindow win = new MyWindow
                {
                    Title = "Abort Message action",
                    Height = 250,
                    Width = 500
                };

                var page = new CrmActionPage(win, CrmActionType.Abort, Trigger.TriggerType, string.Empty, EntitiesList, Trigger.Rules)
                               {
                                   ViewModel =
                                       {
                                           MessageExpression = action.ExpressionId,
                                           MaxExecutionDepth = action.MaxDepth,
                                           AsAdmin = action.AsAdmin
                                       }
                               };

                page.ViewModel.UpdateParamsList(action.ExpressionId.Expression);

                if (action.ConditionExpression != null)
                {
                    page.ViewModel.ConditionExpression = action.ConditionExpression;
                }

                win.Closed += (sender, args) =>
                {
                    if (win.DialogResult == true && win.DialogResult.HasValue)
                    {
                        var newAction = page.ViewModel.ToAction();
                        SelectedAction.ExpressionId = newAction.ExpressionId;
                        SelectedAction.ForEachParamNumber = newAction.ForEachParamNumber;
                        // The abort path also copies the condition back from the page onto the
                        // action.
                        SelectedAction.ConditionExpression = newAction.ConditionExpression;
                        SelectedAction.MaxDepth = newAction.MaxDepth;
                        SelectedAction.AsAdmin = page.ViewModel.AsAdmin;

                        var actions = new List<CrmAction>();
                        actions.AddRange(Trigger.Actions);

                        Trigger.Actions = actions;

                        UpdateRulesUtilisation();
                    }
                };

                win.Content = page;
                win.Show();
            }

            // The set-state branch loads the action's entity and field expressions like create and
            // update, and copies back the same fields as update.
            if (SelectedAction.Type == CrmActionType.SetState)
            {
                var action = SelectedAction;

                MyWindow win = new MyWindow
                {
                    Title = "Set state action",
                    Height = 250,
                    Width = 500
                };

                var page = new CrmActionPage(win, CrmActionType.SetState, Trigger.TriggerType, Trigger.Entity == null ? string.Empty : Trigger.Entity.LogicalName, EntitiesList, Trigger.Rules)
                               {
                                   ViewModel =
                                       {
                                           LoadExpressions = action.FieldExpressions,
                                           SelectedEntity = EntitiesList.FirstOrDefault(e => e.LogicalName == action.EntityLogicalName),
                                           MaxExecutionDepth = action.MaxDepth,
                                           AsAdmin = action.AsAdmin
                                       }
                               };

                page.ViewModel.UpdateParamsList(action.ExpressionId.Expression);

                if (action.ConditionExpression != null)
                {
                    page.ViewModel.ConditionExpression = action.ConditionExpression;
                }

                win.Closed += (sender, args) =>
                {
                    if (win.DialogResult == true && win.DialogResult.HasValue)
                    {
                        var newAction = page.ViewModel.ToAction();
                        SelectedAction.EntityLogicalName = newAction.EntityLogicalName;
                        SelectedAction.FieldExpressions = newAction.FieldExpressions;
                        SelectedAction.ExpressionId = newAction.ExpressionId;
                        SelectedAction.ForEachParamNumber = newAction.ForEachParamNumber;
                        SelectedAction.MaxDepth = newAction.MaxDepth;
                        SelectedAction.AsAdmin = page.ViewModel.AsAdmin;

                        var actions = new List<CrmAction>();
                        actions.AddRange(Trigger.Actions);

                        Trigger.Actions = actions;

                        UpdateRulesUtilisation();
                    }
                };

                win.Content = page;
                win.Show();
            }
        }

        /// <summary>
        /// Any selected action can be edited, whatever its type.
        /// </summary>
        public bool EditActionCommandCanExecute()
        {

            bool b = SelectedAction != null;
            return b;
        }

        public IRaisableCommand DeleteActionCommand { get; set; }

        /// <summary>
        /// Removes the selected action. The remaining actions keep their Order values, which can
        /// leave gaps until a move renumbers them.
        /// </summary>
        public void DeleteActionCommandExecute()
        {
            List<CrmAction> actions = new List<CrmAction>();
            actions.AddRange(Trigger.Actions.Where(a => a != SelectedAction));

            Trigger.Actions = actions;

            // The removed action may have held the only reference to some params, which then
            // become deletable.
            UpdateRulesUtilisation();
        }

        public bool DeleteActionCommandCanExecute()
        {
            return SelectedAction != null;
        }

        /// <summary>
        /// Returns the first problem found as a message, or an empty string when the form can be
        /// saved. The checks run in a fixed order, so a trigger with no stage and no actions
        /// reports the missing stage first. For a scheduled trigger that passes the period and
        /// action checks, it also writes the selected unit code into Trigger.PeriodUnit.
        /// </summary>
        private string CheckForm()
        {
            if (Trigger.TriggerType == FieldTriggerDefinition.TriggerType.EntityTrigger)
            {
                // At least one of the six create, update and delete pre and post stages must be
                // selected.
                var hasTrigger = Trigger.PreCreate || Trigger.PostCreate || Trigger.PreUpdate || Trigger.PostUpdate || Trigger.PreDelete || Trigger.PostDelete;

                if (!hasTrigger)
                    return ("No trigger operation stage selected");

                if (Trigger.Actions.Count == 0)
                    return ("No action defined");

                // Each pre stage requires synchronous execution. An asynchronous trigger may use
                // only post stages, and each operation has its own message.
                if (Trigger.PreCreate && !Trigger.Synchronous)
                    return ("Asynchronous execution mode (create) requires PostStage");

                if (Trigger.PreUpdate && !Trigger.Synchronous)
                    return ("Asynchronous execution mode (update) requires PostStage");

                if (Trigger.PreDelete && !Trigger.Synchronous)
                    return ("Asynchronous execution mode (delete) requires PostStage");

                return string.Empty;
            }

            if (Trigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled)
            {
                // A start date equal to DateTime.MinValue counts as unset. Both sides are
                // converted to local time before comparing.
                if (Trigger.StartDate.ToLocalTime() == DateTime.MinValue.ToLocalTime())
                    return ("Start Date is needed");

                // A periodic schedule needs a non-zero period and a unit other than the blank
                // entry. For example, Period 3 with the blank unit fails with "Period Unit is
                // needed".
                if (Trigger.IsPeriodic && Trigger.Period == 0)
                    return ("Period is needed");

                if (Trigger.IsPeriodic)
                {
                    if (SelectedPeriodUnit == null || SelectedPeriodUnit.Item1 == 0)
                        return ("Period Unit is needed");
                }

                if (Trigger.Actions.Count == 0)
                    return ("No action defined");

                // The unit reaches the trigger only after the checks above pass. With no unit
                // selected, it is stored as 0.
                if (SelectedPeriodUnit != null)
                    Trigger.PeriodUnit = SelectedPeriodUnit.Item1;
                else
                    Trigger.PeriodUnit = 0;
                    
                // A one-off schedule must start in the future. A start time equal to the current
                // time is rejected as well.
                if (!Trigger.IsPeriodic)
                {
                    if (Trigger.StartDate.ToLocalTime() <= DateTime.Now.ToLocalTime())
                        return ("Start Date has passed");
                }

                return string.Empty;
            }

            // Any other trigger type cannot be saved.
            return ("Unknown TriggerType : " + Trigger.TriggerType);
        }

        public IRaisableCommand OpenWarningsCommand { get; set; }

        /// <summary>
        /// Shows the list that the last CheckWarnings run produced.
        /// </summary>
        public void OpenWarningsCommandExecute()
        {
            AppExtensions.OpenMessage(CrmMessageType.Warning, "There is some warnings, see details below", Warnings);
        }

        public IRaisableCommand ValidateCommand { get; set; }

        /// <summary>
        /// Entity triggers need an entity and a non-blank name, scheduled triggers need only a
        /// name, and other types can never be validated. The SelectedEntity and SelectedName
        /// setters re-raise this check.
        /// </summary>
        public bool ValidateCommandCanExecute()
        {
            if (Trigger.TriggerType == FieldTriggerDefinition.TriggerType.EntityTrigger)
                return SelectedEntity != null && !string.IsNullOrWhiteSpace(SelectedName);

            if (Trigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled)
                return !string.IsNullOrWhiteSpace(SelectedName);

            return false;
        }

        /// <summary>
        /// IsBusy is set first and cleared either here on a form error or in the completion
        /// handler.
        /// </summary>
        public void ValidateCommandExecute()
        {
            IsBusy = true;

            var check = CheckForm();
            if (check != string.Empty)
            {
                AppExtensions.OpenMessage(CrmMessageType.Error, check, null);
                IsBusy = false;
                return;
            }

            // Sends the save request built from the whole trigger asynchronously.
            // ValidateCommandCompleted finishes it.
            QueryFactory.ExecuteQuery(
                AppExtensions.GetSaveTriggerRequest(Trigger),
                ValidateCommandCompleted, Trigger);
        }

        /// <summary>
        /// Ends the save call on the dispatcher so that a service fault throws before the page is
        /// left. Only after that does it switch to the quit state and navigate back to the
        /// registration page.
        /// </summary>
        public void ValidateCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(
            () =>
            {
                var asyncState = result.AsyncState as List<object>;
                var resultService = ((IOrganizationService)asyncState[0]).EndExecute(result);

                IsBusy = false;
                
                VisualState = "QuitState";
                AppExtensions.NavigateBackward(new FieldRegistrationPage());
            });
        }

        public IRaisableCommand CancelCommand { get; set; }

        /// <summary>
        /// Leaves without sending anything to the service. It only sets the quit state and
        /// navigates back.
        /// </summary>
        public void CancelCommandExecute()
        {
            VisualState = "QuitState";
            AppExtensions.NavigateBackward(new FieldRegistrationPage());
        }

        public IRaisableCommand MoveTopCommand { get; set; }

        /// <summary>
        /// Gives the selected action Order 0 and renumbers the others from 1 in their current
        /// order. With A0, B1, C2, D3 and C selected, C becomes 0 and A, B and D become 1, 2 and 3.
        /// </summary>
        public void MoveTopCommandExecute()
        {
            IsBusy = true;
            var currOrder = 0;

            SelectedAction.Order = currOrder;

            // The loop walks the other actions by Order and hands out consecutive numbers,
            // skipping the number the selected action now holds. All four move commands use the
            // same loop, and it also closes gaps among the other actions left by deletions.
            int count = 0;
            foreach (var a in Trigger.Actions.Where(t => t != SelectedAction).OrderBy(t => t.Order))
            {
                if (count == SelectedAction.Order)
                    count++;

                a.Order = count++;
            }

            // Re-sorting keeps the list in Order, which the can-execute checks and the append
            // logic rely on.
            Trigger.Actions = Trigger.Actions.OrderBy(a => a.Order).ToList();

            // Reselecting through the setter re-raises can-execute for every move command at the
            // new position.
            SelectedAction = Trigger.Actions.FirstOrDefault(a => a.Order == currOrder);

            IsBusy = false;
        }

        /// <summary>
        /// Top and up are disabled when the selected action is already first in the list.
        /// </summary>
        public bool MoveTopCommandCanExecute()
        {
            return SelectedAction != null && Trigger.Actions.Count > 0 && Trigger.Actions.FirstOrDefault() != SelectedAction;
        }

        public IRaisableCommand MoveUpCommand { get; set; }

        /// <summary>
        /// Moves the selection one place earlier. With A0, B1, C2, D3 and C selected, C takes 1;
        /// the loop gives A 0, skips 1, then gives B 2 and D 3, so the result is A, C, B, D.
        /// </summary>
        public void MoveUpCommandExecute()
        {
            IsBusy = true;
            var currOrder = SelectedAction.Order - 1;
            SelectedAction.Order = currOrder;

            int count = 0;
            foreach (var a in Trigger.Actions.Where(t => t != SelectedAction).OrderBy(t => t.Order))
            {
                if (count == SelectedAction.Order)
                    count++;

                a.Order = count++;
            }

            Trigger.Actions = Trigger.Actions.OrderBy(a => a.Order).ToList();
            // Found by its new Order, so the selection follows the moved action.
            SelectedAction = Trigger.Actions.FirstOrDefault(a => a.Order == currOrder);

            IsBusy = false;
        }

        public bool MoveUpCommandCanExecute()
        {
            return SelectedAction != null && Trigger.Actions.Count > 0 && Trigger.Actions.FirstOrDefault() != SelectedAction;
        }

        public IRaisableCommand MoveDownCommand { get; set; }

        /// <summary>
        /// Moves the selection one place later. With A0, B1, C2, D3 and B selected, B takes 2; A
        /// gets 0, C gets 1, 2 is skipped and D gets 3, giving A, C, B, D.
        /// </summary>
        public void MoveDownCommandExecute()
        {
            IsBusy = true;
            var currOrder = SelectedAction.Order + 1;
            SelectedAction.Order = currOrder;

            int count = 0;
            foreach (var a in Trigger.Actions.Where(t => t != SelectedAction).OrderBy(t => t.Order))
            {
                if (count == SelectedAction.Order)
                    count++;

                a.Order = count++;
            }

            Trigger.Actions = Trigger.Actions.OrderBy(a => a.Order).ToList();
            SelectedAction = Trigger.Actions.FirstOrDefault(a => a.Order == currOrder);

            IsBusy = false;
        }

        /// <summary>
        /// Down and bottom are disabled when the selected action is already last in the list.
        /// </summary>
        public bool MoveDownCommandCanExecute()
        {
            return SelectedAction != null && Trigger.Actions.Count > 0 && Trigger.Actions.LastOrDefault() != SelectedAction;
        }

        public IRaisableCommand MoveBottomCommand { get; set; }

        /// <summary>
        /// Moves the selection to the last index, Count minus 1. With four actions and B selected,
        /// B takes 3 and A, C and D become 0, 1 and 2. The skip never fires because the loop ends
        /// before reaching 3.
        /// </summary>
        public void MoveBottomCommandExecute()
        {
            IsBusy = true;
            var currOrder = Trigger.Actions.Count - 1;
            SelectedAction.Order = currOrder;

            int count = 0;
            foreach (var a in Trigger.Actions.Where(t => t != SelectedAction).OrderBy(t => t.Order))
            {
                if (count == SelectedAction.Order)
                    count++;

                a.Order = count++;
            }

            Trigger.Actions = Trigger.Actions.OrderBy(a => a.Order).ToList();
            SelectedAction = Trigger.Actions.FirstOrDefault(a => a.Order == currOrder);

            IsBusy = false;
        }

        public bool MoveBottomCommandCanExecute()
        {
            return SelectedAction != null && Trigger.Actions.Count > 0 && Trigger.Actions.LastOrDefault() != SelectedAction;
        }

        /// <summary>
        /// Reruns the warning scan, then marks each rule Used when some expression refers to its
        /// param number. It gathers every action's field expressions and its non-blank condition
        /// and id expressions before matching rules against them.
        /// </summary>
        public void UpdateRulesUtilisation()
        {
            CheckWarnings();

            List<string> expressions = new List<string>();
            foreach (var crmAction in Trigger.Actions)
            {
                expressions.AddRange(crmAction.FieldExpressions.Select(f => f.Expression));

                if (!string.IsNullOrWhiteSpace(crmAction.ConditionExpression.Expression))
                {
                    expressions.Add(crmAction.ConditionExpression.Expression);
                }

                if (!string.IsNullOrWhiteSpace(crmAction.ExpressionId.Expression))
                {
                    expressions.Add(crmAction.ExpressionId.Expression);
                }
            }

            // Request and calculated params can refer to other params, so their text is scanned
            // too. If #p3 appears only in a calculated rule's expression, #p3 is still Used and
            // cannot be deleted.
            foreach (var crmRule in Trigger.Rules.Where(r => r.Type == CrmRuleType.Request))
            {
                expressions.Add(crmRule.FetchXml);
            }

            foreach (var crmRule in Trigger.Rules.Where(r => r.Type == CrmRuleType.Calculated))
            {
                expressions.Add(crmRule.Expression);
            }

            var usedParams = expressions.ExtractUsedParams();

            foreach (var rule in Trigger.Rules)
            {
                // CurrentID and CallingUser params always count as used, whatever the expressions
                // contain.
                rule.Used = rule.Type == CrmRuleType.CurrentID || rule.Type == CrmRuleType.CallingUser ||
                            usedParams.Contains(rule.ParamNumber);
            }

            // The Used flags change on existing rule objects, which the SelectedRule setter would
            // not notice, so the param commands are refreshed here.
            EditParamCommand.RaiseCanExecuteChanged();
            DeleteParamCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Rebuilds Warnings from scratch by scanning each action, in list order, for the params it
        /// refers to. Findings are grouped by param number with the zero-based indexes of the
        /// actions that use it, so each param yields at most one message of each kind.
        /// </summary>
        public void CheckWarnings()
        {
            // Each dictionary is keyed by ParamNumber, and each value lists action indexes.
            var warnCreate = new Dictionary<int, List<int>>();
            var warnDelete = new Dictionary<int, List<int>>();

            var warnAsAdmin = new Dictionary<int, List<int>>();

            var actionIndex = 0;

            foreach (var action in Trigger.Actions)
            {
                // References are collected from the field expressions plus the condition and id
                // expressions when they are present.
                var expressions = action.FieldExpressions.Select(e => e.Expression).ToList();
                if (action.ConditionExpression != null)
                {
                    expressions.Add(action.ConditionExpression.Expression);
                }

                if (action.ExpressionId != null)
                {
                    expressions.Add(action.ExpressionId.Expression);
                }

                foreach (var usedParam in expressions.ExtractUsedParams())
                {
                    // Only rules with a positive ParamNumber are matched. A reference with no
                    // matching rule produces no finding.
                    var rule = Trigger.Rules.FirstOrDefault(r => (usedParam == r.ParamNumber) && r.ParamNumber > 0);
                    // A before attribute is flagged whenever a create stage is selected, since the
                    // message warns that its value will be null. For example, if actions 0 and 2
                    // use #p4, a before attribute, with PostCreate set, the message lists indexes
                    // "0, 2".
                    if (rule != null && rule.Type == CrmRuleType.Attribute && rule.AttributeState == AttributeState.Before)
                    {
                        if (Trigger.PreCreate || Trigger.PostCreate)
                        {
                            if (warnCreate.ContainsKey(rule.ParamNumber))
                            {
                                warnCreate[rule.ParamNumber].Add(actionIndex);
                            }
                            else
                            {
                                warnCreate.Add(rule.ParamNumber, new List<int>()
                                {
                                    actionIndex
                                });
                            }
                        }
                    }

                    // An after attribute is flagged in the same way whenever a delete stage is
                    // selected.
                    if (rule != null && rule.Type == CrmRuleType.Attribute && rule.AttributeState == AttributeState.After)
                    {
                        if (Trigger.PreDelete || Trigger.PostDelete)
                        {
                            if (warnDelete.ContainsKey(rule.ParamNumber))
                            {
                                warnDelete[rule.ParamNumber].Add(actionIndex);
                            }
                            else
                            {
                                warnDelete.Add(rule.ParamNumber, new List<int>()
                                {
                                    actionIndex
                                });
                            }
                        }
                    }
                }

                // The AsAdmin check scans only ExpressionId; a param referenced there that is not
                // among Trigger.Rules is skipped. Abort actions are exempt.
                foreach (var usedParam in new List<string> { action.ExpressionId.Expression }.ExtractUsedParams())
                {
                    // Flags a param that runs as admin and feeds a non-admin action, unless that
                    // action is an abort.
                    var rule = Trigger.Rules.FirstOrDefault(r => (usedParam == r.ParamNumber) && r.ParamNumber > 0);
                    if (rule != null && rule.AsAdmin && action.Type != CrmActionType.Abort && action.AsAdmin == false)
                    {
                        if (warnAsAdmin.ContainsKey(rule.ParamNumber))
                        {
                            warnAsAdmin[rule.ParamNumber].Add(actionIndex);
                        }
                        else
                        {
                            warnAsAdmin.Add(rule.ParamNumber, new List<int>()
                                {
                                    actionIndex
                                });
                        }
                    }
                }

                // The index counts every action, including those without findings, so it matches
                // the action's position in Trigger.Actions.
                actionIndex++;
            }

            // The new list is assigned first and then filled, so its PropertyChanged fires before
            // any message is added. IsWarning is updated at the end.
            Warnings = new List<CrmMessage>();

            foreach (var warn in warnCreate)
            {
                Warnings.Add(new CrmMessage
                                 {
                                     Type = CrmMessageType.Warning,
                                     Message =
                                         string.Format(
                                             "#p{0} is a 'Before action attribute' and it's used (Action indexes: {1}) with a create trigger, value will be null",
                                             warn.Key, string.Join(", ", warn.Value.Select(v => v.ToString())))
                                 });
            }

            foreach (var warn in warnDelete)
            {
                Warnings.Add(new CrmMessage
                                 {
                                     Type = CrmMessageType.Warning,
                                     Message =
                                         string.Format(
                                             "#p{0} is a 'After action attribute' and it's used (Action indexes: {1}) with a delete trigger, value will be null",
                                             warn.Key, string.Join(", ", warn.Value.Select(v => v.ToString())))
                                 });
            }

            // AsAdmin findings are reported as errors, not warnings, although they land in the
            // same list.
            foreach (var warn in warnAsAdmin)
            {
                Warnings.Add(new CrmMessage
                {
                    Type = CrmMessageType.Error,
                    Message =
                        string.Format(
                            "#p{0} has a 'AsAdmin' execution, and it's used (Action indexes: {1}) with non Admin action, User may not have the permission to execute",
                            warn.Key, string.Join(", ", warn.Value.Select(v => v.ToString())))
                });
            }

            // An abort message cannot reach the user when the trigger runs asynchronously, so a
            // single warning is added if any abort action exists.
            if (Trigger.Synchronous == false)
            {
                if (Trigger.Actions.Count(a => a.Type == CrmActionType.Abort) > 0)
                {
                    Warnings.Add(new CrmMessage
                    {
                        Type = CrmMessageType.Warning,
                        Message =
                            string.Format(
                                "An 'abort action' is set with an asynchronous trigger, user will not see your message")
                    });
                }
            }

            // Counts error messages as well, so IsWarning is true whenever any message exists.
            IsWarning = Warnings.Count > 0;
        }

        /// <summary>
        /// Builds the page state from a trigger and the full entity list, and the order of steps
        /// matters. ValidateCommand is created before the entity and name are assigned because
        /// their setters refresh it. Trigger is set before SelectedEntity because that setter
        /// writes into it. UpdateRulesUtilisation runs last because it needs EditParamCommand and
        /// DeleteParamCommand.
        /// </summary>
        public TriggerPageViewModel(FieldTrigger trigger, List<EntityMetadata> entitiesList)
        {
            PeriodUnitsList = new List<Tuple<int, string>>
                                  {
                                      new Tuple<int, string>(0, "  "),
                                      new Tuple<int, string>(1, "Hours"),
                                      new Tuple<int, string>(2, "Days"),
                                      new Tuple<int, string>(3, "Months"),
                                      new Tuple<int, string>(4, "Years")
                                  };

            // Stores CheckWarnings in the trigger's ParentAction, so code that holds the trigger
            // can rerun this page's warning scan.
            trigger.ParentAction = CheckWarnings;

            Warnings = new List<CrmMessage>();

            ValidateCommand =
                CommandFactory.CreateCommand("",
                ValidateCommandExecute, ValidateCommandCanExecute);

            #region Main Trigger

            // An empty CrmId marks the trigger as new.
            IsCreation = trigger.CrmId == Guid.Empty;

            Trigger = trigger;
            // Going through the setters rather than the fields writes the values back into the
            // trigger and raises ShowScreen and the Validate check.
            SelectedEntity = Trigger.Entity;
            SelectedName = Trigger.Name;

            // Offers only entities whose CanTriggerWorkflow is true and that are not in the
            // exclusion list. The action edit paths look entities up in this filtered list.
            EntitiesList = entitiesList.Where(a => a.CanTriggerWorkflow == true && Statics.Statics.Exclusions.Contains(a.LogicalName) == false).ToList();

            // If the trigger's unit code matches none of the five entries, no unit is selected.
            SelectedPeriodUnit = PeriodUnitsList.FirstOrDefault(u => u.Item1 == Trigger.PeriodUnit);

            #endregion

            #region Rules

            // The only rule command with a can-execute check here is attribute retrieval, which
            // requires an entity.
            RetrieveAllAttributeCommand =
                CommandFactory.CreateCommand("",
                RetrieveAllAttributeCommandExecute, RetrieveAllAttributeCommandCanExecute);

            AddAttributeParamCommand =
                CommandFactory.CreateCommand("",
                AddAttributeParamCommandExecute);

            AddRequestParamCommand =
                CommandFactory.CreateCommand("",
                AddRequestParamCommandExecute);

            AddCalculatedParamCommand =
                CommandFactory.CreateCommand("",
                AddCalculatedParamCommandExecute);

            // Edit and delete use can-execute checks that the SelectedRule setter and
            // UpdateRulesUtilisation re-raise.
            EditParamCommand =
                CommandFactory.CreateCommand("",
                EditParamCommandExecute, EditParamCommandCanExecute);

            DeleteParamCommand =
                CommandFactory.CreateCommand("",
                DeleteParamCommandExecute, DeleteParamCommandCanExecute);

            #endregion

            #region Action

            AddCreateActionCommand =
                CommandFactory.CreateCommand("",
                AddCreateActionCommandExecute);

            AddUpdateActionCommand =
                CommandFactory.CreateCommand("",
                AddUpdateActionCommandExecute);

            AddDeleteActionCommand =
                CommandFactory.CreateCommand("",
                AddDeleteActionCommandExecute);

            AddAssociateActionCommand =
                CommandFactory.CreateCommand("",
                AddAssociateActionCommandExecute);

            AddDisassociateActionCommand =
                CommandFactory.CreateCommand("",
                AddDisassociateActionCommandExecute);

            AddAbortMessageCommand =
                CommandFactory.CreateCommand("",
                AddAbortMessageCommandExecute);
           
            // Edit and delete for actions are re-raised by the SelectedAction setter.
            EditActionCommand =
                CommandFactory.CreateCommand("",
                EditActionCommandExecute, EditActionCommandCanExecute);

            DeleteActionCommand =
                CommandFactory.CreateCommand("",
                DeleteActionCommandExecute, DeleteActionCommandCanExecute);

            OpenWarningsCommand =
                CommandFactory.CreateCommand("",
                OpenWarningsCommandExecute);

         

            AddSetStateCommand =
                CommandFactory.CreateCommand("",
                AddSetStateCommandExecute);

            #endregion

            // The move commands are re-raised by the SelectedAction setter, which each move calls
            // after reordering.
            MoveTopCommand =
                CommandFactory.CreateCommand("",
                MoveTopCommandExecute, MoveTopCommandCanExecute);

            MoveUpCommand =
                CommandFactory.CreateCommand("",
                MoveUpCommandExecute, MoveUpCommandCanExecute);

            MoveDownCommand =
                CommandFactory.CreateCommand("",
                MoveDownCommandExecute, MoveDownCommandCanExecute);

            MoveBottomCommand =
                CommandFactory.CreateCommand("",
                MoveBottomCommandExecute, MoveBottomCommandCanExecute);

            #region Quit

            CancelCommand =
                CommandFactory.CreateCommand("",
                CancelCommandExecute);

            #endregion

            // Starts in the initial visual state. Validate and cancel switch to the quit state
            // before navigating away.
            VisualState = "InitState";

            // Computes the used flags and warnings for the rules and actions loaded with the
            // trigger.
            UpdateRulesUtilisation();
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when at least one handler is subscribed.
        /// </summary>
        private void OnNotifyPropertyChanged(String nomPropriete)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }

        #endregion
    }
}
