/*
 * An ICommand that also carries display text and lets callers re-raise CanExecuteChanged on
 * demand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DynamicsExpressionFields.Commanding
{
    public interface IRaisableCommand : ICommand
    {
        string DisplayText { get; set; }
        void RaiseCanExecuteChanged();
    }
}
