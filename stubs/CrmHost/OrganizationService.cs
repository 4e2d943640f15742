// Stand-in for the CRM 2013 organization service: answers, from the in-memory organization, the
// calls that the plug-in makes. Writes go through the plug-in pipeline one level deeper.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmHost
{
    public class OrganizationService : IOrganizationService
    {
        private readonly CrmServer _server;

        /// <summary>
        /// The user the calls run as, and the depth of the step that made the service: its writes
        /// run the steps at the next depth.
        /// </summary>
        public Guid UserId { get; private set; }
        public int Depth { get; private set; }

        public OrganizationService(CrmServer server, Guid userId, int depth)
        {
            _server = server;
            UserId = userId;
            Depth = depth;
        }

        public Guid Create(Entity entity)
        {
            return _server.Create(entity, UserId, Depth + 1);
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Named(CrmServer.Copy(_server.Get(entityName, id), columnSet));
        }

        public void Update(Entity entity)
        {
            _server.Update(entity, UserId, Depth + 1);
        }

        public void Delete(string entityName, Guid id)
        {
            _server.Delete(entityName, id, UserId, Depth + 1);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            if (query is FetchExpression)
            {
                return new FetchXmlQuery(_server, ((FetchExpression)query).Query, UserId).Execute();
            }
            var expression = (QueryExpression)query;
            // Only EntityName, Criteria, Orders and ColumnSet are read: link-entities, TopCount,
            // PageInfo and Distinct, which the platform applies, are ignored here, so every match
            // comes back in one collection.
            var rows = _server.Records(expression.EntityName).Where(e => Matches(e, expression.Criteria));
            foreach (var order in expression.Orders.Reverse())
            {
                var attribute = order.AttributeName;
                rows = order.OrderType == OrderType.Ascending
                    ? rows.OrderBy(e => Comparable(e.Contains(attribute) ? e[attribute] : null))
                    : rows.OrderByDescending(e => Comparable(e.Contains(attribute) ? e[attribute] : null));
            }
            var result = new EntityCollection { EntityName = expression.EntityName };
            result.Entities.AddRange(rows.Select(e => Named(CrmServer.Copy(e, expression.ColumnSet))));
            return result;
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // Here the records are only looked up through Get and the pair is added to a list,
            // with no plug-in depth passed on as Create and Update do; the platform also runs
            // plug-in steps on the Associate message and, for a one-to-many relationship, sets the
            // lookup on the related record.
            foreach (var related in relatedEntities)
            {
                _server.Get(entityName, entityId);
                _server.Get(related.LogicalName, related.Id);
                _server.Associations.Add(new Tuple<string, EntityReference, EntityReference>(relationship.SchemaName, new EntityReference(entityName, entityId), related));
                _server.Log.Add(string.Format("  associated {0} {1} with {2} {3} ({4})", entityName, entityId, related.LogicalName, related.Id, relationship.SchemaName));
            }
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            foreach (var related in relatedEntities)
            {
                var removed = _server.Associations.RemoveAll(a => a.Item1 == relationship.SchemaName
                    && ((Same(a.Item2, entityName, entityId) && Same(a.Item3, related.LogicalName, related.Id))
                        || (Same(a.Item3, entityName, entityId) && Same(a.Item2, related.LogicalName, related.Id))));
                if (removed > 0)
                {
                    _server.Log.Add(string.Format("  disassociated {0} {1} from {2} {3} ({4})", entityName, entityId, related.LogicalName, related.Id, relationship.SchemaName));
                }
            }
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is RetrieveMultipleRequest)
            {
                var response = new RetrieveMultipleResponse();
                response.Results["EntityCollection"] = RetrieveMultiple(((RetrieveMultipleRequest)request).Query);
                return response;
            }
            if (request is RetrieveEntityRequest)
            {
                var name = ((RetrieveEntityRequest)request).LogicalName;
                EntityMetadata metadata;
                if (!_server.Metadata.TryGetValue(name, out metadata))
                {
                    // An entity with no metadata gets an empty description in this stub, where the
                    // platform faults.
                    metadata = new EntityMetadata { LogicalName = name };
                    typeof(EntityMetadata).GetProperty("Attributes").SetValue(metadata, new AttributeMetadata[0]);
                }
                var response = new RetrieveEntityResponse();
                response.Results["EntityMetadata"] = metadata;
                return response;
            }
            if (request is AssociateRequest)
            {
                var associate = (AssociateRequest)request;
                Associate(associate.Target.LogicalName, associate.Target.Id, associate.Relationship, associate.RelatedEntities);
                return new AssociateResponse();
            }
            if (request is DisassociateRequest)
            {
                var disassociate = (DisassociateRequest)request;
                Disassociate(disassociate.Target.LogicalName, disassociate.Target.Id, disassociate.Relationship, disassociate.RelatedEntities);
                return new DisassociateResponse();
            }
            if (request is BulkDeleteRequest)
            {
                var bulkDelete = (BulkDeleteRequest)request;
                // Here the first recipient becomes the job's owner, while on the platform
                // ToRecipients only names who is notified about the job.
                var owner = bulkDelete.ToRecipients != null && bulkDelete.ToRecipients.Length > 0 ? bulkDelete.ToRecipients[0] : UserId;
                var response = new BulkDeleteResponse();
                response.Results["JobId"] = _server.AddBulkDeleteJob(bulkDelete.JobName, bulkDelete.QuerySet, bulkDelete.StartDateTime, owner);
                return response;
            }
            if (request.RequestName == "SetState")
            {
                var moniker = (EntityReference)request["EntityMoniker"];
                var record = CrmServer.Copy(_server.Get(moniker.LogicalName, moniker.Id), null);
                record["statecode"] = new OptionSetValue(((OptionSetValue)request["State"]).Value);
                record["statuscode"] = new OptionSetValue(((OptionSetValue)request["Status"]).Value);
                // The record goes to Store with no depth, unlike Create and Update, and the state
                // and status pair is not checked, both of which the platform does for SetState.
                _server.Store(record);
                _server.Log.Add(string.Format("  state of {0} {1} set to {2}/{3}", moniker.LogicalName, moniker.Id, ((OptionSetValue)record["statecode"]).Value, ((OptionSetValue)record["statuscode"]).Value));
                return new OrganizationResponse { ResponseName = "SetState" };
            }
            // Any other request faults in this stub, while the platform answers many more.
            throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = "The stand-in does not answer " + request.RequestName }, "The stand-in does not answer " + request.RequestName);
        }

        private static bool Same(EntityReference reference, string entityName, Guid id)
        {
            return reference.LogicalName == entityName && reference.Id == id;
        }

        private Entity Named(Entity entity)
        {
            foreach (var key in entity.Attributes.Keys.ToList())
            {
                entity[key] = _server.Named(entity[key]);
            }
            return entity;
        }

        #region Query expressions

        private bool Matches(Entity entity, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c => Matches(entity, c)).Concat(filter.Filters.Select(f => Matches(entity, f))).ToList();
            if (results.Count == 0)
            {
                return true;
            }
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : results.Any(r => r);
        }

        private bool Matches(Entity entity, ConditionExpression condition)
        {
            var value = Comparable(entity.Contains(condition.AttributeName) ? entity[condition.AttributeName] : null);
            var values = condition.Values.Select(Comparable).ToList();
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return value != null && Compare(value, values[0]) == 0;
                case ConditionOperator.NotEqual:
                    return value == null || Compare(value, values[0]) != 0;
                case ConditionOperator.In:
                    return value != null && values.Any(v => Compare(value, v) == 0);
                case ConditionOperator.Null:
                    return value == null;
                case ConditionOperator.NotNull:
                    return value != null;
                case ConditionOperator.BeginsWith:
                    return value is string && ((string)value).StartsWith((string)values[0], StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.GreaterThan:
                    return value != null && Compare(value, values[0]) > 0;
                case ConditionOperator.LessThan:
                    return value != null && Compare(value, values[0]) < 0;
                default:
                    // Operators beyond these eight fault here, though the platform answers many
                    // more, such as GreaterEqual or Like.
                    throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = "The stand-in does not answer the operator " + condition.Operator }, "The stand-in does not answer the operator " + condition.Operator);
            }
        }

        /// <summary>
        /// The value that the platform compares: an option's code, a lookup's id, a money's amount.
        /// </summary>
        public static object Comparable(object value)
        {
            if (value is AliasedValue) return Comparable(((AliasedValue)value).Value);
            if (value is OptionSetValue) return (decimal)((OptionSetValue)value).Value;
            if (value is EntityReference) return ((EntityReference)value).Id;
            if (value is Money) return ((Money)value).Value;
            if (value is int || value is long || value is double || value is decimal || value is float) return Convert.ToDecimal(value);
            return value;
        }

        /// <summary>
        /// Compares a stored value with one of a condition, read as the stored value's type; text
        /// compares without case, as the platform's collation does.
        /// </summary>
        public static int Compare(object stored, object given)
        {
            if (given == null) return 1;
            if (stored is string) return string.Compare((string)stored, Convert.ToString(given), StringComparison.OrdinalIgnoreCase);
            if (stored is Guid) return ((Guid)stored).CompareTo(given is Guid ? (Guid)given : Guid.Parse(given.ToString()));
            if (stored is bool) return ((bool)stored).CompareTo(given is bool ? (bool)given : given.ToString() == "1" || given.ToString().ToLowerInvariant() == "true");
            if (stored is decimal) return ((decimal)stored).CompareTo(given is decimal ? (decimal)given : decimal.Parse(given.ToString(), System.Globalization.CultureInfo.InvariantCulture));
            if (stored is DateTime) return ((DateTime)stored).CompareTo(given is DateTime ? (DateTime)given : DateTime.Parse(given.ToString(), System.Globalization.CultureInfo.InvariantCulture));
            return string.Compare(stored.ToString(), given.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
