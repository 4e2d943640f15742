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
	///     In this particular case, we attach ExecuteCommand to the MouseLeftButtonUp event to
	///     execute with the text of the box.
	/// </summary>
	public static class GridExtensions
	{
		/// <summary>
		///     ExecuteCommandMouseLeftButtonUp is the receptor for the passed command.
		/// </summary>
		public static readonly DependencyProperty ExecuteCommandMouseLeftButtonUp =
			DependencyProperty.RegisterAttached(
				"ExecuteCommandMouseLeftButtonUp",
				typeof (ICommand),
				typeof (GridExtensions),
				new PropertyMetadata(null, ExecuteCommandMouseLeftButtonUpDependencyPropertyChangedCallback));

        /// <summary>
        /// This is a property needed for futur parametrized commands
        /// </summary>
        public static readonly DependencyProperty ExecuteCommandMouseLeftButtonUpParameterProperty =
            DependencyProperty.RegisterAttached(
                "ExecuteCommandMouseLeftButtonUpParameter",
                typeof(object),
                typeof(GridExtensions),
                new PropertyMetadata(null));



        /// <summary>
        ///     Gets the Execute Command associated with the object
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public static ICommand GetExecuteCommandMouseLeftButtonUp(DependencyObject obj)
		{
			return (ICommand) obj.GetValue(ExecuteCommandMouseLeftButtonUp);
		}

		/// <summary>
		///     Sets the Execute Command for the object
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <param name="value">The value.</param>
		public static void SetExecuteCommandMouseLeftButtonUp(DependencyObject obj, ICommand value)
		{
			obj.SetValue(ExecuteCommandMouseLeftButtonUp, value);
		}

        /// <summary>
        /// Futur parametrized commands
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public static object GetExecuteCommandMouseLeftButtonUpParameter(DependencyObject obj)
        {
            return obj.GetValue(ExecuteCommandMouseLeftButtonUpParameterProperty);
        }

        /// <summary>
        /// Futur parametrized commands
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="value">The value.</param>
        public static void SetExecuteCommandMouseLeftButtonUpParameter(DependencyObject obj, object value)
        {
            obj.SetValue(ExecuteCommandMouseLeftButtonUpParameterProperty, value);
        }

        /// <summary>
        ///     This is called when the Execute Command dependency property for MouseLeftButtonUp is changed. We attach an event
        ///     handler
        ///     to the TextBox's MouseLeftButtonUp event to execute the command.
        /// </summary>
        /// <param name="dobj">The object.</param>
        /// <param name="ea">The <see cref="System.Windows.DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void ExecuteCommandMouseLeftButtonUpDependencyPropertyChangedCallback(
                DependencyObject dobj,
                DependencyPropertyChangedEventArgs ea)
        {
            // Only a TextBox gets the click handler; on any other element the command is stored
            // but never runs.
            var box = dobj as TextBox;
            if (box != null)
            {
                // Removing before adding keeps one handler per box, so setting the command again
                // never makes a single click run it twice. The handler stays attached when the
                // command is cleared and then returns at the null check.
                box.MouseLeftButtonUp -= box_MouseLeftButtonUp;
                box.MouseLeftButtonUp += box_MouseLeftButtonUp;
            }
        }

        /// <summary>
        /// Box Mouse left button up
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">event</param>
        private static void box_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
                return;

            // The command is read on each click rather than captured when attached, so the latest
            // value set is the one that runs.
            var ctx = GetExecuteCommandMouseLeftButtonUp(box);
            if (ctx == null)
                return;

            // The box text is the argument to both CanExecute and Execute; the Parameter property
            // is not read here.
            var text = box.Text;
            // Runtime check to Execute a Command and to ensure data passes
            if (ctx.CanExecute(text))
                ctx.Execute(text);
        }

    }
}
