/*
 * Static helpers for a Silverlight editor of CRM triggers. They turn stored trigger records into
 * FieldTrigger objects and back, storing rules and actions as XML. They also build the
 * QueryExpression and OrganizationRequest objects that read, create, update, delete, enable or
 * disable triggers, schedules and plugin registration records. Rule parameters go from rule lists
 * and FetchXml into '#pN' or '#pN[i]' codes (GetParamsList), test values are packed into
 * name/value pairs (CreateParams), and CsharpEval rewrites those codes into variable names before
 * evaluating with DynamicExpresso. DeserializeRules adds the built-in CurrentID and CallingUser
 * rules for field triggers and SerializeRules strips them, so a save and reload never duplicates
 * them. The static MainPage field is shared state that the navigation helpers need set before use.
 */
using System;
using System.Collections.Generic;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows;
using System.Windows.Markup;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Statics;
using DynamicsExpressionFields.Views;
using SL.Crm2013Sdk;
using SL.Crm2013Sdk.Utilities;
using DynamicsExpressionFields.Script;
using Interpreter = DynamicExpresso.Interpreter;

namespace DynamicsExpressionFields.Extensions
{
    using SL.Crm2013Sdk.CrmOrganizationService;

    public static class AppExtensions
    {
        /// <summary>
        /// Shared page reference that NavigateForward and NavigateBackward go through; it must be
        /// assigned before either is called, because both dereference it without a check.
        /// </summary>
        public static MainPage MainPage;
        public static IEnumerable<CrmRule> TempRules;

        /// <summary>
        /// Hands the control to the main view model's forward navigation command, so all navigation
        /// state stays in that view model rather than here.
        /// </summary>
        public static void NavigateForward(UserControl control)
        {
            MainPage.ViewModel.NavigateForwardCommand.Execute(control);
        }

        public static void NavigateBackward(UserControl control)
        {
            MainPage.ViewModel.NavigateBackwardCommand.Execute(control);
        }

        /// <summary>
        /// Evaluates a rule expression with DynamicExpresso after rewriting parameter codes into
        /// legal identifiers. Both the script and the variable names get the same '#' to '_'
        /// rewrite, which is what lets '#p2[1]' in the text find the value supplied for '#p2' at
        /// index 1. The values list normally comes from CreateParams. Interpreter errors are not
        /// caught here and reach the caller.
        /// </summary>
        public static object CsharpEval(this string expression, List<Tuple<string, object>> values)
        {
            var interp = new Interpreter();
            // '#' cannot start an identifier, so '#Id', '#User' and '#p3' become '_Id', '_User'
            // and '_p3'; the variable names below get the same replacement so the two sides still
            // match.
            var script = expression.Replace("#", "_");

            // Indexed codes are flattened into plain names because each array element is
            // registered as its own variable: '_p2[1]' becomes '_p2_1', and '_p10[0]' becomes
            // '_p10_0'.
            var regex = new Regex(@"_p(?<index1>\d+)\[(?<index2>\d+)\]", RegexOptions.Singleline & RegexOptions.Compiled);
            script = regex.Replace(script, "_p${index1}_${index2}");

            // Empty literals written as two double quotes or two single quotes are swapped for
            // String.Empty, and the check repeats until neither pair is left in the script.
            var containsEmptyString = script.Contains("\"\"") || script.Contains("''");
            while (containsEmptyString)
            {
                script = script.Replace("\"\"", "String.Empty").Replace("''", "String.Empty");
                containsEmptyString = script.Contains("\"\"") || script.Contains("''");
            }

            // Registers every supplied value under its rewritten name, so a code such as '#p4' is
            // reachable as '_p4' in the script.
            foreach (var v in values)
            {
                // An object array is spread into numbered variables in element order: for '#p2'
                // holding { "A", 5 } this registers '_p2_0' = "A" and '_p2_1' = 5, the names the
                // indexed rewrite above produces.
                if (v.Item2 is object[])
                {
                    var index = 0;
                    foreach (var ov in (object[])v.Item2)
                    {
                        interp.SetVariable(v.Item1.Replace("#", "_") + "_" + index, ov);
                        index += 1;
                    }

                }

                // The whole value is registered under the base name too, so an array parameter can
                // be used both element by element and as a whole.
                interp.SetVariable(v.Item1.Replace("#", "_"), v.Item2);
            }

            // The result is whatever type the expression yields, so callers such as IsTypeMatch or
            // GetCrmRuleReturnType check it against the rule's expected return type.
            var value = interp.Eval(script);

            return value;
        }

        /// <summary>
        /// Unwraps a browser script object into the first CLR type it converts to, tried in a fixed
        /// order: DateTime first, then Guid, then bool. Each failed conversion is swallowed so the
        /// next one can be tried. Changing the order changes the result for any value that more
        /// than one conversion accepts.
        /// </summary>
        public static object Convert(this ScriptObject input)
        {
            // System.DateTime
            try
            {
                return input.ConvertTo<System.DateTime>();
            }
            catch { }

            // GUID
            try
            {
                return input.ConvertTo<System.Guid>();
            }
            catch { }

            // bool
            try
            {
                return input.ConvertTo<bool>();
            }
            catch { }

            // When none of the three conversions succeeds, the script object itself is returned
            // unchanged.
            return input;
        }

