/*
 * Tests each kind of request rule, and the option-set labels and ids that calculated rules read.
 * Every case builds the same scenario: metadata, a trigger on account update and related contacts.
 * The account update then creates one task whose subject is the calculated rule #p3, and the test
 * returns that subject.
 */
using System.Linq;
using Xunit;

namespace EasyPlugins.Tests
{
    /// <summary>
    /// Each kind of rule gives the value that an action's expressions read.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Three contacts of the account, created in the order B, A, C with revenues 20, 10 and 30.
        /// Only A has a gender code. "Other" has no parent account, so the fetch filter leaves it
        /// out.
        /// </summary>
        private const string Contacts =
            "<create entity='account' ref='a'><string name='name'>Contoso</string><optionset name='industrycode'>2</optionset></create>"
            + "<create entity='contact'><string name='lastname'>B</string><money name='revenue'>20</money><lookup name='parentcustomerid' entity='account' ref='a' /></create>"
            + "<create entity='contact'><string name='lastname'>A</string><money name='revenue'>10</money><optionset name='gendercode'>1</optionset><lookup name='parentcustomerid' entity='account' ref='a' /></create>"
            + "<create entity='contact'><string name='lastname'>C</string><money name='revenue'>30</money><lookup name='parentcustomerid' entity='account' ref='a' /></create>"
            + "<create entity='contact'><string name='lastname'>Other</string><money name='revenue'>99</money></create>";

        /// <summary>
        /// Option-set labels: industry 2 is Consulting on account, and gender 1 is Male on contact.
        /// </summary>
        private const string Metadata =
            "<metadata><entity name='account'><optionset attribute='industrycode'><option value='2' label='Consulting' /></optionset></entity>"
            + "<entity name='contact'><optionset attribute='gendercode'><option value='1' label='Male' /></optionset></entity></metadata>";

        /// <summary>
        /// The contacts of the account, by last name, with the account's name through a link; the
        /// first column is the one that Sum, Avg and Concat read.
        /// </summary>
        private const string ContactsOfAccount =
            "<fetch><entity name='contact'><attribute name='{0}' /><attribute name='{1}' /><attribute name='gendercode' />"
            + "<filter><condition attribute='parentcustomerid' operator='eq' value='#p0' /></filter><order attribute='lastname' />"
            + "<link-entity name='account' from='accountid' to='parentcustomerid' alias='acc'><attribute name='name' /></link-entity></entity></fetch>";

        /// <summary>
        /// The firstColumn argument picks the column that Sum, Avg and Concat read.
        /// </summary>
        private static string SubjectOfTask(string function, string expression, string firstColumn = "lastname")
        {
            // The second column is the one not used first, so each row is either (lastname,
            // revenue, gendercode, account name) or (revenue, lastname, gendercode, account name).
            var fetchXml = string.Format(ContactsOfAccount, firstColumn, firstColumn == "lastname" ? "revenue" : "lastname");
            // The return types and the ", " separator apply to the request rule #p1. #p2 is the
            // account's own industry code. Only the final name update fires the postupdate
            // trigger, after the contacts exist.
            var scenario = ScenarioHost.Run(Metadata,
                ScenarioHost.Trigger("account", "postupdate",
                    ScenarioHost.RequestRule(1, function, fetchXml, "String String OptionSet String", ", ")
                    + "<CrmRule ParamNumber='2' Type='Attribute' LogicalName='industrycode' ReturnType='OptionSet' />"
                    + "<CrmRule ParamNumber='3' Type='Calculated' Expression='" + expression + "' />",
                    ScenarioHost.CreateAction("task", ScenarioHost.Field("subject", "String", "#p3"))),
                Contacts,
                "<update entity='account' ref='a'><string name='name'>Contoso</string></update>");
            // Passing the log as the message shows why the task was not created.
            Assert.True(scenario.All("task").Length == 1, scenario.Output());
            return (string)scenario.All("task").Single()["subject"];
        }

        /// <summary>
        /// Count 3 leaves out "Other". Sum gives 10+20+30 = 60 and Avg gives 60/3 = 20. Concat
        /// joins A, B, C in last-name order. First reads row A, with its name and the linked
        /// account's name. Last reads row C, with its name and revenue 30.
        /// </summary>
        [Theory]
        [InlineData("Count", "#p1.ToString()", "lastname", "3")]
        [InlineData("Sum", "#p1.ToString()", "revenue", "60")]
        [InlineData("Avg", "#p1.ToString()", "revenue", "20")]
        [InlineData("Concat", "#p1", "lastname", "A, B, C")]
        [InlineData("First", "#p1[0] + \"/\" + #p1[3]", "lastname", "A/Contoso")]
        [InlineData("Last", "#p1_0 + \"/\" + #p1_1", "lastname", "C/30")]
        public void RequestRulesReadTheFetchedRows(string function, string expression, string firstColumn, string expected)
        {
            Assert.Equal(expected, SubjectOfTask(function, expression, firstColumn));
        }

        [Fact]
        public void OptionSetLabelsComeFromTheMetadataOfTheRecordAndOfTheFetchedEntity()
        {
            // First reads contact A, whose gender code 1 is Male; the account's industry code 2 is
            // Consulting.
            Assert.Equal("Consulting/Male", SubjectOfTask("First", "#p2.Label + \"/\" + #p1_2.Label"));
            // Contact C has no gender code, so the label is empty and the code is -1.
            Assert.Equal("/-1", SubjectOfTask("Last", "#p1_2.Label + \"/\" + #p1_2.Code"));
        }

        [Fact]
        public void CalculatedRulesSeeTheCurrentIdAndTheCallingUser()
        {
            // The expected text is the updated account's id and the calling user's id, joined by a
            // space. Count is used only so that the trigger has a request rule.
            Assert.Equal("00000000-0000-0000-0000-000000000002 00000000-0000-0000-0000-0000000000bb",
                SubjectOfTask("Count", "#Id.ToString() + \" \" + #User.ToString()"));
        }
    }
}
