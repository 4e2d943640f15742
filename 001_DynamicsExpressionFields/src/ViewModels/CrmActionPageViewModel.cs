/*
 * Backs a dialog that defines one CRM action against entity metadata and turns the user's choices
 * into a CrmAction. Picking an entity starts an asynchronous metadata query. Its completion
 * handler runs on the UI dispatcher and fills either Attributes, which rebuilds the per-attribute
 * expression list, or Relationships. When LoadExpressions or LoadRelationship were set beforehand,
 * the handler restores those earlier choices. Selection setters refresh ValidateCommand's enabled
 * state. ValidateCommandExecute runs CheckForm, which also sets ForEachParamNumber, and only then
 * sets the parent's DialogResult. ToAction reads the selections, _allExpressions and the
 * ForEachParamNumber left by the last CheckForm.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.Statics;
using DynamicsExpressionFields.Views;
using SL.Crm2013Sdk.CrmOrganizationService;
using SL.Crm2013Sdk.Utilities;

#endregion

namespace DynamicsExpressionFields.ViewModels
{
    /// <summary>
    /// Every property setter raises PropertyChanged through OnNotifyPropertyChanged, even when the
    /// new value equals the old one.
    /// </summary>
    public class CrmActionPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// While true, the SelectedState setter leaves StatusList alone. It is set only while the
        /// SetState completion handler restores a saved state and status, and that handler then
        /// sets StatusList itself.
        /// </summary>
        private bool _suspendAutoStatus;

        /// <summary>
        /// Full, unfiltered list built by InitFieldExpressions, and null until the first attribute
        /// load. Expressions may hold a filtered subset of the same objects. CheckForm and ToAction
        /// read this list, so expressions hidden by the filter still count.
        /// </summary>
        private List<FieldExpression> _allExpressions;
        /// <summary>
        /// Window whose DialogResult is set to true once CheckForm returns no error.
        /// </summary>
        private readonly MyWindow _parent;
        /// <summary>
        /// Rules handed to ExtractForEachParams in CheckForm.
        /// </summary>
        private readonly IEnumerable<CrmRule> _rules;
        /// <summary>
        /// Every status option of the entity as (value, label, owning state value). SelectedState
        /// filters it into StatusList. It is only filled by a SetState attribute load.
        /// </summary>
        private List<Tuple<int, string, int>> _tempStatusList;

        /// <summary>
        /// Expressions of an earlier action to restore. InitFieldExpressions copies entries by
        /// attribute logical name. The SetState path reads the statecode and statuscode entries and
        /// then sets this field to null. The relationship path matches the first two entries
        /// against ParamsList.
        /// </summary>
        public IEnumerable<FieldExpression> LoadExpressions;
        /// <summary>
        /// Intersect entity name matched against the loaded relationships to reselect one.
        /// </summary>
        public string LoadRelationship;
        private bool _isBusy;
        private CrmActionType _type;

        private List<EntityMetadata> _entitiesList;
        private EntityMetadata _selectedEntity;
        private List<FieldExpression> _expressions;

        private List<AttributeMetadata> _attributes;
        private AttributeMetadata _selectedAttribute;
        private string _selectedExpression;
        private CrmRuleReturnType _selectedAttributeType;

        private List<CrmRuleParam> _paramsList;
        private CrmRuleParam _selectedParam;
        private CrmRuleParam _selectedParam1;
        private CrmRuleParam _selectedParam2;
        /// <summary>
        /// -1 stands for no ForEach parameter. CheckForm overwrites it on every validation.
        /// </summary>
        private int _forEachParamNumber;

        private FieldExpression _conditionExpression;
        private FieldExpression _messageExpression;
        private string _filterText;

        private List<ManyToManyRelationshipMetadata> _relationships;
        private ManyToManyRelationshipMetadata _selectedRelationship;

        /// <summary>
        /// Starts at 1 in the constructor. ToAction ignores it for Abort and SetState, which always
        /// use 1.
        /// </summary>
        private int _maxExecutionDepth;
        private bool _asAdmin;

        /// <summary>
        /// StatesList holds (value, label) pairs. StatusList holds (value, label, owning state
        /// value) triples from _tempStatusList.
        /// </summary>
        private List<Tuple<int, string>> _statesList;
        private List<Tuple<int, string, int>> _statusList;
        private Tuple<int, string> _selectedState;
        private Tuple<int, string, int> _selectedStatus;

        private FieldTriggerDefinition.TriggerType _triggerType;
        #region Binding properties

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnNotifyPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// The type of the action
        /// </summary>
        public CrmActionType Type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnNotifyPropertyChanged("Type");
            }
        }

        /// <summary>
        /// Entities collection
        /// </summary>
        public List<EntityMetadata> EntitiesList
        {
            get { return _entitiesList; }
            set
            {
                _entitiesList = value;
                OnNotifyPropertyChanged("EntitiesList");
            }
        }

        /// <summary>
        /// The selected Entity
        /// </summary>
        public EntityMetadata SelectedEntity
        {
            get { return _selectedEntity; }
            set
            {
                // Reference comparison, so picking the same metadata object again does not start a
                // new query.
                var changed = _selectedEntity != value;
                _selectedEntity = value;
                OnNotifyPropertyChanged("SelectedEntity");
                // Every rule in ValidateCommandCanExecute except Abort's needs a selected entity.
                ValidateCommand.RaiseCanExecuteChanged();

                if (_selectedEntity == null)
                {
                    // Clears the list in place, when there is one. The Attributes setter is not
                    // called, so no notification is raised and the expressions are not rebuilt.
                    if (Attributes != null)
                        Attributes.Clear();
                }
                else
                {
                    // Create, Update and SetState need the entity's attributes, while Associate
                    // and Disassociate need its relationships. Delete and Abort start no query.
                    // IsBusy is cleared only by the completion handlers.
                    if (changed)
                    {
                        if (Type == CrmActionType.Create || Type == CrmActionType.Update ||
                            Type == CrmActionType.SetState)
                        {
                            IsBusy = true;
                            // Runs RetrieveAllAttributeCommandExecute through the command built in
                            // the constructor. The attributes arrive later in
                            // RetrieveAllAttributeCommandCompleted.
                            RetrieveAllAttributeCommand.Execute(null);
                        }

                        if (Type == CrmActionType.Associate || Type == CrmActionType.Disassociate)
                        {
                            IsBusy = true;
                            RetrieveAllRelationShipsCommand.Execute(null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// All the Field's expressions
        /// </summary>
        public List<FieldExpression> Expressions
        {
            get { return _expressions; }
            set
            {
                _expressions = value;
                OnNotifyPropertyChanged("Expressions");
            }
        }

        /// <summary>
        /// the Attributes collection in the selected entity
        /// </summary>
        public List<AttributeMetadata> Attributes
        {
            get { return _attributes; }
            set
            {
                _attributes = value;
                OnNotifyPropertyChanged("Attributes");

                // Every assignment rebuilds the expression list from scratch and shows the full
                // list again, even while FilterText is set.
                InitFieldExpressions();
            }
        }

        /// <summary>
        /// The selected Attribute
        /// </summary>
        public AttributeMetadata SelectedAttribute
        {
            get { return _selectedAttribute; }
            set
            {
                _selectedAttribute = value;
                OnNotifyPropertyChanged("SelectedAttribute");

                SelectedAttributeType = _selectedAttribute.ToCrmRuleReturnType();

                if (SelectedAttribute == null)
                    return;

                // Searches the shown, possibly filtered, Expressions. When a match is found, its
                // text goes to SelectedExpression, whose setter writes it back to the same object.
                // Without a match, SelectedExpression keeps its previous text.
                var ex = Expressions.FirstOrDefault(e => e.AttributeLogicalName == SelectedAttribute.LogicalName);
                if (ex != null)
                {
                    SelectedExpression = ex.Expression;
                }
            }
        }

        /// <summary>
        /// Return type of the selected attribute, derived through ToCrmRuleReturnType.
        /// </summary>
        public CrmRuleReturnType SelectedAttributeType
        {
            get { return _selectedAttributeType; }
            set
            {
                _selectedAttributeType = value;
                OnNotifyPropertyChanged("SelectedAttributeType");
            }
        }

        /// <summary>
        /// Built once from the rules in the constructor. Saved parameter codes are matched against
        /// its entries by Code.
        /// </summary>
        public List<CrmRuleParam> ParamsList
        {
            get { return _paramsList; }
            set
            {
                _paramsList = value;
                OnNotifyPropertyChanged("ParamsList");
            }
        }

        /// <summary>
        /// Parameter whose code becomes ExpressionId for Update, Delete and SetState. CheckForm
        /// also scans its code for a ForEach parameter.
        /// </summary>
        public CrmRuleParam SelectedParam
        {
            get { return _selectedParam; }
            set
            {
                _selectedParam = value;
                OnNotifyPropertyChanged("SelectedParam");
                ValidateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// First side of an Associate or Disassociate. ToAction pairs it with the relationship's
        /// Entity1LogicalName.
        /// </summary>
        public CrmRuleParam SelectedParam1
        {
            get { return _selectedParam1; }
            set
            {
                _selectedParam1 = value;
                OnNotifyPropertyChanged("SelectedParam1");
                ValidateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Second side, paired with Entity2LogicalName.
        /// </summary>
        public CrmRuleParam SelectedParam2
        {
            get { return _selectedParam2; }
            set
            {
                _selectedParam2 = value;
                OnNotifyPropertyChanged("SelectedParam2");
                ValidateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Parameter number found by the last CheckForm, or -1 for none.
        /// </summary>
        public int ForEachParamNumber
        {
            get { return _forEachParamNumber; }
            set
            {
                _forEachParamNumber = value;
                OnNotifyPropertyChanged("ForEachParamNumber");
            }
        }

        /// <summary>
        /// The constructor sets this to a Boolean expression whose text is "true".
        /// </summary>
        public FieldExpression ConditionExpression
        {
            get { return _conditionExpression; }
            set
            {
                _conditionExpression = value;
                OnNotifyPropertyChanged("ConditionExpression");
            }
        }

        /// <summary>
        /// Holds the error message text for Abort. CheckForm rejects a blank one.
        /// </summary>
        public FieldExpression MessageExpression
        {
            get { return _messageExpression; }
            set
            {
                _messageExpression = value;
                OnNotifyPropertyChanged("MessageExpression");
                ValidateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Filter to apply for the Expressions collection
        /// </summary>
        public string FilterText
        {
            get { return _filterText; }
            set
            {
                _filterText = value;
                OnNotifyPropertyChanged("FilterText");

                // The match is a case-sensitive substring test on the logical name. The filtered
                // list holds the same FieldExpression objects as _allExpressions, so edits made
                // while filtered still reach ToAction.
                // Before any attribute list has loaded there is nothing to filter.
                Expressions = string.IsNullOrWhiteSpace(FilterText) || _allExpressions == null
                    ? _allExpressions
                    : _allExpressions.Where(e => e.AttributeLogicalName.Contains(FilterText)).ToList();
            }
        }

        /// <summary>
        /// Many-to-many relationships of the selected entity, sorted by intersect entity name.
        /// </summary>
        public List<ManyToManyRelationshipMetadata> Relationships
        {
            get { return _relationships; }
            set
            {
                _relationships = value;
                OnNotifyPropertyChanged("Relationships");
            }
        }

        public ManyToManyRelationshipMetadata SelectedRelationship
        {
            get { return _selectedRelationship; }
            set
            {
                _selectedRelationship = value;
                OnNotifyPropertyChanged("SelectedRelationship");
                ValidateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Copied to MaxDepth for Create, Update, Delete, Associate and Disassociate.
        /// </summary>
        public int MaxExecutionDepth
        {
            get { return _maxExecutionDepth; }
            set
            {
                _maxExecutionDepth = value;
                OnNotifyPropertyChanged("MaxExecutionDepth");
            }
        }

        public bool AsAdmin
        {
            get { return _asAdmin; }
            set
            {
                _asAdmin = value;
                OnNotifyPropertyChanged("AsAdmin");
            }
        }

        public List<Tuple<int, string>> StatesList
        {
            get { return _statesList; }
            set
            {
                _statesList = value;
                OnNotifyPropertyChanged("StatesList");
            }
        }

        public List<Tuple<int, string, int>> StatusList
        {
            get { return _statusList; }
            set
            {
                _statusList = value;
                OnNotifyPropertyChanged("StatusList");
            }
        }

        public Tuple<int, string> SelectedState
        {
            get { return _selectedState; }
            set
            {
                _selectedState = value;
                OnNotifyPropertyChanged("SelectedState");

                // A null state empties the status choices. Otherwise only statuses owned by the
                // state are offered; for example, state 1 keeps only triples whose Item3 is 1.
                if (SelectedState == null)
                {
                    StatusList = null;
                }
                else if (!_suspendAutoStatus)
                {
                    // Needs _tempStatusList, which exists only after a SetState attribute load.
                    StatusList = _tempStatusList.Where(s => s.Item3 == _selectedState.Item1).ToList();
                }

                ValidateCommand.RaiseCanExecuteChanged();
            }
        }

        public Tuple<int, string, int> SelectedStatus
        {
            get { return _selectedStatus; }
            set
            {
                _selectedStatus = value;
                OnNotifyPropertyChanged("SelectedStatus");
                ValidateCommand.RaiseCanExecuteChanged();
            }
        }

        public FieldTriggerDefinition.TriggerType TriggerType
        {
            get { return _triggerType; }
            set
            {
                _triggerType = value;
                OnNotifyPropertyChanged("TriggerType");
            }
        }

        /// <summary>
        /// Text of the expression for SelectedAttribute. The setter writes it into the matching
        /// FieldExpression, which is the same object held in _allExpressions, so ToAction sees the
        /// edit.
        /// </summary>
        public string SelectedExpression
        {
            get { return _selectedExpression; }
            set
            {
                _selectedExpression = value;
                OnNotifyPropertyChanged("SelectedExpression");

                if (SelectedAttribute == null)
                    return;

                // If the filter hides the selected attribute, no object is found and the text
                // stays only in _selectedExpression.
                var ex = Expressions.FirstOrDefault(e => e.AttributeLogicalName == SelectedAttribute.LogicalName);
                if (ex != null)
                {
                    ex.Expression = value;
                }
            }
        }

        #endregion

        #region Commands

        public IRaisableCommand FilterExpressionsCommand { get; set; }

        public void FilterExpressionsCommandExecute(string filter)
        {
            FilterText = filter;
        }

        public IRaisableCommand ClearFilterTextCommand { get; set; }

        /// <summary>
        /// The empty string makes FilterText's whitespace test pass, so the full list comes back.
        /// </summary>
        public void ClearFilterTextCommandExecute()
        {
            FilterText = "";
        }

        public IRaisableCommand RetrieveAllAttributeCommand { get; set; }

        /// <summary>
        /// Needs a selected entity. The query runs asynchronously, and
        /// RetrieveAllAttributeCommandCompleted receives its result.
        /// </summary>
        public void RetrieveAllAttributeCommandExecute()
        {
            IsBusy = true;
            QueryFactory.ExecuteQuery(QueryFactory.GetAllAttributes(SelectedEntity.LogicalName),
                RetrieveAllAttributeCommandCompleted);
        }

        public void RetrieveAllAttributeCommandCompleted(IAsyncResult result)
        {
            // The callback's thread is not assumed. BeginInvoke queues the work on the UI
            // dispatcher, because the setters below raise PropertyChanged to bound controls.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // The async state must be a list whose first item is the organization service.
                // Otherwise the handler returns without clearing IsBusy.
                var states = result.AsyncState as List<object>;
                if (states == null)
                    return;

                var service = (IOrganizationService) states[0];
                var response = service.EndExecute(result);

                // The metadata query's first result holds the entity metadata, including its
                // attributes.
                var entity = (EntityMetadata) response.Results[0].Value;

                if (Type == CrmActionType.Create)
                {
                    // A null IsValidForCreate counts as false. The list is sorted by logical name,
                    // and the assignment rebuilds the expressions.
                    Attributes = new List<AttributeMetadata>(
                        entity.Attributes.Where(a => a.IsValidForCreate != null && (bool) a.IsValidForCreate)
                            .OrderBy(a => a.LogicalName));
                }

                if (Type == CrmActionType.Update)
                {
                    // Same as Create, but filtered on IsValidForUpdate.
                    Attributes = new List<AttributeMetadata>(
                        entity.Attributes.Where(a => a.IsValidForUpdate != null && (bool) a.IsValidForUpdate)
                            .OrderBy(a => a.LogicalName));
                }

                if (Type == CrmActionType.SetState)
                {
                    // SetState keeps every attribute, unsorted, so that the state and status
                    // attributes can be found.
                    Attributes = new List<AttributeMetadata>(entity.Attributes);

                    var stateAttribute = Attributes.FirstOrDefault(a => a is StateAttributeMetadata) as StateAttributeMetadata;
                    var statusAttribute =
                        Attributes.FirstOrDefault(a => a is StatusAttributeMetadata) as StatusAttributeMetadata;

                    var statesList = new List<Tuple<int, string>>();
                    _tempStatusList = new List<Tuple<int, string, int>>();

                    // Builds both lists in one pass. Each status is paired with the state it
                    // belongs to; for example, status 2 under state 1 becomes (2, label, 1).
                    // An entity without state and status attributes gives empty lists.
                    if (stateAttribute != null && statusAttribute != null)
                    {
                        foreach (var state in stateAttribute.OptionSet.Options)
                        {
                            // Option values are nullable ints, hence Value.Value. The label is the
                            // user's localized label.
                            statesList.Add(new Tuple<int, string>(state.Value.Value, state.Label.UserLocalizedLabel.Label));

                            foreach (var statusOptions in statusAttribute.OptionSet.Options.Cast<StatusOptionMetadata>()
                                .Where(o => o.State == state.Value.Value))
                            {
                                _tempStatusList.Add(new Tuple<int, string, int>(statusOptions.Value.Value,
                                    statusOptions.Label.UserLocalizedLabel.Label, (int) (state.Value.Value)));
                            }
                        }
                    }

                    StatesList = statesList;

                    if (LoadExpressions != null)
                    {
                        // Turns off the setter's automatic status refresh while the saved values
                        // are restored. StatusList is set explicitly just after.
                        _suspendAutoStatus = true;
                        var loadState = LoadExpressions.FirstOrDefault(r => r.AttributeLogicalName == "statecode");
                        // A saved statecode expression holds the state value as text. For example,
                        // "0" selects the tuple whose Item1 is 0.
                        SelectedState = loadState != null
                            ? StatesList.FirstOrDefault(s => s.Item1.ToString() == loadState.Expression)
                            : null;
                        // A saved state that is absent or no longer offered leaves no status to pick.
                        StatusList = _selectedState == null ? null : _tempStatusList.Where(s => s.Item3 == _selectedState.Item1).ToList();
                        var loadStatus = LoadExpressions.FirstOrDefault(r => r.AttributeLogicalName == "statuscode");
                        // The saved statuscode is matched the same way, but only among the
                        // statuses of the restored state.
                        SelectedStatus = loadStatus != null && StatusList != null
                            ? StatusList.FirstOrDefault(s => s.Item1.ToString() == loadStatus.Expression)
                            : null;

                        _suspendAutoStatus = false;
                        // Cleared so a later attribute load for this dialog does not restore the
                        // saved values again.
                        LoadExpressions = null;
                    }
                }

                IsBusy = false;
            });
        }

        public IRaisableCommand RetrieveAllRelationShipsCommand { get; set; }

        public void RetrieveAllRelationShipsCommandExecute()
        {
            IsBusy = true;
            // Needs a selected entity. The result arrives in
            // RetrieveAllRelationShipsCommandCompleted.
            QueryFactory.ExecuteQuery(QueryFactory.GetAllRelationships(SelectedEntity.LogicalName),
                RetrieveAllRelationShipsCommandCompleted);
        }

        public void RetrieveAllRelationShipsCommandCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // Same dispatcher and async-state handling as the attribute query.
                var states = result.AsyncState as List<object>;
                if (states == null)
                    return;

                var service = (IOrganizationService) states[0];
                var response = service.EndExecute(result);

                var entity = (EntityMetadata) response.Results[0].Value;

                Relationships =
                    new List<ManyToManyRelationshipMetadata>(entity.ManyToManyRelationships.OrderBy(
                        a => a.IntersectEntityName));

                if (LoadRelationship != null)
                {
                    // Becomes null when no loaded relationship has the saved intersect name.
                    SelectedRelationship = Relationships.FirstOrDefault(r => r.IntersectEntityName == LoadRelationship);
                }

                if (LoadExpressions != null)
                {
                    // The parameters are restored only when the saved relationship was found. The
                    // first saved expression's text picks SelectedParam1 by Code, and the second
                    // picks SelectedParam2. For example, saved texts [A, B] select the parameters
                    // coded A and B. A missing entry or an unmatched code leaves null.
                    if (SelectedRelationship != null)
                    {
                        SelectedParam1 = LoadExpressions.Count() > 0
                            ? ParamsList.FirstOrDefault(p => p.Code == LoadExpressions.ToList()[0].Expression)
                            : null;

                        SelectedParam2 = LoadExpressions.Count() > 1
                            ? ParamsList.FirstOrDefault(p => p.Code == LoadExpressions.ToList()[1].Expression)
                            : null;
                    }
                }

                IsBusy = false;
            });
        }


        public IRaisableCommand ValidateCommand { get; set; }

        /// <summary>
        /// Enables validation only when the type's required selections exist. Abort is always
        /// enabled, Create needs only an entity, and any other type stays disabled.
        /// </summary>
        public bool ValidateCommandCanExecute()
        {
            switch (Type)
            {
                case CrmActionType.Create:
                    return (SelectedEntity != null);
                case CrmActionType.Update:
                    return (SelectedEntity != null && SelectedParam != null);
                case CrmActionType.Delete:
                    return (SelectedEntity != null && SelectedParam != null);
                case CrmActionType.Associate:
                    return (SelectedEntity != null && SelectedRelationship != null && SelectedParam1 != null && SelectedParam2 != null);
                case CrmActionType.Disassociate:
                    return (SelectedEntity != null && SelectedRelationship != null && SelectedParam1 != null &&
                            SelectedParam2 != null);
                case CrmActionType.Abort:
                    return true;
                case CrmActionType.SetState:
                    return (SelectedEntity != null && SelectedParam != null && SelectedState != null && SelectedStatus != null);
                default:
                    return false;
            }
        }

        public void ValidateCommandExecute()
        {
            // An empty string means the form passed. On error a message is shown and DialogResult
            // is left untouched.
            var error = CheckForm();
            if (error != string.Empty)
            {
                AppExtensions.OpenMessage(CrmMessageType.Error, error, null);
                return;
            }

            _parent.DialogResult = true;
        }

        /// <summary>
        /// Very important method that checkes the selected attributes and expressions
        /// also, it will defines the ForEachParamNumber property
        /// </summary>
        private string CheckForm()
        {
            // Empty when no parameter is selected. It is appended to the list below for every
            // type.
            var toCheck = SelectedParam != null ? SelectedParam.Code : string.Empty;
            var tablesToCheck = new List<string>();
            
            // Collects the texts that may reference a ForEach parameter. Delete adds the record
            // parameter, and Associate/Disassociate add both side parameters. Create, Update and
            // SetState add every text from _allExpressions, blanks included. Abort adds nothing
            // here. ConditionExpression and MessageExpression are not part of this list.
            if (Type == CrmActionType.Delete)
            {
                tablesToCheck.Add(SelectedParam.Code);
            }
            else if (Type == CrmActionType.Associate || Type == CrmActionType.Disassociate)
            {
                tablesToCheck.Add(SelectedParam1.Code);
                tablesToCheck.Add(SelectedParam2.Code);
            }
            else if (Type != CrmActionType.Abort)
            {
                tablesToCheck.AddRange(_allExpressions.Select(e => e.Expression));
            }
            
            tablesToCheck.Add(toCheck);

            // Whatever ExtractForEachParams returns decides the outcome: more than one entry is
            // rejected, and exactly one becomes ForEachParamNumber.
            var foreachParams = tablesToCheck.ExtractForEachParams(_rules);
            if (foreachParams.Count > 1)
            {
                return "You can't choose more than one 'ForEach' parameter in an action";
            }
            
            if (foreachParams.Count == 1)
            {
                ForEachParamNumber = foreachParams[0];
            }
            else
            {
                // With no ForEach parameter found, -1 replaces any number that an earlier check
                // found.
                ForEachParamNumber = -1;
            }


            // Per-type content checks run after the ForEach check, so ForEachParamNumber is
            // already updated even when an error is returned.
            switch (Type)
            {
                case CrmActionType.Create:
                    // At least one non-blank expression is needed, counted over the full list and
                    // not the filtered one.
                    if (_allExpressions.All(e => string.IsNullOrWhiteSpace(e.Expression)))
                    {
                        return "Please define at least one attribute expression first";
                    }
                    break;
                case CrmActionType.Update:
                    if (_allExpressions.All(e => string.IsNullOrWhiteSpace(e.Expression)))
                    {
                        return "Please define at least one attribute expression first";
                    }
                    break;
                case CrmActionType.Abort:
                    if (string.IsNullOrWhiteSpace(MessageExpression.Expression))
                    {
                        return "Please define an error message";
                    }
                    break;
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds one FieldExpression per eligible attribute. Each takes its text from
        /// LoadExpressions by logical name, or the empty string. The result replaces
        /// _allExpressions and becomes the shown list.
        /// </summary>
        private void InitFieldExpressions()
        {
            var ex = new List<FieldExpression>();
            // Attributes of type Uniqueidentifier or without a type get no expression. Attributes
            // whose return type is None are skipped as well.
            foreach (var attributeMetadata in
                Attributes.Where(a => a.AttributeType != null && a.AttributeType.Value != AttributeTypeCode.Uniqueidentifier))
            {
                var returnType = attributeMetadata.ToCrmRuleReturnType();
                var expression = string.Empty;

                if (returnType != CrmRuleReturnType.None)
                {
                    if (LoadExpressions != null)
                    {
                        // Only the first saved entry with the attribute's logical name is used.
                        if (LoadExpressions.Any(f => f.AttributeLogicalName == attributeMetadata.LogicalName))
                        {
                            var fExpression =
                                LoadExpressions.FirstOrDefault(
                                    f => f.AttributeLogicalName == attributeMetadata.LogicalName);
                            if (fExpression != null)
                                expression = fExpression.Expression;
                        }
                    }

                    if (attributeMetadata.AttributeType != null)
                        ex.Add(new FieldExpression
                        {
                            AttributeLogicalName = attributeMetadata.LogicalName,
                            AttributeTypeCode = (AttributeTypeCode) attributeMetadata.AttributeType,
                            Type = returnType,
                            Expression = expression,
                            Targets =
                                returnType == CrmRuleReturnType.Lookup
                                    ? string.Join(";", (attributeMetadata as LookupAttributeMetadata).Targets)
                                    : ""
                        });
                }
            }
            _allExpressions = ex;
            Expressions = _allExpressions;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Contructor
        /// </summary>
        public CrmActionPageViewModel(MyWindow parent, CrmActionType type, FieldTriggerDefinition.TriggerType triggerType,
            List<EntityMetadata> entities, IEnumerable<CrmRule> rules)
        {
            // Enumerates the rules once, reusing the sequence when it is already an array. The
            // same array is stored on the static AppExtensions.TempRules.
            var crmRules = rules as CrmRule[] ?? rules.ToArray();
            _rules = crmRules;
            AppExtensions.TempRules = crmRules;
            TriggerType = triggerType;

            // Defaults: depth 1 and no ForEach parameter.
            MaxExecutionDepth = 1;
            ParamsList = crmRules.GetParamsList();
            ForEachParamNumber = -1;

            EntitiesList = entities;
            // Starts with an empty shown list, while _allExpressions stays null until attributes
            // load.
            Expressions = new List<FieldExpression>();

            _parent = parent;
            // Assigned to the field, so no notification is raised. The SelectedEntity setter and
            // the validation rules read Type later.
            _type = type;

            _conditionExpression = new FieldExpression
            {
                AttributeLogicalName = "",
                AttributeTypeCode = 0,
                Type = CrmRuleReturnType.Boolean,
                Expression = "true"
            };

            // Empty message text, so CheckForm rejects Abort until a message is written.
            _messageExpression = new FieldExpression
            {
                AttributeTypeCode = AttributeTypeCode.String,
                Type = CrmRuleReturnType.String,
                Expression = ""
            };

            FilterExpressionsCommand = CommandFactory.CreateCommand<string>("", FilterExpressionsCommandExecute);
            ClearFilterTextCommand = CommandFactory.CreateCommand("", ClearFilterTextCommandExecute);

            RetrieveAllAttributeCommand = CommandFactory.CreateCommand("", RetrieveAllAttributeCommandExecute);
            RetrieveAllRelationShipsCommand = CommandFactory.CreateCommand("", RetrieveAllRelationShipsCommandExecute);

            // ValidateCommand is created last. Setters that call
            // ValidateCommand.RaiseCanExecuteChanged must not run in the constructor before this
            // line.
            ValidateCommand = CommandFactory.CreateCommand("", ValidateCommandExecute, ValidateCommandCanExecute);
        }

        /// <summary>
        /// A null code leaves the current selection. A code with no match in ParamsList sets
        /// SelectedParam to null.
        /// </summary>
        public void UpdateParamsList(string whereRuleCode)
        {
            if (whereRuleCode != null)
                SelectedParam = ParamsList.FirstOrDefault(p => p.Code == whereRuleCode);
        }

        /// <summary>
        /// Builds the action for the current Type and returns null for any type not handled below.
        /// It uses the ForEachParamNumber set by the last CheckForm. Update, Delete and SetState
        /// use the entity's primary id attribute with the SelectedParam code as ExpressionId.
        /// </summary>
        public CrmAction ToAction()
        {
            CrmAction action = null;
            switch (Type)
            {
                case CrmActionType.Create:
                    action = new CrmAction
                    {
                        Type = CrmActionType.Create,
                        ConditionExpression = ConditionExpression,
                        MaxDepth = MaxExecutionDepth,
                        AsAdmin = AsAdmin,
                        ForEachParamNumber = ForEachParamNumber,
                        EntityLogicalName = SelectedEntity.LogicalName,
                        FieldExpressions = _allExpressions.Where(f => !string.IsNullOrWhiteSpace(f.Expression)).ToArray()
                    };
                    break;
                case CrmActionType.Update:
                    action = new CrmAction
                    {
                        Type = CrmActionType.Update,
                        ConditionExpression = ConditionExpression,
                        MaxDepth = MaxExecutionDepth,
                        AsAdmin = AsAdmin,
                        ForEachParamNumber = ForEachParamNumber,
                        EntityLogicalName = SelectedEntity.LogicalName,
                        FieldExpressions = _allExpressions.Where(f => !string.IsNullOrWhiteSpace(f.Expression)).ToArray(),
                        ExpressionId =
                            new FieldExpression
                            {
                                AttributeLogicalName = SelectedEntity.PrimaryIdAttribute,
                                AttributeTypeCode = AttributeTypeCode.Uniqueidentifier,
                                Type = CrmRuleReturnType.Guid,
                                Expression = SelectedParam != null ? SelectedParam.Code : null
                            }
                    };
                    break;
                case CrmActionType.Delete:
                    action = new CrmAction
                    {
                        Type = CrmActionType.Delete,
                        ConditionExpression = ConditionExpression,
                        MaxDepth = MaxExecutionDepth,
                        AsAdmin = AsAdmin,
                        ForEachParamNumber = ForEachParamNumber,
                        EntityLogicalName = SelectedEntity.LogicalName,
                        ExpressionId =
                            new FieldExpression
                            {
                                AttributeLogicalName = SelectedEntity.PrimaryIdAttribute,
                                AttributeTypeCode = AttributeTypeCode.Uniqueidentifier,
                                Type = CrmRuleReturnType.Guid,
                                Expression = SelectedParam != null ? SelectedParam.Code : null
                            }
                    };
                    break;
                // Needs SelectedRelationship, SelectedParam1 and SelectedParam2, which the
                // can-execute rule requires for this type.
                case CrmActionType.Associate:
                    action = new CrmAction
                    {
                        Type = CrmActionType.Associate,
                        ConditionExpression = ConditionExpression,
                        MaxDepth = MaxExecutionDepth,
                        AsAdmin = AsAdmin,
                        ForEachParamNumber = ForEachParamNumber,
                        EntityLogicalName = SelectedEntity.LogicalName,
                        RelationshipLogicalName = SelectedRelationship.IntersectEntityName,
                        FieldExpressions = new[]
                        {
                            new FieldExpression()
                            {
                                AttributeLogicalName = SelectedRelationship.Entity1LogicalName,
                                Type = CrmRuleReturnType.Lookup,
                                AttributeTypeCode = AttributeTypeCode.Lookup,
                                Expression = SelectedParam1.Code
                            },
                            new FieldExpression()
                            {
                                AttributeLogicalName = SelectedRelationship.Entity2LogicalName,
                                Type = CrmRuleReturnType.Lookup,
                                AttributeTypeCode = AttributeTypeCode.Lookup,
                                Expression = SelectedParam2.Code
                            },
                        }
                    };
                    break;

                case CrmActionType.Disassociate:
                    action = new CrmAction
                    {
                        Type = CrmActionType.Disassociate,
                        ConditionExpression = ConditionExpression,
                        MaxDepth = MaxExecutionDepth,
                        AsAdmin = AsAdmin,
                        ForEachParamNumber = ForEachParamNumber,
                        EntityLogicalName = SelectedEntity.LogicalName,
                        RelationshipLogicalName = SelectedRelationship.IntersectEntityName,
                        FieldExpressions = new[]
                        {
                            new FieldExpression()
                            {
                                AttributeLogicalName = SelectedRelationship.Entity1LogicalName,
                                Type = CrmRuleReturnType.Lookup,
                                AttributeTypeCode = AttributeTypeCode.Lookup,
                                Expression = SelectedParam1.Code
                            },
                            new FieldExpression()
                            {
                                AttributeLogicalName = SelectedRelationship.Entity2LogicalName,
                                Type = CrmRuleReturnType.Lookup,
                                AttributeTypeCode = AttributeTypeCode.Lookup,
                                Expression = SelectedParam2.Code
                            },
                        }
                    };
                    break;

                // The message travels in ExpressionId. The entity name is empty, the depth is
                // fixed at 1, and AsAdmin is not copied.
                case CrmActionType.Abort:
                    action = new CrmAction
                    {
                        Type = CrmActionType.Abort,
                        ConditionExpression = ConditionExpression,
                        MaxDepth = 1,
                        EntityLogicalName = "",
                        ForEachParamNumber = ForEachParamNumber,
                        ExpressionId = new FieldExpression
                        {
                            AttributeLogicalName = "",
                            AttributeTypeCode = AttributeTypeCode.String,
                            Type = CrmRuleReturnType.String,
                            Expression = MessageExpression.Expression
                        }
                    };
                    break;

                // The state and status values are written as text, matching how the SetState load
                // reads them back. The depth is fixed at 1.
                case CrmActionType.SetState:
                    action = new CrmAction
                    {
                        Type = CrmActionType.SetState,
                        ConditionExpression = ConditionExpression,
                        MaxDepth = 1,
                        AsAdmin = AsAdmin,
                        EntityLogicalName = SelectedEntity.LogicalName,
                        ForEachParamNumber = ForEachParamNumber,
                        ExpressionId = new FieldExpression
                        {
                            AttributeLogicalName = SelectedEntity.PrimaryIdAttribute,
                            AttributeTypeCode = AttributeTypeCode.Uniqueidentifier,
                            Type = CrmRuleReturnType.Guid,
                            Expression = SelectedParam != null ? SelectedParam.Code : null
                        },
                        FieldExpressions = new[]
                        {
                            new FieldExpression
                            {
                                AttributeLogicalName = "statecode",
                                Type = CrmRuleReturnType.OptionSet,
                                AttributeTypeCode = AttributeTypeCode.State,
                                Expression = SelectedState.Item1.ToString()
                            },
                            new FieldExpression
                            {
                                AttributeLogicalName = "statuscode",
                                Type = CrmRuleReturnType.OptionSet,
                                AttributeTypeCode = AttributeTypeCode.Status,
                                Expression = SelectedStatus.Item1.ToString()
                            }
                        }
                    };
                    break;
            }
            return action;
        }

        #endregion


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises nothing when no handler is attached.
        /// </summary>
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }

        #endregion
    }
}
