/*
 * Looks up a localized string in the bound Localization object, using the converter parameter as
 * the key. A "|l" marker returns the string in lower case.
 */
namespace GarmeVik {
    using System;
    using System.Windows.Data;
    using GarmeVik.Controllers;

    public class LocalizationConverter : IValueConverter {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            string param = parameter as string;
            // For example, "Title|l" looks up "Title" and lowercases the result. Without "|l", the
            // whole parameter is used as the key. The parameter must not be null, because Contains
            // is called on it.
            bool lowerCase = param.Contains("|l");
            var localization = value as Localization;

            if (lowerCase)
                return localization[param.Substring(0, param.IndexOf("|"))].ToLower();
            return localization[param];
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return "not implemented";
        }

        #endregion
    }
}
