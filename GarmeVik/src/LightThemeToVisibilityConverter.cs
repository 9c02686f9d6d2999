/*
 * Returns Visible when the phone background brush is exactly white, which means the light theme,
 * and Collapsed otherwise. A parameter of "i", in any case, inverts the result. The bound value is
 * ignored, and the resource is read again on every conversion. ConvertBack throws, so the
 * converter is one-way only.
 */
namespace GarmeVik
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;

    public class LightThemeToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string param = parameter as string;
            bool isInvert = param != null && param.ToLower().Equals("i");
            SolidColorBrush phoneBackgroundColor = Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush;
            if (phoneBackgroundColor.Color == Colors.White)
            {
                return isInvert ? Visibility.Collapsed : Visibility.Visible;
            }
            return isInvert ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
