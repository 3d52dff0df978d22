/*
 * Compares a bound count with an integer passed as the converter parameter through
 * CountConverterHelper.GreaterConvert, and returns the result as a Visibility or a bool depending
 * on the requested target type.
 */
using DalroTia.Resources.Helper;
using System;
using System.Windows;
using System.Windows.Data;

namespace DalroTia.Resources.Converter
{
    /// <summary>
    /// If the counter is greater than the specified number, then return true or false
    /// </summary>
    public class CountGreaterToTFConverter : IValueConverter
    {
        /// <summary>
        /// The parameter is turned into text and parsed with int.Parse, so a missing or non-numeric
        /// parameter throws instead of falling back to a default. Target types other than
        /// Visibility or bool get null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType == typeof(Visibility) || targetType == typeof(Visibility?))
            {
                return CountConverterHelper.GreaterConvert(value, int.Parse($"{parameter}")) ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (targetType == typeof(bool) || targetType == typeof(bool?))
            {
                return CountConverterHelper.GreaterConvert(value, int.Parse($"{parameter}"));
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType == typeof(int) || targetType == typeof(int?))
            {
                // ConvertBack maps true to parameter + 1 and false to the parameter itself, so
                // parameter 3 gives 4 or 3. The cast throws if value is null or not a bool.
                return (bool)value ? int.Parse($"{parameter}") + 1 : int.Parse($"{parameter}");
            }
            return null;
        }
    }
}
