// Stand-in for the people and services that use CRM 2013: a scenario file says what they do
// (create, update and delete records, let the job service run the jobs that are due), and the
// host prints what the plug-in's steps did after each operation, then every record.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmHost
{
    public class Scenario
    {
        public static readonly Guid DefaultUserId = new Guid("00000000-0000-0000-0000-0000000000bb");

        private readonly TextWriter _output;

        public CrmServer Server { get; private set; }

        /// <summary>
        /// The ids of the records that the scenario names with ref="...".
        /// </summary>
        public Dictionary<string, Guid> Refs { get; private set; }

        public Scenario(TextWriter output)
        {
            _output = output;
            Server = new CrmServer();
            Refs = new Dictionary<string, Guid>();
        }

        public void Run(XDocument document)
        {
            var root = document.Root;
            var user = root.Attribute("user") != null ? Guid.Parse(root.Attribute("user").Value) : DefaultUserId;
            var service = new OrganizationService(Server, user, 0);
            var jobService = new OrganizationService(Server, CrmServer.SystemUserId, 0);
            foreach (var element in root.Elements())
            {
                if (element.Name == "metadata")
                {
                    ReadMetadata(element);
                    continue;
                }
                _output.WriteLine("> {0} {1}", element.Name, string.Join(" ", element.Attributes().Select(a => a.Value)));
                var logCount = Server.Log.Count;
                try
                {
                    switch (element.Name.LocalName)
                    {
                        case "create":
                            var id = service.Create(ReadEntity(element));
                            if (element.Attribute("ref") != null)
                            {
                                Refs[element.Attribute("ref").Value] = id;
                            }
                            break;
                        case "update":
                            service.Update(ReadEntity(element));
                            break;
                        case "delete":
                            service.Delete(element.Attribute("entity").Value, RecordId(element));
                            break;
                        case "runjobs":
                            // Jobs run here only when the scenario asks, at the time it gives, not
                            // on the clock as CRM's asynchronous service runs them.
                            Server.RunJobsDue(DateTime.Parse(element.Attribute("at").Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), jobService);
                            break;
                        default:
                            throw new InvalidDataException("Unknown operation " + element.Name);
                    }
                }
                catch (InvalidPluginExecutionException ex)
                {
                    Server.Log.Add("  aborted: " + ex.Message);
                }
                catch (FaultException ex)
                {
                    Server.Log.Add("  failed: " + ex.Message);
                }
                Server.RunAsyncSteps();
                foreach (var line in Server.Log.Skip(logCount))
                {
                    _output.WriteLine(line);
                }
            }
            _output.WriteLine("== records");
            foreach (var entityName in Server.EntityNames)
            {
                foreach (var record in Server.Records(entityName))
                {
                    _output.WriteLine("  " + Server.Describe(record));
                }
            }
            foreach (var association in Server.Associations)
            {
                _output.WriteLine("  {0}: {1} {2} - {3} {4}", association.Item1, association.Item2.LogicalName, association.Item2.Id, association.Item3.LogicalName, association.Item3.Id);
            }
        }

        private Guid RecordId(XElement element)
        {
            return element.Attribute("ref") != null ? Refs[element.Attribute("ref").Value] : Guid.Parse(element.Attribute("id").Value);
        }

        /// <summary>
        /// A record with typed values: string, int, decimal, money, bool, datetime, guid, optionset
        /// and lookup elements, each with the attribute's name.
        /// </summary>
        private Entity ReadEntity(XElement element)
        {
            var entity = new Entity(element.Attribute("entity").Value);
            if (element.Attribute("id") != null || (element.Attribute("ref") != null && Refs.ContainsKey(element.Attribute("ref").Value)))
            {
                entity.Id = RecordId(element);
            }
            foreach (var value in element.Elements())
            {
                entity[value.Attribute("name").Value] = ReadValue(value);
            }
            return entity;
        }

        private object ReadValue(XElement value)
        {
            if (value.Attribute("null") != null)
            {
                return null;
            }
            var text = value.Value;
            switch (value.Name.LocalName)
            {
                case "string":
                    return text;
                case "int":
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case "decimal":
                    return decimal.Parse(text, CultureInfo.InvariantCulture);
                case "money":
                    return new Money(decimal.Parse(text, CultureInfo.InvariantCulture));
                case "bool":
                    return bool.Parse(text);
                case "datetime":
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case "guid":
                    return value.Attribute("ref") != null ? Refs[value.Attribute("ref").Value] : Guid.Parse(text);
                case "optionset":
                    return new OptionSetValue(int.Parse(text, CultureInfo.InvariantCulture));
                case "lookup":
                    return new EntityReference(value.Attribute("entity").Value, RecordId(value));
                default:
                    throw new InvalidDataException("Unknown value type " + value.Name);
            }
        }

        /// <summary>
        /// Option-set labels per entity: optionset elements of type picklist, state or status.
        /// </summary>
        private void ReadMetadata(XElement metadata)
        {
            foreach (var entityElement in metadata.Elements("entity"))
            {
                var entity = new EntityMetadata { LogicalName = entityElement.Attribute("name").Value };
                if (entityElement.Attribute("primaryName") != null)
                {
                    Server.PrimaryNames[entity.LogicalName] = entityElement.Attribute("primaryName").Value;
                }
                var attributes = new List<AttributeMetadata>();
                foreach (var optionSet in entityElement.Elements("optionset"))
                {
                    var options = new OptionMetadataCollection();
                    foreach (var option in optionSet.Elements("option"))
                    {
                        // Every label is made for language 1033 only, so the user-localized label
                        // is that one text, while CRM picks the label by the user's language.
                        var label = new Label(option.Attribute("label").Value, 1033);
                        label.UserLocalizedLabel = new LocalizedLabel(option.Attribute("label").Value, 1033);
                        options.Add(new OptionMetadata(label, int.Parse(option.Attribute("value").Value)));
                    }
                    EnumAttributeMetadata attribute;
                    switch (optionSet.Attribute("type") != null ? optionSet.Attribute("type").Value : "picklist")
                    {
                        case "state":
                            attribute = new StateAttributeMetadata();
                            break;
                        case "status":
                            attribute = new StatusAttributeMetadata();
                            break;
                        default:
                            attribute = new PicklistAttributeMetadata();
                            break;
                    }
                    attribute.LogicalName = optionSet.Attribute("attribute").Value;
                    attribute.OptionSet = new OptionSetMetadata(options);
                    attributes.Add(attribute);
                }
                // The property is set by reflection because the SDK's EntityMetadata gives
                // Attributes no public setter; only the option-set attributes read here end up in
                // it.
                typeof(EntityMetadata).GetProperty("Attributes").SetValue(entity, attributes.ToArray());
                Server.Metadata[entity.LogicalName] = entity;
            }
        }
    }
}
