/*
 * Reads and writes attribute values on Dynamics CRM Entity objects from loosely typed input, and
 * maps entity logical names to integer type codes and back. SetAttribute takes a CrmType tag and a
 * raw value, parses or wraps it into the SDK shape for that tag, and stores it under a lower-cased
 * key. The Get* readers do the reverse: they look up a trimmed, lower-cased key, unwrap
 * AliasedValue results from linked queries and return a fixed fallback value instead of throwing
 * when the attribute is absent or of another type. A static code table backs the two lookup
 * helpers, and a small name list drives the primary-key naming helper.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SL.Crm2013Sdk.CrmOrganizationService;

namespace SL.Crm2013Sdk.Utilities
{
    /// <summary>
    /// Stateless extension and helper methods; the only shared data is the read-only ObjectTypes
    /// table, which is built once and only read afterwards.
    /// </summary>
    public static class DynamicsExtensions
    {
        /// <summary>
        /// Lets callers add a key and value to an AttributeCollection directly by wrapping them in
        /// the service's KeyValuePair type. It appends without checking for an existing key, so a
        /// caller that may repeat a key must check first, as SetAttribute does.
        /// </summary>
        public static void Add(this AttributeCollection collection, string attribute, object o)
        {
            collection.Add(new CrmOrganizationService.KeyValuePair<string, object> { Key = attribute, Value = o });
        }

        /// <summary>
        /// Converts value according to attributeType and stores it on the entity under attribute
        /// lower-cased, though not trimmed, unlike the getters below. Every branch keeps one rule:
        /// if the key already exists, the indexer replaces its value; otherwise Add creates it, so
        /// a key is never added twice. If parsing fails, or the value has a shape a branch does not
        /// accept, nothing is written and any earlier value is left as it was. refEntity is used
        /// only for EntityReference and PartyList.
        /// </summary>
        public static void SetAttribute(this Entity entity, string attribute, CrmType attributeType, object value, int lineIndex, string refEntity)
        {
           
            // Parsing branches go through value.ToString(), so a string such as "42" and an
            // already typed int 42 both work for Integer. Numeric and date parsing uses the
            // current culture.
            switch (attributeType)
            {
                // Stores a bare Guid. A Guid or any string that Guid.TryParse accepts works;
                // anything else is ignored.
                case CrmType.Guid:
                    Guid guidValue;
                    if (Guid.TryParse(value.ToString(), out guidValue))
                    {
                        // The ContainsKey check decides between overwrite and add; this same
                        // pattern repeats in every branch below.
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] = guidValue;
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(), guidValue);
                        }
                    }
                    break;
                // Wraps the parsed Guid in an EntityReference whose LogicalName is refEntity
                // lower-cased; for example, "B1..." with refEntity "Contact" gives a reference to
                // "contact".
                case CrmType.EntityReference:
                    Guid entRefValue;
                    if (Guid.TryParse(value.ToString(), out entRefValue))
                    {
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] = new EntityReference { Id = entRefValue, LogicalName = refEntity.ToLowerInvariant() };
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(), new EntityReference { Id = entRefValue, LogicalName = refEntity.ToLowerInvariant() });
                        }
                    }
                    break;
                // Builds an EntityCollection of activity-party entities from one of three accepted
                // shapes: a List<Entity>, a single Guid, or a List<Guid>. Any other value type,
                // such as a string Guid or an array, writes nothing.
                case CrmType.PartyList:
                    var parties = new ObservableCollection<Entity>();
                    // A List<Entity> is copied as is into a new ObservableCollection; the party
                    // entities are used without checking their logical name or contents.
                    if (value is List<Entity>)
                    {
                        //generic list - multiple
                        foreach (var party in (List<Entity>)value)
                            parties.Add(party);
                        // An empty list still reaches here and stores an empty EntityCollection,
                        // which replaces any parties already on the attribute.
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] =
                               new EntityCollection { Entities = parties };
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(),
                                new EntityCollection { Entities = parties });
                        }
                    }
                    else if (value is Guid)
                    {
                        //single guid
                        var party = new Entity { LogicalName = "activityparty" };
                        // Recursion into the EntityReference branch sets the party's partyid to a
                        // reference to refEntity. That branch calls Guid.ToString and then
                        // TryParse, so a Guid always round-trips.
                        party.SetAttribute("partyid", CrmType.EntityReference, value, lineIndex, refEntity);

                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] =
                               new EntityCollection { Entities = new ObservableCollection<Entity> { party } };
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(),
                                new EntityCollection { Entities = new ObservableCollection<Entity> { party } });
                        }

                    }
                    else if (value is List<Guid>)
                    {
                        //generic list - multiple
                        var toAdd = new EntityCollection();
                        // Each Guid becomes its own activityparty, and all of them share the same
                        // refEntity. A list of users and contacts together therefore cannot be
                        // built in one call; all ids are labelled with one entity name.
                        foreach (var partyId in value as List<Guid>)
                        {
                            var party = new Entity { LogicalName = "activityparty" };

                            // Like the single-Guid case, this reuses the EntityReference branch so
                            // that party references are built in only one place.
                            party.SetAttribute("partyid", CrmType.EntityReference, partyId, lineIndex, refEntity);
                            toAdd.Entities.Add(party);
                        }
                        // The collection is built in full before it is stored, so the attribute is
                        // replaced in one assignment rather than item by item.
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] =
                               toAdd;
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(),
                                toAdd);
                        }
                    }
                    break;
                // Parses an integer and wraps it in OptionSetValue; for example, "3" stores
                // OptionSetValue { Value = 3 }, while "Red" or "3.5" stores nothing.
                case CrmType.OptionSet:
                    int optionValue;
                    if (int.TryParse(value.ToString(), out optionValue))
                    {
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] = new OptionSetValue { Value = optionValue };
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(), new OptionSetValue { Value = optionValue });
                        }
                    }
                    break;
                case CrmType.Integer:
                    int intValue;
                    if (int.TryParse(value.ToString(), out intValue))
                    {
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] = intValue;
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(), intValue);
                        }
                    }
                    break;
                // Double and Decimal parse with their own TryParse, so "1.5" becomes a double or a
                // decimal depending on the tag. Under a culture that uses a comma as the decimal
                // separator, the same text parses differently or fails.
                case CrmType.Double:
                    Double doubleValue;
                    if (Double.TryParse(value.ToString(), out doubleValue))
                    {
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] = doubleValue;
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(), doubleValue);
                        }
                    }
                    break;
                case CrmType.Decimal:
                    decimal decValue;
                    if (decimal.TryParse(value.ToString(), out decValue))
                    {
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] = decValue;
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(), decValue);
                        }
                    }
                    break;
                // Money is parsed as a decimal and then wrapped in the SDK Money type; the bare
                // decimal is not stored.
                case CrmType.Money:
                    decimal moneyValue;
                    if (decimal.TryParse(value.ToString(), out moneyValue))
                    {
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] = new Money { Value = moneyValue };
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(), new Money { Value = moneyValue });
                        }
                    }
                    break;
                case CrmType.Boolean:
                    bool boolValue;
                    // bool.TryParse accepts only "True" or "False" in any letter case, with
                    // surrounding spaces; "1", "0" or "yes" fail, and nothing is written.
                    if (bool.TryParse(value.ToString(), out boolValue))
                    {
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] = boolValue;
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(), boolValue);
                        }
                    }
                    break;
                // The parsed time is converted with ToUniversalTime before it is stored. A parsed
                // value whose Kind is Unspecified is treated as local time and shifted by the
                // machine's offset; a value already of UTC Kind is not shifted.
                case CrmType.DateTime:
                    DateTime dateTime;
                    if (DateTime.TryParse(value.ToString(), out dateTime))
                    {
                        if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                        {
                            entity[attribute.ToLowerInvariant()] = dateTime.ToUniversalTime();
                        }
                        else
                        {
                            entity.Attributes.Add(attribute.ToLowerInvariant(), dateTime.ToUniversalTime());
                        }
                    }
                    break;
                // Any other CrmType, string-like types included, is stored by an "as string" cast:
                // a string is kept, and any non-string value such as an int is stored as null
                // rather than converted.
                default:
                    if (entity.Attributes.ContainsKey(attribute.ToLowerInvariant()))
                    {
                        entity[attribute.ToLowerInvariant()] = value as string;
                    }
                    else
                    {
                        entity.Attributes.Add(attribute.ToLowerInvariant(), value as string);
                    }
                    break;
            }

        }

        /// <summary>
        /// Pairs integer type codes with entity logical names for the two lookups below. Codes are
        /// unique, but one name can appear under several codes ("userfiscalcalendar" appears under
        /// 1086 and 2000 to 2004), so name-to-code lookup returns the first entry only. The list is
        /// searched linearly, so its order decides which duplicate wins.
        /// </summary>
        static readonly List<Tuple<int, string>> ObjectTypes =  new List<Tuple<int, string>>
        {
            new Tuple<int, string>(1, "account"),
        new Tuple<int, string>(2, "contact"),
        new Tuple<int, string>(3, "opportunity"),
        new Tuple<int, string>(4, "lead"),
        new Tuple<int, string>(5, "annotation"),
        new Tuple<int, string>(6, "businessunitmap"),
        new Tuple<int, string>(7, "owner"),
        new Tuple<int, string>(8, "systemuser"),
        new Tuple<int, string>(9, "team"),
        new Tuple<int, string>(10, "businessunit"),
        new Tuple<int, string>(11, "principalobjectaccess"),
        new Tuple<int, string>(12, "roleprivileges"),
        new Tuple<int, string>(13, "systemuserlicenses"),
        new Tuple<int, string>(14, "systemuserprincipals"),
        new Tuple<int, string>(15, "systemuserroles"),
        new Tuple<int, string>(16, "accountleads"),
        new Tuple<int, string>(17, "contactinvoices"),
        new Tuple<int, string>(18, "contactquotes"),
        new Tuple<int, string>(19, "contactorders"),
        new Tuple<int, string>(20, "servicecontractcontacts"),
        new Tuple<int, string>(21, "productsalesliterature"),
        new Tuple<int, string>(22, "contactleads"),
        new Tuple<int, string>(23, "teammembership"),
        new Tuple<int, string>(24, "leadcompetitors"),
        new Tuple<int, string>(25, "opportunitycompetitors"),
        new Tuple<int, string>(26, "competitorsalesliterature"),
        new Tuple<int, string>(27, "leadproduct"),
        new Tuple<int, string>(28, "roletemplateprivileges"),
        new Tuple<int, string>(29, "subscription"),
        new Tuple<int, string>(30, "filtertemplate"),
        new Tuple<int, string>(31, "privilegeobjecttypecodes"),
        new Tuple<int, string>(32, "salesprocessinstance"),
        new Tuple<int, string>(33, "subscriptionsyncinfo"),
        new Tuple<int, string>(35, "subscriptiontrackingdeletedobject"),
        new Tuple<int, string>(36, "clientupdate"),
        new Tuple<int, string>(37, "subscriptionmanuallytrackedobject"),
        new Tuple<int, string>(40, "teamroles"),
        new Tuple<int, string>(41, "principalentitymap"),
        new Tuple<int, string>(42, "systemuserbusinessunitentitymap"),
        new Tuple<int, string>(43, "principalattributeaccessmap"),
        new Tuple<int, string>(44, "principalobjectattributeaccess"),
        new Tuple<int, string>(112, "incident"),
        new Tuple<int, string>(123, "competitor"),
        new Tuple<int, string>(126, "documentindex"),
        new Tuple<int, string>(127, "kbarticle"),
        new Tuple<int, string>(129, "subject"),
        new Tuple<int, string>(132, "businessunitnewsarticle"),
        new Tuple<int, string>(135, "activityparty"),
        new Tuple<int, string>(150, "usersettings"),
        new Tuple<int, string>(1001, "activityattachment"),
        new Tuple<int, string>(1002, "attachment"),
        new Tuple<int, string>(1003, "internaladdress"),
        new Tuple<int, string>(1004, "competitoraddress"),
        new Tuple<int, string>(1006, "competitorproduct"),
        new Tuple<int, string>(1010, "contract"),
        new Tuple<int, string>(1011, "contractdetail"),
        new Tuple<int, string>(1013, "discount"),
        new Tuple<int, string>(1016, "kbarticletemplate"),
        new Tuple<int, string>(1017, "leadaddress"),
        new Tuple<int, string>(1019, "organization"),
        new Tuple<int, string>(1021, "organizationui"),
        new Tuple<int, string>(1022, "pricelevel"),
        new Tuple<int, string>(1023, "privilege"),
        new Tuple<int, string>(1024, "product"),
        new Tuple<int, string>(1025, "productassociation"),
        new Tuple<int, string>(1026, "productpricelevel"),
        new Tuple<int, string>(1028, "productsubstitute"),
        new Tuple<int, string>(1030, "systemform"),
        new Tuple<int, string>(1031, "userform"),
        new Tuple<int, string>(1036, "role"),
        new Tuple<int, string>(1037, "roletemplate"),
        new Tuple<int, string>(1038, "salesliterature"),
        new Tuple<int, string>(1039, "savedquery"),
        new Tuple<int, string>(1043, "stringmap"),
        new Tuple<int, string>(1055, "uom"),
        new Tuple<int, string>(1056, "uomschedule"),
        new Tuple<int, string>(1070, "salesliteratureitem"),
        new Tuple<int, string>(1071, "customeraddress"),
        new Tuple<int, string>(1072, "subscriptionclients"),
        new Tuple<int, string>(1075, "statusmap"),
        new Tuple<int, string>(1080, "discounttype"),
        new Tuple<int, string>(1082, "kbarticlecomment"),
        new Tuple<int, string>(1083, "opportunityproduct"),
        new Tuple<int, string>(1084, "quote"),
        new Tuple<int, string>(1085, "quotedetail"),
        new Tuple<int, string>(1086, "userfiscalcalendar"),
        new Tuple<int, string>(1088, "salesorder"),
        new Tuple<int, string>(1089, "salesorderdetail"),
        new Tuple<int, string>(1090, "invoice"),
        new Tuple<int, string>(1091, "invoicedetail"),
        new Tuple<int, string>(1111, "savedqueryvisualization"),
        new Tuple<int, string>(1112, "userqueryvisualization"),
        new Tuple<int, string>(1113, "ribbontabtocommandmap"),
        new Tuple<int, string>(1115, "ribboncontextgroup"),
        new Tuple<int, string>(1116, "ribboncommand"),
        new Tuple<int, string>(1117, "ribbonrule"),
        new Tuple<int, string>(1120, "ribboncustomization"),
        new Tuple<int, string>(1130, "ribbondiff"),
        new Tuple<int, string>(1140, "replicationbacklog"),
        new Tuple<int, string>(1200, "fieldsecurityprofile"),
        new Tuple<int, string>(1201, "fieldpermission"),
        new Tuple<int, string>(1202, "systemuserprofiles"),
        new Tuple<int, string>(1203, "teamprofiles"),
        new Tuple<int, string>(2000, "userfiscalcalendar"),
        new Tuple<int, string>(2001, "userfiscalcalendar"),
        new Tuple<int, string>(2002, "userfiscalcalendar"),
        new Tuple<int, string>(2003, "userfiscalcalendar"),
        new Tuple<int, string>(2004, "userfiscalcalendar"),
        new Tuple<int, string>(2010, "template"),
        new Tuple<int, string>(2011, "contracttemplate"),
        new Tuple<int, string>(2012, "unresolvedaddress"),
        new Tuple<int, string>(2013, "territory"),
        new Tuple<int, string>(2020, "queue"),
        new Tuple<int, string>(2027, "license"),
        new Tuple<int, string>(2029, "queueitem"),
        new Tuple<int, string>(2500, "userentityuisettings"),
        new Tuple<int, string>(2501, "userentityinstancedata"),
        new Tuple<int, string>(3000, "integrationstatus"),
        new Tuple<int, string>(3231, "connectionrole"),
        new Tuple<int, string>(3232, "connectionroleassociation"),
        new Tuple<int, string>(3233, "connectionroleobjecttypecode"),
        new Tuple<int, string>(3234, "connection"),
        new Tuple<int, string>(4000, "equipment"),
        new Tuple<int, string>(4001, "service"),
        new Tuple<int, string>(4002, "resource"),
        new Tuple<int, string>(4003, "calendar"),
        new Tuple<int, string>(4004, "calendarrule"),
        new Tuple<int, string>(4005, "resourcegroup"),
        new Tuple<int, string>(4006, "resourcespec"),
        new Tuple<int, string>(4007, "constraintbasedgroup"),
        new Tuple<int, string>(4009, "site"),
        new Tuple<int, string>(4010, "resourcegroupexpansion"),
        new Tuple<int, string>(4011, "interprocesslock"),
        new Tuple<int, string>(4023, "emailhash"),
        new Tuple<int, string>(4101, "displaystringmap"),
        new Tuple<int, string>(4102, "displaystring"),
        new Tuple<int, string>(4110, "notification"),
        new Tuple<int, string>(4200, "activitypointer"),
        new Tuple<int, string>(4201, "appointment"),
        new Tuple<int, string>(4202, "email"),
        new Tuple<int, string>(4204, "fax"),
        new Tuple<int, string>(4206, "incidentresolution"),
        new Tuple<int, string>(4207, "letter"),
        new Tuple<int, string>(4208, "opportunityclose"),
        new Tuple<int, string>(4209, "orderclose"),
        new Tuple<int, string>(4210, "phonecall"),
        new Tuple<int, string>(4211, "quoteclose"),
        new Tuple<int, string>(4212, "task"),
        new Tuple<int, string>(4214, "serviceappointment"),
        new Tuple<int, string>(4215, "commitment"),
        new Tuple<int, string>(4230, "userquery"),
        new Tuple<int, string>(4250, "recurrencerule"),
        new Tuple<int, string>(4251, "recurringappointmentmaster"),
        new Tuple<int, string>(4299, "emailsearch"),
        new Tuple<int, string>(4300, "list"),
        new Tuple<int, string>(4301, "listmember"),
        new Tuple<int, string>(4400, "campaign"),
        new Tuple<int, string>(4401, "campaignresponse"),
        new Tuple<int, string>(4402, "campaignactivity"),
        new Tuple<int, string>(4403, "campaignitem"),
        new Tuple<int, string>(4404, "campaignactivityitem"),
        new Tuple<int, string>(4405, "bulkoperationlog"),
        new Tuple<int, string>(4406, "bulkoperation"),
        new Tuple<int, string>(4410, "import"),
        new Tuple<int, string>(4411, "importmap"),
        new Tuple<int, string>(4412, "importfile"),
        new Tuple<int, string>(4413, "importdata"),
        new Tuple<int, string>(4414, "duplicaterule"),
        new Tuple<int, string>(4415, "duplicaterecord"),
        new Tuple<int, string>(4416, "duplicaterulecondition"),
        new Tuple<int, string>(4417, "columnmapping"),
        new Tuple<int, string>(4418, "picklistmapping"),
        new Tuple<int, string>(4419, "lookupmapping"),
        new Tuple<int, string>(4420, "ownermapping"),
        new Tuple<int, string>(4423, "importlog"),
        new Tuple<int, string>(4424, "bulkdeleteoperation"),
        new Tuple<int, string>(4425, "bulkdeletefailure"),
        new Tuple<int, string>(4426, "transformationmapping"),
        new Tuple<int, string>(4427, "transformationparametermapping"),
        new Tuple<int, string>(4428, "importentitymapping"),
        new Tuple<int, string>(4500, "relationshiprole"),
        new Tuple<int, string>(4501, "relationshiprolemap"),
        new Tuple<int, string>(4502, "customerrelationship"),
        new Tuple<int, string>(4503, "customeropportunityrole"),
        new Tuple<int, string>(4567, "audit"),
        new Tuple<int, string>(4600, "entitymap"),
        new Tuple<int, string>(4601, "attributemap"),
        new Tuple<int, string>(4602, "plugintype"),
        new Tuple<int, string>(4603, "plugintypestatistic"),
        new Tuple<int, string>(4605, "pluginassembly"),
        new Tuple<int, string>(4606, "sdkmessage"),
        new Tuple<int, string>(4607, "sdkmessagefilter"),
        new Tuple<int, string>(4608, "sdkmessageprocessingstep"),
        new Tuple<int, string>(4609, "sdkmessagerequest"),
        new Tuple<int, string>(4610, "sdkmessageresponse"),
        new Tuple<int, string>(4611, "sdkmessageresponsefield"),
        new Tuple<int, string>(4613, "sdkmessagepair"),
        new Tuple<int, string>(4614, "sdkmessagerequestfield"),
        new Tuple<int, string>(4615, "sdkmessageprocessingstepimage"),
        new Tuple<int, string>(4616, "sdkmessageprocessingstepsecureconfig"),
        new Tuple<int, string>(4618, "serviceendpoint"),
        new Tuple<int, string>(4700, "asyncoperation"),
        new Tuple<int, string>(4702, "workflowwaitsubscription"),
        new Tuple<int, string>(4703, "workflow"),
        new Tuple<int, string>(4704, "workflowdependency"),
        new Tuple<int, string>(4705, "isvconfig"),
        new Tuple<int, string>(4706, "workflowlog"),
        new Tuple<int, string>(4707, "applicationfile"),
        new Tuple<int, string>(4708, "organizationstatistic"),
        new Tuple<int, string>(4709, "sitemap"),
        new Tuple<int, string>(4710, "processsession"),
        new Tuple<int, string>(4800, "webwizard"),
        new Tuple<int, string>(4802, "wizardpage"),
        new Tuple<int, string>(4803, "wizardaccessprivilege"),
        new Tuple<int, string>(4810, "timezonedefinition"),
        new Tuple<int, string>(4811, "timezonerule"),
        new Tuple<int, string>(4812, "timezonelocalizedname"),
        new Tuple<int, string>(7100, "solution"),
        new Tuple<int, string>(7101, "publisher"),
        new Tuple<int, string>(7102, "publisheraddress"),
        new Tuple<int, string>(7103, "solutioncomponent"),
        new Tuple<int, string>(7105, "dependency"),
        new Tuple<int, string>(7106, "dependencynode"),
        new Tuple<int, string>(7107, "invaliddependency"),
        new Tuple<int, string>(8000, "post"),
        new Tuple<int, string>(8001, "postrole"),
        new Tuple<int, string>(8002, "postregarding"),
        new Tuple<int, string>(8003, "postfollow"),
        new Tuple<int, string>(8005, "postcomment"),
        new Tuple<int, string>(8006, "postlike"),
        new Tuple<int, string>(9100, "report"),
        new Tuple<int, string>(9101, "reportentity"),
        new Tuple<int, string>(9102, "reportcategory"),
        new Tuple<int, string>(9103, "reportvisibility"),
        new Tuple<int, string>(9104, "reportlink"),
        new Tuple<int, string>(9105, "transactioncurrency"),
        new Tuple<int, string>(9106, "mailmergetemplate"),
        new Tuple<int, string>(9107, "importjob"),
        new Tuple<int, string>(9333, "webresource"),
        new Tuple<int, string>(9502, "sharepointsite"),
        new Tuple<int, string>(9508, "sharepointdocumentlocation"),
        new Tuple<int, string>(9600, "goal"),
        new Tuple<int, string>(9602, "goalrollupquery"),
        new Tuple<int, string>(9603, "metric"),
        new Tuple<int, string>(9604, "rollupfield"),
        new Tuple<int, string>(10021, "msdyn_postalbum"),
        new Tuple<int, string>(10022, "msdyn_postconfig"),
        new Tuple<int, string>(10023, "msdyn_postruleconfig")


        };

        /// <summary>
        /// Returns the code of the first table entry whose name equals entityName lower-cased, or
        /// -1 if none matches. For example, "Account" is lower-cased to "account" and gives 1, and
        /// "userfiscalcalendar" gives 1086 because that entry comes before the 2000-series ones.
        /// The Any and First calls make two scans of the list.
        /// </summary>
        public static int GetObjectTypeCode(string entityName)
        {
            if (ObjectTypes.Any(i => i.Item2 == entityName.ToLowerInvariant()))
                return ObjectTypes.First(i => i.Item2 == entityName.ToLowerInvariant()).Item1;
            return -1;
        }

        /// <summary>
        /// Returns the name for a code, or an empty string when the code is absent. For example,
        /// 2002 gives "userfiscalcalendar", while 34, which the table skips, gives "". Codes are
        /// unique, so First always finds the only match.
        /// </summary>
        public static string GetObjectName(int typeCode)
        {
            if (!ObjectTypes.Any(i => i.Item1 == typeCode))
                return string.Empty;
            return ObjectTypes.First(i => i.Item1 == typeCode).Item2;
        }

        /// <summary>
        /// Builds the name of an entity's primary key attribute: the listed activity types give
        /// "activityid", and any other name gets "id" appended, so "account" gives "accountid".
        /// </summary>
        public static string GetPrimaryIdAttributeName(string entityName)
        {
            var specials = new[] { "email", "task", "phonecall", "fax", "letter", "appointment", "serviceappointment", "campaignresponse" };
            // Contains compares exactly, without lower-casing, so the name must already be in
            // lower case to match; "Email" does not match and gives "Emailid".
            return specials.Contains(entityName) ? "activityid" : entityName + "id";
        }

        /// <summary>
        /// Reads a DateTime, either stored directly or inside an AliasedValue. A missing key or any
        /// other type gives DateTime.MinValue, so callers cannot tell a missing value from a stored
        /// MinValue.
        /// </summary>
        public static DateTime GetDate(this Entity entity, string attribute)
        {
            object value;

            if (entity.Attributes.ContainsKey(attribute.Trim().ToLowerInvariant()))
            {
                value = entity[attribute.Trim().ToLowerInvariant()];
            }
            else
            {
                return DateTime.MinValue;
            }

            // No parsing is done here: a date kept as a string is not converted and falls through
            // to MinValue.
            if (value is DateTime)
                return (DateTime)value;
            // Aliased values from linked-entity columns carry the real value inside; only a
            // DateTime inside is returned.
            var aliasedValue = value as AliasedValue;
            if (aliasedValue != null)
                return (DateTime)(aliasedValue.Value is DateTime ? aliasedValue.Value : DateTime.MinValue);

            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads a bool stored directly or inside an AliasedValue. A missing key, a non-bool value
        /// or the string "true" all give false, so false also means "unknown".
        /// </summary>
        public static bool GetBoolean(this Entity entity, string attribute)
        {
            object value;

            if (entity.Attributes.ContainsKey(attribute.Trim().ToLowerInvariant()))
            {
                value = entity[attribute.Trim().ToLowerInvariant()];
            }
            else
            {
                return false;
            }

            if (value is bool)
                return (bool)value;
            var aliasedValue = value as AliasedValue;
            if (aliasedValue != null)
                return (bool)(aliasedValue.Value is bool ? aliasedValue.Value : false);

            return false;
        }

        /// <summary>
        /// Reads a decimal from a bare decimal or a Money, in that order, and then the same two
        /// shapes inside an AliasedValue. Anything else, including a double or an int, gives 0
        /// rather than being converted; for example, a stored double 1.5 returns 0.
        /// </summary>
        public static decimal GetDecimal(this Entity entity, string attribute)
        {
            object value;

            if (entity.Attributes.ContainsKey(attribute.Trim().ToLowerInvariant()))
            {
                value = entity[attribute.Trim().ToLowerInvariant()];
            }
            else
            {
                return new Decimal(0);
            }

            // A Money is unwrapped to its Value, so for this reader a currency field and a plain
            // decimal field look alike.
            if (value is decimal)
                return (decimal)value;
            var number = value as Money;
            if (number != null)
                return number.Value;
            var aliasedValue = value as AliasedValue;
            if (aliasedValue != null)
            {
                if (aliasedValue.Value is decimal)
                    return (decimal)aliasedValue.Value;
                var aliasedNumber = aliasedValue.Value as Money;
                if (aliasedNumber != null)
                    return aliasedNumber.Value;
            }

            return new Decimal(0);
        }

        /// <summary>
        /// Reads an integer, trying text parsing first: an int 7 or a string "7" both give 7. A
        /// decimal like 7.5 fails int.TryParse on its text "7.5" and is not converted.
        /// </summary>
        public static int GetInt(this Entity entity, string attribute)
        {
            object value;

            if (entity.Attributes.ContainsKey(attribute.Trim().ToLowerInvariant()))
            {
                value = entity[attribute.Trim().ToLowerInvariant()];
            }
            else
            {
                return 0;
            }

            int intValue;
            // Parsing runs before the type checks, so any stored value whose ToString text is a
            // plain integer is accepted, whatever its type.
            if (int.TryParse(value.ToString(), out intValue))
                return intValue;

            // Money is truncated toward zero by the cast, so 12.75 gives 12; an amount outside the
            // int range makes the cast throw OverflowException.
            var number = value as Money;
            if (number != null)
                return (int)number.Value;

            // The aliased path repeats the same two steps, parsing the text first and then
            // truncating Money, on the inner value; nothing else gives 0.
            var aliasedValue = value as AliasedValue;
            if (aliasedValue != null)
            {
                if (int.TryParse(aliasedValue.Value.ToString(), out intValue))
                    return intValue;
                var aliasedNumber = aliasedValue.Value as Money;
                if (aliasedNumber != null)
                    return (int)aliasedNumber.Value;
            }

            return 0;
        }

        /// <summary>
        /// Reads text: a string is returned as is, an EntityReference gives its Name rather than
        /// its Id, and a missing key gives an empty string. Values of other types fall back to
        /// ToString, so an int 42 gives "42".
        /// </summary>
        public static string GetString(this Entity entity, string attribute)
        {
            object value;

            if (entity.Attributes.ContainsKey(attribute.Trim().ToLowerInvariant()))
            {
                value = entity[attribute.Trim().ToLowerInvariant()];
            }
            else
            {
                return string.Empty;
            }

            if (value is string)
                return (string)value;
            // A lookup field's display name is returned. To get the referenced record's Guid, use
            // GetId instead.
            var entReference = value as EntityReference;
            if (entReference != null)
                return entReference.Name;

            // An aliased value is unwrapped with the same rules, string first and then reference
            // name, and ends in ToString of the inner value rather than of the AliasedValue
            // wrapper.
            var aliasedValue = value as AliasedValue;
            if (aliasedValue != null)
            {
                var av = aliasedValue.Value as string;
                if (av != null)
                    return av;
                var avRef = aliasedValue.Value as EntityReference;
                if (avRef != null)
                    return avRef.Name;
                return aliasedValue.Value.ToString();
            }

            //fallback
            return value.ToString();
        }

        /// <summary>
        /// Reads a Guid from a bare Guid or from the Id of an EntityReference, directly or inside
        /// an AliasedValue. A missing key or any other type, including a Guid stored as a string,
        /// gives Guid.Empty.
        /// </summary>
        public static Guid GetId(this Entity entity, string attribute)
        {
            object value;

            if (entity.Attributes.ContainsKey(attribute.Trim().ToLowerInvariant()))
            {
                value = entity[attribute.Trim().ToLowerInvariant()];
            }
            else
            {
                return Guid.Empty;
            }

            if (value is Guid)
                return (Guid)value;
            var entReference = value as EntityReference;
            if (entReference != null)
                return entReference.Id;

            var aliasedValue = value as AliasedValue;
            if (aliasedValue != null)
            {
                if (aliasedValue.Value is Guid)
                    return (Guid)aliasedValue.Value;
                var avRef = aliasedValue.Value as EntityReference;
                if (avRef != null)
                    return avRef.Id;
            }

            //fallback
            return Guid.Empty;
        }

        /// <summary>
        /// Reads the integer behind an OptionSetValue, directly or inside an AliasedValue. -1 is
        /// returned for a missing key or a value of any other type, which keeps these cases apart
        /// from a real option value of 0; a plain int stored on the attribute also gives -1.
        /// </summary>
        public static int GetOptionSetValue(this Entity entity, string attribute)
        {
            object value;

            if (entity.Attributes.ContainsKey(attribute.Trim().ToLowerInvariant()))
            {
                value = entity[attribute.Trim().ToLowerInvariant()];
            }
            else
            {
                return -1;
            }

            var optionSet = value as OptionSetValue;
            if (optionSet != null)
                return optionSet.Value;
            var aliasedValue = value as AliasedValue;
            if (aliasedValue != null && aliasedValue.Value is OptionSetValue)
            {
                return (aliasedValue.Value as OptionSetValue).Value;
            }

            return -1;
        }
    }
}
