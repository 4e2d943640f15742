using System.IO;
using System.Security;
using System.Linq;
using System.Xml.Linq;
using CrmHost;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyPlugins.Tests
{
    /// <summary>
    /// Runs scenarios through the stand-in host, as its start command does.
    /// </summary>
    internal static class ScenarioHost
    {
        public static Scenario Run(params string[] operations)
        {
            // The option-set cache lives as long as the plug-in's assembly.
            Statics.OptionSetCache = null;
            var scenario = new Scenario(new StringWriter());
            scenario.Run(XDocument.Parse("<scenario>" + string.Join("", operations) + "</scenario>"));
            return scenario;
        }

        public static string Output(this Scenario scenario)
        {
            return string.Join("\n", scenario.Server.Log);
        }

        /// <summary>
        /// A trigger record as the UI saves it, active, for one step of an entity.
        /// </summary>
        public static string Trigger(string entity, string step, string rules, string actions, bool synchronous = true)
        {
            return "<create entity='ep_fieldtrigger'><string name='ep_name'>t</string><string name='ep_entity'>" + entity + "</string>"
                + "<int name='ep_triggertype'>0</int><bool name='ep_" + step + "'>true</bool><bool name='ep_synchronous'>" + (synchronous ? "true" : "false") + "</bool>"
                + "<bool name='ep_active'>true</bool><int name='ep_order'>1</int>"
                + "<string name='ep_rulesxml'><![CDATA[<ArrayOfCrmRule>" + rules + "</ArrayOfCrmRule>]]></string>"
                + "<string name='ep_actionsxml'><![CDATA[<ArrayOfCrmAction>" + actions + "</ArrayOfCrmAction>]]></string></create>";
        }

        /// <summary>
        /// An action that creates a record of the entity with the given field expressions.
        /// </summary>
        public static string CreateAction(string entity, string fields, string condition = "true")
        {
            return "<CrmAction Type='Create' EntityLogicalName='" + entity + "'><Expressions>" + fields + "</Expressions>"
                + "<ConditionExpression AttributeTypeCode='Boolean' Expression='" + condition + "' /></CrmAction>";
        }

        public static string Field(string attribute, string type, string expression, string targets = "")
        {
            return "<FieldExpression AttributeLogicalName='" + attribute + "' AttributeTypeCode='" + type + "' Expression='" + expression + "' Targets='" + targets + "' />";
        }

        /// <summary>
        /// A request rule: a FetchXml whose rows the line function reads.
        /// </summary>
        public static string RequestRule(int number, string function, string fetchXml, string returnTypes = "String", string lineSeparator = "")
        {
            return "<CrmRule ParamNumber='" + number + "' Type='Request' LineFunction='" + function + "' AttributesReturnTypes='" + returnTypes
                + "' LineSeparator='" + lineSeparator + "' FetchXml=\"" + SecurityElement.Escape(fetchXml) + "\" />";
        }

        public static Entity[] All(this Scenario scenario, string entityName)
        {
            return scenario.Server.Records(entityName).ToArray();
        }
    }
}
