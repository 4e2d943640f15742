/*
 * Fills an Entity from command-line arguments and reads each value back. Each argument after the
 * entity name is split into a spec and a value, and the spec into an attribute, a CrmType name and
 * an optional referenced entity. SetAttribute writes the text value as that type, and Read calls
 * the matching Get method. The program then lists each stored attribute's runtime type and prints
 * the entity's type code, that code's name and the primary id attribute.
 */
using System;
using System.Linq;
using SL.Crm2013Sdk;
using SL.Crm2013Sdk.CrmOrganizationService;
using SL.Crm2013Sdk.Utilities;

namespace SL.Crm2013Sdk.Example
{
    /// <summary>
    /// Writes typed values into an Entity, reads them back with the Get methods, and looks up the
    /// entity's type code and primary id name:
    /// mono Example.exe account Name=Contoso Revenue:Money=12.5 ParentAccountId:EntityReference:account=GUID
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example.exe entity attribute[:Type[:refEntity]]=value ... (no Type: text)");
                return 2;
            }
            var entity = new Entity { LogicalName = args[0] };
            foreach (var arg in args.Skip(1))
            {
                // Splitting into at most two parts keeps any later '=' in the value: "Note=a=b"
                // gives attribute Note and value "a=b".
                var nameAndValue = arg.Split(new[] { '=' }, 2);
                var parts = nameAndValue[0].Split(':');
                // Enum.Parse is case-sensitive here, so "Money" parses and "money" throws. An
                // argument with no type uses AttributeNone, which Read reads as text.
                var type = parts.Length > 1 ? (CrmType)Enum.Parse(typeof(CrmType), parts[1]) : CrmType.AttributeNone;
                entity.SetAttribute(parts[0], type, nameAndValue[1], 0, parts.Length > 2 ? parts[2] : null);
                Console.WriteLine("{0} ({1}): wrote {2}, read {3}", parts[0], type, nameAndValue[1], Read(entity, parts[0], type));
            }
            Console.WriteLine("stored: {0}", string.Join(", ", entity.Attributes.Select(a => a.Key + " " + (a.Value == null ? "null" : a.Value.GetType().Name))));
            var code = DynamicsExtensions.GetObjectTypeCode(entity.LogicalName);
            Console.WriteLine("{0}: type code {1} ({2}), primary id {3}", entity.LogicalName, code, DynamicsExtensions.GetObjectName(code), DynamicsExtensions.GetPrimaryIdAttributeName(entity.LogicalName));
            return 0;
        }

        /// <summary>
        /// Guid and EntityReference both read back an id, and Decimal and Money both read a
        /// decimal. Any type without a case, such as Double or PartyList, reads as a string.
        /// </summary>
        private static object Read(Entity entity, string attribute, CrmType type)
        {
            switch (type)
            {
                case CrmType.Guid:
                case CrmType.EntityReference:
                    return entity.GetId(attribute);
                case CrmType.OptionSet:
                    return entity.GetOptionSetValue(attribute);
                case CrmType.Integer:
                    return entity.GetInt(attribute);
                case CrmType.Decimal:
                case CrmType.Money:
                    return entity.GetDecimal(attribute);
                case CrmType.Boolean:
                    return entity.GetBoolean(attribute);
                case CrmType.DateTime:
                    return entity.GetDate(attribute).ToString("u");
                default:
                    return entity.GetString(attribute);
            }
        }
    }
}
