/*
 * Shows or hides an element from a video quality and an int flag; the converter parameter chooses
 * whether a zero or a non-zero flag shows it.
 */
using DalroTia.Resources.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalroTia.Resources.Converter;

public class H265VisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Any(x => x == DependencyProperty.UnsetValue))
            return Visibility.Collapsed;

        if (values[0] is VideoQualityEnum quality)
        {
            // Auto quality collapses the element whatever the flag is.
            if (quality == VideoQualityEnum.Auto)
                return Visibility.Collapsed;
        }

        if (values[1] is int isShow)
        {
            // Parameter 0 shows the element when the flag is 0, and any other number shows it when
            // the flag is non-zero; int.Parse throws if the parameter is missing or not numeric.
            if (int.Parse($"{parameter}") == 0)
                return isShow == 0 ? Visibility.Visible : Visibility.Collapsed;
            else
                return isShow != 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        return Visibility.Collapsed;
    }

    public object[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo? culture) => throw new NotSupportedException();
}
