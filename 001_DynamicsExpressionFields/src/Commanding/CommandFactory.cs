/*
 * Builds the commands that view models expose: both parameterless overloads make a
 * DelegateCommand, with or without a guard, and the generic overload makes a DelegateCommand<T>
 * that passes the command parameter to its action.
 */
using System;

namespace DynamicsExpressionFields.Commanding
{
    /// <summary>
    /// Makes the commands that the view models expose to their views.
    /// </summary>
    public static class CommandFactory
    {
        public static IRaisableCommand CreateCommand(string displayText, Action execute)
        {
            // A null guard makes CanExecute return true every time.
            return new DelegateCommand(displayText, execute, null);
        }

        public static IRaisableCommand CreateCommand(string displayText, Action execute, Func<bool> canExecute)
        {
            return new DelegateCommand(displayText, execute, canExecute);
        }

        public static IRaisableCommand CreateCommand<T>(string displayText, Action<T> execute)
        {
            return new DelegateCommand<T>(displayText, execute);
        }
    }
}
