using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UiPath.TaskMining.Uploader.App.Converters
{
    /// <summary>
    /// Shows an element when the bound value equals the parameter (an enum member's name, say); with no parameter, when the
    /// value is true, a non-empty text or any other non-null value. Invert shows it in the other cases.
    /// </summary>
    public class VisibilityConverter : IValueConverter
    {
        public bool Invert { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var visible = parameter != null
                ? string.Equals(value?.ToString(), parameter.ToString(), StringComparison.Ordinal)
                : value is bool flag ? flag : value is string text ? text.Length > 0 : value != null;
            return visible != Invert ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
