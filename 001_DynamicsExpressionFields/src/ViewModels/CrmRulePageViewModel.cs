/*
 * Backs a dialog that defines one CRM rule: an attribute of the current entity, an aggregate over
 * a FetchXML request, or a calculated C# expression that can be tested against sample values.
 * Attribute rules load the entity's readable attributes asynchronously on construction, and the
 * chosen attribute sets ReturnType. Request rules parse FetchXml into attribute tuples, which
 * drive the offered line functions and so the return type. Validating an Array-returning request
 * first fetches each referenced entity's metadata one call at a time, and only then sets
 * DialogResult on the parent window. Most setters raise PropertyChanged and re-evaluate
 * ValidateCommand, so the order of assignments matters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.Views;
using SL.Crm2013Sdk;
using SL.Crm2013Sdk.CrmOrganizationService;
using SL.Crm2013Sdk.Utilities;

namespace DynamicsExpressionFields.ViewModels
{
    public class CrmRulePageViewModel : INotifyPropertyChanged
    {
        #region Data

        #region Commands

        /// <summary>
        /// Created in the constructor and executed there only for Attribute rules; a later call
        /// reloads the attribute list for the current entity.
        /// </summary>
        public IRaisableCommand RetrieveAllAttributeCommand { get; set; }

        public void RetrieveAllAttributeCommandExecute()
        {
            IsBusy = true;
            // Only the entity's logical name is sent; the handler rebuilds _entity from the
            // response and clears IsBusy.
            QueryFactory.ExecuteQuery(QueryFactory.GetAllAttributes(_entity.LogicalName), RetrieveAllAttributeCommandCompleted, null);
        }

        public void RetrieveAllAttributeCommandCompleted(IAsyncResult result)
        {
            // The service callback may arrive off the UI thread, so all work, including the bound
            // property changes, is marshalled onto the dispatcher.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                //retrieve entity metadata
                var state = result.AsyncState as System.Collections.Generic.List<object>;
                // The handler expects the async state to be a list whose first item is the
                // organization service; otherwise it returns early and IsBusy stays true.
                if (state == null) return;

                var svc = (IOrganizationService)state[0];

                var response = svc.EndExecute(result);

                var entityMetadata = (EntityMetadata)response.Results[0].Value;

                // Keeps only attributes that are readable and are not sub-attributes of another
                // (empty AttributeOf), sorted by logical name or by localized display label,
                // falling back to the logical name when a label is missing. DisplayLogicalName's
                // setter uses the same filter and sorting.
                _entity = new EntityMetadata
                {
                    LogicalName = Entity.LogicalName,
                    Attributes = new ObservableCollection<AttributeMetadata>(DisplayLogicalName
                                       ? entityMetadata.Attributes.Where(
                        a => a.IsValidForRead != null && (bool)a.IsValidForRead &&
                                string.IsNullOrEmpty(a.AttributeOf)).OrderBy(a => a.LogicalName)
                                       : entityMetadata.Attributes.Where(
                        a => a.IsValidForRead != null && (bool)a.IsValidForRead &&
                                string.IsNullOrEmpty(a.AttributeOf)).OrderBy(a => a.DisplayName.UserLocalizedLabel == null ? a.LogicalName : a.DisplayName.UserLocalizedLabel.Label))
                };

                // Assigning through the property raises PropertyChanged("Entity") so the bound
                // attribute list refreshes.
                Entity = _entity;

                // Preselects the attribute named in SelectAttribute; a name that is not in the
                // filtered list leaves the selection unchanged.
                if (SelectAttribute != null)
                {
                    var ea = _entity.Attributes.FirstOrDefault(a => a.LogicalName == SelectAttribute);
                    if (ea != null)
                        SelectedAttribute = ea;
                }

                IsBusy = false;
            });
        }

        public IRaisableCommand TestCommand { get; set; }

        /// <summary>
        /// Evaluates Expression with the current TestValues. On an exception the message is shown
        /// and res stays null, so the displayed value becomes "NULL".
        /// </summary>
        public void TestCommandExecute()
        {
            object res = null;
            try
            {
                res = Expression.CsharpEval(TestValues);

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            ReturnedTestValue = res ?? "NULL";
            // ReturnType is what ValidateCommandCanExecute checks, while ReturnedType is its text
            // form for display.
            ReturnType = res.GetCrmRuleReturnType();
            ReturnedType = res.GetCrmRuleReturnType() + "";
        }

        public IRaisableCommand ValidateCommand { get; set; }

        /// <summary>
        /// Read-only dialogs can never validate. Attribute rules need a selected attribute with a
        /// known type, Request rules need FetchXML and a line function, Calculated rules need a
        /// non-blank expression, and any other rule type cannot validate.
        /// </summary>
        public bool ValidateCommandCanExecute()
        {
            if (IsReadOnly)
                return false;

            if (Type == CrmRuleType.Attribute)
            {
                return ReturnType != CrmRuleReturnType.None;
            }

            if (Type == CrmRuleType.Request)
            {
                return !string.IsNullOrWhiteSpace(FetchXml) && SelectedLineFunction != RequestCrmRuleLineFunction.None;
            }

            return Type == CrmRuleType.Calculated && !string.IsNullOrWhiteSpace(Expression);
        }

        /// <summary>
        /// Array returns do not close the dialog right away: GetReturnTypes first types every
        /// attribute of the request and sets DialogResult once the last entity has been read.
        /// </summary>
        public void ValidateCommandExecute()
        {
            var error = CheckForm();
            if (error != string.Empty)
            {
                AppExtensions.OpenMessage(CrmMessageType.Error, error, null);
                return;
            }

            if (ReturnType == CrmRuleReturnType.Array)
            {
                GetReturnTypes();
                return;
            }
            _parent.DialogResult = true;
        }

        #endregion

        private static string CheckForm()
        {
            return string.Empty;
        }

        /// <summary>
        /// Logical name of the attribute to preselect; it is matched after each attribute load and
        /// after each re-sort of the list.
        /// </summary>
        public string SelectAttribute { get; set; }

        /// <summary>
        /// paramNumber limits which earlier rules feed the test parameters: with 0 every Calculated
        /// and Request rule is offered, otherwise only those with a lower ParamNumber. For example,
        /// with paramNumber 3 Calculated rules numbered 1 and 2 are offered and rule 3 is not,
        /// while Attribute, CurrentID and CallingUser rules are always offered.
        /// </summary>
        public CrmRulePageViewModel(MyWindow parent, CrmRuleType type, string entityLogicalName, IEnumerable<CrmRule> rules, bool readOnly, int paramNumber)
        {
            _currentParamNumber = paramNumber;

            // The commands are created before any property is set, because the ReturnType,
            // Expression and FetchXml setters call ValidateCommand.RaiseCanExecuteChanged.
            TestCommand = CommandFactory.CreateCommand("", TestCommandExecute);
            ValidateCommand = CommandFactory.CreateCommand("", ValidateCommandExecute, ValidateCommandCanExecute);

            if (paramNumber == 0)
            {
                ParamsList = new DataTestCollection(rules.Where(r => r.Type == CrmRuleType.Attribute || r.Type == CrmRuleType.CurrentID || r.Type == CrmRuleType.CallingUser || r.Type == CrmRuleType.Calculated || r.Type == CrmRuleType.Request).GetParamsList());
            }
            else
            {
                ParamsList = new DataTestCollection(rules.Where(r => r.Type == CrmRuleType.Attribute || r.Type == CrmRuleType.CurrentID || r.Type == CrmRuleType.CallingUser || (r.Type == CrmRuleType.Calculated && r.ParamNumber < paramNumber) || (r.Type == CrmRuleType.Request && r.ParamNumber < paramNumber)).GetParamsList());
            }

            IsReadOnly = readOnly;
            IsBusy = true;
            Type = type;
            // Setting StateAfter also clears StateBefore and sets State to After, so After is the
            // default.
            StateAfter = true;
            _parent = parent;
            // _entity starts with only a logical name; RetrieveAllAttributeCommandExecute reads it
            // to know which entity to query.
            _entity = new EntityMetadata { LogicalName = entityLogicalName };
            ReturnType = CrmRuleReturnType.None;
            RetrieveAllAttributeCommand = CommandFactory.CreateCommand("", RetrieveAllAttributeCommandExecute);

            // The field is written directly so the DisplayLogicalName setter does not try to
            // re-sort a list that is not loaded yet; the attributes arrive sorted by logical name.
            _displayLogicalName = true;
            if (Type == CrmRuleType.Attribute)
                RetrieveAllAttributeCommand.Execute(null);
            else
                IsBusy = false;
        }

        /// <summary>
        /// Runs on every FetchXml change: it re-parses the query, recounts the returned attributes,
        /// rebuilds the allowed line functions (which may reset the selection) and resets all
        /// attribute types to None.
        /// </summary>
        private void UpdateRequestParams()
        {
            Attributes = FetchXml.ProcessFetchXml();

            ReturnCount = Attributes.Count;

            LineFunctions = GetLineFunctions();

            InitReturnTypes();
        }

        /// <summary>
        /// Builds an entity → attribute → type map with every type None; a duplicate
        /// entity/attribute pair gets a single entry. Clearing _typedEntities forces every entity
        /// to be fetched again on the next validation.
        /// </summary>
        private void InitReturnTypes()
        {
            AttributesTypes = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, CrmRuleReturnType>>();
            _typedEntities = new System.Collections.Generic.List<string>();

            foreach (var attribute in Attributes)
            {
                if (!AttributesTypes.ContainsKey(attribute.Item1))
                {
                    AttributesTypes.Add(attribute.Item1, new System.Collections.Generic.Dictionary<string, CrmRuleReturnType>());
                }
                if (!AttributesTypes[attribute.Item1].ContainsKey(attribute.Item2))
                {
                    AttributesTypes[attribute.Item1].Add(attribute.Item2, CrmRuleReturnType.None);
                }
            }
        }

        /// <summary>
        /// Picks the first entity that still has an attribute typed None and whose metadata has not
        /// been read yet, and requests its metadata. An attribute that metadata types None stays
        /// None. The callback calls back here, so two entities mean two round trips before the
        /// dialog closes with true.
        /// </summary>
        private void GetReturnTypes()
        {
            // Created on demand in case validation runs before any FetchXml was set.
            if (AttributesTypes == null)
            {
                InitReturnTypes();
            }

            var call = String.Empty;

            foreach (var key in AttributesTypes.Keys)
            {
                // An entity is requested only if metadata was not read for it yet and at least one
                // of its attributes is still None; after one read it is skipped even if some types
                // stay None, which ends the chain.
                if (!_typedEntities.Contains(key) && AttributesTypes[key].Values.Count(t => t == CrmRuleReturnType.None) > 0)
                {
                    call = key;
                    break;
                }
            }

            if (call != String.Empty)
            {
                RetrieveAllAttributeRequest(call);
                return;
            }

            _parent.DialogResult = true;
        }

        public void RetrieveAllAttributeRequest(string entity)
        {
            IsBusy = true;
            // The entity name is passed as async state so the handler knows which AttributesTypes
            // entry to fill.
            QueryFactory.ExecuteQuery(QueryFactory.GetAllAttributes(entity), RetrieveAllAttributeRequestCompleted, entity);
        }

        public void RetrieveAllAttributeRequestCompleted(IAsyncResult result)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                //retrieve entity metadata
                var state = result.AsyncState as System.Collections.Generic.List<object>;
                if (state == null) return;

                // The handler expects the service in the first slot of the state list and the
                // entity name passed to ExecuteQuery in the second.
                var entityName = (string)state[1];

                var svc = (IOrganizationService)state[0];

                var response = svc.EndExecute(result);

                var entityMetadata = (EntityMetadata)response.Results[0].Value;

                // Keys are copied to a list because the loop writes into the same dictionary it
                // reads from.
                var keys = AttributesTypes[entityName].Keys.ToList();
                var continueProcess = false;
                for (var i = 0; i < keys.Count; i++)
                {
                    var atr = entityMetadata.Attributes.FirstOrDefault(a => a.LogicalName == keys[i]);
                    // A missing attribute shows an error and stops the chain with IsBusy cleared
                    // and the dialog still open. The entity is not marked typed, so validating
                    // again requests it again.
                    if (atr == null)
                    {
                        AppExtensions.OpenMessage(CrmMessageType.Error, string.Format("Entity {0} does not contains attribute {1}", entityName, keys[i]), null);
                        continueProcess = true;
                        break;
                    }
                    AttributesTypes[entityName][keys[i]] = atr.ToCrmRuleReturnType();
                }

                if (continueProcess)
                {
                    IsBusy = false;
                    return;
                }

                // Marking the entity typed before calling GetReturnTypes again prevents an endless
                // loop when some of its attributes map to None.
                _typedEntities.Add(entityName);
                GetReturnTypes();
            });
        }

        /// <summary>
        /// Aggregates return a single value (Count, Sum and Avg a Number, Concat a String), while
        /// First, Last and ForEach return rows and give Array. Any other value, None included,
        /// gives None, which blocks validation.
        /// </summary>
        private void UpdateReturnType()
        {
            switch (SelectedLineFunction)
            {
                case RequestCrmRuleLineFunction.Avg:
                    ReturnType = CrmRuleReturnType.Number;
                    break;
                case RequestCrmRuleLineFunction.Concat:
                    ReturnType = CrmRuleReturnType.String;
                    break;
                case RequestCrmRuleLineFunction.Count:
                    ReturnType = CrmRuleReturnType.Number;
                    break;
                case RequestCrmRuleLineFunction.First:
                    ReturnType = CrmRuleReturnType.Array;
                    break;
                case RequestCrmRuleLineFunction.ForEach:
                    ReturnType = CrmRuleReturnType.Array;
                    break;
                case RequestCrmRuleLineFunction.Last:
                    ReturnType = CrmRuleReturnType.Array;
                    break;
                case RequestCrmRuleLineFunction.Sum:
                    ReturnType = CrmRuleReturnType.Number;
                    break;
                default:
                    ReturnType = CrmRuleReturnType.None;
                    break;
            }
        }

        /// <summary>
        /// Count, First, Last and ForEach are always offered. Sum, Avg and Concat are offered only
        /// when the query returns exactly one attribute: with two returned attributes only the
        /// first four appear.
        /// </summary>
        private System.Collections.Generic.List<RequestCrmRuleLineFunction> GetLineFunctions()
        {
            var ret = new System.Collections.Generic.List<RequestCrmRuleLineFunction>();

            ret.Add(RequestCrmRuleLineFunction.Count);
            ret.Add(RequestCrmRuleLineFunction.First);
            ret.Add(RequestCrmRuleLineFunction.Last);
            ret.Add(RequestCrmRuleLineFunction.ForEach);

            if (ReturnCount == 1)
            {
                ret.Add(RequestCrmRuleLineFunction.Sum);
                ret.Add(RequestCrmRuleLineFunction.Avg);
                ret.Add(RequestCrmRuleLineFunction.Concat);
            }

            return ret;
        }

        /// <summary>
        /// Rebuilds the test values from ParamsList, for use after the parameter values were
        /// edited.
        /// </summary>
        public void UpdateValues()
        {
            TestValues = ParamsList.CreateParams();
        }
        #endregion

        #region properties
        /// <summary>
        /// Dialog that hosts this view model; setting its DialogResult to true is how validation
        /// finishes.
        /// </summary>
        private readonly MyWindow _parent;

        public CrmRuleType Type
        {
            get { return _type; }
            set { _type = value; OnNotifyPropertyChanged("Type"); }
        }
        private CrmRuleType _type;


        public AttributeState State
        {
            get { return _state; }
            set { _state = value; OnNotifyPropertyChanged("State"); }
        }
        private AttributeState _state;


        public EntityMetadata Entity
        {
            get { return _entity; }
            set { _entity = value; OnNotifyPropertyChanged("Entity"); }
        }
        private EntityMetadata _entity;


        /// <summary>
        /// Selecting an attribute derives ReturnType from its metadata, and clearing the selection
        /// sets None, so for Attribute rules the selection alone decides whether Validate is
        /// enabled.
        /// </summary>
        public AttributeMetadata SelectedAttribute
        {
            get { return _selectedAttribute; }
            set
            {
                _selectedAttribute = value;

                OnNotifyPropertyChanged("SelectedAttribute");

                ReturnType = value == null ? CrmRuleReturnType.None : value.ToCrmRuleReturnType();

                ValidateCommand.RaiseCanExecuteChanged();
            }
        }
        private AttributeMetadata _selectedAttribute;


        public CrmRuleReturnType ReturnType
        {
            get { return _returnType; }
            // Raising CanExecuteChanged here covers every path that changes the return type:
            // attribute selection, line function selection, tests and construction.
            set { _returnType = value; OnNotifyPropertyChanged("ReturnType"); ValidateCommand.RaiseCanExecuteChanged(); }
        }
        private CrmRuleReturnType _returnType;


        public int ReturnCount
        {
            get { return _returnCount; }
            set { _returnCount = value; OnNotifyPropertyChanged("ReturnCount"); }
        }
        private int _returnCount;


        public bool IsBusy
        {
            get { return _isBusy; }
            set { _isBusy = value; OnNotifyPropertyChanged("IsBusy"); }
        }
        private bool _isBusy;


        public string FetchXml
        {
            get { return _fetchXml; }

            // Every change re-parses the query through UpdateRequestParams, which also replaces
            // LineFunctions and may change SelectedLineFunction and ReturnType.
            set
            {
                _fetchXml = value;

                OnNotifyPropertyChanged("FetchXml");

                UpdateRequestParams();

                ValidateCommand.RaiseCanExecuteChanged();
            }
        }
        private string _fetchXml;


        public bool AsAdmin
        {
            get { return _asAdmin; }
            set { _asAdmin = value; OnNotifyPropertyChanged("AsAdmin"); }
        }
        private bool _asAdmin;


        public System.Collections.Generic.List<RequestCrmRuleLineFunction> LineFunctions
        {
            get { return _lineFunctions; }

            // The current selection is kept only if the new list still contains it; otherwise
            // FirstOrDefault yields the enum's default value, whose setter recomputes ReturnType.
            // For example, Sum selected with one attribute falls back once a second attribute is
            // added.
            set
            {
                _lineFunctions = value;
                OnNotifyPropertyChanged("LineFunctions");
                SelectedLineFunction = LineFunctions.FirstOrDefault(l => l == SelectedLineFunction);
            }
        }
        private System.Collections.Generic.List<RequestCrmRuleLineFunction> _lineFunctions;


        /// <summary>
        /// Changing the function recomputes ReturnType through UpdateReturnType before validation
        /// is re-evaluated.
        /// </summary>
        public RequestCrmRuleLineFunction SelectedLineFunction
        {
            get { return _selectedLineFunction; }

            set
            {
                _selectedLineFunction = value;

                OnNotifyPropertyChanged("SelectedLineFunction");

                UpdateReturnType();

                ValidateCommand.RaiseCanExecuteChanged();
            }
        }
        private RequestCrmRuleLineFunction _selectedLineFunction;


        public string LineSeparator
        {
            get { return _lineSeparator; }
            set { _lineSeparator = value; OnNotifyPropertyChanged("LineSeparator"); }
        }
        private string _lineSeparator;


        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set { _isReadOnly = value; OnNotifyPropertyChanged("IsReadOnly"); }
        }
        private bool _isReadOnly;


        /// <summary>
        /// StateBefore and StateAfter act as a radio pair: setting either to true clears the other
        /// and sets State. Setting one to false changes nothing else, which stops the mutual calls
        /// after one step.
        /// </summary>
        public bool StateBefore
        {
            get { return _stateBefore; }
            set
            {
                _stateBefore = value;
                OnNotifyPropertyChanged("StateBefore");

                if (value)
                {
                    StateAfter = false;
                    State = AttributeState.Before;
                }
            }
        }
        private bool _stateBefore;

        public bool StateAfter
        {
            get { return _stateAfter; }
            set
            {
                _stateAfter = value;
                OnNotifyPropertyChanged("StateAfter");
                if (value)
                {
                    StateBefore = false;
                    State = AttributeState.After;
                }
            }
        }
        private bool _stateAfter;


        /// <summary>
        /// Switching rebuilds Entity with the same filter but the other sort order, then reselects
        /// SelectAttribute. It does nothing beyond the notification while no attributes are loaded.
        /// </summary>
        public bool DisplayLogicalName
        {
            get { return _displayLogicalName; }

            set
            {
                _displayLogicalName = value;
                OnNotifyPropertyChanged("DisplayLogicalName");

                if (Entity == null || Entity.Attributes == null)
                    return;

                var newEntity = new EntityMetadata
                {
                    LogicalName = Entity.LogicalName,
                    Attributes = new ObservableCollection<AttributeMetadata>(value
                                       ? Entity.Attributes.Where(
                        a => a.IsValidForRead != null && (bool)a.IsValidForRead &&
                                string.IsNullOrEmpty(a.AttributeOf)).OrderBy(a => a.LogicalName)
                                       : Entity.Attributes.Where(
                        a => a.IsValidForRead != null && (bool)a.IsValidForRead &&
                                string.IsNullOrEmpty(a.AttributeOf)).OrderBy(a => a.DisplayName.UserLocalizedLabel == null ? a.LogicalName : a.DisplayName.UserLocalizedLabel.Label))
                };

                Entity = newEntity;

                if (Entity != null && SelectAttribute != null)
                {
                    var ea = newEntity.Attributes.FirstOrDefault(a => a.LogicalName == SelectAttribute);
                    if (ea != null)
                        SelectedAttribute = ea;
                }
            }
        }
        private bool _displayLogicalName;


        public string Expression
        {
            get { return _expression; }
            set { _expression = value; OnNotifyPropertyChanged("Expression"); ValidateCommand.RaiseCanExecuteChanged(); }
        }
        private string _expression;

        public string ReturnedType
        {
            get { return _returnedType; }
            set { _returnedType = value; OnNotifyPropertyChanged("ReturnedType"); }
        }
        private string _returnedType;

        public object ReturnedTestValue
        {
            get { return _returnedTestValue; }
            set { _returnedTestValue = value; OnNotifyPropertyChanged("ReturnedTestValue"); }
        }
        private object _returnedTestValue;

        public DataTestCollection ParamsList
        {
            get { return _paramsList; }
            // Replacing the parameter list immediately regenerates TestValues from it.
            set { _paramsList = value; OnNotifyPropertyChanged("ParamsList"); TestValues = ParamsList.CreateParams(); }
        }
        private DataTestCollection _paramsList;

        public System.Collections.Generic.List<Tuple<string, object>> TestValues
        {
            get { return _testValues; }
            set { _testValues = value; OnNotifyPropertyChanged("TestValues"); }
        }
        private System.Collections.Generic.List<Tuple<string, object>> _testValues;

        #endregion

        private int _currentParamNumber;

        #region FetchXML Properties

        public System.Collections.Generic.List<Tuple<string, string, string, int, string>> Attributes { get; set; }//entityName, logicalName, alias, linked entity, linked alias

        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, CrmRuleReturnType>> AttributesTypes { get; set; }//entityName, logicalName, retrun type

        private System.Collections.Generic.List<string> _typedEntities;//entities whose metadata gave the types, None included
        #endregion

        #region INPC

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler field is checked for null so raising a change with no subscribers does not
        /// throw.
        /// </summary>
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }
        #endregion
    }
}