        /// <summary>
        /// Converts a parameter's Value in place into the CLR type that matches its declared Type,
        /// and reports success instead of throwing. On any conversion failure the catch returns
        /// false before the assignment runs, so Value keeps its old content.
        /// </summary>
        public static bool Convert(this CrmRuleParam param)
        {
            try
            {
                object result = null;

                // With a null Value, the System.Convert calls give false, DateTime.MinValue, 0 or
                // 0m, while the Guid, Lookup and String branches call ToString on null, throw, and
                // make the method return false.
                switch (param.Type)
                {
                    case CrmRuleReturnType.Boolean:
                        result = System.Convert.ToBoolean(param.Value);
                        break;
                    case CrmRuleReturnType.DateTime:
                        result = System.Convert.ToDateTime(param.Value);
                        break;
                    case CrmRuleReturnType.Guid:
                        // Guid and Lookup are parsed the same way: both must hold text in a Guid
                        // format.
                        result = Guid.Parse(param.Value.ToString());
                        break;
                    case CrmRuleReturnType.Lookup:
                        result = Guid.Parse(param.Value.ToString());
                        break;
                    case CrmRuleReturnType.Number:
                        result = System.Convert.ToDecimal(param.Value);
                        break;
                    case CrmRuleReturnType.OptionSet:
                        result = System.Convert.ToInt32(param.Value);
                        break;
                    case CrmRuleReturnType.String:
                        result = param.Value.ToString();
                        break;
                }

                // A Type that no case handles, such as Array or None, leaves result null, so Value
                // is cleared and the method still returns true.
                param.Value = result;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns a sample value for each return type, which a caller can use as placeholder test
        /// data. DateTime.Now and Guid.NewGuid give a different value on each call, and Lookup and
        /// OptionSet samples are CrmComplexObject instances rather than raw Guid or int.
        /// </summary>
        public static object GetDefaultObject(this CrmRuleReturnType type)
        {
            switch (type)
            {
                case CrmRuleReturnType.Boolean:
                    return true;
                case CrmRuleReturnType.DateTime:
                    return DateTime.Now;
                case CrmRuleReturnType.Guid:
                    return Guid.NewGuid();
                case CrmRuleReturnType.Lookup:
                    return new CrmComplexObject(Guid.NewGuid(), "contact", "Test");
                case CrmRuleReturnType.Number:
                    // Number yields a boxed int 1, not a decimal, even though IsTypeMatch and
                    // Convert treat numbers as decimal.
                    return 1;
                case CrmRuleReturnType.OptionSet:
                    return new CrmComplexObject(100000000, "Option 1");
                case CrmRuleReturnType.String:
                    return "Text";
                default:
                    // Any other type, such as Array or None, falls back to an empty string.
                    return "";
            }
        }

        /// <summary>
        /// Tells whether an evaluation result can be read as the target return type by trying the
        /// same conversions that Convert(CrmRuleParam) uses. Null is rejected at once. A conversion
        /// that throws, or a target type with no case, leaves the sentinel in place and the method
        /// returns false. For example, the string "12" matches Number but not Guid.
        /// </summary>
        public static bool IsTypeMatch(object result, CrmRuleReturnType targetType)
        {
            // DBNull.Value serves as the "not converted" sentinel, so a genuine converted value,
            // even false or 0, can be told apart from a failure.
            object v = DBNull.Value;

            if (result == null) return false;

            try
            {
                switch (targetType)
                {
                    case CrmRuleReturnType.Boolean:
                        v = System.Convert.ToBoolean(result);
                        break;
                    case CrmRuleReturnType.DateTime:
                        v = System.Convert.ToDateTime(result);
                        break;
                    case CrmRuleReturnType.Guid:
                        v = Guid.Parse(result.ToString());
                        break;
                    case CrmRuleReturnType.Lookup:

                        // A lookup result is accepted either as an EntityReference, whose Id is
                        // taken, or as anything whose text parses as a Guid.
                        v = result is EntityReference ? ((EntityReference)result).Id : Guid.Parse(result.ToString());
                        break;
                    case CrmRuleReturnType.Number:
                        v = System.Convert.ToDecimal(result);
                        break;
                    case CrmRuleReturnType.OptionSet:
                        v = System.Convert.ToInt32(result);
                        break;
                    case CrmRuleReturnType.String:
                        v = result.ToString();
                        break;
                }
            }
            catch { }

            // True only when a conversion ran and stored a value; the null check covers a ToString
            // override that returns null.
            return v != null && v != DBNull.Value;
        }

        /// <summary>
        /// Gives the list of numeric codes associated with a CRM attribute type: the decimal,
        /// integer, money and double types all receive the same five codes, and every other type
        /// gets an empty list. A new list is built on each call, so callers may modify it.
        /// </summary>
        public static List<int> GetAttributeTypeCodes(CrmType type)
        {
            switch (type)
            {
                case CrmType.AttributeDecimal: return new List<int> { 3, 4, 5, 8, 18 };
                case CrmType.AttributeInteger: return new List<int> { 3, 4, 5, 8, 18 };
                case CrmType.AttributeMoney: return new List<int> { 3, 4, 5, 8, 18 };
                case CrmType.AttributeDouble: return new List<int> { 3, 4, 5, 8, 18 };
                default: return new List<int>();
            }
        }

        /// <summary>
        /// Maps a metadata attribute type code to the application's CrmType. BigInt and Integer
        /// both become AttributeInteger, and codes with no case here, such as String or Memo,
        /// return AttributeNone.
        /// </summary>
        public static CrmType GetCrmType(AttributeTypeCode code)
        {
            switch (code)
            {
                case AttributeTypeCode.BigInt: return CrmType.AttributeInteger;
                case AttributeTypeCode.Boolean: return CrmType.AttributeBoolean;
                case AttributeTypeCode.DateTime: return CrmType.AttributeDateTime;
                case AttributeTypeCode.Decimal: return CrmType.AttributeDecimal;
                case AttributeTypeCode.Double: return CrmType.AttributeDouble;
                case AttributeTypeCode.Integer: return CrmType.AttributeInteger;
                case AttributeTypeCode.Lookup: return CrmType.AttributeLookup;
                case AttributeTypeCode.Money: return CrmType.AttributeMoney;
                case AttributeTypeCode.Picklist: return CrmType.AttributePicklist;
                case AttributeTypeCode.Uniqueidentifier: return CrmType.AttributeUniqueidentifier;
            }

            return CrmType.AttributeNone;
        }

        /// <summary>
        /// Builds a FieldTrigger from a stored trigger record, column by column. The entity
        /// metadata list resolves the stored logical name into an EntityMetadata object. The two
        /// XML columns are turned back into action and rule lists, with actions sorted by Order and
        /// built-in rules added for field triggers.
        /// </summary>
        public static FieldTrigger ToFieldTrigger(this Entity entity, List<EntityMetadata> entities)
        {
            var trigger = new FieldTrigger();

            trigger.TriggerType = (FieldTriggerDefinition.TriggerType)entity.GetInt(FieldTriggerDefinition.Columns.TriggerType);
            trigger.Name = entity.GetString(FieldTriggerDefinition.Columns.Name);
            // A logical name that is not in the supplied metadata list leaves Entity null;
            // ToEntity later writes an empty string for a null Entity.
            trigger.Entity = entities.FirstOrDefault(e => e.LogicalName == entity.GetString(FieldTriggerDefinition.Columns.Entity));
            trigger.PreCreate = entity.GetBoolean(FieldTriggerDefinition.Columns.PreCreate);
            trigger.PostCreate = entity.GetBoolean(FieldTriggerDefinition.Columns.PostCreate);
            trigger.PreUpdate = entity.GetBoolean(FieldTriggerDefinition.Columns.PreUpdate);
            trigger.PostUpdate = entity.GetBoolean(FieldTriggerDefinition.Columns.PostUpdate);
            trigger.PreDelete = entity.GetBoolean(FieldTriggerDefinition.Columns.PreDelete);
            trigger.PostDelete = entity.GetBoolean(FieldTriggerDefinition.Columns.PostDelete);
            trigger.Synchronous = entity.GetBoolean(FieldTriggerDefinition.Columns.Synchronous);
            // Rules are read after TriggerType is set because DeserializeRules needs the trigger
            // type to decide whether to add the built-in CurrentID and CallingUser rules.
            trigger.Actions = DeserializeActions(entity.GetString(FieldTriggerDefinition.Columns.ActionsXml));
            trigger.Rules = DeserializeRules(entity.GetString(FieldTriggerDefinition.Columns.RulesXml), trigger.TriggerType);
            trigger.CrmId = entity.GetId(FieldTriggerDefinition.Columns.Id);
            trigger.Active = entity.GetBoolean(FieldTriggerDefinition.Columns.Active);
            trigger.Order = entity.GetInt(FieldTriggerDefinition.Columns.Order);
            trigger.IsPeriodic = entity.GetBoolean(FieldTriggerDefinition.Columns.IsPeriodic);
            trigger.Period = entity.GetInt(FieldTriggerDefinition.Columns.Period);
            trigger.PeriodUnit = entity.GetInt(FieldTriggerDefinition.Columns.PeriodUnit);
            // The stored date is shown in local time here; ToEntity converts it back with
            // ToUniversalTime, so a load and save keeps the same moment.
            trigger.StartDate = entity.GetDate(FieldTriggerDefinition.Columns.StartDate).ToLocalTime();

            return trigger;
        }

        /// <summary>
        /// Serialises the rule list to XML with XmlSerializer for the trigger's rules column. The
        /// built-in CurrentID and CallingUser rules are dropped first, because DeserializeRules
        /// adds them again on load; keeping them would duplicate them after each save and reload.
        /// </summary>
        public static string SerializeRules(this List<CrmRule> rules)
        {
            var storedRules = rules.Where(r => r.Type != CrmRuleType.CurrentID && r.Type != CrmRuleType.CallingUser).ToList();

            StringWriter writer = new StringWriter();
            XmlSerializer serializer = new XmlSerializer(typeof(List<CrmRule>));
            serializer.Serialize(writer, storedRules);
            writer.Close();
            return writer.ToString();
        }

        /// <summary>
        /// Rebuilds the rule list from stored XML. For a CrmFieldTrigger the built-in CurrentID and
        /// CallingUser rules (both ParamNumber 0, returning a Guid) come first, followed by the
        /// stored rules in their XML order. Other trigger types get only the stored rules.
        /// Malformed XML makes XmlSerializer throw to the caller.
        /// </summary>
        public static List<CrmRule> DeserializeRules(this string xml, FieldTriggerDefinition.TriggerType type)
        {
            var rules = new List<CrmRule>();
            StringReader reader = new StringReader(xml);
            XmlSerializer serializer = new XmlSerializer(typeof(List<CrmRule>));
            var storedRules = (List<CrmRule>)serializer.Deserialize(reader);

            if (type == FieldTriggerDefinition.TriggerType.CrmFieldTrigger)
            {
                rules.Add(new CrmRule { ParamNumber = 0, Type = CrmRuleType.CurrentID, ReturnCount = 1, ReturnType = CrmRuleReturnType.Guid });
                rules.Add(new CrmRule { ParamNumber = 0, Type = CrmRuleType.CallingUser, ReturnCount = 1, ReturnType = CrmRuleReturnType.Guid });
            }

            // Built-ins first, stored rules after: GetParamsList walks this order, so '#Id' and
            // '#User' are listed before the numbered parameters.
            rules.AddRange(storedRules);

            reader.Close();
            return rules;
        }

        public static string SerializeActions(this List<CrmAction> actions)
        {
            StringWriter writer = new StringWriter();
            XmlSerializer serializer = new XmlSerializer(typeof(List<CrmAction>));
            serializer.Serialize(writer, actions);
            writer.Close();
            return writer.ToString();
        }

        /// <summary>
        /// Reads the action list from XML and returns it sorted by each action's Order. OrderBy is
        /// a stable sort, so actions with equal Order keep their XML order. The result is a new
        /// list, separate from the one the serializer produced.
        /// </summary>
        public static List<CrmAction> DeserializeActions(this string xml)
        {
            var actions = new List<CrmAction>();
            StringReader reader = new StringReader(xml);
            XmlSerializer serializer = new XmlSerializer(typeof(List<CrmAction>));
            actions = (List<CrmAction>)serializer.Deserialize(reader);
            reader.Close();
            return actions.OrderBy(a => a.Order).ToList();
        }

        /// <summary>
        /// Maps attribute metadata to the rule return type used to check expressions. Several CRM
        /// types fold together: every numeric type becomes Number, Customer, Owner, PartyList and
        /// Lookup become Lookup, and State, Status and Picklist become OptionSet. A null attribute
        /// or an unlisted type gives None.
        /// </summary>
        public static CrmRuleReturnType ToCrmRuleReturnType(this AttributeMetadata attribute)
        {
            if (attribute == null) return CrmRuleReturnType.None;

            switch (attribute.AttributeType)
            {
                case AttributeTypeCode.BigInt:
                    return CrmRuleReturnType.Number;
                case AttributeTypeCode.Boolean:
                    return CrmRuleReturnType.Boolean;
                case AttributeTypeCode.Customer:
                    return CrmRuleReturnType.Lookup;
                case AttributeTypeCode.DateTime:
                    return CrmRuleReturnType.DateTime;
                case AttributeTypeCode.Decimal:
                    return CrmRuleReturnType.Number;
                case AttributeTypeCode.Double:
                    return CrmRuleReturnType.Number;
                case AttributeTypeCode.Integer:
                    return CrmRuleReturnType.Number;
                case AttributeTypeCode.Lookup:
                    return CrmRuleReturnType.Lookup;
                case AttributeTypeCode.Memo:
                    return CrmRuleReturnType.String;
                case AttributeTypeCode.Money:
                    return CrmRuleReturnType.Number;
                case AttributeTypeCode.Owner:
                    return CrmRuleReturnType.Lookup;
                case AttributeTypeCode.PartyList:
                    return CrmRuleReturnType.Lookup;
                case AttributeTypeCode.String:
                    return CrmRuleReturnType.String;
                case AttributeTypeCode.Uniqueidentifier:
                    return CrmRuleReturnType.Guid;
                case AttributeTypeCode.State:
                    return CrmRuleReturnType.OptionSet;
                case AttributeTypeCode.Status:
                    return CrmRuleReturnType.OptionSet;
                case AttributeTypeCode.Picklist:
                    return CrmRuleReturnType.OptionSet;
                case AttributeTypeCode.Virtual:
                    return CrmRuleReturnType.String;

                default:
                    return CrmRuleReturnType.None;
            }
        }

        /// <summary>
        /// Lists every &lt;attribute&gt; element of a FetchXml query as (parent element name,
        /// attribute name, alias, position, aggregate). Position counts all attributes in document
        /// order across the main entity and its link-entities, starting at 0. This position is what
        /// the '#pN[i]' codes in GetParamsList index into.
        /// </summary>
        public static List<Tuple<string, string, string, int, string>> ProcessFetchXml(this string xml)
        {
            var attributes = new List<Tuple<string, string, string, int, string>>();

            // Any parse error or missing 'name' attribute is swallowed. Entries already added
            // before the failure are still returned, so a malformed query can yield a partial
            // list, and empty or null input yields an empty one.
            try
            {
                XDocument doc = XDocument.Parse(xml);
                // Descendants walks the whole tree in document order, so attributes inside
                // link-entities are included and numbered after the attributes that come before
                // them.
                var ats = doc.Descendants("attribute");
                int index = 0;
                foreach (XElement attribute in ats)
                {
                    // The alias is chosen in this order: if the parent element has an alias, it is
                    // the parent alias plus the attribute name; otherwise the attribute's own
                    // alias; otherwise its name. For example, <link-entity name="contact"
                    // alias="c"><attribute name="fullname"/></link-entity> gives "c.fullname".
                    string alias = attribute.Parent.Attribute("alias") == null ? attribute.Attribute("alias") == null ? attribute.Attribute("name").Value : attribute.Attribute("alias").Value : attribute.Parent.Attribute("alias").Value + "." + attribute.Attribute("name").Value;
                    // When there is no aggregate the result is an empty string rather than null,
                    // so callers can compare it without a null check.
                    string aggregate = attribute.Attribute("aggregate") != null ? attribute.Attribute("aggregate").Value : "";
                    attributes.Add(new Tuple<string, string, string, int, string>(attribute.Parent.Attribute("name").Value, attribute.Attribute("name").Value, alias, index, aggregate));
                    index++;
                }
            }
            catch { }

            return attributes;
        }

        /// <summary>
        /// Turns a rule list into the parameters an expression can use, each with an insertable
        /// code, a display label and a type. Request rules give one aggregate parameter or one
        /// parameter per FetchXml attribute. Attribute and Calculated rules give '#pN', and the
        /// built-in rules give '#Id' and '#User'. Rules of any other type add nothing. The output
        /// follows the rule order, which CreateParams and the test data rely on.
        /// </summary>
        public static List<CrmRuleParam> GetParamsList(this IEnumerable<CrmRule> rules)
        {
            List<CrmRuleParam> fields = new List<CrmRuleParam>();

            foreach (var rule in rules)
            {
                if (rule.Type == CrmRuleType.Request)
                {
                    // The query is parsed for every Request rule, whether or not its line function
                    // aggregates, because the aggregate label also names the first attribute.
                    var attributes = ProcessFetchXml(rule.FetchXml);

                    // Avg, Sum, Count and Concat collapse the query to a single value, so the
                    // whole rule becomes one scalar '#pN' with the rule's own return type and
                    // Index -1.
                    if (rule.LineFunction == RequestCrmRuleLineFunction.Avg ||
                        rule.LineFunction == RequestCrmRuleLineFunction.Sum ||
                        rule.LineFunction == RequestCrmRuleLineFunction.Count ||
                        rule.LineFunction == RequestCrmRuleLineFunction.Concat)
                    {
                        fields.Add(new CrmRuleParam
                        {
                            Code = string.Format("#p{0}", rule.ParamNumber),
                            Display = string.Format("#p{0} {1}({2})", rule.ParamNumber, rule.LineFunction, attributes.FirstOrDefault().Item2),
                            ParentReturnType = rule.ReturnType,
                            Type = rule.ReturnType,
                            Param = rule.ParamNumber,
                            Index = -1,
                        });
                        continue;
                    }

                    // Other line functions, such as ForEach, expose each attribute as an array
                    // element: for rule 2 with attributes name and revenue, the codes are '#p2[0]'
                    // and '#p2[1]', and the parent type is Array so CreateParams packs them into
                    // one object array.
                    var i = 0;
                    foreach (var attribute in attributes)
                    {
                        // The element type comes from AttributesReturnTypes at the same position.
                        // That list must have an entry for every attribute in the query, in query
                        // order, or the indexer throws.
                        fields.Add(new CrmRuleParam
                        {
                            Code = string.Format("#p{0}[{1}]", rule.ParamNumber, attribute.Item4),
                            Display = string.Format("#p{0}[{1}] ({2})", rule.ParamNumber, attribute.Item2, attribute.Item1),
                            ParentReturnType = CrmRuleReturnType.Array,
                            Type = rule.AttributesReturnTypes[i],
                            Param = rule.ParamNumber,
                            Index = i,
                        });
                        i += 1;
                    }
                }

                // An attribute rule reads a field of the current record, so its label names it as
                // 'Current.' followed by the field's logical name.
                if (rule.Type == CrmRuleType.Attribute)
                {
                    fields.Add(new CrmRuleParam
                    {
                        Code = string.Format("#p{0}", rule.ParamNumber),
                        Display = string.Format("#p{0} ({1}.{2})", rule.ParamNumber, "Current", rule.LogicalName),
                        Type = rule.ReturnType,
                        Param = rule.ParamNumber,
                        Index = -1,
                    });
                }

                // Calculated rules have no source field to show, so they get a fixed
                // '(Calculated)' label.
                if (rule.Type == CrmRuleType.Calculated)
                {
                    fields.Add(new CrmRuleParam
                    {
                        Code = string.Format("#p{0}", rule.ParamNumber),
                        Display = string.Format("#p{0} (Calculated)", rule.ParamNumber),
                        Type = rule.ReturnType,
                        Param = rule.ParamNumber,
                        Index = -1,
                    });
                }

                // The format string uses only placeholder {1}, so the label is '#Id (Current ID)';
                // Param 0 keeps it out of the numbered loop in CreateParams, which handles '#Id'
                // separately.
                if (rule.Type == CrmRuleType.CurrentID)
                {
                    fields.Add(new CrmRuleParam
                    {
                        Code = "#Id",
                        Display = string.Format("#Id ({1})", rule.ParamNumber, "Current ID"),
                        Type = rule.ReturnType,
                        Param = 0,
                        Index = -1,
                    });
                }

                // Built the same way as '#Id': the label is '#User (Calling User)' and Param is 0,
                // so CreateParams handles it by code rather than by number.
                if (rule.Type == CrmRuleType.CallingUser)
                {
                    fields.Add(new CrmRuleParam
                    {
                        Code = "#User",
                        Display = string.Format("#User ({1})", rule.ParamNumber, "Calling User"),
                        Type = rule.ReturnType,
                        Param = 0,
                        Index = -1,
                    });
                }
            }

            return fields;
        }

        /// <summary>
        /// Returns the distinct parameter numbers, in first-appearance order, that the expressions
        /// use and that refer to a ForEach Request rule or to a Calculated rule returning an Array.
        /// A caller can use the result to know which parameters to loop over. The expressions are
        /// joined with newlines and scanned as one text.
        /// </summary>
        public static List<int> ExtractForEachParams(this IEnumerable<string> expression, IEnumerable<CrmRule> rules)
        {
            List<int> keys = new List<int>();
            // \d* is greedy, so '#p12[0] + #p1' yields 12 and then 1, never 1 for the first code;
            // with IgnoreCase, '#P3' counts as well.
            Regex regex = new Regex(@"\#p(?<param>\d*)", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
            var matches = regex.Matches(string.Join("\n", expression));

            foreach (Match m in matches)
            {
                int key = -1;

                // When the digit group is empty, as in a bare '#p', TryParse fails and sets key to
                // 0, so the text is looked up as parameter 0.
                int.TryParse(m.Groups["param"].Value, out key);

                if (key > -1)
                {
                    // The !keys.Contains test inside Any keeps each number only once, and continue
                    // skips the Calculated check for a number already accepted as ForEach.
                    if (rules.Any(r => r.ParamNumber == key && r.Type == CrmRuleType.Request && r.LineFunction == RequestCrmRuleLineFunction.ForEach && !keys.Contains(key)))
                    {
                        keys.Add(key);
                        continue;
                    }
                }

                if (key > -1)
                {
                    // A Calculated rule counts only when its return type is Array, since only then
                    // does it produce several values to iterate.
                    if (rules.Any(r => r.ParamNumber == key && r.Type == CrmRuleType.Calculated && r.ReturnType == CrmRuleReturnType.Array && !keys.Contains(key)))
                    {
                        keys.Add(key);
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Returns every parameter number referenced as '#pN' in the expressions, once each, in
        /// first-appearance order. Indexes are ignored: '#p3[1] + #p3[2] + #p1' gives [3, 1]. '#Id'
        /// and '#User' do not match the pattern.
        /// </summary>
        public static List<int> ExtractUsedParams(this IEnumerable<string> expression)
        {
            List<int> keys = new List<int>();
            Regex regex = new Regex(@"\#p(?<param>\d*)", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
            var matches = regex.Matches(string.Join("\n", expression));

            foreach (Match m in matches)
            {
                int key = -1;

                int.TryParse(m.Groups["param"].Value, out key);

                if (key > -1)
                {
                    if (!keys.Contains(key)) keys.Add(key);
                }
            }

            return keys;
        }

        /// <summary>
        /// Returns each distinct (parameter, index) pair referenced in one expression, with -1 as
        /// the index when no brackets follow the code. For example '#p2[1] + #p2 + #p2[1]' gives
        /// (2, 1) and (2, -1).
        /// </summary>
        public static List<Tuple<int, int>> ExtractUsedParamsInExpression(this string expression)
        {
            List<Tuple<int, int>> keys = new List<Tuple<int, int>>();
            // The index group may repeat; for '#p2[1][3]' the group's Value is its last capture,
            // '[3]', so only the final bracket counts.
            Regex regex = new Regex(@"\#p(?<param>\d*)(?<index>\[\d*\])*", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
            var matches = regex.Matches(string.Join("\n", expression));

            foreach (Match m in matches)
            {
                int param = -1;
                int index = -1;

                int.TryParse(m.Groups["param"].Value, out param);
                // Brackets are trimmed before parsing, so '[1]' becomes '1'; with no bracket the
                // index stays -1.
                if (!string.IsNullOrWhiteSpace(m.Groups["index"].Value))
                {
                    int.TryParse(m.Groups["index"].Value.Trim('[', ']'), out index);
                }

                if (param > -1)
                {
                    // Pairs are compared by both numbers, so the same parameter with different
                    // indexes gives separate entries.
                    if (!keys.Any(r => r.Item1 == param && r.Item2 == index)) keys.Add(new Tuple<int, int>(param, index));
                }
            }

            return keys;
        }

        /// <summary>
        /// Packs test values into the name/value pairs CsharpEval expects. The result always starts
        /// with '#Id', '#p0' (both the '#Id' value) and '#User'; either value is null when no entry
        /// carries that code. Each parameter number above 0 then gets one pair, in first-appearance
        /// order. It is a scalar for a single non-array entry, and an object array otherwise, which
        /// CsharpEval spreads into '_pN_i' variables.
        /// </summary>
        public static List<Tuple<string, object>> CreateParams(this DataTestCollection collection)
        {
            var results = new List<Tuple<string, object>>();
            // '#p0' is given the same value as '#Id', so an expression can refer to the current
            // record's id either way.
            var id = collection.FirstOrDefault(c => c.Code == "#Id");
            results.Add(new Tuple<string, object>("#Id", id != null ? id.Value : null));
            results.Add(new Tuple<string, object>("#p0", id != null ? id.Value : null));
            var user = collection.FirstOrDefault(c => c.Code == "#User");
            results.Add(new Tuple<string, object>("#User", user != null ? user.Value : null));
            // Entries with Param 0, the built-ins, are skipped here because they were added above
            // by code.
            foreach (var paramNb in collection.Where(p => p.Param > 0).Select(i => i.Param).Distinct())
            {
                var currentParams = collection.Where(i => i.Param == paramNb);
                // A lone entry from a scalar rule, such as an aggregate or Attribute rule, is
                // passed as its plain value.
                if (currentParams.Count() == 1 && currentParams.First().ParentReturnType != CrmRuleReturnType.Array)
                {
                    results.Add(new Tuple<string, object>("#p" + paramNb, currentParams.First().Value));
                    continue;
                }

                else if (currentParams.Count() == 1 && currentParams.First().ParentReturnType == CrmRuleReturnType.Array)
                {
                    // A lone entry from an Array parent is still wrapped in a one-element array,
                    // so '#p2[0]' keeps resolving to '_p2_0' in CsharpEval.
                    results.Add(new Tuple<string, object>("#p" + paramNb, new List<object> { currentParams.First().Value }.ToArray()));
                    continue;
                }

                // Several entries become one array in collection order, so element i lines up with
                // '#pN[i]' only when the collection lists a parameter's entries in index order.
                var array = new List<object>();
                foreach (var currentParam in currentParams)
                {
                    array.Add(currentParam.Value);
                }

                results.Add(new Tuple<string, object>("#p" + paramNb, array.ToArray()));
            }

            return results;
        }

        /// <summary>
        /// Builds the stored trigger record from a FieldTrigger for a create or update request. The
        /// record Id is set only for updates, so a create lets the server assign it. Rules and
        /// actions are written as XML through SerializeRules and SerializeActions, which drop the
        /// built-in rules again.
        /// </summary>
        public static Entity ToEntity(this FieldTrigger trigger, bool forCreate)
        {
            var entity = new Entity { LogicalName = FieldTriggerDefinition.EntityName, Attributes = new AttributeCollection() };

            if (!forCreate) entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Id, Value = trigger.CrmId });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.IsPeriodic, Value = trigger.IsPeriodic });

            // Only scheduled triggers keep a start date, sent as UTC. A date in year 2000 or
            // earlier, including an unset DateTime.MinValue, is replaced by the current time, and
            // other trigger types have the date cleared to null.
            if (trigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled)
            {
                entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.StartDate, Value = trigger.StartDate.Year > 2000 ? trigger.StartDate.ToUniversalTime() : DateTime.Now.ToUniversalTime() });
            }
            else
            {
                entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.StartDate, Value = null });
            }

            // Period and unit are written only for periodic triggers; otherwise these columns are
            // left out of the request.
            if (trigger.IsPeriodic)
            {
                entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Period, Value = trigger.Period });
                entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PeriodUnit, Value = trigger.PeriodUnit });
            }

            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.TriggerType, Value = (int)trigger.TriggerType });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Name, Value = trigger.Name });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Order, Value = trigger.Order });
            // A trigger with no resolved entity stores an empty string, matching a failed metadata
            // lookup in ToFieldTrigger.
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Entity, Value = trigger.Entity == null ? string.Empty : trigger.Entity.LogicalName });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Active, Value = trigger.Active });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PreCreate, Value = trigger.PreCreate });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PostCreate, Value = trigger.PostCreate });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PreUpdate, Value = trigger.PreUpdate });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PostUpdate, Value = trigger.PostUpdate });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PreDelete, Value = trigger.PreDelete });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PostDelete, Value = trigger.PostDelete });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Synchronous, Value = trigger.Synchronous });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.ActionsXml, Value = trigger.Actions.SerializeActions() });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.RulesXml, Value = trigger.Rules.SerializeRules() });

            return entity;
        }

        /// <summary>
        /// Builds a new trigger record from an imported export object; no Id is set, so the record
        /// is always created new. Unlike the FieldTrigger overload, Period and PeriodUnit are
        /// always written, and the rules and actions columns receive the export object's values as
        /// they are, without serialising them again.
        /// </summary>
        public static Entity ToEntity(this XportObject trigger)
        {
            var entity = new Entity { LogicalName = FieldTriggerDefinition.EntityName, Attributes = new AttributeCollection() };
            
            // Here only a year before 2000 is replaced by the current time, so a date in year 2000
            // itself is kept, whereas the FieldTrigger overload replaces it.
            if (trigger.TriggerType == (int)FieldTriggerDefinition.TriggerType.Scheduled)
            {
                entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.StartDate, Value = trigger.StartDate.Year < 2000 ? DateTime.Now.ToUniversalTime() : trigger.StartDate.ToUniversalTime() });
            }
            else
            {
                entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.StartDate, Value = null });
            }

            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.IsPeriodic, Value = trigger.IsPeriodic });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Period, Value = trigger.Period });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PeriodUnit, Value = trigger.PeriodUnit });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.TriggerType, Value = trigger.TriggerType });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Name, Value = trigger.Name });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Order, Value = trigger.Order });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Entity, Value = trigger.Entity == null ? string.Empty : trigger.Entity });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Active, Value = trigger.Active });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PreCreate, Value = trigger.PreCreate });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PostCreate, Value = trigger.PostCreate });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PreUpdate, Value = trigger.PreUpdate });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PostUpdate, Value = trigger.PostUpdate });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PreDelete, Value = trigger.PreDelete });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.PostDelete, Value = trigger.PostDelete });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.Synchronous, Value = trigger.Synchronous });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.ActionsXml, Value = trigger.Actions });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = FieldTriggerDefinition.Columns.RulesXml, Value = trigger.Rules });

            return entity;
        }

        /// <summary>
        /// Builds the schedule record that goes with a scheduled trigger. It is linked to the
        /// trigger by the trigger's Id written as text, which GetScheduledTriggersEntities later
        /// queries by. Disable is always written as false, so a newly created schedule starts
        /// enabled whatever its earlier state was.
        /// </summary>
        public static Entity ToScheduledEntity(this FieldTrigger trigger)
        {
            var entity = new Entity { LogicalName = ScheduledTriggerDefinition.EntityName, Attributes = new AttributeCollection() };

            entity.Attributes.Add(new KeyValuePair<string, object> { Key = ScheduledTriggerDefinition.Columns.Active, Value = trigger.Active });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = ScheduledTriggerDefinition.Columns.Disable, Value = false });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = ScheduledTriggerDefinition.Columns.IsPeriodic, Value = trigger.IsPeriodic });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = ScheduledTriggerDefinition.Columns.Name, Value = trigger.Name });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = ScheduledTriggerDefinition.Columns.TriggerId, Value = trigger.CrmId.ToString() });
            // The start date goes in as UTC with no year check, so the trigger's StartDate should
            // already have been set, as ToEntity or PushDate do.
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = ScheduledTriggerDefinition.Columns.StartDate, Value = trigger.StartDate.ToUniversalTime() });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = ScheduledTriggerDefinition.Columns.Period, Value = trigger.Period });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = ScheduledTriggerDefinition.Columns.PeriodUnit, Value = trigger.PeriodUnit });

            return entity;
        }

        /// <summary>
        /// Builds the processing-step record for a plugin creation item. The item name is matched
        /// against nine fixed step names, and each is paired with the plugin type whose name has
        /// the same step suffix under the fixed assembly prefix. The supplied types must contain
        /// that type, because SetPluginStepEntity reads its Id. An item name outside the nine
        /// returns null.
        /// </summary>
        public static Entity ToStepEntity(this PluginCreationItem item, List<PluginType> types, Guid solutionId, string solutionVersion, string name)
        {
            var postASyncCreate = types.FirstOrDefault(t => t.Name == "EasyPlugins.AsynchronousPostCreateStep");
            var postASyncDelete = types.FirstOrDefault(t => t.Name == "EasyPlugins.AsynchronousPostDeleteStep");
            var postASyncUpdate = types.FirstOrDefault(t => t.Name == "EasyPlugins.AsynchronousPostUpdateStep");
            var postSyncCreate = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPostCreateStep");
            var postSyncDelete = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPostDeleteStep");
            var postSyncUpdate = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPostUpdateStep");
            var preSyncCreate = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPreCreateStep");
            var preSyncDelete = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPreDeleteStep");
            var preSyncUpdate = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPreUpdateStep");

            // Each name sets the two flags: asynchronous post steps pass post true and sync false,
            // synchronous post steps pass true and true, and synchronous pre steps pass false and
            // true.
            switch (item.Name)
            {
                case "CustomPlugins.AsynchronousPostCreateStep":
                    return SetPluginStepEntity(item.MessageId, postASyncCreate, item.FilterId, true, false, solutionId, name, solutionVersion);
                case "CustomPlugins.AsynchronousPostDeleteStep":
                    return SetPluginStepEntity(item.MessageId, postASyncDelete, item.FilterId, true, false, solutionId, name, solutionVersion);
                case "CustomPlugins.AsynchronousPostUpdateStep":
                    return SetPluginStepEntity(item.MessageId, postASyncUpdate, item.FilterId, true, false, solutionId, name, solutionVersion);
                case "CustomPlugins.SynchronousPostCreateStep":
                    return SetPluginStepEntity(item.MessageId, postSyncCreate, item.FilterId, true, true, solutionId, name, solutionVersion);
                case "CustomPlugins.SynchronousPostDeleteStep":
                    return SetPluginStepEntity(item.MessageId, postSyncDelete, item.FilterId, true, true, solutionId, name, solutionVersion);
                case "CustomPlugins.SynchronousPostUpdateStep":
                    return SetPluginStepEntity(item.MessageId, postSyncUpdate, item.FilterId, true, true, solutionId, name, solutionVersion);
                case "CustomPlugins.SynchronousPreCreateStep":
                    return SetPluginStepEntity(item.MessageId, preSyncCreate, item.FilterId, false, true, solutionId, name, solutionVersion);
                case "CustomPlugins.SynchronousPreDeleteStep":
                    return SetPluginStepEntity(item.MessageId, preSyncDelete, item.FilterId, false, true, solutionId, name, solutionVersion);
                case "CustomPlugins.SynchronousPreUpdateStep":
                    return SetPluginStepEntity(item.MessageId, preSyncUpdate, item.FilterId, false, true, solutionId, name, solutionVersion);
            }

            return null;
        }

        /// <summary>
        /// Builds a message filter record that ties a message to the item's entity. The fixed
        /// settings are the same for every item. The message reference is added only when the item
        /// name is one of the nine known step names, and every one of those cases writes the same
        /// reference, so the result does not depend on which name matched.
        /// </summary>
        public static Entity ToFilterEntity(this PluginCreationItem item, List<PluginType> types)
        {
            var entity = new Entity { LogicalName = "sdkmessagefilter", Attributes = new AttributeCollection() };

            var postASyncCreate = types.FirstOrDefault(t => t.Name == "EasyPlugins.AsynchronousPostCreateStep");
            var postASyncDelete = types.FirstOrDefault(t => t.Name == "EasyPlugins.AsynchronousPostDeleteStep");
            var postASyncUpdate = types.FirstOrDefault(t => t.Name == "EasyPlugins.AsynchronousPostUpdateStep");
            var postSyncCreate = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPostCreateStep");
            var postSyncDelete = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPostDeleteStep");
            var postSyncUpdate = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPostUpdateStep");
            var preSyncCreate = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPreCreateStep");
            var preSyncDelete = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPreDeleteStep");
            var preSyncUpdate = types.FirstOrDefault(t => t.Name == "EasyPlugins.SynchronousPreUpdateStep");


            // The entity is given by logical name here, whereas GetPluginFilters filters the same
            // column by the entity's numeric object type code.
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "primaryobjecttypecode", Value = item.Entity.LogicalName });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "customizationlevel", Value = new OptionSetValue { Value = 0 } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "iscustomprocessingstepallowed", Value = true });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "availability", Value = new OptionSetValue { Value = 2 } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "isvisible", Value = true });

            switch (item.Name)
            {
                case "CustomPlugins.AsynchronousPostCreateStep":
                    entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageid", Value = new EntityReference { LogicalName = "sdkmessage", Id = item.MessageId } });
                    break;
                case "CustomPlugins.AsynchronousPostDeleteStep":
                    entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageid", Value = new EntityReference { LogicalName = "sdkmessage", Id = item.MessageId } });
                    break;
                case "CustomPlugins.AsynchronousPostUpdateStep":
                    entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageid", Value = new EntityReference { LogicalName = "sdkmessage", Id = item.MessageId } });
                    break;
                case "CustomPlugins.SynchronousPostCreateStep":
                    entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageid", Value = new EntityReference { LogicalName = "sdkmessage", Id = item.MessageId } });
                    break;
                case "CustomPlugins.SynchronousPostDeleteStep":
                    entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageid", Value = new EntityReference { LogicalName = "sdkmessage", Id = item.MessageId } });
                    break;
                case "CustomPlugins.SynchronousPostUpdateStep":
                    entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageid", Value = new EntityReference { LogicalName = "sdkmessage", Id = item.MessageId } });
                    break;
                case "CustomPlugins.SynchronousPreCreateStep":
                    entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageid", Value = new EntityReference { LogicalName = "sdkmessage", Id = item.MessageId } });
                    break;
                case "CustomPlugins.SynchronousPreDeleteStep":
                    entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageid", Value = new EntityReference { LogicalName = "sdkmessage", Id = item.MessageId } });
                    break;
                case "CustomPlugins.SynchronousPreUpdateStep":
                    entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageid", Value = new EntityReference { LogicalName = "sdkmessage", Id = item.MessageId } });
                    break;
            }

            return entity;
        }

        /// <summary>
        /// Builds a pre- or post-image record for a processing step, named and aliased 'postImage'
        /// or 'preImage'. The image type is 1 for a post image and 0 for a pre image. It refers to
        /// the step through item.StepId, so the step has to be created first and its Id stored on
        /// the item.
        /// </summary>
        public static Entity ToImageEntity(this PluginCreationItem item, PluginCreationImageItem imgItem, Guid solutionId, string solutionVersion)
        {
            var entity = new Entity { LogicalName = "sdkmessageprocessingstepimage", Attributes = new AttributeCollection() };

            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageprocessingstepid", Value = new EntityReference { LogicalName = "sdkmessageprocessingstep", Id = item.StepId } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "entityalias", Value = imgItem.Post ? "postImage" : "preImage" });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "customizationlevel", Value = 1 });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "imagetype", Value = new OptionSetValue { Value = imgItem.Post ? 1 : 0 } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "iscustomizable", Value = true });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "solutionid", Value = new EntityReference { LogicalName = "solution", Id = solutionId } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "name", Value = imgItem.Post ? "postImage" : "preImage" });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "messagepropertyname", Value = imgItem.PropertyName });

            return entity;
        }

        /// <summary>
        /// Builds an sdkmessageprocessingstep record from the chosen flags and the plugin type. The
        /// plugin type is used both as plugintypeid and as eventhandler, and the solution both as
        /// solutionid and as supportingsolutionid. Rank is fixed at 1 and the step is hidden.
        /// </summary>
        public static Entity SetPluginStepEntity(Guid messageId, PluginType type, Guid filterId, bool post, bool sync, Guid solutionId, string name, string version)
        {
            var entity = new Entity { LogicalName = "sdkmessageprocessingstep", Attributes = new AttributeCollection() };

            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "plugintypeid", Value = new EntityReference { LogicalName = "plugintype", Id = type.Id } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "rank", Value = 1 });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageid", Value = new EntityReference { LogicalName = "sdkmessage", Id = messageId } });
            // The post flag picks the stage value: 40 when post is true, 20 otherwise.
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "stage", Value = new OptionSetValue { Value = post ? 40 : 20 } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "customizationlevel", Value = new OptionSetValue { Value = 1 } });
            // The sync flag picks the mode value: 0 when synchronous, 1 otherwise.
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "mode", Value = new OptionSetValue { Value = sync ? 0 : 1 } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "invocationsource", Value = new OptionSetValue { Value = 1 } });
            // The expression reduces to !sync, so only asynchronous steps are flagged for
            // automatic deletion.
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "asyncautodelete", Value = (sync ? 0 : 1) == 1 });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "eventhandler", Value = new EntityReference { LogicalName = "plugintype", Id = type.Id } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "solutionid", Value = new EntityReference { LogicalName = "solution", Id = solutionId } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "supportingsolutionid", Value = new EntityReference { LogicalName = "solution", Id = solutionId } });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "iscustomizable", Value = true });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "ishidden", Value = true });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "name", Value = name });

            return entity;
        }

        /// <summary>
        /// Builds a message-filter query that returns, for the given entity, the filters of any of
        /// the listed messages. Each message adds its own AND group (message id equal and object
        /// type code equal), and the groups are ORed together. The entity's ObjectTypeCode is read
        /// with .Value, so the metadata must carry one.
        /// </summary>
        public static QueryExpression GetPluginFilters(EntityMetadata entity, IEnumerable<Guid> messages)
        {
            var query = new QueryExpression
            {
                EntityName = "sdkmessagefilter",
                ColumnSet = new ColumnSet { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>(),
                    Filters = new System.Collections.ObjectModel.ObservableCollection<FilterExpression>(),
                    FilterOperator = LogicalOperator.Or
                }
            };

            foreach (var m in messages)
            {
                var fe = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>(),
                    FilterOperator = LogicalOperator.And
                };

                fe.Conditions.Add(new ConditionExpression
                {
                    AttributeName = "sdkmessageid",
                    Operator = ConditionOperator.Equal,
                    Values = new System.Collections.ObjectModel.ObservableCollection<object> { m }
                });

                fe.Conditions.Add(new ConditionExpression
                {
                    AttributeName = "primaryobjecttypecode",
                    Operator = ConditionOperator.Equal,
                    Values = new System.Collections.ObjectModel.ObservableCollection<object> { entity.ObjectTypeCode.Value }
                });

                query.Criteria.Filters.Add(fe);
            }

            return query;
        }

        /// <summary>
        /// Finds the solution record by its fixed unique name, returning all columns; its id is the
        /// one a caller can pass as solutionId to the step and image builders.
        /// </summary>
        public static QueryExpression GetCurrentSolution()
        {
            var query = new QueryExpression
            {
                EntityName = "solution",
                ColumnSet = new ColumnSet { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>(),
                    FilterOperator = LogicalOperator.And,
                    Filters = new System.Collections.ObjectModel.ObservableCollection<FilterExpression>()
                }
            };

            query.Criteria.Conditions.Add(new ConditionExpression
            {
                AttributeName = "uniquename",
                Operator = ConditionOperator.Equal,
                Values = new System.Collections.ObjectModel.ObservableCollection<object> { "EasyPlugins" }
            });

            return query;
        }

        /// <summary>
        /// Fetches the Create, Update and Delete message records, the ids that GetPluginFilters
        /// takes and that plugin items carry as MessageId.
        /// </summary>
        public static QueryExpression GetAllPluginsMessages()
        {
            var query = new QueryExpression
            {
                EntityName = "sdkmessage",
                ColumnSet = new ColumnSet { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>(),
                    FilterOperator = LogicalOperator.And,
                    Filters = new System.Collections.ObjectModel.ObservableCollection<FilterExpression>()
                }
            };

            query.Criteria.Conditions.Add(new ConditionExpression
            {
                AttributeName = "name",
                Operator = ConditionOperator.In,
                Values = new System.Collections.ObjectModel.ObservableCollection<object> { "Create", "Update", "Delete" }
            });

            return query;
        }

        /// <summary>
        /// Lists the plugin types of the fixed assembly name; ToStepEntity and ToFilterEntity pick
        /// their types from this result by full name.
        /// </summary>
        public static QueryExpression GetAllPlugins()
        {
            var query = new QueryExpression
            {
                EntityName = "plugintype",
                ColumnSet = new ColumnSet { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>(),
                    FilterOperator = LogicalOperator.And,
                    Filters = new System.Collections.ObjectModel.ObservableCollection<FilterExpression>()
                }
            };

            query.Criteria.Conditions.Add(new ConditionExpression
            {
                AttributeName = "assemblyname",
                Operator = ConditionOperator.Equal,
                Values = new System.Collections.ObjectModel.ObservableCollection<object> { "EasyPlugins" }
            });

            return query;
        }

        /// <summary>
        /// Finds every processing step whose plugin type id is in the given list. The filter is
        /// joined with a left outer join under the alias 'f_', so steps without a filter are still
        /// returned, and the filter's columns come back under that alias.
        /// </summary>
        public static QueryExpression GetAllPluginsSteps(IEnumerable<object> pluginTypes)
        {
            var query = new QueryExpression
            {
                EntityName = "sdkmessageprocessingstep",
                ColumnSet = new ColumnSet { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>(),
                    FilterOperator = LogicalOperator.And,
                    Filters = new System.Collections.ObjectModel.ObservableCollection<FilterExpression>()
                },
                LinkEntities = new System.Collections.ObjectModel.ObservableCollection<LinkEntity>()
            };

            query.LinkEntities.Add(new LinkEntity
            {
                EntityAlias = "f_",
                JoinOperator = JoinOperator.LeftOuter,
                LinkFromEntityName = "sdkmessageprocessingstep",
                LinkFromAttributeName = "sdkmessagefilterid",
                LinkToEntityName = "sdkmessagefilter",
                LinkToAttributeName = "sdkmessagefilterid",
                Columns = new ColumnSet { AllColumns = true }
            });

            query.Criteria.Conditions.Add(new ConditionExpression
            {
                AttributeName = "plugintypeid",
                Operator = ConditionOperator.In,
                Values = new System.Collections.ObjectModel.ObservableCollection<object>(pluginTypes)
            });

            return query;
        }

        /// <summary>
        /// Finds the images of the given step ids, the last query of the chain that goes from
        /// plugin types to steps to images.
        /// </summary>
        public static QueryExpression GetAllPluginsImages(List<object> pluginSteps)
        {
            var query = new QueryExpression
            {
                EntityName = "sdkmessageprocessingstepimage",
                ColumnSet = new ColumnSet { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>(),
                    FilterOperator = LogicalOperator.And,
                    Filters = new System.Collections.ObjectModel.ObservableCollection<FilterExpression>()
                }
            };

            query.Criteria.Conditions.Add(new ConditionExpression
            {
                AttributeName = "sdkmessageprocessingstepid",
                Operator = ConditionOperator.In,
                Values = new System.Collections.ObjectModel.ObservableCollection<object>(pluginSteps)
            });

            return query;
        }

        /// <summary>
        /// Wraps any entity in a plain Create request with the entity as Target.
        /// </summary>
        public static OrganizationRequest GetCreateEntity(Entity entity)
        {
            var request = new OrganizationRequest();
            request.RequestName = "Create";
            request["Target"] = entity;

            return request;
        }

        /// <summary>
        /// The step is turned into its entity by PluginStep.ToEntity, so the record's content is
        /// decided by that type.
        /// </summary>
        public static OrganizationRequest GetCreatePluginStepRequest(PluginStep step)
        {
            var request = new OrganizationRequest();
            request.RequestName = "Create";
            request["Target"] = step.ToEntity();
            return request;
        }

        /// <summary>
        /// Sends only the step id and the filter reference, so the Update changes the step's filter
        /// and leaves every other column as stored.
        /// </summary>
        public static OrganizationRequest GetUpdatePluginStepFilterRequest(PluginCreationItem item)
        {
            var entity = new Entity { LogicalName = "sdkmessageprocessingstep", Attributes = new AttributeCollection() };
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessageprocessingstepid", Value = item.StepId });
            entity.Attributes.Add(new KeyValuePair<string, object> { Key = "sdkmessagefilterid", Value = new EntityReference { Id = item.FilterId, LogicalName = "sdkmessagefilter" } });

            var request = new OrganizationRequest();
            request.RequestName = "Update";
            request["Target"] = entity;

            return request;
        }

        /// <summary>
        /// Enables a step with SetState, using state 0 and status 1; GetDisablePluginRequest uses 1
        /// and 2.
        /// </summary>
        public static OrganizationRequest GetEnablePluginRequest(PluginStep step)
        {
            var request = new OrganizationRequest() { RequestName = "SetState" };
            request["EntityMoniker"] = new EntityReference { Id = step.Id, LogicalName = "sdkmessageprocessingstep" };
            request["State"] = new OptionSetValue { Value = 0 };
            request["Status"] = new OptionSetValue { Value = 1 };
            return request;
        }

        public static OrganizationRequest GetDisablePluginRequest(PluginStep step)
        {
            var request = new OrganizationRequest() { RequestName = "SetState" };
            request["EntityMoniker"] = new EntityReference { Id = step.Id, LogicalName = "sdkmessageprocessingstep" };
            request["State"] = new OptionSetValue { Value = 1 };
            request["Status"] = new OptionSetValue { Value = 2 };
            return request;
        }

        /// <summary>
        /// Reads all trigger records with all columns, sorted by the Order column ascending, the
        /// same order DeserializeActions uses within a trigger. The criteria are empty, so no
        /// record is filtered out.
        /// </summary>
        public static QueryExpression GetAllTriggers()
        {
            var query = new QueryExpression
            {
                EntityName = FieldTriggerDefinition.EntityName,
                ColumnSet = new ColumnSet { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>(),
                    Filters = new System.Collections.ObjectModel.ObservableCollection<FilterExpression>()
                },
                LinkEntities = new System.Collections.ObjectModel.ObservableCollection<LinkEntity>(),
                PageInfo = new PagingInfo(),
                Orders = new System.Collections.ObjectModel.ObservableCollection<OrderExpression>()
            };

            query.Orders.Add(new OrderExpression { AttributeName = FieldTriggerDefinition.Columns.Order, OrderType = OrderType.Ascending });

            return query;
        }

        /// <summary>
        /// Chooses the request from the trigger's Id: an empty Guid means the trigger was never
        /// saved, so a Create is sent without an Id column, and otherwise an Update carries the Id.
        /// ToEntity builds the record in both cases.
        /// </summary>
        public static OrganizationRequest GetSaveTriggerRequest(FieldTrigger trigger)
        {
            var request = new OrganizationRequest();
            var entity = new Entity { LogicalName = FieldTriggerDefinition.EntityName };
            if (trigger.CrmId == Guid.Empty)
            {
                request.RequestName = "Create";
                entity = trigger.ToEntity(true);
                request["Target"] = entity;
            }
            else
            {
                request.RequestName = "Update";
                entity = trigger.ToEntity(false);
                request["Target"] = entity;
            }

            return request;
        }

        public static OrganizationRequest GetUpdateEntityTriggerRequest(Entity entity)
        {
            var request = new OrganizationRequest();
            request.RequestName = "Update";
            request["Target"] = entity;
            return request;
        }

        public static OrganizationRequest GetDeleteTriggerRequest(FieldTrigger trigger)
        {
            var request = new OrganizationRequest() { RequestName = "Delete" };
            var entity = new EntityReference { Id = trigger.CrmId, LogicalName = FieldTriggerDefinition.EntityName };
            request["Target"] = entity;
            return request;
        }

        /// <summary>
        /// Changes a trigger's active flag by rewriting the whole record, rules and actions
        /// included.
        /// </summary>
        public static OrganizationRequest GetUpdateActivenessTriggerRequest(FieldTrigger trigger, bool active)
        {
            var request = new OrganizationRequest() { RequestName = "Update" };

            // The flag is set on the caller's object before the entity is built, so the in-memory
            // trigger shows the new state even if the request later fails.
            trigger.Active = active;
            var entity = trigger.ToEntity(false);
            request["Target"] = entity;

            return request;
        }

        /// <summary>
        /// Removes the schedule record, which is addressed by the trigger's ScheduleId rather than
        /// by its own CrmId.
        /// </summary>
        public static OrganizationRequest GetDeleteTriggerScheduleRequest(FieldTrigger trigger)
        {
            var request = new OrganizationRequest() { RequestName = "Delete" };
            var entity = new EntityReference { Id = trigger.ScheduleId, LogicalName = ScheduledTriggerDefinition.EntityName };
            request["Target"] = entity;
            return request;
        }

        /// <summary>
        /// The schedule record comes from ToScheduledEntity, so the trigger must already have its
        /// CrmId for the link to the trigger to be valid.
        /// </summary>
        public static OrganizationRequest GetCreateTriggerScheduleRequest(FieldTrigger trigger)
        {
            var request = new OrganizationRequest();
            request.RequestName = "Create";
            request["Target"] = trigger.ToScheduledEntity();
            return request;
        }

        /// <summary>
        /// Builds a Delete for any record from its logical name and id.
        /// </summary>
        public static OrganizationRequest GetDeleteEntityRequest(string entity, Guid id)
        {
            var request = new OrganizationRequest() { RequestName = "Delete" };
            var ent = new EntityReference { Id = id, LogicalName = entity };
            request["Target"] = ent;
            return request;
        }

        /// <summary>
        /// Picks the background brush for a rule type. Every case returns a vertical gradient whose
        /// two stops have the same colour, so it fills as one solid colour. CurrentID and
        /// CallingUser share a colour, and any other type gets a solid white brush.
        /// </summary>
        public static Brush GetRuleBrush(CrmRuleType type)
        {
            switch (type)
            {
                case CrmRuleType.Request:
                    Color c = "#ffc3e6".ConvertFromHtml();
                    Color t = "#ffc3e6".ConvertFromHtml();
                    // A new brush is built on every call, so no brush instance is shared between
                    // elements.
                    var o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
                case CrmRuleType.Attribute:
                    c = "#aeb2ff".ConvertFromHtml();
                    t = "#aeb2ff".ConvertFromHtml();
                    o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
                case CrmRuleType.Calculated:
                    c = "#a9e8a2".ConvertFromHtml();
                    t = "#a9e8a2".ConvertFromHtml();
                    o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
                case CrmRuleType.CurrentID:
                    c = "#e0e0e0".ConvertFromHtml();
                    t = "#e0e0e0".ConvertFromHtml();
                    o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
                case CrmRuleType.CallingUser:
                    c = "#e0e0e0".ConvertFromHtml();
                    t = "#e0e0e0".ConvertFromHtml();
                    o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
            }

            return new SolidColorBrush(Colors.White);
        }

        /// <summary>
        /// Picks the background brush for an action type, built in the same way as GetRuleBrush: a
        /// same-colour vertical gradient per known type and solid white for any other type.
        /// </summary>
        public static Brush GetActionBrush(CrmActionType type)
        {
            switch (type)
            {
                case CrmActionType.Create:
                    var c = "#7de37d".ConvertFromHtml();
                    var t = "#7de37d".ConvertFromHtml();
                    var o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
                case CrmActionType.Update:
                    c = "#ecbc47".ConvertFromHtml();
                    t = "#ecbc47".ConvertFromHtml();
                    o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
                case CrmActionType.Delete:
                    c = "#ff728d".ConvertFromHtml();
                    t = "#ff728d".ConvertFromHtml();
                    o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
                case CrmActionType.Associate:
                    c = "#8cedf6".ConvertFromHtml();
                    t = "#8cedf6".ConvertFromHtml();
                    o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
                case CrmActionType.Disassociate:
                    c = "#da84ed".ConvertFromHtml();
                    t = "#da84ed".ConvertFromHtml();
                    o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
                case CrmActionType.Abort:
                    c = "#ff5353".ConvertFromHtml();
                    t = "#ff5353".ConvertFromHtml();
                    o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
                case CrmActionType.SetState:
                    c = "#ffe88d".ConvertFromHtml();
                    t = "#ffe88d".ConvertFromHtml();
                    o = new LinearGradientBrush();
                    o.StartPoint = new Point(0.5, 0);
                    o.EndPoint = new Point(0.5, 1);
                    o.GradientStops = new GradientStopCollection
                    {
                        new GradientStop {Color = c, Offset = 0},
                        new GradientStop {Color = t, Offset = 1}
                    };
                    return o;
            }

            return new SolidColorBrush(Colors.White);
        }

        /// <summary>
        /// Colours a trigger by its active flag: one colour when active, another when inactive,
        /// each as a new same-colour gradient.
        /// </summary>
        public static Brush GetTriggerBrush(this bool isActive)
        {
            if (isActive)
            {
                var o = new LinearGradientBrush();
                o.StartPoint = new Point(0.5, 0);
                o.EndPoint = new Point(0.5, 1);
                o.GradientStops = new GradientStopCollection
                {
                    new GradientStop {Color = "#aefbae".ConvertFromHtml(), Offset = 0},
                    new GradientStop {Color = "#aefbae".ConvertFromHtml(), Offset = 1}
                };
                return o;
            }

            var o1 = new LinearGradientBrush();
            o1.StartPoint = new Point(0.5, 0);
            o1.EndPoint = new Point(0.5, 1);
            o1.GradientStops = new GradientStopCollection
            {
                new GradientStop {Color = "#fdb4b4".ConvertFromHtml(), Offset = 0},
                new GradientStop {Color = "#fdb4b4".ConvertFromHtml(), Offset = 1}
            };
            return o1;
        }

        /// <summary>
        /// Colours a plugin step configuration by its IsSelected flag, with one colour when
        /// selected and another when not.
        /// </summary>
        public static Brush GetPluginConfigBrush(PluginStepConfig pl)
        {
            Color f1 = "#e9f3ff".ConvertFromHtml();
            Color t1 = "#e9f3ff".ConvertFromHtml();
            Color f2 = "#e0e0e0".ConvertFromHtml();
            Color t2 = "#e0e0e0".ConvertFromHtml();

            if (pl.IsSelected)
            {
                var o = new LinearGradientBrush();
                o.StartPoint = new Point(0.5, 0);
                o.EndPoint = new Point(0.5, 1);
                o.GradientStops = new GradientStopCollection
                {
                    new GradientStop {Color = f1, Offset = 0},
                    new GradientStop {Color = t1, Offset = 1}
                };
                return o;
            }

            var o1 = new LinearGradientBrush();
            o1.StartPoint = new Point(0.5, 0);
            o1.EndPoint = new Point(0.5, 1);
            o1.GradientStops = new GradientStopCollection
            {
                new GradientStop {Color = f2, Offset = 0},
                new GradientStop {Color = t2, Offset = 1}
            };
            return o1;
        }

        /// <summary>
        /// Exports triggers as XML by wrapping each in an XportObject and serialising the list;
        /// DeserializeXport reads the same format.
        /// </summary>
        public static string ExportTriggers(this List<FieldTrigger> triggers)
        {
            var xports = new List<XportObject>();
            foreach (var t in triggers)
            {
                xports.Add(new XportObject(t));
            }

            StringWriter writer = new StringWriter();
            XmlSerializer serializer = new XmlSerializer(typeof(List<XportObject>));
            serializer.Serialize(writer, xports);
            writer.Close();
            return writer.ToString();
        }

        /// <summary>
        /// Reads exported triggers back from XML and attaches the given command to each. Any
        /// failure, including malformed XML or a null string, returns an empty list instead of
        /// throwing, so a caller cannot tell bad input from an empty export.
        /// </summary>
        public static List<XportObject> DeserializeXport(this string xml, Commanding.IRaisableCommand command)
        {
            try
            {
                var reader = new StringReader(xml);
                XmlSerializer serializer = new XmlSerializer(typeof(List<XportObject>));
                var triggers = (List<XportObject>)serializer.Deserialize(reader);
                reader.Close();

                foreach (var t in triggers)
                {
                    // The command is not part of the XML, so it must be attached after loading for
                    // each item to be able to raise it.
                    t.Command = command;
                }

                return triggers;
            }
            catch
            {
                return new List<XportObject>();
            }
        }

        /// <summary>
        /// Imports always create new records, because ToEntity(XportObject) never sets an Id.
        /// </summary>
        public static OrganizationRequest GetImportTriggerRequest(XportObject trigger)
        {
            var request = new OrganizationRequest();
            var entity = new Entity { LogicalName = FieldTriggerDefinition.EntityName };
            request.RequestName = "Create";
            entity = trigger.ToEntity();
            request["Target"] = entity;

            return request;
        }

        /// <summary>
        /// Finds the schedule records of the given triggers by matching TriggerId against each
        /// trigger's id text, the form ToScheduledEntity writes. One equality condition per
        /// trigger, joined with OR, returns any record that matches one of them.
        /// </summary>
        public static QueryExpression GetScheduledTriggersEntities(IEnumerable<FieldTrigger> triggers)
        {
            var query = new QueryExpression
            {
                EntityName = ScheduledTriggerDefinition.EntityName,
                ColumnSet = new ColumnSet { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>(),
                    Filters = new System.Collections.ObjectModel.ObservableCollection<FilterExpression>()
                },
                LinkEntities = new System.Collections.ObjectModel.ObservableCollection<LinkEntity>(),
                PageInfo = new PagingInfo(),
                Orders = new System.Collections.ObjectModel.ObservableCollection<OrderExpression>()
            };
            query.Criteria.FilterOperator = LogicalOperator.Or;

            foreach (var t in triggers)
            {
                query.Criteria.Conditions.Add(new ConditionExpression
                {
                    AttributeName = ScheduledTriggerDefinition.Columns.TriggerId,
                    Operator = ConditionOperator.Equal,
                    Values = new System.Collections.ObjectModel.ObservableCollection<object> { t.CrmId.ToString() }
                });
            }

            return query;
        }

        /// <summary>
        /// Finds the asynchronous operation records behind the given triggers' ProcessId values.
        /// Conditions are joined with OR, one per usable id.
        /// </summary>
        public static QueryExpression GetProcessState(IEnumerable<FieldTrigger> triggers)
        {
            var query = new QueryExpression
            {
                EntityName = AsyncOperationDefinition.EntityName,
                ColumnSet = new ColumnSet { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression>(),
                    Filters = new System.Collections.ObjectModel.ObservableCollection<FilterExpression>()
                },
                LinkEntities = new System.Collections.ObjectModel.ObservableCollection<LinkEntity>(),
                PageInfo = new PagingInfo(),
                Orders = new System.Collections.ObjectModel.ObservableCollection<OrderExpression>()
            };
            query.Criteria.FilterOperator = LogicalOperator.Or;

            // Triggers with a null ProcessId are skipped, and an id that does not parse, or parses
            // to an empty Guid, adds no condition.
            foreach (var t in triggers.Where(t => t.ProcessId != null))
            {
                var id = Guid.Empty;
                Guid.TryParse(t.ProcessId, out id);

                if (id != Guid.Empty)
                {
                    query.Criteria.Conditions.Add(new ConditionExpression
                    {
                        AttributeName = AsyncOperationDefinition.Columns.Id,
                        Operator = ConditionOperator.Equal,
                        Values = new System.Collections.ObjectModel.ObservableCollection<object> { id }
                    });
                }
            }

            return query;
        }

        /// <summary>
        /// Returns the icon image for error, warning or info messages from relative icon paths, and
        /// null for any other message type.
        /// </summary>
        public static BitmapImage GetMessageIcon(this CrmMessageType type)
        {
            switch (type)
            {
                case CrmMessageType.Error:
                    return new BitmapImage(new Uri("../Icons/message_error.png", UriKind.Relative));
                case CrmMessageType.Warning:
                    return new BitmapImage(new Uri("../Icons/message_warning.png", UriKind.Relative));
                case CrmMessageType.Info:
                    return new BitmapImage(new Uri("../Icons/message_info.png", UriKind.Relative));
            }

            return null;
        }

        /// <summary>
        /// Builds the sample expressions offered in the editor, grouped as Date, Math, Text and
        /// Logical. Each group is a tuple of a title and a documentation address, shared by all
        /// snippets of that group. The list is rebuilt on each call, in the order shown.
        /// </summary>
        public static List<Snippet> GetSnippets()
        {
            var snippets = new List<Snippet>();

            var date = new Tuple<string, string>("Date", "http://msdn.microsoft.com/en-us/library/vstudio/03ybds8y.aspx");

            snippets.Add(new Snippet { Group = date, Code = "new DateTime(2013, 1, 1)", Description = "Initializes a new instance of the DateTime structure to the specified year, month, and day." });
            snippets.Add(new Snippet { Group = date, Code = "new DateTime(2013, 1, 1, 16, 30, 0)", Description = "Initializes a new instance of the DateTime structure to the specified year, month, day, hour, minute, and second." });
            snippets.Add(new Snippet { Group = date, Code = "DateTime.Now", Description = "Gets a DateTime object that is set to the current date and time on this computer, expressed as the local time." });
            snippets.Add(new Snippet { Group = date, Code = "DateTime.Now.Date", Description = "Gets the date component of current date." });
            snippets.Add(new Snippet { Group = date, Code = "DateTime.Now.AddDays(1)", Description = "Returns a new DateTime that adds the specified number of days to the value of this instance." });
            snippets.Add(new Snippet { Group = date, Code = "DateTime.Now.AddMonths(1)", Description = "Returns a new DateTime that adds the specified number of months to the value of this instance." });
            snippets.Add(new Snippet { Group = date, Code = "DateTime.Now.AddYears(1)", Description = "Returns a new DateTime that adds the specified number of years to the value of this instance." });

            var math = new Tuple<string, string>("Math", "http://msdn.microsoft.com/en-us/library/vstudio/system.math.aspx");

            snippets.Add(new Snippet { Group = math, Code = "Math.Abs(1)", Description = "Returns the absolute value of a number." });
            snippets.Add(new Snippet { Group = math, Code = "Math.Floor(1)", Description = "Returns the largest integer less than or equal to the specified number." });
            snippets.Add(new Snippet { Group = math, Code = "Math.Max(1, 2)", Description = "Returns the larger of two numbers." });
            snippets.Add(new Snippet { Group = math, Code = "Math.Min(1, 2)", Description = "Returns the smaller of two numbers." });

            var text = new Tuple<string, string>("Text", "http://msdn.microsoft.com/en-us/library/vstudio/system.string.aspx");

            snippets.Add(new Snippet { Group = text, Code = "String.Concat (\"a\",\"b\")", Description = "Concatenates two specified instances of String." });
            snippets.Add(new Snippet { Group = text, Code = "\"abcd\".Contains(\"a\")", Description = "Returns a value indicating whether the specified String object occurs within this string." });
            snippets.Add(new Snippet { Group = text, Code = "\"abcd\".EndsWith(\"d\")", Description = "Overloaded. Determines whether the end of an instance of String matches a specified string." });
            snippets.Add(new Snippet { Group = text, Code = "\"abcd\".StartsWith(\"a\")", Description = "Overloaded. Determines whether the beginning of an instance of String matches a specified string." });
            snippets.Add(new Snippet { Group = text, Code = "\"abcd\".Substring(0, 2)", Description = "Overloaded. Retrieves a substring from this instance." });
            snippets.Add(new Snippet { Group = text, Code = "\"ABCD\".ToLower()", Description = "Overloaded. Returns a copy of this String converted to lowercase." });
            snippets.Add(new Snippet { Group = text, Code = "\"abcd\".ToUpper()", Description = "Overloaded. Returns a copy of this String converted to uppercase." });
            snippets.Add(new Snippet { Group = text, Code = "\" abcd  \".Trim()", Description = "Removes all occurrences of white space characters from the beginning and end of this instance." });
            snippets.Add(new Snippet { Group = text, Code = "\"abcd\".Trim(\"da\".ToCharArray())", Description = "Removes all occurrences of a set of characters specified in an array from the beginning and end of this instance." });

            var logical = new Tuple<string, string>("Logical", "http://msdn.microsoft.com/en-us/library/6a71f45d.aspx");

            snippets.Add(new Snippet { Group = logical, Code = "true", Description = "Boolean true" });
            snippets.Add(new Snippet { Group = logical, Code = "false", Description = "Boolean false" });
            snippets.Add(new Snippet { Group = logical, Code = "true && false", Description = "And" });
            snippets.Add(new Snippet { Group = logical, Code = "true || false", Description = "Or" });
            snippets.Add(new Snippet { Group = logical, Code = "1 == 1", Description = "Equal" });
            snippets.Add(new Snippet { Group = logical, Code = "1 != 0", Description = "Not equal" });
            snippets.Add(new Snippet { Group = logical, Code = "!true", Description = "Not" });

            return snippets;
        }

        /// <summary>
        /// Shows a message in a new window titled with the message type. A window with a detail
        /// list is made taller (320 instead of 120) to fit the list, while a null list gives the
        /// short window.
        /// </summary>
        public static void OpenMessage(CrmMessageType type, string message, List<CrmMessage> messages = null)
        {
            if (messages == null)
            {
                var newWindow = new MyWindow() { Height = 120, Width = 600, Title = type.ToString() };
                newWindow.Content = new UiMessage(type, message);
                newWindow.Show();
            }
            else
            {
                var newWindow = new MyWindow() { Height = 320, Width = 600, Title = type.ToString() };
                newWindow.Content = new UiMessage(type, message, messages);
                newWindow.Show();
            }
        }

        /// <summary>
        /// Moves a scheduled export's start date into the future when it is not already there.
        /// Other trigger types, and dates still in the future, are left unchanged.
        /// </summary>
        public static void PushDate(this XportObject xport, bool init)
        {
            if (xport.TriggerType == (int)FieldTriggerDefinition.TriggerType.Scheduled)
            {
                if (xport.StartDate.ToLocalTime() <= DateTime.Now.ToLocalTime())
                {
                    // On first setup a past date is simply replaced by one minute from now.
                    if (init)
                    {
                        xport.StartDate = DateTime.Now.AddMinutes(1);
                        return;
                    }

                    // A periodic schedule keeps its rhythm by adding whole periods until the date
                    // passes now. PeriodUnit 4 adds years, 3 months, 2 days, 1 hours and 5
                    // minutes.
                    if (xport.IsPeriodic)
                    {
                        // For example, a daily schedule (unit 2, period 1) starting Monday 08:00,
                        // checked on Thursday 10:00, steps through Tuesday, Wednesday and Thursday
                        // 08:00 to Friday 08:00, keeping the time of day.
                        while (xport.StartDate.ToLocalTime() <= DateTime.Now.ToLocalTime())
                        {
                            switch (xport.PeriodUnit)
                            {
                                case 4:
                                    xport.StartDate = xport.StartDate.AddYears(xport.Period);
                                    break;
                                case 3:
                                    xport.StartDate = xport.StartDate.AddMonths(xport.Period);
                                    break;
                                case 2:
                                    xport.StartDate = xport.StartDate.AddDays(xport.Period);
                                    break;
                                case 1:
                                    xport.StartDate = xport.StartDate.AddHours(xport.Period);
                                    break;
                                case 5:
                                    xport.StartDate = xport.StartDate.AddMinutes(xport.Period);
                                    break;
                            }
                        }

                        return;
                    }

                    // A non-periodic schedule whose date has passed is moved to one minute from
                    // now.
                    xport.StartDate = DateTime.Now.AddMinutes(1);
                }
            }
        }


        /// <summary>
        /// Infers the rule return type of an evaluation result. Null gives None. String and Guid
        /// are checked first. A CrmComplexObject gives Lookup or OptionSet by its Type, and any
        /// other complex type gives None. Otherwise DateTime, bool, numbers and arrays are checked
        /// in that order. For example, an int gives Number and an object[] gives Array.
        /// </summary>
        public static CrmRuleReturnType GetCrmRuleReturnType(this object obj)
        {
            if (obj == null) return CrmRuleReturnType.None;

            if (obj is string) return CrmRuleReturnType.String;
            if (obj is Guid) return CrmRuleReturnType.Guid;
            if (obj is CrmComplexObject)
            {

                if (((CrmComplexObject)obj).Type == CrmComplexType.EntityReference) return CrmRuleReturnType.Lookup;
                if (((CrmComplexObject)obj).Type == CrmComplexType.OptionSet) return CrmRuleReturnType.OptionSet;
            }
            else
            {

                if (obj is DateTime) return CrmRuleReturnType.DateTime;
                if (obj is bool) return CrmRuleReturnType.Boolean;
                if (IsNumber(obj)) return CrmRuleReturnType.Number;
                // Arrays are checked last, so a string is not classed as an array; any CLR array,
                // such as the object arrays made by CreateParams, counts.
                if (obj is Array) return CrmRuleReturnType.Array;
            }

            return CrmRuleReturnType.None;
        }

        /// <summary>
        /// True only for a boxed value of one of the eleven built-in numeric types tested here;
        /// char and any other type return false.
        /// </summary>
        public static bool IsNumber(this object value)
        {
            return value is sbyte
                   || value is byte
                   || value is short
                   || value is ushort
                   || value is int
                   || value is uint
                   || value is long
                   || value is ulong
                   || value is float
                   || value is double
                   || value is decimal;
        }
    }
}
