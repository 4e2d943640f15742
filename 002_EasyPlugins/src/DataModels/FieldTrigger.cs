/*
 * Models a trigger record: the entity it watches, the create, update and delete steps it fires on,
 * its mode, and the rules and actions it runs, which are kept as XML on the record. It can be
 * built from raw XML strings, from an order alone, or from a CRM Entity whose columns are read one
 * by one. DeserializeRules and DeserializeActions turn the XML into lists, both reading through
 * CreateSafeReader. Setting any of the seven step and mode flags reruns UpdateEvents, which
 * rebuilds the Events summary string, and every setter raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using System.Xml.Serialization;

namespace EasyPlugins.DataModels
{
    /// <summary>
    /// Représente un trigger stocké dans MS CRM.
    /// </summary>
    public class FieldTrigger : INotifyPropertyChanged
    {
        private Guid _crmId;
        private string _name;

        /// <summary>
        /// The six step flags and the mode flag are the only inputs of UpdateEvents. Change them
        /// through their properties, not these fields, or Events goes stale.
        /// </summary>
        private bool _preCreate;
        private bool _postCreate;
        private bool _preUpdate;
        private bool _postUpdate;
        private bool _preDelete;
        private bool _postDelete;
        private bool _synchronous;

        private string _entity;
        private List<CrmRule> _rules;
        private List<CrmAction> _actions;
        private string _events;
        private bool _selected;
        private bool _active;
        private int _order;
        private int _triggerType;
        private bool _isPeriodic;
        private int _period;
        private int _periodUnit;
        /// <summary>
        /// Starts at DateTime.MinValue; the Entity constructor also yields that value when the
        /// column is absent.
        /// </summary>
        private DateTime _startDate;
        private Guid _processId;

        public bool PreCreate
        {
            get { return _preCreate; }
            // The flag's own notification fires first, then UpdateEvents assigns Events, which
            // raises a second notification for Events.
            set { _preCreate = value; OnNotifyPropertyChanged("PreCreate"); UpdateEvents(); }
        }


        public bool PostCreate
        {
            get { return _postCreate; }
            set { _postCreate = value; OnNotifyPropertyChanged("PostCreate"); UpdateEvents(); }
        }


        public bool PreUpdate
        {
            get { return _preUpdate; }
            set { _preUpdate = value; OnNotifyPropertyChanged("PreUpdate"); UpdateEvents(); }
        }


        public bool PostUpdate
        {
            get { return _postUpdate; }
            set { _postUpdate = value; OnNotifyPropertyChanged("PostUpdate"); UpdateEvents(); }
        }


        public bool PreDelete
        {
            get { return _preDelete; }
            set { _preDelete = value; OnNotifyPropertyChanged("PreDelete"); UpdateEvents(); }
        }


        public bool PostDelete
        {
            get { return _postDelete; }
            set { _postDelete = value; OnNotifyPropertyChanged("PostDelete"); UpdateEvents(); }
        }


        public bool Synchronous
        {
            get { return _synchronous; }
            // The mode flag changes only the last token of Events, Synchronous or Asynchronous,
            // not the Sync prefix of the step names.
            set { _synchronous = value; OnNotifyPropertyChanged("Synchronous"); UpdateEvents(); }
        }
        public string Entity
        {
            get { return _entity; }
            set { _entity = value; OnNotifyPropertyChanged("Entity"); }
        }
        public List<CrmRule> Rules { get { return _rules; } set { _rules = value; OnNotifyPropertyChanged("Rules"); UpdateRulesNumbers(); } }
        public List<CrmAction> Actions
        {
            get { return _actions; }
            set
            {
                _actions = value;
                OnNotifyPropertyChanged("Actions");
            }
        }
        /// <summary>
        /// UpdateEvents rewrites this on every flag change, so a value assigned here directly lasts
        /// only until the next flag is set. It stays null in objects built by the XML and
        /// order-only constructors, which never set a flag.
        /// </summary>
        public string Events { get { return _events; } set { _events = value; OnNotifyPropertyChanged("Events"); } }
        /// <summary>
        /// No constructor sets Selected, so it starts false.
        /// </summary>
        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                OnNotifyPropertyChanged("Selected");
            }
        }
        public bool Active
        {
            get { return _active; }
            set
            {
                _active = value;
                OnNotifyPropertyChanged("Active");
            }
        }
        public Guid CrmId
        {
            get { return _crmId; }
            set { _crmId = value; OnNotifyPropertyChanged("CrmId"); }
        }
        public int Order
        {
            get { return _order; }
            set { _order = value; OnNotifyPropertyChanged("Order"); }
        }
        public int TriggerType
        {
            get { return _triggerType; }
            set { _triggerType = value; OnNotifyPropertyChanged("TriggerType"); }
        }
        public bool IsPeriodic
        {
            get { return _isPeriodic; }
            set { _isPeriodic = value; OnNotifyPropertyChanged("IsPeriodic"); }
        }
        public int Period
        {
            get { return _period; }
            set { _period = value; OnNotifyPropertyChanged("Period"); }
        }
        public int PeriodUnit
        {
            get { return _periodUnit; }
            set { _periodUnit = value; OnNotifyPropertyChanged("PeriodUnit"); }
        }
        public DateTime StartDate
        {
            get { return _startDate; }
            set { _startDate = value; OnNotifyPropertyChanged("StartDate"); }
        }
        public Guid ProcessId
        {
            get { return _processId; }
            set { _processId = value; OnNotifyPropertyChanged("ProcessId"); }
        }
        public string Name { get { return _name; } set { _name = value; OnNotifyPropertyChanged("Name"); } }

        /// <summary>
        /// Flags, name and entity stay at their defaults here, and Events stays null. Invalid rules
        /// XML gives an empty rule list, but invalid or null actions XML throws.
        /// </summary>
        public FieldTrigger(Guid crmId, string xmlRules, string xmlActions, int order)
        {
            Rules = FieldTrigger.DeserializeRules(xmlRules);
            Actions = FieldTrigger.DeserializeActions(xmlActions);
            CrmId = crmId;
            Order = order;
        }

        /// <summary>
        /// Starts with empty, non-null lists, so callers can add rules and actions at once.
        /// </summary>
        public FieldTrigger(int order)
        {
            Rules = new List<CrmRule>();
            Actions = new List<CrmAction>();
            Order = order;
        }

        /// <summary>
        /// GetAttributeValue returns the type default for a missing column, so absent flags read
        /// false, numbers 0 and ids Guid.Empty. A missing RulesXml column gives an empty rule list,
        /// while a missing ActionsXml column makes DeserializeActions throw.
        /// </summary>
        public FieldTrigger(Entity entity)
        {
            Name = entity.GetAttributeValue<string>(FieldTriggerDefinition.Columns.Name);
            Entity = entity.GetAttributeValue<string>(FieldTriggerDefinition.Columns.Entity);
            // Events is recomputed after each of these seven assignments. It depends only on the
            // flags, so its final value is the same in any order.
            PreCreate = entity.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.PreCreate);
            PostCreate = entity.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.PostCreate);
            PreUpdate = entity.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.PreUpdate);
            PostUpdate = entity.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.PostUpdate);
            PreDelete = entity.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.PreDelete);
            PostDelete = entity.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.PostDelete);
            Synchronous = entity.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.Synchronous);
            Rules = FieldTrigger.DeserializeRules(entity.GetAttributeValue<string>(FieldTriggerDefinition.Columns.RulesXml));
            Actions = FieldTrigger.DeserializeActions(entity.GetAttributeValue<string>(FieldTriggerDefinition.Columns.ActionsXml));
            CrmId = entity.GetAttributeValue<Guid>(FieldTriggerDefinition.Columns.Id);
            Active = entity.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.Active);
            Order = entity.GetAttributeValue<int>(FieldTriggerDefinition.Columns.Order);
            TriggerType = entity.GetAttributeValue<int>(FieldTriggerDefinition.Columns.TriggerType);
            IsPeriodic = entity.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.IsPeriodic);
            Period = entity.GetAttributeValue<int>(FieldTriggerDefinition.Columns.Period);
            PeriodUnit = entity.GetAttributeValue<int>(FieldTriggerDefinition.Columns.PeriodUnit);
            StartDate = entity.GetAttributeValue<System.DateTime>(FieldTriggerDefinition.Columns.StartDate);
            // The process id is stored as text. A null or malformed value such as "abc" becomes
            // Guid.Empty, while a well-formed GUID string is parsed as is.
            var prId = entity.GetAttributeValue<string>(FieldTriggerDefinition.Columns.ProcessId);
            Guid prGuid = Guid.Empty;
            ProcessId = Guid.TryParse(prId, out prGuid) ? prGuid : Guid.Empty;
        }

        /// <summary>
        /// Flags are listed in a fixed order, then the mode is appended. For example, PreCreate and
        /// PostUpdate in synchronous mode give "SyncPreCreate | SyncPostUpdate | Synchronous". With
        /// no flag set the result is "None | Asynchronous".
        /// </summary>
        private void UpdateEvents()
        {
            var listEvents = new List<string>();
            if (_preCreate) listEvents.Add("SyncPreCreate");
            if (_postCreate) listEvents.Add("SyncPostCreate");
            if (_preUpdate) listEvents.Add("SyncPreUpdate");
            if (_postUpdate) listEvents.Add("SyncPostUpdate");
            if (_preDelete) listEvents.Add("SyncPreDelete");
            if (_postDelete) listEvents.Add("SyncPostDelete");
            // The None token keeps the string from starting with the separator when no step is
            // chosen. In asynchronous mode, PreCreate alone gives "SyncPreCreate | Asynchronous".
            if (listEvents.Count == 0) listEvents.Add("None");
            listEvents.Add(_synchronous ? "Synchronous" : "Asynchronous");
            Events = string.Join(" | ", listEvents);
        }

        private void UpdateRulesNumbers()
        {
        }

        private static XmlReader CreateSafeReader(TextReader textReader)
        {
            // Ignoring the DTD skips any document type declaration instead of expanding it, and a
            // null resolver keeps the reader from loading external resources.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            return XmlReader.Create(textReader, settings);
        }

        public static List<CrmRule> DeserializeRules(string xml)
        {
            // An empty array is the fallback: a null string, malformed XML or an unexpected root
            // all end in the empty catch and return an empty list, never null.
            var rulesArray = new List<CrmRule>().ToArray();
            try
            {

                StringReader stringReader = new StringReader(xml);
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(CrmRule[]));
                // Rules keep the order in which they appear in the XML.
                rulesArray = (CrmRule[])xmlSerializer.Deserialize(CreateSafeReader(stringReader));
                stringReader.Close();
            }
            catch (Exception)
            {

            }
            return rulesArray.ToList();
        }

        public static List<CrmAction> DeserializeActions(string xml)
        {
            var actionsArray = new List<CrmAction>().ToArray();
            try
            {
                StringReader stringReader = new StringReader(xml);
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(CrmAction[]));
                actionsArray = (CrmAction[])xmlSerializer.Deserialize(CreateSafeReader(stringReader));
                stringReader.Close();
            }
            catch (Exception ex)
            {
                // Unlike DeserializeRules, a failure is rethrown as the platform's plugin
                // exception, carrying the error text and then the raw XML on a new line. A null
                // input gives the argument error's message followed by an empty line.
                throw new InvalidPluginExecutionException(ex.Message + "\n" + xml);
            }

            // OrderBy is stable, so actions sharing an Order keep their XML order. For example,
            // Order values 2, 1, 2 come out as 1, 2, 2, with the two 2s in document order.
            return actionsArray.OrderBy(a => a.Order).ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            // The event is null while nobody has subscribed, as during construction.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }
    }
}
