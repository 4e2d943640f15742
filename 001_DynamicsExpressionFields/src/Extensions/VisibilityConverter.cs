using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DynamicsExpressionFields.Extensions
{
    /// <summary>
    /// Shows an element while the bound flag is true, or while it is false when the parameter is
    /// "Not".
    /// </summary>
    public class VisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is bool && (bool)value) != "Not".Equals(parameter) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }
}
