/*
 * Declares plain enumerations with no explicit values, so each member's number is its position
 * counting from 0. For example, Info is 0 and Error is 2, and Create is 0 and SetState is 6.
 * Reordering or inserting members shifts these numbers for any code that stores or compares them
 * as integers.
 */
using SL.Crm2013Sdk.CrmOrganizationService;
using SL.Crm2013Sdk;
using System;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using System.Windows.Controls;
using DynamicsExpressionFields.Statics;
using System.Windows.Browser;
using DynamicsExpressionFields.Commanding;

namespace DynamicsExpressionFields.DataModels
{
    public enum CrmMessageType
    {
        Info,
        Warning,
        Error
    }

    public enum CrmActionType
    {
        Create,
        Update,
        Delete,
        Associate,
        Disassociate,
        Abort,
        SetState
    }

    public enum CrmRuleType
    {
        Request,
        Attribute,
        Calculated,
        CurrentID,
        CallingUser
    }

    public enum AttributeState
    {
        Before,
        After
    }

    /// <summary>
    /// None comes first, so a field of this type left at its default reads as None.
    /// </summary>
    public enum RequestCrmRuleLineFunction
    {
        None,
        First,
        Last,
        Count,
        Sum,
        Avg,
        Concat,
        ForEach
    }

    /// <summary>
    /// None is 0, so an unset return type is None rather than String.
    /// </summary>
    public enum CrmRuleReturnType
    {
        None,
        String,
        Number,
        OptionSet,
        Guid,
        Lookup,
        Boolean,
        DateTime,
        Array
    }

    public enum CrmComplexType
    {
        OptionSet,
        EntityReference
    }

    /// <summary>
    /// Enabled comes first, so an uninitialised PluginStepState is Enabled, not Disabled.
    /// </summary>
    public enum PluginStepState
    {
        Enabled,
        Disabled
    }

    public enum PluginsOperation
    {
        DisableInitialsPlugins,
        EnableInitialsPlugins,
        DeleteCustomImages,
        DeleteCustomsPlugins,
        CreateCustomsPlugins
    }
}
