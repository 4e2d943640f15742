/*
 * Checks that a field trigger fires on the plugin step it was saved for. ScenarioHost.Trigger
 * builds each trigger from an entity, a step, rule XML, action XML and, when given, a synchronous
 * flag. Each rule binds an attribute's Before or After value to a numbered parameter, and the
 * action's expressions and conditions read it as #p1, #p2 and so on. Each test runs the trigger
 * definitions and then the operations in order, and checks the tasks and records left afterwards.
 */
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace EasyPlugins.Tests
{
    /// <summary>
    /// A field trigger runs from the step it is saved for: create, update and delete.
    /// </summary>
    public class TriggerStepsTests
    {
        /// <summary>
        /// Binds parameter 1 to the value of name after the operation.
        /// </summary>
        private const string NameRule = "<CrmRule ParamNumber='1' Type='Attribute' AttributeState='After' LogicalName='name' />";

        /// <summary>
        /// Precreate expects an empty name in the subject, while postcreate expects "Contoso"
        /// whether it runs synchronously or asynchronously.
        /// </summary>
        [Theory]
        [InlineData("precreate", true, "")]
        [InlineData("postcreate", true, "Contoso")]
        [InlineData("postcreate", false, "Contoso")]
        public void EachCreateStepRunsItsTriggers(string step, bool synchronous, string name)
        {
            // The Replace inserts an ownerid field, set from #User as a systemuser, into the
            // action's Expressions element next to the subject.
            var scenario = ScenarioHost.Run(
                ScenarioHost.Trigger("account", step, NameRule, ScenarioHost.CreateAction("task", ScenarioHost.Field("subject", "String", "\"Call \" + #p1"))
                    .Replace("</Expressions>", ScenarioHost.Field("ownerid", "Owner", "#User", "systemuser") + "</Expressions>"), synchronous),
                "<create entity='account'><string name='name'>Contoso</string></create>");

            var task = scenario.All("task").Single();
            Assert.Equal("Call " + name, task["subject"]);
            // #User resolves to the scenario's default user, which becomes the task's owner.
            Assert.Equal(CrmHost.Scenario.DefaultUserId, ((EntityReference)task["ownerid"]).Id);
        }

        [Fact]
        public void UpdateSeesTheValueBeforeAndTheTargetMergedOverThePreImage()
        {
            // Parameters are revenue before, revenue after and name after; NameRule's parameter is
            // renumbered to 3, and the condition "#p1 != #p2" lets only a revenue change fire. The
            // first update targets revenue alone, 100 to 150, and still reads name as "Contoso"
            // from the pre-image. The second update changes only name, so revenue is 150 before
            // and after and no task is created.
            var scenario = ScenarioHost.Run(
                ScenarioHost.Trigger("account", "postupdate",
                    "<CrmRule ParamNumber='1' Type='Attribute' AttributeState='Before' LogicalName='revenue' />"
                    + "<CrmRule ParamNumber='2' Type='Attribute' AttributeState='After' LogicalName='revenue' />"
                    + NameRule.Replace("'1'", "'3'"),
                    ScenarioHost.CreateAction("task", ScenarioHost.Field("subject", "String", "#p1 + \" to \" + #p2 + \" for \" + #p3"), "#p1 != #p2")),
                "<create entity='account' ref='a'><string name='name'>Contoso</string><money name='revenue'>100</money></create>",
                "<update entity='account' ref='a'><money name='revenue'>150</money></update>",
                "<update entity='account' ref='a'><string name='name'>Contoso Ltd</string></update>");

            Assert.Equal("100 to 150 for Contoso", scenario.All("task").Single()["subject"]);
        }

        [Fact]
        public void InactiveTriggersAndTriggersOfOtherEntitiesDoNothing()
        {
            // The same action is reused for both triggers so that only the inactive flag and the
            // entity differ.
            var action = ScenarioHost.CreateAction("task", ScenarioHost.Field("subject", "String", "\"x\""));
            var scenario = ScenarioHost.Run(
                ScenarioHost.Trigger("account", "postcreate", "", action).Replace("<bool name='ep_active'>true", "<bool name='ep_active'>false"),
                ScenarioHost.Trigger("contact", "postcreate", "", action),
                "<create entity='account'><string name='name'>Contoso</string></create>");

            Assert.Empty(scenario.All("task"));
        }

        [Fact]
        public void UnreadableActionsCancelTheOperation()
        {
            // The action type Nothing fails to deserialize, which aborts the create itself, so no
            // account is saved.
            var scenario = ScenarioHost.Run(
                ScenarioHost.Trigger("account", "postcreate", "", "<CrmAction Type='Nothing' />"),
                "<create entity='account'><string name='name'>Contoso</string></create>");

            Assert.Empty(scenario.All("account"));
            // The aborted message carries the text of the XML serializer's error.
            Assert.Contains("aborted: There is an error in XML document", scenario.Output());
        }

        [Fact]
        public void DeleteSeesThePreImage()
        {
            // A predelete trigger reads name from the pre-image, and the record is still deleted
            // afterwards.
            var scenario = ScenarioHost.Run(
                ScenarioHost.Trigger("account", "predelete", "<CrmRule ParamNumber='1' Type='Attribute' AttributeState='Before' LogicalName='name' />",
                    ScenarioHost.CreateAction("task", ScenarioHost.Field("subject", "String", "\"Deleted \" + #p1"))),
                "<create entity='account' ref='a'><string name='name'>Contoso</string></create>",
                "<delete entity='account' ref='a' />");

            Assert.Empty(scenario.All("account"));
            Assert.Equal("Deleted Contoso", scenario.All("task").Single()["subject"]);
        }
    }
}
