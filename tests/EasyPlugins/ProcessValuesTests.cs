/*
 * Tests SharedFunctions.ProcessValues, which turns a trigger's rules into a dictionary keyed
 * "#pN". Its inputs are the pre and post images, the record id, the user id and two trailing
 * service arguments. Most tests pass null for both services, because attribute and calculated
 * rules only read the images. The last test passes an admin service that holds every metadata
 * request at a barrier. The tests reset the shared Statics.OptionSetCache themselves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CrmHost;
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace EasyPlugins.Tests
{
    /// <summary>
    /// Rules that need no CRM call: attribute rules read the images, calculated rules read them;
    /// and the option-set cache that executions share.
    /// </summary>
    public class ProcessValuesTests
    {
        /// <summary>
        /// Builds a trigger for account with the given rules. Tests that need another entity set
        /// Entity afterwards.
        /// </summary>
        private static FieldTrigger Trigger(params CrmRule[] rules)
        {
            var trigger = new FieldTrigger(1) { Entity = "account" };
            trigger.Rules = new List<CrmRule>(rules);
            return trigger;
        }

        [Fact]
        public void CalculatedRuleReadsAttributeRulesBeforeAndAfter()
        {
            // The id and the user are different random Guids, so `#User != #p0` holds.
            var id = Guid.NewGuid();
            var user = Guid.NewGuid();
            var pre = new Entity("account");
            pre["revenue"] = new Money(100m);
            var post = new Entity("account");
            post["revenue"] = new Money(150m);
            post["name"] = "Contoso";
            // #p1 reads revenue from the pre image (100) and #p2 from the post image (150). #p3
            // reads name with no state set. #p4 gives "Contoso +" followed by 150 - 100, so
            // "Contoso +50". #p5 expects #p0 to hold the record id, so it is true.
            var trigger = Trigger(
                new CrmRule { ParamNumber = 1, Type = CrmRuleType.Attribute, AttributeState = AttributeState.Before, LogicalName = "revenue" },
                new CrmRule { ParamNumber = 2, Type = CrmRuleType.Attribute, AttributeState = AttributeState.After, LogicalName = "revenue" },
                new CrmRule { ParamNumber = 3, Type = CrmRuleType.Attribute, LogicalName = "name" },
                new CrmRule { ParamNumber = 4, Type = CrmRuleType.Calculated, Expression = "#p3 + \" +\" + (#p2 - #p1).ToString()" },
                new CrmRule { ParamNumber = 5, Type = CrmRuleType.Calculated, Expression = "#Id == #p0 && #User != #p0" });

            // The post image is passed twice, and both service arguments are null because no rule
            // here calls CRM.
            var values = SharedFunctions.ProcessValues(trigger, pre, post, post, id, user, null, null);

            Assert.Equal("Contoso +50", values["#p4"]);
            Assert.Equal(true, values["#p5"]);
        }

        [Fact]
        public void CalculatedRuleIndexesAPartyListWithTheP1IndexForm()
        {
            var first = new Entity("activityparty");
            first["partyid"] = new EntityReference("contact", Guid.NewGuid());
            var second = new Entity("activityparty");
            second["partyid"] = new EntityReference("account", Guid.NewGuid());
            var email = new Entity("email");
            // The "to" attribute holds two activity parties: a contact first, then an account.
            email["to"] = new EntityCollection(new List<Entity> { first, second });
            var trigger = Trigger(
                new CrmRule { ParamNumber = 1, Type = CrmRuleType.Attribute, LogicalName = "to" },
                new CrmRule { ParamNumber = 2, Type = CrmRuleType.Calculated, Expression = "#p1[1]" });
            // Set after Trigger, because the helper always starts with account.
            trigger.Entity = "email";

            var values = SharedFunctions.ProcessValues(trigger, null, email, email, Guid.Empty, Guid.Empty, null, null);

            Assert.Equal(((EntityReference)second["partyid"]).Id, ((CrmComplexObject)values["#p2"]).Id);
        }

        [Fact]
        public void AbsentLookupAndOptionSetAttributesBecomeEmptyComplexObjects()
        {
            // The cache gets an empty entry for contact, so the option-set rule finds that entity
            // in it; no service is passed in this call.
            Statics.OptionSetCache = new ConcurrentDictionary<string, Dictionary<string, List<Tuple<int, string>>>>();
            Statics.OptionSetCache["contact"] = new Dictionary<string, List<Tuple<int, string>>>();
            var trigger = Trigger(
                new CrmRule { ParamNumber = 1, Type = CrmRuleType.Attribute, LogicalName = "parentcustomerid", ReturnType = CrmRuleReturnType.Lookup },
                new CrmRule { ParamNumber = 2, Type = CrmRuleType.Attribute, LogicalName = "gendercode", ReturnType = CrmRuleReturnType.OptionSet },
                new CrmRule { ParamNumber = 3, Type = CrmRuleType.Attribute, LogicalName = "description" });
            trigger.Entity = "contact";

            // The post image has none of the three attributes.
            var values = SharedFunctions.ProcessValues(trigger, null, new Entity("contact"), null, Guid.Empty, Guid.Empty, null, null);

            // A missing lookup gives a complex object with an empty id, and a missing option set
            // gives code -1. A missing plain attribute gives null.
            Assert.Equal(Guid.Empty, ((CrmComplexObject)values["#p1"]).Id);
            Assert.Equal(-1, ((CrmComplexObject)values["#p2"]).Code);
            Assert.Null(values["#p3"]);
        }

        [Fact]
        public void ExecutionsThatReadTheSameEntityMetadataAtOnceBothFillTheCache()
        {
            // With the cache emptied, both runs must read account metadata through the service.
            Statics.OptionSetCache = null;
            // A barrier for two participants makes each metadata request wait until the other run
            // has also asked. The cache is then filled by both runs at the same time.
            var adminService = new MetadataAtOnce(new OrganizationService(new CrmServer(), CrmServer.SystemUserId, 1), new Barrier(2));
            // Both runs go through the same wrapped admin service, passed as the last argument.
            var runs = Enumerable.Range(0, 2).Select(i => Task.Run(() => SharedFunctions.ProcessValues(
                Trigger(new CrmRule { ParamNumber = 1, Type = CrmRuleType.Attribute, LogicalName = "industrycode", ReturnType = CrmRuleReturnType.OptionSet }),
                null, new Entity("account"), null, Guid.Empty, Guid.Empty, null, adminService))).ToArray();

            // If either run throws, for example while writing to the cache, WaitAll throws and the
            // test fails.
            Task.WaitAll(runs);
            Assert.True(Statics.OptionSetCache.ContainsKey("account"));
        }

        /// <summary>
        /// The host's service, whose metadata answers wait until every caller has asked.
        /// </summary>
        private class MetadataAtOnce : IOrganizationService
        {
            /// <summary>
            /// The host service that every call is forwarded to.
            /// </summary>
            private readonly IOrganizationService _inner;
            /// <summary>
            /// Shared by every caller of Execute, which is the only call that waits on it.
            /// </summary>
            private readonly Barrier _barrier;

            /// <summary>
            /// The barrier's participant count must match the number of concurrent callers, or
            /// Execute waits for its timeout.
            /// </summary>
            public MetadataAtOnce(IOrganizationService inner, Barrier barrier)
            {
                _inner = inner;
                _barrier = barrier;
            }

            public OrganizationResponse Execute(OrganizationRequest request)
            {
                // If the other caller never arrives, SignalAndWait gives up after 10 seconds and
                // the request goes ahead, so the test cannot hang.
                _barrier.SignalAndWait(TimeSpan.FromSeconds(10));
                return _inner.Execute(request);
            }

            /// <summary>
            /// Every other call is passed straight through to the inner service without waiting.
            /// </summary>
            public Guid Create(Entity entity) { return _inner.Create(entity); }
            public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { return _inner.Retrieve(entityName, id, columnSet); }
            public void Update(Entity entity) { _inner.Update(entity); }
            public void Delete(string entityName, Guid id) { _inner.Delete(entityName, id); }
            public EntityCollection RetrieveMultiple(QueryBase query) { return _inner.RetrieveMultiple(query); }
            public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { _inner.Associate(entityName, entityId, relationship, relatedEntities); }
            public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { _inner.Disassociate(entityName, entityId, relationship, relatedEntities); }
        }
    }
}
