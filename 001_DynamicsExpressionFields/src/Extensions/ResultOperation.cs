/*
 * Declares the ResultOperation enumeration, whose default value is Concat, the first member at 0.
 */
using System.Windows;
using SL.Crm2013Sdk.CrmOrganizationService;
using System.Windows.Controls;

namespace DynamicsExpressionFields.Extensions
{
    public enum ResultOperation
    {
        Concat,
        First,
        Last,
        Sum,
        Count,
        Avg,
        And,
        Or,
        Nor
    }
}
