using System.Windows;
using Microsoft.Expression.Interactivity.Core;

namespace DynamicsExpressionFields.Extensions
{
    /// <summary>
	///     This class attaches a DependencyProperty to a FrameworkElement to change the visual state
	/// </summary>
	public static class VisualStateExtensions
	{

		/// <summary>
		///     VisualState is the DependencyProperty that will inherit the new value of the VisualState name provided..
		/// </summary>
        public static readonly DependencyProperty VisualStateProperty =
            DependencyProperty.RegisterAttached(
                "VisualState",
                typeof(string),
                typeof(VisualStateExtensions),
                new PropertyMetadata(null, VisualState_DependencyPropertyChangedCallback));

		/// <summary>
		///     Gets the Visual State Name associated with the object
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <returns></returns>
		public static string GetVisualState(DependencyObject obj)
		{
			// Returns the last name set through this property, which can differ from the element's
			// current state if something else changed it.
			return (string) obj.GetValue(VisualStateProperty);
		}

		/// <summary>
		///     Sets the Visual State Name for the object
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <param name="value">The value.</param>
		public static void SetVisualState(DependencyObject obj, string value)
		{
			obj.SetValue(VisualStateProperty, value);
		}

		/// <summary>
		///     This method is called when the Visual State dependency property for the FrameworkElement is changed.
		///     It passes control using a VisualStateManager (internally) and allows for changing visual appearance or
		///     whatever else we want it to do. VisualStates can be useful if you are using Expression Blend and can be defined
		///     within Blend itself.
		/// </summary>
		/// <param name="dobj">The DependencyObject.</param>
		/// <param name="ea">The <see cref="System.Windows.DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
		private static void VisualState_DependencyPropertyChangedCallback(
				DependencyObject dobj,
				DependencyPropertyChangedEventArgs ea)
		{
			// The callback fires only when the value changes, so setting the same state name twice
			// does nothing the second time. The true argument plays the transitions defined
			// between states.
			var fe = dobj as FrameworkElement;
			// Utilizing a Blend Extension method to go to the state using the VisualStateManager
			ExtendedVisualStateManager.GoToElementState(fe, ea.NewValue as string, true);
		}
	}
}
