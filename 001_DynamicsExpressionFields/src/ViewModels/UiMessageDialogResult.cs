/*
 * Enumerates dialog outcomes; None is 0 and therefore the default, followed by Button1 and
 * Button2.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DynamicsExpressionFields.ViewModels;
using DynamicsExpressionFields.DataModels;

namespace DynamicsExpressionFields.ViewModels
{
    public enum UiMessageDialogResult
    {
        None,
        Button1,
        Button2
    }
}
