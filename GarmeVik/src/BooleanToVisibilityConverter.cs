/*
 * Maps a bool to Visible or Collapsed for a binding, and maps a Visibility back to true only when
 * it is Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace GarmeVik
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed bool, because anything else, null included, throws on the
            // unboxing cast.
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (Visibility) value == Visibility.Visible;
        }
    }
}
