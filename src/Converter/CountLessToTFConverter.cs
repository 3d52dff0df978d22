/*
 * Reports "count below the parameter" by negating CountConverterHelper's greater and equal checks
 * together, returning Visible or true only when both are false. Conversion back is not supported.
 */
using DalroTia.Resources.Helper;
using System;
using System.Windows;
using System.Windows.Data;

namespace DalroTia.Resources.Converter
{
    /// <summary>
    /// If the counter is less than the specified number, then return true or false
    /// </summary>
    public class CountLessToTFConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType == typeof(Visibility) || targetType == typeof(Visibility?))
            {
                // Collapsed when either check matches. With parameter 5, the element is Visible
                // only if GreaterConvert and EqualConvert both return false for the value.
                return CountConverterHelper.GreaterConvert(value, int.Parse($"{parameter}")) || CountConverterHelper.EqualConvert(value, int.Parse($"{parameter}")) ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (targetType == typeof(bool) || targetType == typeof(bool?))
            {
                // The same test as the Visibility branch, written with De Morgan's law. The
                // parameter is parsed again for each call, so a non-numeric parameter throws
                // FormatException here too.
                return !CountConverterHelper.GreaterConvert(value, int.Parse($"{parameter}")) && !CountConverterHelper.EqualConvert(value, int.Parse($"{parameter}"));
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
