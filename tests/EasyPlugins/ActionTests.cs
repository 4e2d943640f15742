/*
 * Tests that each action type changes the records named by its expressions. Every scenario is
 * parsed XML that the host runs in order: setup records first, then a trigger record holding rules
 * and actions, then the operation that fires the trigger. Afterwards the tests read the host's
 * stored records, its association list or its log. Most tests go through OnTaskCreated, so rule
 * #p1 holds the text of the new task's description. The tests treat that text as the id of the
 * record created first in the setup.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace EasyPlugins.Tests
{
    /// <summary>
    /// Each kind of action does its work on the records that its expressions name.
    /// </summary>
    public class ActionTests
    {
        /// <summary>
        /// Creates one account named Contoso, with ref 'a' so that later operations can point at
        /// it.
        /// </summary>
        private const string Account = "<create entity='account' ref='a'><string name='name'>Contoso</string></create>";
        /// <summary>
        /// Created after Account in the association tests; those tests expect this contact to get
        /// the id ending in 2.
        /// </summary>
        private const string Contact = "<create entity='contact' ref='c'><string name='lastname'>Smith</string></create>";
        /// <summary>
        /// Puts the triggering record's name into #p1; the test that uses it only needs some rule
        /// to be present.
        /// </summary>
        private const string NameRule = "<CrmRule ParamNumber='1' Type='Attribute' LogicalName='name' />";

        /// <summary>
        /// Builds a CrmAction element. The id expression goes between Expressions and
        /// ConditionExpression, and `attributes` is inserted as it stands, so callers add the
        /// entity, relationship, Order or MaxDepth attributes. An empty idExpression or fields
        /// string leaves that part out, and the condition defaults to the always-true "true".
        /// </summary>
        private static string Action(string type, string attributes, string idExpression, string fields, string condition = "true")
        {
            return "<CrmAction Type='" + type + "' " + attributes + "><Expressions>" + fields + "</Expressions>" + idExpression
                + "<ConditionExpression AttributeTypeCode='Boolean' Expression='" + condition + "' /></CrmAction>";
        }

        /// <summary>
        /// Builds the ExpressionId element that tells an action which record to act on, typed as a
        /// unique identifier.
        /// </summary>
        private static string IdOf(string attribute, string expression)
        {
            return "<ExpressionId AttributeLogicalName='" + attribute + "' AttributeTypeCode='Uniqueidentifier' Expression='" + expression + "' />";
        }

        /// <summary>
        /// A trigger on the creation of a task, which runs the given action.
        /// </summary>
        private static CrmHost.Scenario OnTaskCreated(string action, params string[] before)
        {
            // Setup operations run first, so their records exist before the trigger fires. Next
            // the trigger is saved, and then a task is created; that creation fires the trigger
            // once. The trigger's rule copies the task's description, a fixed GUID string, into
            // #p1.
            var operations = before.Concat(new[]
            {
                ScenarioHost.Trigger("task", "postcreate", "<CrmRule ParamNumber='1' Type='Attribute' LogicalName='description' />", action),
                "<create entity='task'><string name='subject'>go</string><string name='description'>00000000-0000-0000-0000-000000000001</string></create>"
            });
            return ScenarioHost.Run(operations.ToArray());
        }

        [Fact]
        public void UpdateWritesTheRecordThatTheIdExpressionNames()
        {
            // The Update names the account through #p1 and sets its name to the literal "Contoso
            // Ltd".
            var scenario = OnTaskCreated(Action("Update", "EntityLogicalName='account'", IdOf("accountid", "#p1"),
                ScenarioHost.Field("name", "String", "\"Contoso Ltd\"")), Account);
            Assert.Equal("Contoso Ltd", scenario.All("account").Single()["name"]);
        }

        [Fact]
        public void DeleteRemovesTheRecordThatTheIdExpressionNames()
        {
            // A Delete needs only the id expression, so the field list is empty.
            var scenario = OnTaskCreated(Action("Delete", "EntityLogicalName='account'", IdOf("accountid", "#p1"), ""), Account);
            Assert.Empty(scenario.All("account"));
        }

        [Fact]
        public void AssociateAndDisassociateLinkTheTwoRecords()
        {
            // The account side comes from #p1. The contact side is the fixed id ending in 2, which
            // the test expects the second setup record (Contact) to have. Each lookup has one
            // target entity.
            var fields = ScenarioHost.Field("account", "Lookup", "Guid.Parse(#p1)", "account") + ScenarioHost.Field("contact", "Lookup", "Guid.Parse(\"00000000-0000-0000-0000-000000000002\")", "contact");
            // An Associate names the relationship instead of an entity and has no id expression;
            // both records come from the lookup fields.
            var associated = OnTaskCreated(Action("Associate", "RelationshipLogicalName='account_contacts'", "", fields), Account, Contact);
            // Each stored association is a tuple of the relationship name and the two references,
            // checked in that order.
            var link = associated.Server.Associations.Single();
            Assert.Equal("account_contacts", link.Item1);
            Assert.Equal("account", link.Item2.LogicalName);
            Assert.Equal("contact", link.Item3.LogicalName);

            // Both actions run in one trigger. The list can only end up empty if the Disassociate,
            // with Order='1', runs after the Associate.
            var disassociated = OnTaskCreated(Action("Associate", "RelationshipLogicalName='account_contacts'", "", fields)
                + Action("Disassociate", "RelationshipLogicalName='account_contacts' Order='1'", "", fields), Account, Contact);
            Assert.Empty(disassociated.Server.Associations);
        }

        [Fact]
        public void ALookupWithSeveralTargetsTakesTheEntityThatHasTheId()
        {
            // The lookup lists contact first, but #p1 holds an account's id. The test expects the
            // reference to take the entity that actually has that id, not the first target listed.
            var scenario = OnTaskCreated(ScenarioHost.CreateAction("letter", ScenarioHost.Field("regardingobjectid", "Lookup", "Guid.Parse(#p1)", "contact;account")), Account);
            var regarding = (EntityReference)scenario.All("letter").Single()["regardingobjectid"];
            Assert.Equal("account", regarding.LogicalName);
        }

        [Fact]
        public void SetStateChangesStateAndStatus()
        {
            // Sets the state to 1 and the status to 2 in one action; both values end up as
            // OptionSetValue on the account.
            var scenario = OnTaskCreated(Action("SetState", "EntityLogicalName='account'", IdOf("accountid", "#p1"),
                ScenarioHost.Field("statecode", "State", "1") + ScenarioHost.Field("statuscode", "Status", "2")), Account);
            var account = scenario.All("account").Single();
            Assert.Equal(1, ((OptionSetValue)account["statecode"]).Value);
            Assert.Equal(2, ((OptionSetValue)account["statuscode"]).Value);
        }

        [Fact]
        public void AbortCancelsTheOperationWithItsMessage()
        {
            // An Abort has no entity. Its message is a string ExpressionId built from #p1, so the
            // log shows the description's GUID after "No task for ".
            var scenario = OnTaskCreated(Action("Abort", "", "<ExpressionId AttributeLogicalName='message' AttributeTypeCode='String' Expression='\"No task for \" + #p1' />", ""));
            // Aborting cancels the task creation that fired the trigger, so no task is stored.
            Assert.Empty(scenario.All("task"));
            Assert.Contains("aborted: No task for 00000000-0000-0000-0000-000000000001", scenario.Output());
        }

        [Fact]
        public void AFalseConditionSkipsTheAction()
        {
            // #p1 holds the GUID text, so `#p1 == ""` is false; the update is skipped and the name
            // stays Contoso.
            var scenario = OnTaskCreated(Action("Update", "EntityLogicalName='account'", IdOf("accountid", "#p1"),
                ScenarioHost.Field("name", "String", "\"Changed\""), "#p1 == \"\""), Account);
            Assert.Equal("Contoso", scenario.All("account").Single()["name"]);
        }

        [Fact]
        public void ConditionsSeeTheCurrentIdAndTheCallingUser()
        {
            // #Id (the new task's id) and #User (the calling user) differ, so the condition is
            // true and the update runs.
            var scenario = OnTaskCreated(Action("Update", "EntityLogicalName='account'", IdOf("accountid", "#p1"),
                ScenarioHost.Field("name", "String", "\"Changed\""), "#Id != #User"), Account);
            // Assert.True is used so that a failure shows the host's log as its message.
            Assert.True("Changed" == (string)scenario.All("account").Single()["name"], scenario.Output());
        }

        [Fact]
        public void ForEachCreatesOneRecordPerFetchedRow()
        {
            // Fetches every contact by last name. Each row's first column, lastname, is what
            // #p1[0] reads in the action.
            var fetchXml = "<fetch><entity name='contact'><attribute name='lastname' /><order attribute='lastname' /></entity></fetch>";
            // Both contacts exist before the trigger is saved. Creating the account fires one
            // Create action per fetched row, because ForEachParamNumber binds #p1 to the current
            // row. The `|| true` makes the condition true for every row, Smith included.
            var scenario = ScenarioHost.Run(
                "<create entity='contact'><string name='lastname'>Smith</string></create><create entity='contact'><string name='lastname'>Jones</string></create>",
                ScenarioHost.Trigger("account", "postcreate", ScenarioHost.RequestRule(1, "ForEach", fetchXml),
                    Action("Create", "EntityLogicalName='task' ForEachParamNumber='1'", "", ScenarioHost.Field("subject", "String", "\"Call \" + #p1[0]"), "#p1[0] != \"Smith\" || true")),
                Account);
            // The subjects are sorted before comparing, so the order in which the tasks were
            // created does not matter.
            Assert.Equal(new[] { "Call Jones", "Call Smith" }, scenario.All("task").Select(t => (string)t["subject"]).OrderBy(s => s));
        }

        [Fact]
        public void AsAdminRunsAsTheSystemUser()
        {
            // Two identical Create actions. Replace adds AsAdmin only to the second one, so the
            // subjects tell the callers apart.
            var scenario = ScenarioHost.Run(
                ScenarioHost.Trigger("account", "postcreate", NameRule,
                    ScenarioHost.CreateAction("task", ScenarioHost.Field("subject", "String", "\"user\""))
                    + ScenarioHost.CreateAction("task", ScenarioHost.Field("subject", "String", "\"admin\"")).Replace("<CrmAction ", "<CrmAction AsAdmin='true' ")),
                Account);
            // Maps each task's subject to the id in its createdby, which shows which user created
            // it.
            var creators = scenario.All("task").ToDictionary(t => (string)t["subject"], t => ((EntityReference)t["createdby"]).Id);
            Assert.Equal(CrmHost.Scenario.DefaultUserId, creators["user"]);
            Assert.Equal(CrmHost.CrmServer.SystemUserId, creators["admin"]);
        }

        [Fact]
        public void MaxDepthStopsATriggerThatFiresItself()
        {
            // The cap on trigger depth. The test expects the employee count to stop at exactly
            // this value.
            const int maxDepth = 3;
            // The trigger re-fires on its own update. Each run writes #p1 + 1 back to the record
            // that #p0 names, so the count climbs by one per level until MaxDepth stops the chain.
            // The name update starts it, and the initial create is not an update, so it does not
            // fire.
            var scenario = ScenarioHost.Run(
                ScenarioHost.Trigger("account", "postupdate", "<CrmRule ParamNumber='1' Type='Attribute' LogicalName='numberofemployees' />",
                    Action("Update", "EntityLogicalName='account' MaxDepth='" + maxDepth + "'", IdOf("accountid", "#p0"),
                        ScenarioHost.Field("numberofemployees", "Integer", "#p1 + 1"))),
                "<create entity='account' ref='a'><int name='numberofemployees'>0</int></create>",
                "<update entity='account' ref='a'><string name='name'>go</string></update>");
            // Starting from 0 with one increment per allowed run, the test expects 3.
            Assert.Equal(maxDepth, scenario.All("account").Single()["numberofemployees"]);
        }
    }
}
