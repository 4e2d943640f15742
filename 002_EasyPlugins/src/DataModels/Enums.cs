/*
 * Defines the enumerations the data models share: CRM action kinds, complex value kinds, rule
 * return types, rule line functions, before or after attribute state, and rule source types.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using EasyPlugins.Helpers;
using System;
using System.Linq;
using System.Web.Services.Protocols;

namespace EasyPlugins.DataModels
{
    /// <summary>
    /// Create is fixed at 0 and later members count up from it, so Update is 1 and SetState is 6.
    /// </summary>
    public enum CrmActionType { Create = 0, Update, Delete, Associate, Disassociate, Abort, SetState }
    public enum CrmComplexType { OptionSet, EntityReference }
    public enum CrmRuleReturnType { None, String, Number, OptionSet, Guid, Lookup, Boolean, DateTime, Array }
    public enum RequestCrmRuleLineFunction { None, First, Last, Count, Sum, Avg, Concat, ForEach }


    public enum AttributeState
    {
        Before,
        After
    }
    public enum CrmRuleType
    {
        Request,
        Attribute,
        Calculated,
        CurrentID,
        CallingUser
    }
}
