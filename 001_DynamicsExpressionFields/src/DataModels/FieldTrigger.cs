/*
 * Holds the editable settings of one trigger: the create, update and delete stages it runs on,
 * whether it is synchronous, its scheduling and process status, and the lists of rules and actions
 * it evaluates. Each stage is a pre/post pair whose setters keep at most one side true. Many
 * setters call the ParentAction delegate after raising PropertyChanged, so an owner can react to
 * the change; the list, identity, naming and display setters do not. Changing StartDate on a
 * scheduled trigger raises ProcessToUpdate. The constructors either load rules and actions from
 * stored XML or seed defaults for the given trigger type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.Statics;
using SL.Crm2013Sdk.CrmOrganizationService;

namespace DynamicsExpressionFields.DataModels
{
    public class FieldTrigger : INotifyPropertyChanged
    {
        private Guid _crmId;
        private string _name;
        private bool _preCreate;
        private bool _postCreate;
        private bool _preUpdate;
        private bool _postUpdate;
        private bool _preDelete;
        private bool _postDelete;
        private bool _synchronous;
        private EntityMetadata _entity;
        private List<CrmRule> _rules;
        private List<CrmAction> _actions;
        private bool _active;
        private int _order;
        private FieldTriggerDefinition.ProcessState _processState;
        private FieldTriggerDefinition.TriggerType _triggerType;
        private bool _isPeriodic;
        private int _period;
        private int _periodUnit;
        private DateTime _startDate;
        private string _processId;
        private Guid _scheduleId;
        private bool _processOk;
        private string _processNextExec;
        private bool _processToUpdate;
        private IRaisableCommand _reloadCommand;
        private DateTime _execDate;
        private bool _enabledPluginStep;
        private string _activenessDescription;

        /// <summary>
        /// The owner sets this callback after construction. It is null until then, so setters
        /// called inside the constructors do not call back. Setting a stage flag to true runs it
        /// twice: once from the partner's setter and once from its own.
        /// </summary>
        public Action ParentAction;

        public IRaisableCommand ReloadCommand
        {
            get { return _reloadCommand; }
            set { _reloadCommand = value; OnNotifyPropertyChanged("ReloadCommand"); }
        }

        /// <summary>
        /// Setting this to true clears PostCreate through its setter, which notifies and calls
        /// ParentAction itself; that inner call does not recurse because it passes false. Setting
        /// false leaves PostCreate unchanged, so both may be false but, when changed only through
        /// these setters, never both true. The other five stage setters follow the same pattern
        /// with their partner.
        /// </summary>
        public bool PreCreate
        {
            get { return _preCreate; }
            set
            {
                _preCreate = value;
                OnNotifyPropertyChanged("PreCreate");
                if (value)
                {
                    PostCreate = false;
                }
                if (ParentAction != null) ParentAction();
            }
        }
        public bool PostCreate
        {
            get { return _postCreate; }
            set
            {
                _postCreate = value;
                OnNotifyPropertyChanged("PostCreate");
                if (value)
                {
                    PreCreate = false;
                }
                if (ParentAction != null) ParentAction();
            }
        }
        public bool PreUpdate
        {
            get { return _preUpdate; }
            set
            {
                _preUpdate = value;
                OnNotifyPropertyChanged("PreUpdate");
                if (value)
                {
                    PostUpdate = false;
                }
                if (ParentAction != null) ParentAction();
            }
        }
        public bool PostUpdate
        {
            get { return _postUpdate; }
            set
            {
                _postUpdate = value;
                OnNotifyPropertyChanged("PostUpdate");
                if (value)
                {
                    PreUpdate = false;
                }
                if (ParentAction != null) ParentAction();
            }
        }
        public bool PreDelete
        {
            get { return _preDelete; }
            set
            {
                _preDelete = value;
                OnNotifyPropertyChanged("PreDelete");
                if (value)
                {
                    PostDelete = false;
                }
                if (ParentAction != null) ParentAction();
            }
        }
        public bool PostDelete
        {
            get { return _postDelete; }
            set
            {
                _postDelete = value;
                OnNotifyPropertyChanged("PostDelete");
                if (value)
                {
                    PreDelete = false;
                }
                if (ParentAction != null) ParentAction();
            }
        }
        public bool Synchronous
        {
            get { return _synchronous; }
            set { _synchronous = value; OnNotifyPropertyChanged("Synchronous"); if (ParentAction != null) ParentAction(); }
        }

        /// <summary>
        /// SetProcessToUpdate also reads this, so it must already be Scheduled when StartDate
        /// changes for the change to be tracked.
        /// </summary>
        public FieldTriggerDefinition.TriggerType TriggerType
        {
            get { return _triggerType; }
            set { _triggerType = value; OnNotifyPropertyChanged("TriggerType"); if (ParentAction != null) ParentAction(); }
        }
        public FieldTriggerDefinition.ProcessState ProcessState
        {
            get { return _processState; }
            set { _processState = value; OnNotifyPropertyChanged("ProcessState"); if (ParentAction != null) ParentAction(); }
        }

        public bool IsPeriodic
        {
            get { return _isPeriodic; }
            set { _isPeriodic = value; OnNotifyPropertyChanged("IsPeriodic"); if (ParentAction != null) ParentAction(); }
        }
        public int Period
        {
            get { return _period; }
            set { _period = value; OnNotifyPropertyChanged("Period"); if (ParentAction != null) ParentAction(); }
        }
        public int PeriodUnit
        {
            get { return _periodUnit; }
            set { _periodUnit = value; OnNotifyPropertyChanged("PeriodUnit"); if (ParentAction != null) ParentAction(); }
        }

        public string ProcessId
        {
            get { return _processId; }
            set { _processId = value; OnNotifyPropertyChanged("ProcessId"); if (ParentAction != null) ParentAction(); }
        }
        /// <summary>
        /// Unlike the process fields around it, setting this does not call ParentAction.
        /// </summary>
        public Guid ScheduleId
        {
            get { return _scheduleId; }
            set { _scheduleId = value; OnNotifyPropertyChanged("ScheduleId"); }
        }
        public bool ProcessOk
        {
            get { return _processOk; }
            set { _processOk = value; OnNotifyPropertyChanged("ProcessOk"); if (ParentAction != null) ParentAction(); }
        }
        public string ProcessNextExec
        {
            get { return _processNextExec; }
            set { _processNextExec = value; OnNotifyPropertyChanged("ProcessNextExec"); if (ParentAction != null) ParentAction(); }
        }
        /// <summary>
        /// SetProcessToUpdate raises this when a scheduled trigger's start date changes; this class
        /// never sets it back to false.
        /// </summary>
        public bool ProcessToUpdate
        {
            get { return _processToUpdate; }
            set { _processToUpdate = value; OnNotifyPropertyChanged("ProcessToUpdate"); if (ParentAction != null) ParentAction(); }
        }
        public DateTime ExecDate
        {
            get { return _execDate; }
            set { _execDate = value; OnNotifyPropertyChanged("ExecDate"); if (ParentAction != null) ParentAction(); }
        }

        public bool EnabledPluginStep
        {
            get { return _enabledPluginStep; }
            set { _enabledPluginStep = value; OnNotifyPropertyChanged("EnabledPluginStep"); }
        }

        public string ActivenessDescription
        {
            get { return _activenessDescription; }
            set { _activenessDescription = value; OnNotifyPropertyChanged("ActivenessDescription"); }
        }

        public EntityMetadata Entity
        {
            get { return _entity; }
            set { _entity = value; OnNotifyPropertyChanged("Entity"); }
        }
        /// <summary>
        /// Replacing the list notifies, but adding to or removing from the same List raises no
        /// event, so bindings see in-place edits only if something else notifies.
        /// </summary>
        public List<CrmRule> Rules
        {
            get { return _rules; }
            set { _rules = value; OnNotifyPropertyChanged("Rules"); UpdateRulesNumbers(); }
        }
        public List<CrmAction> Actions
        {
            get { return _actions; }
            set { _actions = value; OnNotifyPropertyChanged("Actions"); }
        }
        public bool Active
        {
            get { return _active; }
            set { _active = value; OnNotifyPropertyChanged("Active"); }
        }

        public Guid CrmId
        {
            get { return _crmId; }
            set
            {
                _crmId = value;
                OnNotifyPropertyChanged("CrmId");
            }
        }
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnNotifyPropertyChanged("Name");
            }
        }
        public int Order
        {
            get { return _order; }
            set
            {
                _order = value;
                OnNotifyPropertyChanged("Order");
            }
        }
        /// <summary>
        /// SetProcessToUpdate must run before the assignment because it compares the new value with
        /// the old one still in _startDate. Swapping the two lines would make the comparison always
        /// equal, and this path would never set ProcessToUpdate.
        /// </summary>
        public DateTime StartDate
        {
            get { return _startDate; }
            set
            {
                SetProcessToUpdate(value);
                _startDate = value;
                OnNotifyPropertyChanged("StartDate");
            }
        }

        /// <summary>
        /// Builds a trigger from stored rule and action XML, with its stored order and type.
        /// </summary>
        public FieldTrigger(Guid crmId, string xmlRules, string xmlActions, int order, FieldTriggerDefinition.TriggerType type)
        {
            // Rules are deserialized using the type argument before TriggerType is assigned, so
            // the parsing depends on the argument rather than the property.
            Rules = xmlRules.DeserializeRules(type);
            Actions = xmlActions.DeserializeActions();
            CrmId = crmId;
            Order = order;
            TriggerType = type;
        }
        /// <summary>
        /// Creates a trigger with defaults for its type. Per-record triggers get two Guid rules,
        /// both with ParamNumber 0, that Resume shows as the current record id (#Id) and the
        /// calling user (#User). Scheduled triggers start now and run asynchronously. Other types
        /// start with no rules, and CrmId stays Guid.Empty.
        /// </summary>
        public FieldTrigger(FieldTriggerDefinition.TriggerType type)
        {
            Rules = new List<CrmRule>();
            TriggerType = type;
            if (TriggerType == FieldTriggerDefinition.TriggerType.PerRecord)
            {
                Rules.Add(new CrmRule()
                {
                    ParamNumber = 0,
                    Type = CrmRuleType.CurrentID,
                    ReturnCount = 1,
                    ReturnType = CrmRuleReturnType.Guid
                });
                Rules.Add(new CrmRule()
                {
                    ParamNumber = 0,
                    Type = CrmRuleType.CallingUser,
                    ReturnCount = 1,
                    ReturnType = CrmRuleReturnType.Guid
                });
            }
            if (TriggerType == FieldTriggerDefinition.TriggerType.Scheduled)
            {
                // TriggerType is already Scheduled and _startDate still holds its default, so the
                // StartDate setter sees a change and sets ProcessToUpdate to true. A freshly
                // created scheduled trigger is therefore already marked for update.
                StartDate = DateTime.Now.ToLocalTime();
                Synchronous = false;
            }
            Actions = new List<CrmAction>();
        }
        /// <summary>
        /// Uses the same seeding as the typed constructor, but TriggerType keeps its default value
        /// here, so that default decides whether the two per-record rules are added.
        /// </summary>
        public FieldTrigger()
        {
            Rules = new List<CrmRule>();
            if (TriggerType == FieldTriggerDefinition.TriggerType.PerRecord)
            {
                Rules.Add(new CrmRule()
                {
                    ParamNumber = 0,
                    Type = CrmRuleType.CurrentID,
                    ReturnCount = 1,
                    ReturnType = CrmRuleReturnType.Guid
                });
                Rules.Add(new CrmRule()
                {
                    ParamNumber = 0,
                    Type = CrmRuleType.CallingUser,
                    ReturnCount = 1,
                    ReturnType = CrmRuleReturnType.Guid
                });
            }
            Actions = new List<CrmAction>();
        }
        
        private void UpdateRulesNumbers()
        {

        }

        /// <summary>
        /// Marks the process for update only for scheduled triggers and only when the local times
        /// differ. For example, moving the start from 9:00 to 10:00 sets ProcessToUpdate, while
        /// setting the same instant again, or any change on a per-record trigger, leaves it
        /// untouched.
        /// </summary>
        private void SetProcessToUpdate(DateTime start)
        {
            if (TriggerType == FieldTriggerDefinition.TriggerType.Scheduled && start.ToLocalTime() != _startDate.ToLocalTime())
            {
                ProcessToUpdate = true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(String nomPropriete)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }
    }
}
