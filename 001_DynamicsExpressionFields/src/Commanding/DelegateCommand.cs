/*
 * Two command types that hold an action and a display text for the view. The plain one checks an
 * optional guard, while the generic one casts the command parameter to T and always allows
 * execution. Neither raises CanExecuteChanged by itself, so callers must call
 * RaiseCanExecuteChanged whenever the guard's inputs change.
 */
using System;

namespace DynamicsExpressionFields.Commanding
{
    /// <summary>
    /// A command that runs an action, and may run only while a condition holds.
    /// </summary>
    public class DelegateCommand : IRaisableCommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(string displayText, Action execute, Func<bool> canExecute)
        {
            DisplayText = displayText;
            _execute = execute;
            _canExecute = canExecute;
        }

        public string DisplayText { get; set; }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // With no guard the command can always run; the parameter is ignored in either case.
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            // Runs the action whatever CanExecute would return.
            _execute();
        }

        public void RaiseCanExecuteChanged()
        {
            // Does nothing when no handler is subscribed.
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A command whose action takes the command parameter.
    /// </summary>
    public class DelegateCommand<T> : IRaisableCommand
    {
        private readonly Action<T> _execute;

        public DelegateCommand(string displayText, Action<T> execute)
        {
            DisplayText = displayText;
            _execute = execute;
        }

        public string DisplayText { get; set; }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // The cast throws if the parameter is not a T, and a null parameter throws when T is a
            // non-nullable value type.
            _execute((T)parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, EventArgs.Empty);
        }
    }
}
