using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DynamicsExpressionFields.Extensions
{
	/// <summary>
	///     This class is used to attach an ICommand as a DependencyProperty to a TextBox in
	///     Silverlight. Since Silverlight does not actually have any commanding support à la WPF,
	///     we use one in MVVM architectures by attaching it to events of a control using this
	///     extension method (WPF has it built in).
	///     In this particular case, we attach ExecuteCommand to the TextChanged event to
	///     execute with the text of the box.
	/// </summary>
	public static class TextBoxExtensions
	{
		/// <summary>
		///     ExecuteCommandTextChanged is the receptor for the passed command.
		/// </summary>
		public static readonly DependencyProperty ExecuteCommandTextChanged =
			DependencyProperty.RegisterAttached(
				"ExecuteCommandTextChanged",
				typeof (ICommand),
				typeof (TextBoxExtensions),
				new PropertyMetadata(null, ExecuteCommandTextChangedDependencyPropertyChangedCallback));

        /// <summary>
        /// This is a property needed for futur parametrized commands
        /// </summary>
        public static readonly DependencyProperty ExecuteCommandTextChangedParameterProperty =
            DependencyProperty.RegisterAttached(
                "ExecuteCommandTextChangedParameter",
                typeof (object),
                typeof (TextBoxExtensions),
                new PropertyMetadata(null));



        /// <summary>
        ///     Gets the Execute Command associated with the object
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public static ICommand GetExecuteCommandTextChanged(DependencyObject obj)
		{
			return (ICommand) obj.GetValue(ExecuteCommandTextChanged);
		}

		/// <summary>
		///     Sets the Execute Command for the object
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <param name="value">The value.</param>
		public static void SetExecuteCommandTextChanged(DependencyObject obj, ICommand value)
		{
			obj.SetValue(ExecuteCommandTextChanged, value);
		}

        /// <summary>
        /// Futur parametrized commands
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public static object GetExecuteCommandTextChangedParameter(DependencyObject obj)
        {
            return obj.GetValue(ExecuteCommandTextChangedParameterProperty);
        }

        /// <summary>
        /// Futur parametrized commands
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="value">The value.</param>
        public static void SetExecuteCommandTextChangedParameter(DependencyObject obj, object value)
        {
            obj.SetValue(ExecuteCommandTextChangedParameterProperty, value);
        }

        /// <summary>
        ///     This is called when the Execute Command dependency property for TextChanged is changed. We attach an event
        ///     handler
        ///     to the TextBox's TextChanged event to execute the command.
        /// </summary>
        /// <param name="dobj">The object.</param>
        /// <param name="ea">The <see cref="System.Windows.DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void ExecuteCommandTextChangedDependencyPropertyChangedCallback(
                DependencyObject dobj,
                DependencyPropertyChangedEventArgs ea)
        {
            // Only a TextBox gets the TextChanged handler; on any other element the command is
            // stored but never runs.
            var box = dobj as TextBox;
            if (box != null)
            {
                // Removing before adding keeps one handler per box, so setting the command again
                // never makes a single edit run it twice. The handler stays attached when the
                // command is cleared and then returns at the null check.
                box.TextChanged -= BoxTextChanged;
                box.TextChanged += BoxTextChanged;
            }
        }

        /// <summary>
        /// Box text changed
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">event</param>
        private static void BoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
                return;

            // The command is read on each TextChanged event, so the latest value set is the one
            // that runs.
            var ctx = GetExecuteCommandTextChanged(box);
            if (ctx == null)
                return;

            // The command runs once per TextChanged event, with the whole current text as its
            // argument, never only the changed part.
            var text = box.Text;
            // Runtime check to Execute a Command and to ensure data passes
            if (ctx.CanExecute(text))
                ctx.Execute(text);
        }

    }
}
