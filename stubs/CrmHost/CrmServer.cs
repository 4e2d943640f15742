// Stand-in for the CRM 2013 server, which cannot be had here: an in-memory organization whose
// create, update and delete run through the plug-in pipeline with the nine EasyPlugins steps
// registered for every entity, as the UI's initial mode registers them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using EasyPlugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmHost
{
    /// <summary>
    /// A bulk-delete job: its queries, its start and its owner. Its state lives in the
    /// asyncoperation record of the same id.
    /// </summary>
    public class BulkDeleteJob
    {
        public Guid Id { get; set; }
        public QueryExpression[] Queries { get; set; }
        public DateTime Start { get; set; }
        public Guid Owner { get; set; }
    }

    public class CrmServer
    {
        public static readonly Guid SystemUserId = new Guid("00000000-0000-0000-0000-0000000000aa");

        private Dictionary<string, Dictionary<Guid, Entity>> _records = new Dictionary<string, Dictionary<Guid, Entity>>();
        private List<Tuple<string, EntityReference, EntityReference>> _associations = new List<Tuple<string, EntityReference, EntityReference>>();
        private List<BulkDeleteJob> _jobs = new List<BulkDeleteJob>();
        private readonly Queue<Action> _asyncSteps = new Queue<Action>();
        private int _nextId;
        private DateTime _lastCreatedOn;

        /// <summary>
        /// Entity metadata as the scenario gives it; entities not listed have no option sets.
        /// </summary>
        public Dictionary<string, EntityMetadata> Metadata { get; private set; }

        /// <summary>
        /// The primary name attribute of each entity that the scenario names; "name" otherwise.
        /// </summary>
        public Dictionary<string, string> PrimaryNames { get; private set; }

        /// <summary>
        /// What happened, in order: each record written, associated, deleted or changed in state.
        /// </summary>
        public List<string> Log { get; private set; }

        public List<Tuple<string, EntityReference, EntityReference>> Associations { get { return _associations; } }

        public CrmServer()
        {
            Metadata = new Dictionary<string, EntityMetadata>();
            PrimaryNames = new Dictionary<string, string>();
            Log = new List<string>();
        }

        #region Records

        /// <summary>
        /// Ids are given in sequence so that a run prints the same each time.
        /// </summary>
        public Guid NewId()
        {
            _nextId++;
            return new Guid(string.Format("00000000-0000-0000-0000-{0:D12}", _nextId));
        }

        /// <summary>
        /// The time of a create, later than the one before it so that creation order holds.
        /// </summary>
        private DateTime NewCreatedOn()
        {
            var now = DateTime.UtcNow;
            _lastCreatedOn = now > _lastCreatedOn ? now : _lastCreatedOn.AddTicks(1);
            return _lastCreatedOn;
        }

        public static string PrimaryIdAttribute(string entityName)
        {
            return EasyPlugins.Helpers.SharedFunctions.GetPrimaryIdAttributeName(entityName);
        }

        public IEnumerable<Entity> Records(string entityName)
        {
            Dictionary<Guid, Entity> table;
            return _records.TryGetValue(entityName, out table) ? table.Values.ToList() : new List<Entity>();
        }

        public IEnumerable<string> EntityNames
        {
            get { return _records.Keys.OrderBy(k => k).ToList(); }
        }

        public Entity Find(string entityName, Guid id)
        {
            Dictionary<Guid, Entity> table;
            Entity entity;
            return _records.TryGetValue(entityName, out table) && table.TryGetValue(id, out entity) ? entity : null;
        }

        public Entity Get(string entityName, Guid id)
        {
            var entity = Find(entityName, id);
            if (entity == null)
            {
                throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = string.Format("{0} With Id = {1} Does Not Exist", entityName, id) },
                    string.Format("{0} With Id = {1} Does Not Exist", entityName, id));
            }
            return entity;
        }

        /// <summary>
        /// Writes a record as it is, without the pipeline: the platform's own records (jobs).
        /// </summary>
        public void Store(Entity entity)
        {
            if (!_records.ContainsKey(entity.LogicalName))
            {
                _records.Add(entity.LogicalName, new Dictionary<Guid, Entity>());
            }
            _records[entity.LogicalName][entity.Id] = entity;
        }

        public void Remove(string entityName, Guid id)
        {
            _records[entityName].Remove(id);
            _associations.RemoveAll(a => (a.Item2.LogicalName == entityName && a.Item2.Id == id) || (a.Item3.LogicalName == entityName && a.Item3.Id == id));
        }

        public static Entity Copy(Entity entity, ColumnSet columns)
        {
            var copy = new Entity(entity.LogicalName) { Id = entity.Id };
            foreach (var attribute in entity.Attributes)
            {
                if (columns == null || columns.AllColumns || columns.Columns.Contains(attribute.Key) || attribute.Key == PrimaryIdAttribute(entity.LogicalName))
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }
            return copy;
        }

        /// <summary>
        /// The name a lookup shows: the referenced record's primary name.
        /// </summary>
        public string NameOf(EntityReference reference)
        {
            var record = Find(reference.LogicalName, reference.Id);
            string nameAttribute;
            if (!PrimaryNames.TryGetValue(reference.LogicalName, out nameAttribute))
            {
                nameAttribute = "name";
            }
            return record != null && record.Contains(nameAttribute) ? Convert.ToString(record[nameAttribute]) : reference.Name;
        }

        /// <summary>
        /// Lookups come back with the name of the record they point to, as the platform gives them.
        /// </summary>
        public object Named(object value)
        {
            var reference = value as EntityReference;
            return reference == null ? value : new EntityReference(reference.LogicalName, reference.Id) { Name = NameOf(reference) };
        }

        #endregion

        #region Pipeline

        public Guid Create(Entity entity, Guid userId, int depth)
        {
            var target = Copy(entity, null);
            if (target.Id == Guid.Empty && target.Contains(PrimaryIdAttribute(target.LogicalName)))
            {
                target.Id = (Guid)target[PrimaryIdAttribute(target.LogicalName)];
            }
            if (target.Id != Guid.Empty && Find(target.LogicalName, target.Id) != null)
            {
                throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = "Cannot insert duplicate key." }, "Cannot insert duplicate key.");
            }
            Transaction(delegate
            {
                // Before the record is saved it has only the id that the caller gave, if any.
                RunStep(new SynchronousPreCreateStep(), "Create", 20, target.LogicalName, target.Id, target, null, null, userId, depth, false);
                if (target.Id == Guid.Empty)
                {
                    target.Id = NewId();
                }
                var record = Copy(target, null);
                record[PrimaryIdAttribute(record.LogicalName)] = record.Id;
                record["createdby"] = new EntityReference("systemuser", userId);
                if (!record.Contains("statecode"))
                {
                    record["statecode"] = new OptionSetValue(0);
                }
                if (!record.Contains("createdon"))
                {
                    record["createdon"] = NewCreatedOn();
                }
                Store(record);
                Log.Add(string.Format("{0}created {1}", Indent(depth), Describe(record)));
                RunStep(new SynchronousPostCreateStep(), "Create", 40, target.LogicalName, target.Id, target, null, record, userId, depth, false);
                _asyncSteps.Enqueue(delegate { RunStep(new AsynchronousPostCreateStep(), "Create", 40, target.LogicalName, target.Id, target, null, record, userId, depth, true); });
            });
            return target.Id;
        }

        public void Update(Entity entity, Guid userId, int depth)
        {
            var target = Copy(entity, null);
            var idAttribute = PrimaryIdAttribute(target.LogicalName);
            if (target.Id == Guid.Empty && target.Contains(idAttribute))
            {
                target.Id = (Guid)target[idAttribute];
            }
            var preImage = Get(target.LogicalName, target.Id);
            Transaction(delegate
            {
                RunStep(new SynchronousPreUpdateStep(), "Update", 20, target.LogicalName, target.Id, target, preImage, null, userId, depth, false);
                var record = Copy(Get(target.LogicalName, target.Id), null);
                foreach (var attribute in target.Attributes)
                {
                    record[attribute.Key] = attribute.Value;
                }
                Store(record);
                Log.Add(string.Format("{0}updated {1}", Indent(depth), Describe(target)));
                RunStep(new SynchronousPostUpdateStep(), "Update", 40, target.LogicalName, target.Id, target, preImage, record, userId, depth, false);
                _asyncSteps.Enqueue(delegate { RunStep(new AsynchronousPostUpdateStep(), "Update", 40, target.LogicalName, target.Id, target, preImage, record, userId, depth, true); });
            });
        }

        public void Delete(string entityName, Guid id, Guid userId, int depth)
        {
            var preImage = Get(entityName, id);
            var target = new EntityReference(entityName, id);
            Transaction(delegate
            {
                RunStep(new SynchronousPreDeleteStep(), "Delete", 20, entityName, id, target, preImage, null, userId, depth, false);
                Remove(entityName, id);
                Log.Add(string.Format("{0}deleted {1} {2}", Indent(depth), entityName, id));
                RunStep(new SynchronousPostDeleteStep(), "Delete", 40, entityName, id, target, preImage, null, userId, depth, false);
                _asyncSteps.Enqueue(delegate { RunStep(new AsynchronousPostDeleteStep(), "Delete", 40, entityName, id, target, preImage, null, userId, depth, true); });
            });
        }

        /// <summary>
        /// A synchronous step that throws cancels the whole operation: the records, links, jobs
        /// and queued steps are as they were before it, and the error reaches the caller.
        /// </summary>
        private void Transaction(Action operation)
        {
            var records = _records.ToDictionary(t => t.Key, t => new Dictionary<Guid, Entity>(t.Value));
            var associations = _associations.ToList();
            var jobs = _jobs.ToList();
            var queued = _asyncSteps.ToList();
            var logCount = Log.Count;
            var nextId = _nextId;
            try
            {
                operation();
            }
            catch
            {
                _records = records;
                _associations = associations;
                _jobs = jobs;
                _asyncSteps.Clear();
                foreach (var step in queued)
                {
                    _asyncSteps.Enqueue(step);
                }
                Log.RemoveRange(logCount, Log.Count - logCount);
                _nextId = nextId;
                throw;
            }
        }

        /// <summary>
        /// Stored records are replaced, never changed in place, so the images are the stored
        /// records themselves; each step gets its own copies.
        /// </summary>
        private void RunStep(IPlugin step, string message, int stage, string entityName, Guid id, object target, Entity preImage, Entity postImage, Guid userId, int depth, bool asynchronous)
        {
            var context = new PluginContext(message, stage, asynchronous ? 2 : 0, entityName, id, userId, depth);
            context.InputParameters["Target"] = target;
            if (preImage != null)
            {
                context.PreEntityImages.Add(EasyPlugins.Helpers.PluginsHelper.PreImageAlias, Copy(preImage, null));
            }
            if (postImage != null)
            {
                context.PostEntityImages.Add(EasyPlugins.Helpers.PluginsHelper.PostImageAlias, Copy(postImage, null));
            }
            step.Execute(new PluginServiceProvider(this, context));
        }

        /// <summary>
        /// Runs the asynchronous steps that the operations queued, and those that they queue in
        /// turn. An asynchronous step that fails only fails its own job.
        /// </summary>
        public void RunAsyncSteps()
        {
            while (_asyncSteps.Count > 0)
            {
                var step = _asyncSteps.Dequeue();
                try
                {
                    step();
                }
                catch (InvalidPluginExecutionException ex)
                {
                    Log.Add("  asynchronous step failed: " + ex.Message);
                }
            }
        }

        #endregion

        #region Jobs

        public Guid AddBulkDeleteJob(string name, QueryExpression[] queries, DateTime start, Guid owner)
        {
            var job = new BulkDeleteJob { Id = NewId(), Queries = queries, Start = start, Owner = owner };
            _jobs.Add(job);
            var record = new Entity("asyncoperation") { Id = job.Id };
            record["asyncoperationid"] = job.Id;
            record["name"] = name;
            record["operationtype"] = new OptionSetValue(13);
            record["statecode"] = new OptionSetValue(0);
            record["statuscode"] = new OptionSetValue(10);
            record["postponeuntil"] = start;
            Store(record);
            Log.Add(string.Format("  job {0} '{1}' planned at {2:u}", job.Id, name, start.ToUniversalTime()));
            return job.Id;
        }

        /// <summary>
        /// Runs, in the order of their start, the bulk-delete jobs still waiting whose start has
        /// come at the given time: each deletes the records its queries find, through the
        /// pipeline, as its owner. Jobs that these deletions plan run at a later call.
        /// </summary>
        public void RunJobsDue(DateTime time, OrganizationService systemService)
        {
            foreach (var job in _jobs.Where(j => j.Start <= time.ToUniversalTime()).OrderBy(j => j.Start).ToList())
            {
                var record = Find("asyncoperation", job.Id);
                if (record == null || ((OptionSetValue)record["statuscode"]).Value != 10)
                {
                    continue;
                }
                SetJobState(job.Id, 2, 20);
                var service = new OrganizationService(this, job.Owner, 0);
                foreach (var query in job.Queries)
                {
                    foreach (var found in systemService.RetrieveMultiple(query).Entities)
                    {
                        try
                        {
                            service.Delete(found.LogicalName, found.Id);
                        }
                        catch (Exception ex)
                        {
                            Log.Add("  job could not delete: " + ex.Message);
                        }
                    }
                }
                SetJobState(job.Id, 3, 30);
                RunAsyncSteps();
            }
        }

        /// <summary>
        /// A job in progress is locked (2, 20); a finished one completed (3, 30).
        /// </summary>
        private void SetJobState(Guid jobId, int state, int status)
        {
            var record = Find("asyncoperation", jobId);
            if (record != null)
            {
                record = Copy(record, null);
                record["statecode"] = new OptionSetValue(state);
                record["statuscode"] = new OptionSetValue(status);
                Store(record);
            }
        }

        #endregion

        #region Printing

        private static string Indent(int depth)
        {
            return depth > 1 ? "  plug-in " : "  ";
        }

        public string Describe(Entity entity)
        {
            var values = entity.Attributes.Where(a => a.Key != PrimaryIdAttribute(entity.LogicalName))
                .OrderBy(a => a.Key)
                .Select(a => a.Key + "=" + Format(a.Value));
            return string.Format("{0} {1} {{{2}}}", entity.LogicalName, entity.Id, string.Join("; ", values));
        }

        public string Format(object value)
        {
            if (value == null) return "null";
            if (value is string)
            {
                var text = System.Text.RegularExpressions.Regex.Replace((string)value, @"\s+", " ");
                return "\"" + (text.Length > 60 ? text.Substring(0, 57) + "..." : text) + "\"";
            }
            if (value is Money) return ((Money)value).Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (money)";
            if (value is OptionSetValue) return ((OptionSetValue)value).Value + " (option)";
            if (value is EntityReference)
            {
                var reference = (EntityReference)value;
                var name = NameOf(reference);
                return string.Format("{0}:{1}{2}", reference.LogicalName, reference.Id, string.IsNullOrEmpty(name) ? "" : " (" + name + ")");
            }
            if (value is DateTime) return ((DateTime)value).ToString("u");
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is EntityCollection) return "[" + string.Join(", ", ((EntityCollection)value).Entities.Select(e => Format(e.GetAttributeValue<EntityReference>("partyid")))) + "]";
            if (value is Entity[]) return "[" + string.Join(", ", ((Entity[])value).Select(e => Format(e.GetAttributeValue<EntityReference>("partyid")))) + "]";
            if (value is IFormattable) return ((IFormattable)value).ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            return value.ToString();
        }

        #endregion
    }
}
