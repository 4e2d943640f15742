/*
 * Turns configured trigger records into CRM operations inside plugins and keeps scheduled triggers
 * running. For each action of a trigger, ProcessTrigger calls ProcessValues to build "#p"
 * parameters from images, DynamicExpresso expressions and paged FetchXML. CreateEntities then
 * evaluates the action's condition and field expressions, coerced by ConvertValue and the Try
 * helpers, into entities that ProcessTrigger sends to the service or turns into an aborting
 * exception. Option-set labels are shared across calls in the static Statics.OptionSetCache.
 * ManageScheduledTriggers gives each scheduled record a bulk delete job aimed at itself, and
 * deleting that record runs the trigger and creates the next record.
 */
namespace EasyPlugins.Helpers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;
    using System.IO;
    using System.Security;
    using System.Text.RegularExpressions;
    using EasyPlugins.DataModels;
    using Microsoft.Crm.Sdk.Messages;
    using System.Web;
    using System.Windows.Forms;
    using DynamicExpresso;
  
    /// <summary>
    /// Holds no state of its own apart from Statics.OptionSetCache, which ProcessValues fills.
    /// Every member is static, and many are extension methods on IOrganizationService or on the
    /// trigger data models.
    /// </summary>
    public static class SharedFunctions
    { 
        /// <summary>
        /// Names the stage and message a trigger is evaluated for. GetTriggers maps each member to
        /// exactly one flag column on the trigger record.
        /// </summary>
        public enum PluginStep
        { 
            PreCreate,
            PostCreate,
            PreUpdate,
            PostUpdate,
            PreDelete,
            PostDelete
        }

        /// <summary>
        /// Builds the primary key attribute name that ProcessTrigger uses when it deletes records.
        /// The activity entities listed here share the "activityid" key, and any other name gets
        /// "id" appended, so "account" gives "accountid" and "email" gives "activityid". The match
        /// is exact and case-sensitive, so an activity type that is not in the list falls into the
        /// default rule.
        /// </summary>
        public static string GetPrimaryIdAttributeName(string entityName)
        {
            string[] activities = new string[] { "email",
                        "task",
                        "phonecall",
                        "fax",
                        "letter",
                        "appointment",
                        "serviceappointment",
                        "campaignresponse" };
            return activities.Contains(entityName) ? "activityid" : entityName + "id";
        }

        /// <summary>
        /// Returns the active field-type triggers for one entity, one step and one execution mode.
        /// A null entity name, or "None", which ProcessValues gives to scheduled triggers, returns
        /// an empty collection without querying. All conditions go into the query's top-level
        /// criteria, which combine with AND, so a trigger must match the entity, the field type,
        /// the step flag, Active and the synchronous flag at once.
        /// </summary>
        public static EntityCollection GetTriggers(
            IOrganizationService adminService,
            string entityName,
            PluginStep step,
            bool synchronous)
        {
           
                if (entityName == null || entityName == "None")
                {
                    return new EntityCollection();
                }
                else
                {
                    QueryExpression triggersQuery = new QueryExpression(FieldTriggerDefinition.EntityName) { ColumnSet = new ColumnSet { AllColumns = true } };

                    triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.Entity, ConditionOperator.Equal, entityName);
                    triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.TriggerType, ConditionOperator.Equal, (int)FieldTriggerDefinition.TriggerTypes.Field);
                    // Adds exactly one step-flag condition. Each of the six PluginStep members has
                    // a case, so a trigger flagged for several steps is returned for each of them.
                    switch (step)
                    {
                        case PluginStep.PreCreate: triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.PreCreate, ConditionOperator.Equal, true); break;
                        case PluginStep.PostCreate: triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.PostCreate, ConditionOperator.Equal, true); break;
                        case PluginStep.PreUpdate: triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.PreUpdate, ConditionOperator.Equal, true); break;
                        case PluginStep.PostUpdate: triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.PostUpdate, ConditionOperator.Equal, true); break;
                        case PluginStep.PreDelete: triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.PreDelete, ConditionOperator.Equal, true); break;
                        case PluginStep.PostDelete: triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.PostDelete, ConditionOperator.Equal, true); break;
                    }
                    triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.Active, ConditionOperator.Equal, true);
                    triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.Synchronous, ConditionOperator.Equal, synchronous);

                    return adminService.RetrieveMultiple(triggersQuery);
                }
        }

        /// <summary>
        /// Looks up one scheduled trigger by id, and only while it is active and of scheduled type.
        /// ManageScheduledTriggers uses it when a scheduled record is deleted. An inactive trigger,
        /// such as a non-periodic one already disabled by DisableFieldTrigger, yields an empty
        /// collection and nothing runs.
        /// </summary>
        public static EntityCollection GetScheduledTrigger(this IOrganizationService service, Guid id)
        {
            QueryExpression triggersQuery = new QueryExpression(FieldTriggerDefinition.EntityName) { ColumnSet = new ColumnSet { AllColumns = true } };
            triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.Id, ConditionOperator.Equal, id);
            triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.TriggerType, ConditionOperator.Equal, (int)FieldTriggerDefinition.TriggerTypes.Scheduled);
            triggersQuery.Criteria.AddCondition(FieldTriggerDefinition.Columns.Active, ConditionOperator.Equal, true);

            return service.RetrieveMultiple(triggersQuery);
        }

        /// <summary>
        /// Coerces any value to a decimal for the numeric conversions in ConvertValue and for Avg
        /// and Sum in ProcessValues. Aliased values from linked FetchXML columns are unwrapped
        /// first. Convert.ToDecimal handles numbers, numeric strings in the current culture, and
        /// null, which gives 0. SDK types such as Money and OptionSetValue are not IConvertible, so
        /// they throw and are read in the catch block instead. Example: "12.5" gives 12.5, new
        /// Money(10) gives 10, an option-set complex object with code 3 gives 3, and anything else
        /// that cannot be converted gives 0.
        /// </summary>
        public static decimal TryNumber(object o)
        {
            if (o is AliasedValue)
            {
                return TryNumber(((AliasedValue)o).Value);
            }            
            try
            {
                return Convert.ToDecimal(o);
            }
            catch
            {
                if (o is Money)
                {
                    return ((Money)o).Value;
                }
                else if (o is OptionSetValue)
                {
                    return ((OptionSetValue)o).Value;
                }
                else if (o is CrmComplexObject && ((CrmComplexObject)o).Type == CrmComplexType.OptionSet)
                {
                    return ((CrmComplexObject)o).Code;
                }
                
                return 0;
            }
        }
        /// <summary>
        /// Produces display text rather than ids. Lookups become their Name, option sets their
        /// Label, null becomes "" and everything else uses ToString. An EntityReference whose Name
        /// was never filled yields null. TryStringForRequest is the id-oriented counterpart used
        /// inside FetchXML.
        /// </summary>
        public static string TryString(object o)
        {
            if (o is AliasedValue)
            {
                return TryString(((AliasedValue)o).Value);
            }      
            else if (o is EntityReference)
            {
                return ((EntityReference)o).Name;
            }
            else if (o is CrmComplexObject && ((CrmComplexObject)o).Type == CrmComplexType.OptionSet)
            {
                return ((CrmComplexObject)o).Label;
            }
            else if (o is CrmComplexObject && ((CrmComplexObject)o).Type == CrmComplexType.EntityReference)
            {
                return ((CrmComplexObject)o).Name;
            }
            else if (o == null)
            {
                return "";
            }
            else 
            {
                return o.ToString();                        
            }
        }

        /// <summary>
        /// Extracts an id from references, complex lookups, Guids or any value whose text parses as
        /// a Guid. Null reaches o.ToString(), whose exception is caught, so null and unparsable
        /// text both return Guid.Empty. ManageScheduledTriggers treats Guid.Empty as meaning no id.
        /// </summary>
        public static Guid TryGuid(object o)
        {
            if (o is AliasedValue)
            {
                return TryGuid(((AliasedValue)o).Value);
            } 
            else if (o is EntityReference)
            {
                return ((EntityReference)o).Id;
            }
            else if (o is CrmComplexObject && ((CrmComplexObject)o).Type == CrmComplexType.EntityReference)
            {
                return ((CrmComplexObject)o).Id;
            }
            else if (o is Guid)
            {
                return (Guid)o;
            }
            else
            {
                try
                {
                    return Guid.Parse(o.ToString());
                }
                catch { }

                return Guid.Empty;
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts "true" or "false" in any letter case and treats any non-zero
        /// number as true. Null converts to false, and any other failure also returns false, so a
        /// condition that cannot be read never creates an entity in CreateEntities.
        /// </summary>
        public static bool TryBool(object o)
        {
            if (o is AliasedValue)
            {
                return TryBool(((AliasedValue)o).Value);
            } 
            else if (o is bool)
            {
                return (bool)o;
            }
            else
            {
                try
                {
                    return Convert.ToBoolean(o);
                }
                catch { }

                return false;
            }
        }

        /// <summary>
        /// Native DateTime values pass through unchanged, and anything else is parsed from its text
        /// with the current culture. Null or unparsable input returns 1 January 1900 rather than
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime TryDate(object o)
        {
            if (o is AliasedValue)
            {
                return TryDate(((AliasedValue)o).Value);
            }  
            else if (o is DateTime)
            {
                return (DateTime)o;
            }
            else
            {
                try
                {
                    return DateTime.Parse(o.ToString());
                }
                catch { }

                return new DateTime(1900, 1, 1);
            }
        }

        /// <summary>
        /// Resolves a value to an EntityReference for lookup, customer, owner and party-list
        /// fields. Existing references, and complex lookups with a non-empty id, are used directly.
        /// A bare Guid needs the semicolon-separated targets. With one target the reference is
        /// built without a server call. With several, each target entity is probed in listed order
        /// and the first one holding that id wins: for targets "account;contact" and a contact id,
        /// the account probe fails and the contact probe succeeds. Any other input, including an id
        /// given as a string or an empty Guid with one target, returns null.
        /// </summary>
        public static EntityReference TryLookup(object o, string targets, IOrganizationService service)
        {
            if (o is EntityReference)
            {
                return (EntityReference)o;
            }
            else if (o is CrmComplexObject && ((CrmComplexObject)o).Type == CrmComplexType.EntityReference && ((CrmComplexObject)o).Id != Guid.Empty)
            {
                return new EntityReference(((CrmComplexObject)o).LogicalName, ((CrmComplexObject)o).Id);
            }
            else if (o is AliasedValue)
            {
                return TryLookup(((AliasedValue)o).Value, targets, service);
            }
            else
            {
                var targetsArray = targets.Split(';');
                if (targetsArray.Count() == 1 && o is Guid && ((Guid)o) != Guid.Empty)
                {
                    return new EntityReference(targetsArray.First(), (Guid)o);
                }
                else if (targetsArray.Count() > 1 && o is Guid)
                {
                    foreach (var target in targetsArray)
                    {
                        try
                        {
                            // The empty ColumnSet reduces the probe to an existence check. A
                            // missing record throws, and the catch moves on to the next target.
                            var ent = service.Retrieve(target, (Guid)o, new ColumnSet());
                            if (ent != null)
                            {
                                return new EntityReference(target, (Guid)o);
                            }
                        }
                        catch { }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Converts a value to an OptionSetValue for picklist, state and status fields. Numbers and
        /// numeric strings go through decimal and are truncated by the int cast, so "3" gives 3 and
        /// 2.7 gives 2. Null converts to decimal 0 and therefore yields OptionSetValue(0). Only
        /// input that cannot be converted reaches the -1 fallback.
        /// </summary>
        public static OptionSetValue TryOptionSet(object o)
        {           
            if (o is AliasedValue)
            {
                return TryOptionSet(((AliasedValue)o).Value);
            }
            else if (o is OptionSetValue)
            {
                return (OptionSetValue)o;
            }
            else if (o is CrmComplexObject && ((CrmComplexObject)o).Type == CrmComplexType.OptionSet)
            {
                return new OptionSetValue(((CrmComplexObject)o).Code);
            }
            else
            {
                try
                {
                    return new OptionSetValue((int)Convert.ToDecimal(o));
                }
                catch { }

                return new OptionSetValue(-1);
            }
        }

        /// <summary>
        /// Renders a value as text for substitution into FetchXML conditions, so filters compare
        /// raw values. References and complex lookups give their Id, Money gives its amount, option
        /// sets give their numeric code and null gives an empty string. Example: a lookup to an
        /// account becomes its Guid in the default hyphenated form, which a FetchXML condition on a
        /// lookup column can match.
        /// </summary>
        public static string TryStringForRequest(object o)
        {
            if (o is AliasedValue)
            {
                return TryStringForRequest(((AliasedValue)o).Value);
            }
            else if (o is EntityReference)
            {
                return ((EntityReference)o).Id.ToString();
            }
            else if (o is Money)
            {
                return ((Money)o).Value.ToString();
            }
            else if (o is OptionSetValue)
            {
                return ((OptionSetValue)o).Value.ToString();
            }
            else if (o is CrmComplexObject && ((CrmComplexObject)o).Type == CrmComplexType.EntityReference)
            {
                return ((CrmComplexObject)o).Id.ToString();
            }
            else if (o is CrmComplexObject && ((CrmComplexObject)o).Type == CrmComplexType.OptionSet)
            {
                return ((CrmComplexObject)o).Code.ToString();
            }
            else if (o == null)
            {
                return string.Empty;
            }
            else
            {
                return o.ToString();
            }
        }

        public static void Test()
        {
            WebBrowser browser = new WebBrowser();
            browser.DocumentText = "";
        }

        /// <summary>
        /// Runs every action of one trigger against the current record. ProcessValues is called
        /// again for each action, so request rules re-query after earlier actions of the same
        /// trigger have changed data. CreateEntities then yields zero or more entities. The switch
        /// sends them through the admin service when the action's AsAdmin is set, and through the
        /// caller's service otherwise. Each entity is sent inside its own try block, so one failing
        /// operation does not stop the remaining entities or actions.
        /// </summary>
        public static void ProcessTrigger(this FieldTrigger fieldTrigger, Entity preImage, Entity postImage, Entity edited, Guid currentId, Guid callingUser, IOrganizationService service, IOrganizationService adminService, int currentDepth)
        {
            foreach (var action in fieldTrigger.Actions)
            {
                // The depth guard applies only to field triggers. Scheduled triggers are called
                // with depth 1 and are never skipped here. Example: with MaxDepth 1, a change that
                // fires the trigger again at depth 2 skips the action.
                if (fieldTrigger.TriggerType == FieldTriggerDefinition.TriggerTypes.Field && currentDepth > action.MaxDepth) { continue; }

                Dictionary<string, object> rulesValues = ProcessValues(fieldTrigger, preImage, postImage, edited, currentId, callingUser, service, adminService);

                List<Entity> entities = CreateEntities(action, rulesValues, adminService);

                switch (action.Type)
                {
                    case CrmActionType.Create:
                        foreach (var ent in entities)
                        {
                            try
                            {
                                if (action.AsAdmin)
                                {
                                    adminService.Create(ent);
                                }
                                else
                                {
                                    service.Create(ent);
                                }
                            }
                            catch (Exception ex) { }
                        }
                        break;
                    case CrmActionType.Update:
                        // Update entities carry the action's field values plus the ExpressionId
                        // attribute, which CreateEntities adds last. No Entity.Id is set, so the
                        // record to update is identified only through that attribute.
                        foreach (var ent in entities)
                        {
                            try
                            {
                                if (action.AsAdmin)
                                {
                                    adminService.Update(ent);
                                }
                                else
                                {
                                    service.Update(ent);
                                }
                            }
                            catch (Exception ex) { }
                        }
                        break;
                    // Delete reads the id from the entity's primary key attribute. The action's
                    // ExpressionId must therefore target that attribute name and convert to a
                    // Guid. Otherwise the key lookup or the cast throws, and the catch skips that
                    // entity.
                    case CrmActionType.Delete:
                        foreach (var ent in entities)
                        {
                            try
                            {
                                if (action.AsAdmin)
                                {
                                    adminService.Delete(action.EntityLogicalName, (Guid)ent.Attributes[GetPrimaryIdAttributeName(action.EntityLogicalName)]);
                                }
                                else
                                {
                                    service.Delete(action.EntityLogicalName, (Guid)ent.Attributes[GetPrimaryIdAttributeName(action.EntityLogicalName)]);
                                }
                            }
                            catch (Exception ex) { }
                        }
                        break;
                    case CrmActionType.Associate:
                        foreach (var ent in entities)
                        {
                            try
                            {
                                // CreateEntities stores the first field expression under "att1"
                                // and the next one under "att2". The target takes its entity name
                                // from the first expression's AttributeLogicalName and its id from
                                // att1, while att2 is used whole as the related record. An entity
                                // lacking either key throws and is skipped by the catch.
                                AssociateRequest request = new AssociateRequest
                                {
                                    Relationship = new Relationship(action.RelationshipLogicalName),
                                    Target = new EntityReference(action.FieldExpressions[0].AttributeLogicalName, ((EntityReference)ent.Attributes["att1"]).Id),
                                    RelatedEntities = new EntityReferenceCollection { ent.Attributes["att2"] as EntityReference }
                                };
                                // Only a self-referencing relationship, where both sides are the
                                // same entity, needs PrimaryEntityRole. Both paths honour AsAdmin.
                                if (request.Target.LogicalName == request.RelatedEntities.First().LogicalName)
                                {
                                    request.Relationship.PrimaryEntityRole = EntityRole.Referenced;
                                    if (action.AsAdmin)
                                    {
                                        adminService.Execute(request);
                                    }
                                    else
                                    {
                                        service.Execute(request);
                                    }
                                }
                                else if (action.AsAdmin)
                                {
                                    adminService.Execute(request);
                                }
                                else
                                {
                                    service.Execute(request);
                                }
                            }
                            catch (Exception ex) { }
                        }
                        break;
                    case CrmActionType.Disassociate:
                        foreach (var ent in entities)
                        {
                            try
                            {
                                // Built exactly like the associate request above, from att1 and
                                // att2.
                                DisassociateRequest request = new DisassociateRequest
                                {
                                    Relationship = new Relationship(action.RelationshipLogicalName),
                                    Target = new EntityReference(action.FieldExpressions[0].AttributeLogicalName, ((EntityReference)ent.Attributes["att1"]).Id),
                                    RelatedEntities = new EntityReferenceCollection { ent.Attributes["att2"] as EntityReference }
                                };
                                if (request.Target.LogicalName == request.RelatedEntities.First().LogicalName)
                                {
                                    // For self-referencing relationships the disassociation is
                                    // sent once per role, so the link is removed whichever side it
                                    // was recorded on.
                                    request.Relationship.PrimaryEntityRole = EntityRole.Referenced;
                                    (action.AsAdmin ? adminService : service).Execute(request);
                                    request.Relationship.PrimaryEntityRole = EntityRole.Referencing;
                                    if (action.AsAdmin)
                                    {
                                        adminService.Execute(request);
                                    }
                                    else
                                    {
                                        service.Execute(request);
                                    }
                                }
                                else if (action.AsAdmin)
                                {
                                    adminService.Execute(request);
                                }
                                else
                                {
                                    service.Execute(request);
                                }
                            }
                            catch (Exception ex) { }
                        }
                        break;
                    case CrmActionType.Abort:
                        // Abort fires only when the condition produced at least one entity. Its
                        // message is the value of the first attribute of the first entity, which
                        // CreateEntities fills from ExpressionId alone. The exception is thrown
                        // outside any try block, so it leaves ProcessTrigger, skips the remaining
                        // actions and reaches the platform as the plugin's error.
                        if (entities.Count > 0)
                        {
                            var firstKeyValuePair = entities.First().Attributes.First();
                            throw new InvalidPluginExecutionException(firstKeyValuePair.Value.ToString());
                        }
                        break;
                    // CreateEntities puts ExpressionId first for SetState, so the first attribute
                    // is read as the record id. The field expressions must supply statecode and
                    // statuscode as option sets. These lines run before the try block, so a
                    // missing state or status value throws out of ProcessTrigger instead of being
                    // skipped.
                    case CrmActionType.SetState:
                        foreach (var ent in entities)
                        {
                            var state = ent.GetAttributeValue<OptionSetValue>("statecode");
                            var status = ent.GetAttributeValue<OptionSetValue>("statuscode");
                            // The generic request uses the SetState message's EntityMoniker, State
                            // and Status parameters, the same ones SetStateRequest sends.
                            OrganizationRequest request = new OrganizationRequest { RequestName = "SetState" };
                            request["EntityMoniker"] = new EntityReference { Id = (Guid)ent.Attributes.First().Value, LogicalName = action.EntityLogicalName };
                            request["State"] = new OptionSetValue { Value = state.Value };
                            request["Status"] = new OptionSetValue { Value = status.Value };

                            try
                            {
                                if (action.AsAdmin)
                                {
                                    adminService.Execute(request);
                                }
                                else
                                {
                                    service.Execute(request);
                                }
                            }
                            catch (Exception ex) { }
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the parameter dictionary that expressions read. Keys are "#p" plus a rule's
        /// ParamNumber; "#p0" and "#Id" both hold the current record id, and "#User" holds the
        /// calling user. Attribute rules are read first, then calculated and request rules in
        /// ParamNumber order, so a rule can use any attribute rule and any lower-numbered
        /// calculated or request rule. Keys are added with Dictionary.Add, so two rules with the
        /// same ParamNumber, or a rule numbered 0, throw ArgumentException. EntityReference values
        /// are converted to complex objects at the end.
        /// </summary>
        public static Dictionary<string, object> ProcessValues(this FieldTrigger fieldTrigger, Entity preImage, Entity postImage, Entity edited, Guid currentId, Guid callingUser, IOrganizationService service, IOrganizationService adminService)
        {
            Dictionary<string, object> returnValue = new Dictionary<string, object>
                                        {
                                            {"#p0", currentId},
                                            {"#Id", currentId},
                                            {"#User", callingUser}
                                        };

            #region Cache Rule Option Sets
            // The option-set cache is static and shared across executions, concurrent ones too,
            // so entries are added with TryAdd. Labels are read from metadata once per entity
            // name and are not refreshed while the cache lives.
            if (Statics.OptionSetCache == null)
            {
                Statics.OptionSetCache = new ConcurrentDictionary<string, Dictionary<string, List<Tuple<int, string>>>>();
            }
            // Scheduled triggers have no target record, so the entity name is forced to "None".
            // This mutates the trigger object the caller passed in. "None" is also the cache key
            // that the check below uses.
            if (fieldTrigger.TriggerType == FieldTriggerDefinition.TriggerTypes.Scheduled)
            {
                fieldTrigger.Entity = "None";
            }
            // The entity's own option-set metadata is cached only when at least one rule returns
            // an option set. "None" is skipped. The loop below adds entries for the entities named
            // by request rules' FetchXML columns.
            if (!Statics.OptionSetCache.ContainsKey(fieldTrigger.Entity))
            {
                if (fieldTrigger.Rules.Any(r => r.ReturnType == CrmRuleReturnType.OptionSet))
                {
                    if (fieldTrigger.Entity != "None")
                    {
                        Statics.OptionSetCache.TryAdd(fieldTrigger.Entity, adminService.GetOptionsValues(fieldTrigger.Entity));
                    };
                    foreach (var rule in fieldTrigger.Rules.Where(r => r.AttributesReturnTypes != null && r.AttributesReturnTypes.Contains(CrmRuleReturnType.OptionSet)))
                    {
                        // As used here, each tuple's Item1 is an entity name passed to
                        // GetOptionsValues and Item2 is an attribute name. Tuples are read by the
                        // same index as AttributesReturnTypes, so both lists must describe the
                        // same columns in the same order.
                        List<Tuple<string, string, string, int>> tuples = rule.ProcessFetchXml();
                        for (int i = 0; i < rule.AttributesReturnTypes.Length; i++)
                        {                                   
                            if (rule.AttributesReturnTypes[i] == CrmRuleReturnType.OptionSet)
                            {
                                Tuple<string, string, string, int> tuple = tuples[i];
                                // A null entity name is skipped. ContainsKey keeps an entity from
                                // being fetched twice in one pass, and TryAdd covers another
                                // execution adding it in between.
                                if (tuple.Item1 != null && !Statics.OptionSetCache.ContainsKey(tuple.Item1))
                                {
                                    Statics.OptionSetCache.TryAdd(tuple.Item1, adminService.GetOptionsValues(tuple.Item1));
                                }                                      
                            }
                        }
                    }
                }
            }
            #endregion

            #region Simple Attribute Rules
            // Reads each attribute rule from the pre-image when its state is Before, and from the
            // post-image otherwise. An attribute missing from the chosen image counts as null.
            foreach (var rule in fieldTrigger.Rules.Where(r => r.Type == CrmRuleType.Attribute))
            {
                object returnValueElm = null;
                object attribute = null;
                if (rule.AttributeState == AttributeState.Before)
                {
                    attribute = (preImage != null && preImage.Contains(rule.LogicalName)) ? preImage[rule.LogicalName] : null;
                }
                else
                {
                    attribute = (postImage != null && postImage.Contains(rule.LogicalName)) ? postImage[rule.LogicalName] : null;
                }
                // Missing option-set and lookup values become empty complex objects, with code -1
                // or an empty id. Expressions reading them therefore get those values instead of
                // null. Values of other types stay null.
                if (attribute == null)
                {
                    if(rule.ReturnType == CrmRuleReturnType.OptionSet)
                    {
                        attribute = new CrmComplexObject(-1, "");
                    }
                    if(rule.ReturnType == CrmRuleReturnType.Lookup)
                    {
                        attribute = new CrmComplexObject(Guid.Empty, "", "");
                    }
                }
                // Raw option-set codes are replaced by a complex object that carries the label
                // cached for this entity and attribute. Example: code 3 with a cached pair (3,
                // "Active") gives a complex object with code 3 and label "Active". A code missing
                // from the cache becomes code -1 with an empty label.
                if (attribute is OptionSetValue)
                {
                    var code = ((OptionSetValue)attribute).Value;
                    List<Tuple<int, string>> keyValues = Statics.OptionSetCache[fieldTrigger.Entity].ContainsKey(rule.LogicalName) ? Statics.OptionSetCache[fieldTrigger.Entity][rule.LogicalName] : null;
                    var item = keyValues == null ? null : keyValues.FirstOrDefault(o => o.Item1 == code);
                    attribute = item == null ? new CrmComplexObject(-1, "") : new CrmComplexObject(code, item.Item2);
                }
                // Party lists arrive as EntityCollections of activity parties. One party collapses
                // to its partyid value, several become a List of partyid values, and an empty
                // collection leaves the parameter null.
                if (attribute is EntityCollection)
                {
                    EntityCollection list = attribute as EntityCollection;
                    if (list.Entities.Count == 1)
                    {
                        returnValueElm = list.Entities[0]["partyid"];                  
                    }
                    else if(list.Entities.Count > 1)
                    {
                        returnValueElm = new List<object>();
                        foreach (var partyValue in list.Entities)
                        {
                            ((List<object>)returnValueElm).Add(partyValue["partyid"]);
                        }
                    }
                }
                else
                {
                    returnValueElm = attribute;
                }                               
                returnValue.Add("#p" + rule.ParamNumber, returnValueElm);
            }
            #endregion

            #region Calculated and Request Rules
            var dictDecodedOptions = new Dictionary<string, Dictionary<int, string>>();
            // Sorting by ParamNumber makes evaluation order part of the contract. A calculated
            // rule may reference a request rule with a lower number, but a reference to a higher
            // number finds no variable yet.
            foreach (var rule in fieldTrigger.Rules.Where(r => r.Type == CrmRuleType.Calculated || r.Type == CrmRuleType.Request).OrderBy(r => r.ParamNumber))
            {
                // Matches indexed references such as "#p3[1]", meaning column 1 of rule 3's
                // result, and captures both numbers.
                Regex regex = new Regex(@"\#p(?<index1>\d+)\[(?<index2>\d+)\]", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace);
                if (rule.Type == CrmRuleType.Calculated)
                {
                    // A fresh interpreter receives every parameter gathered so far. Keys have '#'
                    // replaced by '_' because '#' cannot start an identifier, so "#p1 + #p2" is
                    // evaluated as "_p1 + _p2". Values pass through UnboxValue, so Money and
                    // option sets arrive as plain numbers.
                    var interpreter = new Interpreter();
                    foreach (var kvp in returnValue)
                    {
                        interpreter.SetVariable(kvp.Key.Replace("#", "_"), UnboxValue(kvp.Value));
                    }
                    string expression = rule.Expression.Replace("#", "_");
                    expression = regex.Replace(expression, "_p${index1}_${index2}");
                    var outcome = interpreter.Eval(String.Format("{0}", expression));

                    // The raw interpreter result is stored, whatever type the expression produced.
                    returnValue.Add("#p" + rule.ParamNumber, outcome);
                }
                else if (rule.Type == CrmRuleType.Request)
                {
                    // Request rules splice parameters into their FetchXML text. Indexed references
                    // become column keys first, so "#p3[1]" turns into "#p3_1". Keys are then
                    // replaced longest first, so that "#p1" cannot overwrite the start of "#p12";
                    // in the opposite order, "#p12" would become the value of #p1 followed by "2".
                    // Each value is XML-escaped, so quotes, ampersands and angle brackets in data
                    // keep the FetchXML well formed.
                    string fetchXml = rule.FetchXml;

                    fetchXml = regex.Replace(fetchXml, "#p${index1}_${index2}");
                    foreach (var value in returnValue.OrderByDescending(a => a.Key.Length))
                    {
                        fetchXml = PluginsHelper.ReplaceAll(fetchXml, value.Key, SecurityElement.Escape(TryStringForRequest(value.Value)));
                    }
                    EntityCollection results = new EntityCollection();
                    // ExecuteFetchXml reads every page, so Count and the aggregates cover the full
                    // result set.
                    if (rule.AsAdmin)
                    {
                        results = adminService.ExecuteFetchXml(fetchXml);
                    }
                    else
                    {
                        results = service.ExecuteFetchXml(fetchXml);
                    }
                    List<Tuple<string, string, string, int>> tuples = rule.ProcessFetchXml();
                    dictDecodedOptions.Add("#p" + rule.ParamNumber, new Dictionary<int, string>());
                    foreach (var tuple in tuples)
                    {
                        dictDecodedOptions["#p" + rule.ParamNumber].Add(tuple.Item4, tuple.Item3);
                    }
                    // Summarises the rows according to the rule's line function. Count stores the
                    // number of rows as an int. The other cases store rows, columns, or an
                    // aggregate of the first column.
                    switch (rule.LineFunction)
                    {
                        case RequestCrmRuleLineFunction.Count:                    
                            returnValue.Add("#p" + rule.ParamNumber, results.Entities.Count);
                            break;
                        // First stores the whole first row under "#pN" and each column under
                        // "#pN_h". The row array is stored before its option-set columns are
                        // replaced. Because it is the same array, the row and the column key both
                        // end up holding the labelled complex object. Example: rule 5 returning a
                        // name and statuscode gives "#p5_0" as the name and "#p5_1" as a complex
                        // object with the status label.
                        case RequestCrmRuleLineFunction.First:
                            if (results.Entities.Count > 0)
                            {
                                var firstRow = results.Entities.FirstOrDefault().Attributes.ToObjectArray(tuples);
                                returnValue.Add("#p" + rule.ParamNumber, firstRow);
                                // The loop runs over AttributesReturnTypes, so the rule's return
                                // types and the row must have the same length.
                                for (int h = 0; h < rule.AttributesReturnTypes.Length; h++)
                                {
                                    if (rule.AttributesReturnTypes[h] == CrmRuleReturnType.OptionSet)
                                    {
                                        if (firstRow[h] != null && firstRow[h] is OptionSetValue)
                                        {
                                            int code = ((OptionSetValue)firstRow[h]).Value;
                                            // Entities referenced only by this rule's columns are
                                            // fetched into the shared cache on first use.
                                            if (!Statics.OptionSetCache.ContainsKey(tuples[h].Item1))
                                            {
                                                Statics.OptionSetCache.TryAdd(tuples[h].Item1, adminService.GetOptionsValues(tuples[h].Item1));
                                            }                                            
                                            List<Tuple<int, string>> keyValues = Statics.OptionSetCache[tuples[h].Item1].ContainsKey(tuples[h].Item2) ? Statics.OptionSetCache[tuples[h].Item1][tuples[h].Item2] : null;
                                            var item = keyValues == null ? null : keyValues.FirstOrDefault(o => o.Item1 == code);
                                            firstRow[h] = item == null ? new CrmComplexObject(-1, "") : new CrmComplexObject(code, item.Item2);
                                            returnValue.Add("#p" + rule.ParamNumber + "_" + h, firstRow[h]);
                                        }
                                        else
                                        {
                                            returnValue.Add("#p" + rule.ParamNumber + "_" + h, new CrmComplexObject(-1, ""));
                                        }
                                    }
                                    else
                                    {
                                        returnValue.Add("#p" + rule.ParamNumber + "_" + h, firstRow[h]);
                                    }
                                }
                            }
                            else
                            {
                                // With no rows, only the per-column keys are added, one per
                                // FetchXML column, each set to null. "#pN" itself is left out.
                                var firstRow = ToNullObjectArray(tuples);
                                for (int i = 0; i < firstRow.Length; i++)
                                {
                                    returnValue.Add("#p" + rule.ParamNumber + "_" + i, null);
                                }
                            }
                            break;
                        // Last fills only the per-column keys from the final row. Unlike First, it
                        // never stores the whole row, so "#pN" is not a parameter in later
                        // expressions.
                        case RequestCrmRuleLineFunction.Last:
                            if (results.Entities.Count > 0)
                            {
                                var lastRow = results.Entities.LastOrDefault().Attributes.ToObjectArray(tuples);
                                for (int h = 0; h < rule.AttributesReturnTypes.Length; h++)
                                {
                                    if (rule.AttributesReturnTypes[h] == CrmRuleReturnType.OptionSet)
                                    {
                                        if (lastRow[h] != null && lastRow[h] is OptionSetValue)
                                        {
                                            int code = ((OptionSetValue)lastRow[h]).Value;
                                            if (!Statics.OptionSetCache.ContainsKey(tuples[h].Item1))
                                            {
                                                Statics.OptionSetCache.TryAdd(tuples[h].Item1, adminService.GetOptionsValues(tuples[h].Item1));
                                            }                                            
                                            List<Tuple<int, string>> keyValues = Statics.OptionSetCache[tuples[h].Item1].ContainsKey(tuples[h].Item2) ? Statics.OptionSetCache[tuples[h].Item1][tuples[h].Item2] : null;
                                            var item = keyValues == null ? null : keyValues.FirstOrDefault(o => o.Item1 == code);
                                            lastRow[h] = item == null ? new CrmComplexObject(-1, "") : new CrmComplexObject(code, item.Item2);
                                            returnValue.Add("#p" + rule.ParamNumber + "_" + h, lastRow[h]);
                                        }
                                        else
                                        {
                                            returnValue.Add("#p" + rule.ParamNumber + "_" + h, new CrmComplexObject(-1, ""));
                                        }
                                    }
                                    else
                                    {
                                        returnValue.Add("#p" + rule.ParamNumber + "_" + h, lastRow[h]);
                                    }
                                }
                            }
                            else
                            {
                                var lastRow = ToNullObjectArray(tuples);
                                for (int i = 0; i < lastRow.Length; i++)
                                {
                                    returnValue.Add("#p" + rule.ParamNumber + "_" + i, null);
                                }
                            }
                            break;
                        // ForEach keeps all rows for the loop in CreateEntities. "#pN" holds the
                        // row sequence, "#pN_i" holds the sequence of column i across rows, and
                        // "#pN_i_h" holds the cell in column i of row h. Two rows of three columns
                        // for rule 4 give "#p4_0" to "#p4_2" and "#p4_0_0" to "#p4_2_1". With no
                        // rows nothing is added, and a ForEach action over this rule runs zero
                        // times.
                        case RequestCrmRuleLineFunction.ForEach:
                            // rows is a deferred query, and every enumeration rebuilds the arrays
                            // from the results. Labels set on the cell keys below therefore never
                            // reach the arrays held under "#pN", which keep raw OptionSetValue
                            // objects. Each rows.Skip(h).First() also reruns the projection up to
                            // row h.
                            IEnumerable<object[]> rows = results.Entities.Select(e => e.Attributes.ToObjectArray(tuples));
                            if (rows.Count() > 0)
                            {
                                returnValue.Add("#p" + rule.ParamNumber, rows);
                                for (int i = 0; i < rows.First().Length; i++)
                                {
                                    // Copying i into column gives each deferred column sequence
                                    // its own index. Capturing the loop variable would make every
                                    // sequence read the final value of i.
                                    var column = i;
                                    returnValue.Add("#p" + rule.ParamNumber + "_" + i, 
                                        results.Entities.Select(e => e.Attributes.ToObjectArray(tuples).Skip(column).FirstOrDefault()));
                                }

                                for (int h = 0; h < rows.Count(); h++)
                                    for (int i = 0; i < rule.AttributesReturnTypes.Length; i++)
                                    {
                                        if (rule.AttributesReturnTypes[i] == CrmRuleReturnType.OptionSet)
                                        {
                                            if (rows.Skip(h).First()[i] != null && rows.Skip(h).First()[i] is OptionSetValue)
                                            {
                                                int code = ((OptionSetValue)rows.Skip(h).First()[i]).Value;
                                                if (!Statics.OptionSetCache.ContainsKey(tuples[i].Item1))
                                                {
                                                    Statics.OptionSetCache.TryAdd(tuples[i].Item1, adminService.GetOptionsValues(tuples[i].Item1));
                                                }                                                
                                                List<Tuple<int, string>> keyValues = Statics.OptionSetCache[tuples[i].Item1].ContainsKey(tuples[i].Item2) ? Statics.OptionSetCache[tuples[i].Item1][tuples[i].Item2] : null;
                                                var item = keyValues == null ? null : keyValues.FirstOrDefault(o => o.Item1 == code);
                                                returnValue.Add("#p" + rule.ParamNumber + "_" + i + "_" + h, item == null ? new CrmComplexObject(-1, "") : new CrmComplexObject(code, item.Item2));
                                            }
                                            else
                                            {
                                                returnValue.Add("#p" + rule.ParamNumber + "_" + i + "_" + h, new CrmComplexObject(-1, ""));
                                            }
                                        }
                                        else
                                        {
                                            returnValue.Add("#p" + rule.ParamNumber + "_" + i + "_" + h, rows.Skip(h).First()[i]);
                                        }
                                    }
                            }
                            break;
                        case RequestCrmRuleLineFunction.Avg:
                            // Averages the first FetchXML column over all rows, counting missing
                            // values as 0, so rows 10, missing and 20 give 10. Average over no
                            // rows throws, which leaves the parameter null.
                            decimal? avg = null;
                            try
                            {
                                avg = results.Entities.Average(a => a.Contains(tuples.FirstOrDefault().Item3) ? TryNumber(a[tuples.First().Item3]) : 0);
                            }
                            catch { }
                            returnValue.Add("#p" + rule.ParamNumber, avg);
                            break;
                        case RequestCrmRuleLineFunction.Sum:
                            // Sum uses the same first column and the same zero for missing values,
                            // so those rows give 30. No rows give 0, not null.
                            decimal? sum = null;
                            try
                            {
                                sum = results.Entities.Sum(a => a.Contains(tuples.FirstOrDefault().Item3) ? TryNumber(a[tuples.First().Item3]) : 0);
                            }
                            catch { }
                            returnValue.Add("#p" + rule.ParamNumber, sum);
                            break;
                        case RequestCrmRuleLineFunction.Concat:
                            // Joins the first column's text across rows with the rule's separator;
                            // for example, values "A" and "B" with ", " give "A, B". The Entity
                            // indexer throws when any row lacks the column, and the whole
                            // parameter is then null.
                            string concat = null;
                            try
                            {
                                concat = string.Join(rule.LineSeparator, results.Entities.Select(ent => TryString(ent[tuples.First().Item3])));
                            }
                            catch { }
                            returnValue.Add("#p" + rule.ParamNumber, concat);
                            break;
                        default:
                            break;
                    }
                }
            }
            #endregion

            // Top-level EntityReference values are wrapped through PluginsHelper.ToComplexObject,
            // which matches the complex objects built for missing lookups above. References nested
            // inside rows or lists are left as they are.
            Dictionary<string, object> rulesValues = new Dictionary<string, object>();
            foreach (var key in returnValue.Keys)
            {
                if (returnValue[key] is EntityReference)
                {
                    rulesValues.Add(key, PluginsHelper.ToComplexObject((EntityReference)returnValue[key]));
                }
                else
                {
                    rulesValues.Add(key, returnValue[key]);
                }
            }

            return rulesValues;
        }

        /// <summary>
        /// Reads one entity's attribute metadata and maps every picklist, state and status
        /// attribute to its list of (value, label) pairs, using the label in the user's language.
        /// Options without a value are skipped. The three metadata classes are distinct, so each
        /// attribute enters only one branch. The resulting dictionary is what the option-set cache
        /// stores per entity name.
        /// </summary>
        public static Dictionary<string, List<Tuple<int, string>>> GetOptionsValues(this IOrganizationService service, string entityName)
        {
            Dictionary<string, List<Tuple<int, string>>> dictReturn = new Dictionary<string, List<Tuple<int, string>>>();
            var entityReq = new RetrieveEntityRequest()
            {
                EntityFilters = EntityFilters.Attributes,
                LogicalName = entityName
            };
            var entity = (RetrieveEntityResponse)service.Execute(entityReq);
            foreach (var attribute in entity.EntityMetadata.Attributes.Where(a => a.AttributeType == AttributeTypeCode.Picklist || a.AttributeType == AttributeTypeCode.State || a.AttributeType == AttributeTypeCode.Status))
            {
                if (attribute is PicklistAttributeMetadata)
                {
                    dictReturn.Add(attribute.LogicalName, new List<Tuple<int, string>>());
                    foreach (var option in ((EnumAttributeMetadata)attribute).OptionSet.Options)
                    {
                        if (option.Value != null)
                        {
                            dictReturn[attribute.LogicalName].Add(new Tuple<int, string>(option.Value.Value, option.Label.UserLocalizedLabel.Label));
                        }
                    }
                }
                if (attribute is StateAttributeMetadata)
                {
                    dictReturn.Add(attribute.LogicalName, new List<Tuple<int, string>>());
                    foreach (var option in ((EnumAttributeMetadata)attribute).OptionSet.Options)
                    {
                        if (option.Value != null)
                        {
                            dictReturn[attribute.LogicalName].Add(new Tuple<int, string>(option.Value.Value, option.Label.UserLocalizedLabel.Label));
                        }
                    }
                }
                if (attribute is StatusAttributeMetadata)
                {
                    dictReturn.Add(attribute.LogicalName, new List<Tuple<int, string>>());
                    foreach (var option in ((EnumAttributeMetadata)attribute).OptionSet.Options)
                    {
                        if (option.Value != null)
                        {
                            dictReturn[attribute.LogicalName].Add(new Tuple<int, string>(option.Value.Value, option.Label.UserLocalizedLabel.Label));
                        }
                    }
                }
            }
            return dictReturn;
        }

        /// <summary>
        /// Evaluates an action against the parameters and returns the entities to send. Without a
        /// ForEach parameter the condition runs once; with one, it runs once per row of that
        /// request rule. Each pass evaluates the condition and, if it converts to true, evaluates
        /// the field expressions chosen by action type, each in its own interpreter holding the
        /// same variables. Null results are left out of the entity. Associate and Disassociate
        /// store their two references under "att1" and "att2" for ProcessTrigger.
        /// </summary>
        public static List<Entity> CreateEntities(this CrmAction action, Dictionary<string, object> rulesValues, IOrganizationService service)
        {
            List<Entity> returnValue = new List<Entity>();
            // Turns "_pN[k]" into the column key "_pN_k" for any rule.
            Regex indexReplaceRegex = new Regex(@"_p(?<index1>\d+)\[(?<index2>\d+)\]", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace);
            Regex arrayReplaceRegex = null;
            var forEachLoop = (action.ForEachParamNumber > -1);
            if (forEachLoop)
            {
                // Targets only the looped rule, turning "_pN[k]" into the cell key of the current
                // row.
                arrayReplaceRegex = new Regex(@"_p" + action.ForEachParamNumber + @"\[(?<index2>\d+)\]", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace);
            }

            var forEachParam = "#p" + action.ForEachParamNumber;
            var forEachParamReplace = "_p" + action.ForEachParamNumber;

            // A ForEach parameter missing from the values, which happens when its query returned
            // no rows, becomes an empty list, and no entity is produced.
            List<object[]> objForEach = forEachLoop ? (rulesValues.ContainsKey(forEachParam)) ? ((IEnumerable<object[]>)rulesValues[forEachParam]).ToList() : new List<object[]>() : null;

            int count = forEachLoop ? objForEach.Count() : 1;

            for (int i = 0; i < count; i++)
            {
                var interpreter = new Interpreter();
                if (forEachLoop)
                {
                    // In a loop, "_pN" is the current row array itself, so an expression can use
                    // the current row as a whole.
                    interpreter.SetVariable(forEachParamReplace, objForEach[i]);
                    foreach (var kvp in rulesValues.Where(r => r.Key.StartsWith(forEachParam + "_")))
                    {
                        interpreter.SetVariable(kvp.Key.Replace("#", "_"), UnboxValue(kvp.Value));
                    }
                }
                // All other parameters, including the column and cell keys set just above, are set
                // again here. "#pN" itself is excluded, so the row sequence never replaces the
                // current row.
                foreach (var kvp in rulesValues.Where(r => r.Key != forEachParam))
                {
                    interpreter.SetVariable(kvp.Key.Replace("#", "_"), UnboxValue(kvp.Value));
                }

                string condition = action.ConditionExpression.Expression.Replace("#", "_");
                if (arrayReplaceRegex != null)
                {
                    // The looped rule is rewritten before the general rule, so its references pick
                    // the current row's cell. Example: with ForEachParamNumber 4 on the third pass
                    // (i = 2), "_p4[1]" becomes "_p4_1_2". If the general regex ran first, it
                    // would produce "_p4_1", the whole column sequence.
                    condition = arrayReplaceRegex.Replace(condition, "_p" + action.ForEachParamNumber + @"_${index2}_"+ i + "");
                }
                condition = indexReplaceRegex.Replace(condition, "_p${index1}_${index2}");
                while (condition.Contains("\"\"") || condition.Contains("''"))
                {
                    // Both "" and '' become String.Empty, so either quote style yields an empty
                    // string.
                    condition = condition.Replace("\"\"", "String.Empty").Replace("''", "String.Empty");
                }
                var outcome = interpreter.Eval(String.Format("{0}", condition));
                // Only the Boolean case of ConvertValue returns a bool, so the condition
                // expression must be typed Boolean. Any other type, or a false value, produces no
                // entity for this pass.
                var convertedOutcome = action.ConditionExpression.ConvertValue(outcome, service);
                if (convertedOutcome is bool && ((bool)convertedOutcome))
                {
                    Entity entity = new Entity(action.EntityLogicalName);
                    List<FieldExpression> expressions = new List<FieldExpression>();

                    // The action type decides which expressions run. Update and SetState include
                    // ExpressionId: Update adds it last and SetState adds it first, which is the
                    // order ProcessTrigger relies on for SetState. Delete and Abort use
                    // ExpressionId alone.
                    switch (action.Type)
                    {
                        case CrmActionType.Create:
                            expressions.AddRange(action.FieldExpressions); 
                            break;
                        case CrmActionType.Update:
                            expressions.AddRange(action.FieldExpressions);                           
                            expressions.Add(action.ExpressionId);
                            break;
                        case CrmActionType.Delete:
                            expressions.Add(action.ExpressionId);
                            break;
                        case CrmActionType.Associate:
                            expressions.AddRange(action.FieldExpressions);
                            break;
                        case CrmActionType.Disassociate:
                            expressions.AddRange(action.FieldExpressions);
                            break;
                        case CrmActionType.Abort:
                            expressions.Add(action.ExpressionId);
                            break;
                        case CrmActionType.SetState:
                            expressions.Add(action.ExpressionId);
                            expressions.AddRange(action.FieldExpressions);
                            break;
                        default:
                            break;
                    }
                    // For these two action types the values are references, stored under fixed
                    // keys instead of attribute names.
                    List<CrmActionType> noAttributeKey = new List<CrmActionType>
                    {
                        CrmActionType.Associate,
                        CrmActionType.Disassociate
                    };

                    foreach (var fe in expressions)
                    {
                        var expressionInterpreter = new Interpreter();
                        if (forEachLoop)
                        {
                            expressionInterpreter.SetVariable(forEachParamReplace, objForEach[i]);
                            foreach (var kvp in rulesValues.Where(r => r.Key.StartsWith(forEachParam + "_")))
                            {
                                expressionInterpreter.SetVariable(kvp.Key.Replace("#", "_"), UnboxValue(kvp.Value));
                            }
                        }
                        foreach (var kvp in rulesValues.Where(r => r.Key != forEachParam))
                        {
                            expressionInterpreter.SetVariable(kvp.Key.Replace("#", "_"), UnboxValue(kvp.Value));
                        }

                        string expression = fe.Expression.Replace("#", "_");
                        if (arrayReplaceRegex != null)
                        {
                            expression = arrayReplaceRegex.Replace(expression, "_p" + action.ForEachParamNumber + @"_${index2}_" + i + "");
                        }
                        expression = indexReplaceRegex.Replace(expression, "_p${index1}_${index2}");

                        var expressionOutcome = expressionInterpreter.Eval(String.Format("{0}", expression));
                        var convertedExpressionOutcome = fe.ConvertValue(expressionOutcome, service);

                        // Null results are skipped, so a lookup that resolves to nothing leaves
                        // the field out of the entity rather than clearing it. On Update, the
                        // stored value stays unchanged.
                        if (convertedExpressionOutcome != null)
                        {
                            if (noAttributeKey.Contains(action.Type))
                            {
                                // The cast requires a lookup, customer or owner type, the only
                                // ConvertValue cases that return a reference. A missing
                                // LogicalName is filled from AttributeLogicalName, which for these
                                // actions holds an entity name.
                                EntityReference rel = (EntityReference)convertedExpressionOutcome;
                                if (string.IsNullOrWhiteSpace(rel.LogicalName))
                                {
                                    rel.LogicalName = fe.AttributeLogicalName;
                                }

                                // Reference equality with the first expression picks "att1", and
                                // every later expression writes "att2". Only two expressions fit,
                                // because a third repeats the key and makes Add throw.
                                if (fe == expressions.First())
                                {
                                    entity.Attributes.Add("att1", convertedExpressionOutcome);
                                }
                                else
                                {
                                    entity.Attributes.Add("att2", convertedExpressionOutcome);
                                }
                            }
                            else
                            {
                                // Attribute names must be unique across an action's expressions,
                                // including ExpressionId on Update. A repeated name makes Add
                                // throw out of CreateEntities.
                                entity.Attributes.Add(fe.AttributeLogicalName, convertedExpressionOutcome);
                            }
                        }
                    }
                    returnValue.Add(entity);
                }
            }

            return returnValue;
        }
        
        /// <summary>
        /// Coerces an expression result to the CLR or SDK type of the target attribute. Integer and
        /// BigInt convert the decimal from TryNumber, rounding to the nearest integer with halves
        /// going to the even number, so 2.5 gives 2 and 3.5 gives 4. A value out of range throws
        /// OverflowException. Types without a case return null, which CreateEntities leaves out of
        /// the entity.
        /// </summary>
        public static object ConvertValue(this FieldExpression expression, object input, IOrganizationService service)
        {
            switch (expression.AttributeTypeCode)
            {
                case AttributeTypeCode.BigInt:
                    return Convert.ToInt64(TryNumber(input));
                case AttributeTypeCode.Boolean:
                    return TryBool(input);
                case AttributeTypeCode.Customer:
                    return TryLookup(input, expression.Targets, service);
                case AttributeTypeCode.DateTime:
                    return TryDate(input);
                case AttributeTypeCode.Decimal:
                    return TryNumber(input);
                case AttributeTypeCode.Double:
                    return Convert.ToDouble(TryNumber(input));
                case AttributeTypeCode.Integer:
                    return Convert.ToInt32(TryNumber(input));
                case AttributeTypeCode.Lookup:
                    return TryLookup(input, expression.Targets, service);
                case AttributeTypeCode.Memo:
                    return TryString(input);
                case AttributeTypeCode.Money:
                    return new Money(TryNumber(input));
                case AttributeTypeCode.Owner:
                    return TryLookup(input, expression.Targets, service);
                case AttributeTypeCode.Picklist:
                    return TryOptionSet(input);
                case AttributeTypeCode.State:
                    return TryOptionSet(input);
                case AttributeTypeCode.Status:
                    return TryOptionSet(input);
                case AttributeTypeCode.String:
                    return TryString(input);
                case AttributeTypeCode.Uniqueidentifier:
                    return TryGuid(input);
                // A string party list is split on ';', and each part that parses as a Guid becomes
                // an activity party resolved against the targets. Other parts are dropped, so
                // "id1;x;id2" yields two parties. Any other input becomes a single party whose
                // partyid may be null when TryLookup cannot resolve it.
                case AttributeTypeCode.PartyList:
                    if (input is string)
                    {
                        var parties = new List<Entity>();
                        var moniker = ((string)input).Split(';');
                        foreach (string m in moniker)
                        {
                            var id = Guid.Empty;
                            if (Guid.TryParse(m, out id))
                            {
                                Entity partyEntity = new Entity("activityparty");
                                partyEntity.Attributes.Add("partyid", TryLookup(id, expression.Targets, service));
                                parties.Add(partyEntity);
                            }
                        }
                        return parties.ToArray();
                    }
                    else
                    {
                        Entity partyEntity = new Entity("activityparty");
                        partyEntity.Attributes.Add("partyid", TryLookup(input, expression.Targets, service));
                        return new Entity[] { partyEntity };
                    }
                default:
                    break;
            }

            return null;
        }
        /// <summary>
        /// Prepares values for the interpreter. Money becomes its decimal and OptionSetValue its
        /// int. Arrays are rebuilt element by element into object arrays, so a row holding Money(5)
        /// and OptionSetValue(2) becomes {5m, 2}. Every other value, including complex objects,
        /// lists and deferred sequences, is passed on unchanged.
        /// </summary>
        public static object UnboxValue(object input)
        {
            if(input == null)
            {
                return null;
            }
            if (input is Money)
            {
                return ((Money)input).Value;
            }
            if (input is OptionSetValue)
            {
                return ((OptionSetValue)input).Value;
            }
            if (input is Array)
            {
                List<object> r = new List<object>();
                foreach (var i in (input as Array))
                {
                    r.Add(UnboxValue(i));
                }
                return r.ToArray();
            }
            return input;
        }

        /// <summary>
        /// Turns one result row into an array with one slot per tuple, in tuple order, keyed by
        /// each tuple's Item3. Aliased values are unwrapped and absent columns give null, so the
        /// array length always equals the tuple count, whatever the row contains.
        /// </summary>
        public static object[] ToObjectArray(this AttributeCollection collection, List<Tuple<string, string, string, int>> tuples)
        {
            List<object> returnValue = new List<object>();
            foreach (var tuple in tuples)
            {
                if (collection.ContainsKey(tuple.Item3))
                {
                    var elm = collection[tuple.Item3];
                    if (elm is AliasedValue)
                    {
                        returnValue.Add(((AliasedValue)elm).Value);
                    }
                    else
                    {
                        returnValue.Add(elm);
                    }
                }
                else
                {
                    returnValue.Add(null);
                }
            }

            return returnValue.ToArray();
        }

        /// <summary>
        /// Gives First and Last a null row of the right length when a query returns nothing.
        /// </summary>
        public static object[] ToNullObjectArray(List<Tuple<string, string, string, int>> tuples)
        {
            List<object> returnValue = new List<object>();
            foreach (var tuple in tuples)
            {
                returnValue.Add(null);
            }

            return returnValue.ToArray();
        }

        /// <summary>
        /// Runs a FetchXML query page by page, following the paging cookie until MoreRecords is
        /// false, and returns all rows in one collection. Any exception ends the loop and returns
        /// the rows gathered so far, so a failing query looks like an empty or shortened result to
        /// ProcessValues.
        /// </summary>
        public static EntityCollection ExecuteFetchXml(this IOrganizationService service, string fetchXml)
        {
            string cookie = null;
            var pageNum = 1;
            EntityCollection allRecords = new EntityCollection();

            try
            {
                while (true)
                {
                    // The original text is parsed again for every page, so page and cookie
                    // attributes from the previous page never build up. Page numbers start at 1.
                    var xml = CreateXml(fetchXml, cookie, pageNum, -1);
                    var fetchRequest = new RetrieveMultipleRequest
                    {
                        Query = new FetchExpression(xml)
                    };

                    var results = ((RetrieveMultipleResponse)service.Execute(fetchRequest)).EntityCollection;

                    allRecords.Entities.AddRange(results.Entities);
                    if (results.MoreRecords)
                    {
                        pageNum++;
                        cookie = results.PagingCookie;
                    }
                    else
                    {
                        break;
                    }
                }

                return allRecords;
            }
            catch
            {
                return allRecords;
            }
        }

        /// <summary>
        /// Parses FetchXML with DTD processing prohibited, so a document containing a DOCTYPE
        /// raises an XmlException instead of being expanded. The parsed document is then passed to
        /// the overload below.
        /// </summary>
        public static string CreateXml(string xml, string cookie, int page, int count)
        {
            var stringReader = new StringReader(xml);
            var reader = new XmlTextReader(stringReader);
            reader.DtdProcessing = DtdProcessing.Prohibit;

            var doc = new XmlDocument();
            doc.Load(reader);

            return CreateXml(doc, cookie, page, count);
        }

        /// <summary>
        /// Sets paging attributes on the root fetch element. XmlAttributeCollection.Append removes
        /// an existing attribute of the same name, so page and count already written in the
        /// FetchXML are overridden. The cookie is omitted on the first page. The cookie is itself
        /// XML, and the writer escapes it because it is stored as an attribute value.
        /// </summary>
        public static string CreateXml(XmlDocument doc, string cookie, int page, int count)
        {
            var attrs = doc.DocumentElement.Attributes;

            if (cookie != null)
            {
                var pagingAttr = doc.CreateAttribute("paging-cookie");
                pagingAttr.Value = cookie;
                attrs.Append(pagingAttr);
            }

            var pageAttr = doc.CreateAttribute("page");
            pageAttr.Value = Convert.ToString(page);
            attrs.Append(pageAttr);

            var countAttr = doc.CreateAttribute("count");
            countAttr.Value = Convert.ToString(count);
            attrs.Append(countAttr);

            StringBuilder sb = new StringBuilder(1024);
            StringWriter stringWriter = new StringWriter(sb);

            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            doc.WriteTo(writer);
            writer.Close();

            return sb.ToString();
        }

        /// <summary>
        /// Serializes the rule list with XmlSerializer into a string. Because the target is a
        /// StringWriter, the XML declaration names UTF-16. Closing the writer keeps its buffer, so
        /// ToString still returns the text.
        /// </summary>
        public static string SerializeRules(this List<CrmRule> rules)
        {
            StringWriter writer = new StringWriter();

            var serializer = new XmlSerializer(typeof(List<CrmRule>));

            serializer.Serialize(writer, rules);

            writer.Close();

            return writer.ToString();
        }

        /// <summary>
        /// Works the same way as SerializeRules, for the action list.
        /// </summary>
        public static string SerializeActions(this List<CrmAction> actions)
        {
            StringWriter writer = new StringWriter();

            var serializer = new XmlSerializer(typeof(List<CrmAction>));

            serializer.Serialize(writer, actions);

            writer.Close();

            return writer.ToString();
        }

        /// <summary>
        /// Keeps scheduling records in step with trigger and scheduled-trigger records, and runs
        /// scheduled triggers; it does nothing while Statics.EnableScheduleEngine is off. The
        /// image's entity decides the branch. For trigger records of scheduled type, a synchronous
        /// post-create creates the first scheduled record, a synchronous post-update rewrites all
        /// of them, and a synchronous pre-delete disables and deletes them. For scheduled records,
        /// creation books a bulk delete job aimed at the record itself. Deletion without the
        /// Disable flag creates the next scheduled record and then, asynchronously, runs the
        /// trigger.
        /// </summary>
        public static void ManageScheduledTriggers(this IOrganizationService service, Entity target, Entity image, Guid userId, CrudOperation operation, PluginOperationType opeType, bool sync)
        {
            if (!Statics.EnableScheduleEngine)
            {
                return;
            }
            if (image != null && image.LogicalName == FieldTriggerDefinition.EntityName)
            {
                // Missing attributes read as their type defaults: 0, false, DateTime.MinValue or
                // null.
                var triggerType = image.GetAttributeValue<int>(FieldTriggerDefinition.Columns.TriggerType);
                var triggerActive = image.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.Active);
                var triggerIsPeriodic = image.GetAttributeValue<bool>(FieldTriggerDefinition.Columns.IsPeriodic);
                var triggerPeriod = image.GetAttributeValue<int>(FieldTriggerDefinition.Columns.Period);
                var triggerPeriodUnit = image.GetAttributeValue<int>(FieldTriggerDefinition.Columns.PeriodUnit);
                var triggerStartDate = image.GetAttributeValue<DateTime>(FieldTriggerDefinition.Columns.StartDate);
                var triggerName = image.GetAttributeValue<string>(FieldTriggerDefinition.Columns.Name);

                if (triggerType != (int)FieldTriggerDefinition.TriggerTypes.Scheduled)
                {
                    return;                    
                }
                switch (operation)
                {
                    case CrudOperation.Create:
                        // Creation and update act only in the synchronous post stage, and deletion
                        // only in the synchronous pre stage, while the record still exists. Other
                        // registrations of the same message fall through.
                        if (sync && opeType == PluginOperationType.Post)
                        {
                            service.CreateScheduledTriggerEntity(triggerActive, image.Id, triggerStartDate, triggerIsPeriodic, triggerPeriod, triggerPeriodUnit, triggerName);
                        }
                        break;
                    case CrudOperation.Update:
                        if (sync && opeType == PluginOperationType.Post)
                        {
                            service.UpdateScheduledTriggers(image.Id, triggerActive, triggerStartDate, triggerIsPeriodic, triggerPeriod, triggerPeriodUnit, triggerName);
                        }
                        break;
                    case CrudOperation.Delete:
                        if (sync && opeType == PluginOperationType.Pre)
                        {
                            service.DeleteScheduledTriggers(image.Id);
                        }
                        break;
                    default:
                        break;
                }
            }

            if (image != null && image.LogicalName == ScheduledTriggerDefinition.EntityName)
            {
                var active = image.GetAttributeValue<bool>(ScheduledTriggerDefinition.Columns.Active);
                // JobId and TriggerId are stored as text, so TryGuid parses them. Empty or invalid
                // text gives Guid.Empty.
                var jobId = TryGuid(image.GetAttributeValue<string>(ScheduledTriggerDefinition.Columns.JobId));
                var triggerId = TryGuid(image.GetAttributeValue<string>(ScheduledTriggerDefinition.Columns.TriggerId));
                var start = image.GetAttributeValue<DateTime>(ScheduledTriggerDefinition.Columns.StartDate);
                var isperiodic = image.GetAttributeValue<bool>(ScheduledTriggerDefinition.Columns.IsPeriodic);
                var period = image.GetAttributeValue<int>(ScheduledTriggerDefinition.Columns.Period);
                var periodUnit = image.GetAttributeValue<int>(ScheduledTriggerDefinition.Columns.PeriodUnit);
                var name = image.GetAttributeValue<string>(ScheduledTriggerDefinition.Columns.Name);
                var disable = image.GetAttributeValue<bool>(ScheduledTriggerDefinition.Columns.Disable);
                switch (operation)
                {
                    case CrudOperation.Create:                        
                        // The bulk delete job removes this scheduled record at its start date, and
                        // that deletion is what later runs the trigger. The job id is written back
                        // so that a later delete can cancel the job if it has not started. A
                        // failed job creation writes Guid.Empty as text.
                        if (sync && opeType == PluginOperationType.Post)
                        {
                            Guid bulkId = service.CreateBulkDelete(start, userId, image.Id, name);
                            Entity jobIdEntity = new Entity(image.LogicalName);
                            jobIdEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Id, image.Id);
                            jobIdEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.JobId, bulkId.ToString());
                            try
                            {
                                service.Update(jobIdEntity);
                            }
                            catch { }                            
                        }
                        // The asynchronous post-create removes completed jobs left by earlier
                        // runs, found by the job name prefix that CreateBulkDelete uses.
                        if (!sync && opeType == PluginOperationType.Post)
                        {
                            service.CleanOldJobs();
                        } 
                        break;
                    // Updating a scheduled record changes nothing here, so an already booked job
                    // keeps its original start time.
                    case CrudOperation.Update:
                        
                        break;
                    case CrudOperation.Delete:
                        // Records flagged Disable, as DeleteScheduledTriggers and
                        // DeleteScheduledEntity set before deleting, neither reschedule nor run.
                        if (!disable)
                        {
                            if (sync && opeType == PluginOperationType.Pre)
                            {
                                // Computes the next start in UTC. Once the start has passed, the
                                // next run is the current time plus one period, so period 2 with
                                // unit HOUR, deleted at 10:00 UTC, gives 12:00 UTC. A non-periodic
                                // trigger has its period zeroed, and a unit matching no case
                                // leaves the current time. If the start is still ahead, the next
                                // record keeps that start.
                                var nextStart = DateTime.Now;
                                if (!isperiodic)
                                {
                                    period = 0;
                                    periodUnit = 0;
                                }
                                if (DateTime.Now > start)
                                {
                                    switch (periodUnit)
                                    {
                                        case (int)Schedule.MINUTE:
                                            nextStart = DateTime.Now.ToUniversalTime().AddMinutes(period);
                                            break;
                                        case (int)Schedule.HOUR:
                                            nextStart = DateTime.Now.ToUniversalTime().AddHours(period);
                                            break;
                                        case (int)Schedule.DAY:
                                            nextStart = DateTime.Now.ToUniversalTime().AddDays(period);
                                            break;
                                        case (int)Schedule.MONTH:
                                            nextStart = DateTime.Now.ToUniversalTime().AddMonths(period);
                                            break;
                                        case (int)Schedule.YEAR:
                                            nextStart = DateTime.Now.ToUniversalTime().AddYears(period);
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    nextStart = start.ToUniversalTime();
                                }
                                // Creating the successor record leads, through the Create branch
                                // above, to its own bulk delete job, so the schedule continues.
                                service.CreateScheduledTriggerEntity(active, triggerId, nextStart, isperiodic, period, periodUnit, name);
                                // If the deleted record's job is still Waiting, the record went
                                // away before the job ran, and the job is cancelled through
                                // DisableJob. A missing status defaults to WaitingForResources,
                                // which is not Waiting, so the job is left alone.
                                if (jobId != Guid.Empty)
                                {
                                    var ent = service.RetrieveEntity(AsyncOperationDefinition.EntityName, jobId, new ColumnSet(AsyncOperationDefinition.Columns.Status));
                                    if (ent != null)
                                    {
                                        var actualStatus = ent.GetInteger(AsyncOperationDefinition.Columns.Status, AsyncOperationDefinition.Status.WaitingForResources);
                                        if (actualStatus == AsyncOperationDefinition.Status.Waiting)
                                        {
                                            service.DisableJob(jobId);
                                        }
                                    }
                                }
                            }
                            // The asynchronous post-delete runs the trigger itself, but only when
                            // it is still active and its start has passed. There is no target
                            // record, so an empty entity named "None" serves as pre-image,
                            // post-image and edited entity. Guid.Empty is the current id, and the
                            // same service acts as both user and admin service.
                            if (!sync && opeType == PluginOperationType.Post)
                            {
                                var triggerEntity = service.GetScheduledTrigger(triggerId);

                                List<FieldTrigger> triggers = triggerEntity.Entities.Select(ent => new FieldTrigger(ent)).ToList();
                                if (triggers.Count == 0)
                                {
                                    return;
                                }
                                Entity targetEntity = new Entity("None");
                                targetEntity.Attributes = new AttributeCollection();
                                if (start > DateTime.Now)
                                {
                                    return;
                                }
                                foreach (var trigger in triggers)
                                {
                                    trigger.ProcessTrigger(targetEntity, targetEntity, targetEntity, Guid.Empty, userId, service, service, 1);                                                        
                                    // Only scheduled, non-periodic triggers are deactivated after
                                    // running, so GetScheduledTrigger finds nothing for their
                                    // successor record. Periodic ones stay active for the
                                    // successor created in the synchronous pre stage.
                                    if (trigger.TriggerType == FieldTriggerDefinition.TriggerTypes.Scheduled && !trigger.IsPeriodic)
                                    {
                                        service.DisableFieldTrigger(trigger.CrmId);
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Creates a scheduled record for a field trigger and returns its id, or Guid.Empty if the
        /// create fails. The trigger id is stored as text, the format GetScheduledTriggers searches
        /// for, and the start is stored in UTC. Period and unit are zeroed for non-periodic
        /// triggers, so a one-off record never carries a repeat interval.
        /// </summary>
        public static Guid CreateScheduledTriggerEntity(this IOrganizationService service, bool active, Guid fieldTriggerId, DateTime startDate, bool isPeriodic, int period, int periodUnit, string name)
        {
            Entity newEntity = new Entity(ScheduledTriggerDefinition.EntityName);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Name, name);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.TriggerId, fieldTriggerId.ToString());
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Active, active);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.IsPeriodic, isPeriodic);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.StartDate, startDate.ToUniversalTime());
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Period, isPeriodic ? period : 0);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.PeriodUnit, isPeriodic ? periodUnit : 0);
            try
            {
                return service.Create(newEntity);
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Overwrites the schedule fields of one scheduled record. Period and unit are written as
        /// given, without the zeroing applied on creation. Errors from the update are ignored.
        /// </summary>
        public static void UpdateScheduledTriggerEntity(this IOrganizationService service, Guid scheduleId, bool active, DateTime startDate, bool isPeriodic, int period, int periodUnit, string name, Guid jobId)
        {
            Entity newEntity = new Entity(ScheduledTriggerDefinition.EntityName);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Id, scheduleId);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Active, active);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.StartDate, startDate.ToUniversalTime());
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.IsPeriodic, isPeriodic);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Period, period);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.PeriodUnit, periodUnit);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Name, name);
            try
            {
                service.Update(newEntity);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets only the Disable flag. The Delete branch of ManageScheduledTriggers then skips
        /// rescheduling and running when the record is deleted.
        /// </summary>
        public static void DisableScheduledTriggerEntity(this IOrganizationService service, Guid scheduleId)
        {
            Entity newEntity = new Entity(ScheduledTriggerDefinition.EntityName);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Id, scheduleId);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Disable, true);
            try
            {
                service.Update(newEntity);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds every scheduled record of a field trigger by comparing its stored text id with
        /// Guid.ToString(). That gives the lowercase hyphenated form that
        /// CreateScheduledTriggerEntity writes.
        /// </summary>
        public static EntityCollection GetScheduledTriggers(this IOrganizationService service, Guid fieldTriggerId)
        {
            QueryExpression query = new QueryExpression(ScheduledTriggerDefinition.EntityName);
            query.ColumnSet.AllColumns = true;
            query.Criteria.AddCondition(ScheduledTriggerDefinition.Columns.TriggerId, ConditionOperator.Equal, fieldTriggerId.ToString());

            return service.RetrieveMultiple(query);
        }

        /// <summary>
        /// Applies the trigger's new schedule settings to each of its scheduled records. Bulk
        /// delete jobs already booked for them are not changed.
        /// </summary>
        public static void UpdateScheduledTriggers(this IOrganizationService service, Guid fieldTriggerId, bool active, DateTime startDate, bool isperiodic, int period, int periodUnit, string name)
        {
            var triggers = service.GetScheduledTriggers(fieldTriggerId);

            foreach (var scheduledTrigger in triggers.Entities)
            {
                service.UpdateScheduledTriggerEntity(scheduledTrigger.Id, active, startDate, isperiodic, period, periodUnit, name, Guid.Empty);
            }
        }

        /// <summary>
        /// Each record is flagged Disable before it is deleted, so its deletion neither creates a
        /// successor nor runs the trigger.
        /// </summary>
        public static void DeleteScheduledTriggers(this IOrganizationService service, Guid fieldTriggerId)
        {
            var triggers = service.GetScheduledTriggers(fieldTriggerId);
            foreach (var scheduledTrigger in triggers.Entities)
            {
                service.DisableScheduledTriggerEntity(scheduledTrigger.Id);
                service.DeleteScheduledEntity(scheduledTrigger.Id);
            }
        }

        /// <summary>
        /// Flags and deletes one scheduled record. The two steps are tried separately, so the
        /// delete is attempted even if the flag update fails.
        /// </summary>
        public static void DeleteScheduledEntity(this IOrganizationService service, Guid id)
        {
            Entity newEntity = new Entity(ScheduledTriggerDefinition.EntityName);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Id, id);
            newEntity.Attributes.Add(ScheduledTriggerDefinition.Columns.Disable, true);
            try
            {
                service.Update(newEntity);
            }
            catch { }
            try
            {
                service.Delete(ScheduledTriggerDefinition.EntityName, id);
            }
            catch { }
        }

        /// <summary>
        /// Sets Active to false, which removes the trigger from the results of GetTriggers and
        /// GetScheduledTrigger.
        /// </summary>
        public static void DisableFieldTrigger(this IOrganizationService service, Guid triggerId)
        {
            Entity newEntity = new Entity(FieldTriggerDefinition.EntityName);
            newEntity.Attributes.Add(FieldTriggerDefinition.Columns.Id, triggerId);
            newEntity.Attributes.Add(FieldTriggerDefinition.Columns.Active, false);
            try
            {
                service.Update(newEntity);
            }
            catch
            {
            }
        }

        public static void CreateJob(this IOrganizationService service, Entity scheduledTriggerEntity)
        {
            FieldTrigger trigger = new FieldTrigger(scheduledTriggerEntity);
        }

        public static void DeleteJob(this IOrganizationService service, Guid jobId)
        {

        }

        /// <summary>
        /// Cancels an asynchronous operation by setting its state to Completed and its status to
        /// Canceled in one update. Failures are ignored.
        /// </summary>
        public static void DisableJob(this IOrganizationService service, Guid jobId)
        {
            Entity newEntity = new Entity(AsyncOperationDefinition.EntityName);
            newEntity.Attributes.Add(AsyncOperationDefinition.Columns.Id, jobId);
            newEntity.Attributes.Add(AsyncOperationDefinition.Columns.State, new OptionSetValue(AsyncOperationDefinition.State.Completed));
            newEntity.Attributes.Add(AsyncOperationDefinition.Columns.Status, new OptionSetValue(AsyncOperationDefinition.Status.Canceled));
            try
            {
                service.Update(newEntity);
            }
            catch { }
        }

        /// <summary>
        /// Deletes completed asynchronous operations whose names start with the prefix that
        /// CreateBulkDelete gives its jobs. Each delete is tried on its own. Only the records
        /// returned by this single RetrieveMultiple call are processed.
        /// </summary>
        public static void CleanOldJobs(this IOrganizationService service)
        {
            //delete old jobs
            QueryExpression asyncOperationQuery = new QueryExpression(AsyncOperationDefinition.EntityName);
            asyncOperationQuery.Criteria.AddCondition(AsyncOperationDefinition.Columns.State, ConditionOperator.Equal, AsyncOperationDefinition.State.Completed);
            asyncOperationQuery.Criteria.AddCondition(AsyncOperationDefinition.Columns.Name, ConditionOperator.BeginsWith, "EasyPlugins Scheduled Service");
            var asyncJobs = service.RetrieveMultiple(asyncOperationQuery);
            foreach (var asyncJob in asyncJobs.Entities)
            {
                try
                {
                    service.Delete(AsyncOperationDefinition.EntityName, asyncJob.Id);
                }
                catch { }
            }
        }

        /// <summary>
        /// Books a bulk delete, with an empty recurrence pattern, whose query matches only the
        /// given scheduled record. It starts at the given time in UTC and notifies the user. The
        /// job name embeds the trigger name, for example "EasyPlugins Scheduled Service (Trigger
        /// 'Daily')", and its prefix is what CleanOldJobs searches for. Returns the job id, or
        /// Guid.Empty if the request fails.
        /// </summary>
        public static Guid CreateBulkDelete(this IOrganizationService service, DateTime start, Guid userId, Guid scheduledTriggerId, string name)
        {
            QueryExpression query = new QueryExpression { EntityName = ScheduledTriggerDefinition.EntityName };
            query.Criteria.AddCondition(ScheduledTriggerDefinition.Columns.Id, ConditionOperator.Equal, scheduledTriggerId);

            BulkDeleteRequest delete = new BulkDeleteRequest
            {
                JobName = string.Format("EasyPlugins Scheduled Service (Trigger '{0}')", name),
                QuerySet = new QueryExpression[] { query },
                StartDateTime = start.ToUniversalTime(),
                CCRecipients = new Guid[0],
                ToRecipients = new Guid[] { userId },
                RecurrencePattern = String.Empty
            };

            try
            {
                BulkDeleteResponse response = (BulkDeleteResponse)service.Execute(delete);
                return response.JobId;
            }
            catch
            {
                return Guid.Empty;
            }
        }


        /// <summary>
        /// Deletes a record; any error from the service is ignored.
        /// </summary>
        public static void DeleteEntity(this IOrganizationService service, string entity, Guid id)
        {
            try
            {
                service.Delete(entity, id);
            }
            catch { }
        }

        /// <summary>
        /// Registers a pre- or post-image for a plugin step. The post flag selects the alias from
        /// PluginsHelper, the image type value (1 for post, 0 for pre) and the image name.
        /// propertyName names the message property the image is taken from. Returns the new image
        /// id, or Guid.Empty if the create fails.
        /// </summary>
        public static Guid CreatePluginImage(this IOrganizationService service, Guid stepId, Guid solutionId, bool post, string propertyName, string version)
        {
            Entity pluginImage = new Entity("sdkmessageprocessingstepimage");
            pluginImage.Attributes.Add("sdkmessageprocessingstepid", new EntityReference("sdkmessageprocessingstep", stepId));
            pluginImage.Attributes.Add("entityalias", post ? PluginsHelper.PostImageAlias : PluginsHelper.PreImageAlias);
            pluginImage.Attributes.Add("customizationlevel", 1);
            pluginImage.Attributes.Add("imagetype", new OptionSetValue(post ? 1 : 0));
            pluginImage.Attributes.Add("messagepropertyname", propertyName);
            pluginImage.Attributes.Add("ismanaged", true);
            pluginImage.Attributes.Add("iscustomizable", true);
            pluginImage.Attributes.Add("solutionid", new EntityReference("solution", solutionId));
            pluginImage.Attributes.Add("name", post ? "postImage" : "preImage");
            try
            {
                return service.Create(pluginImage);
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Registers a plugin step for a plugin type and a message in the given solution. The stage
        /// comes from PluginStatics according to post, mode is 0 for synchronous and 1 for
        /// asynchronous, and asyncautodelete is set only for asynchronous steps. The message filter
        /// is null, so the step is not bound to one entity. Returns the step id, or Guid.Empty if
        /// the create fails.
        /// </summary>
        public static Guid CreateStep(this IOrganizationService service, Guid pluginId, Guid messageId, bool post, bool sync, Guid solutionId, string name, string version)
        {
            Entity step = new Entity("sdkmessageprocessingstep");
            step.Attributes.Add("plugintypeid", new EntityReference("plugintype", pluginId));
            step.Attributes.Add("rank", 1);
            step.Attributes.Add("sdkmessageid", new EntityReference("sdkmessage", messageId));
            step.Attributes.Add("stage", new OptionSetValue(post ? PluginStatics.PostOperationStage : PluginStatics.PreOperationStage));
            step.Attributes.Add("customizationlevel", new OptionSetValue(1));
            step.Attributes.Add("mode", new OptionSetValue(sync ? 0 : 1));
            step.Attributes.Add("sdkmessagefilterid", null);
            step.Attributes.Add("invocationsource", new OptionSetValue(1));
            step.Attributes.Add("asyncautodelete", sync ? false : true);
            step.Attributes.Add("eventhandler", new EntityReference("plugintype", pluginId));
            step.Attributes.Add("solutionid", new EntityReference("solution", solutionId));
            step.Attributes.Add("supportingsolutionid", new EntityReference("solution", solutionId));
            step.Attributes.Add("ismanaged", true);
            step.Attributes.Add("iscustomizable", true);
            step.Attributes.Add("ishidden", false);
            step.Attributes.Add("name", name);

            try
            {
                return service.Create(step);
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Throws on every call. The InvalidPluginExecutionException carries the message back to
        /// the caller and stops the current plugin execution.
        /// </summary>
        public static void ShowDebugMessage(string message)
        {
            throw new InvalidPluginExecutionException(message);
        }
    }
}
