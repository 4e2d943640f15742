using System;
using System.Collections.Generic;
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace EasyPlugins.Tests
{
    /// <summary>
    /// Rules that need no CRM call: attribute rules read the images, calculated rules read them.
    /// </summary>
    public class ProcessValuesTests
    {
        private static FieldTrigger Trigger(params CrmRule[] rules)
        {
            var trigger = new FieldTrigger(1) { Entity = "account" };
            trigger.Rules = new List<CrmRule>(rules);
            return trigger;
        }

        [Fact]
        public void CalculatedRuleReadsAttributeRulesBeforeAndAfter()
        {
            var id = Guid.NewGuid();
            var user = Guid.NewGuid();
            var pre = new Entity("account");
            pre["revenue"] = new Money(100m);
            var post = new Entity("account");
            post["revenue"] = new Money(150m);
            post["name"] = "Contoso";
            var trigger = Trigger(
                new CrmRule { ParamNumber = 1, Type = CrmRuleType.Attribute, AttributeState = AttributeState.Before, LogicalName = "revenue" },
                new CrmRule { ParamNumber = 2, Type = CrmRuleType.Attribute, AttributeState = AttributeState.After, LogicalName = "revenue" },
                new CrmRule { ParamNumber = 3, Type = CrmRuleType.Attribute, LogicalName = "name" },
                new CrmRule { ParamNumber = 4, Type = CrmRuleType.Calculated, Expression = "#p3 + \" +\" + (#p2 - #p1).ToString()" },
                new CrmRule { ParamNumber = 5, Type = CrmRuleType.Calculated, Expression = "#Id == #p0 && #User != #p0" });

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
            email["to"] = new EntityCollection(new List<Entity> { first, second });
            var trigger = Trigger(
                new CrmRule { ParamNumber = 1, Type = CrmRuleType.Attribute, LogicalName = "to" },
                new CrmRule { ParamNumber = 2, Type = CrmRuleType.Calculated, Expression = "#p1[1]" });
            trigger.Entity = "email";

            var values = SharedFunctions.ProcessValues(trigger, null, email, email, Guid.Empty, Guid.Empty, null, null);

            Assert.Equal(((EntityReference)second["partyid"]).Id, ((CrmComplexObject)values["#p2"]).Id);
        }

        [Fact]
        public void AbsentLookupAndOptionSetAttributesBecomeEmptyComplexObjects()
        {
            Statics.OptionSetCache = new Dictionary<string, Dictionary<string, List<Tuple<int, string>>>>
            {
                { "contact", new Dictionary<string, List<Tuple<int, string>>>() }
            };
            var trigger = Trigger(
                new CrmRule { ParamNumber = 1, Type = CrmRuleType.Attribute, LogicalName = "parentcustomerid", ReturnType = CrmRuleReturnType.Lookup },
                new CrmRule { ParamNumber = 2, Type = CrmRuleType.Attribute, LogicalName = "gendercode", ReturnType = CrmRuleReturnType.OptionSet },
                new CrmRule { ParamNumber = 3, Type = CrmRuleType.Attribute, LogicalName = "description" });
            trigger.Entity = "contact";

            var values = SharedFunctions.ProcessValues(trigger, null, new Entity("contact"), null, Guid.Empty, Guid.Empty, null, null);

            Assert.Equal(Guid.Empty, ((CrmComplexObject)values["#p1"]).Id);
            Assert.Equal(-1, ((CrmComplexObject)values["#p2"]).Code);
            Assert.Null(values["#p3"]);
        }
    }
}
