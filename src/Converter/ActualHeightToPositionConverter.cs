/*
 * Turns a fraction times a height into a bottom margin, and turns a margin back into a fraction
 * using the height cached by the last Convert.
 */
using System.Globalization;
using System.Windows.Data;

namespace DalroTia.Resources.Converter;

public class ActualHeightToPositionConverter: IMultiValueConverter
{
    private double actualHeight;

    public object? Convert(object[] values, Type? targetType, object? parameter, CultureInfo? culture)
    {
        if (values.Any(x => x == System.Windows.DependencyProperty.UnsetValue))
            return new System.Windows.Thickness(0);

        // ConvertBack divides by this cached value, so it depends on Convert having run first.
        actualHeight = (double)values[1];
        double num = (double)values[0] * (double)values[1];

        // When both flags are false the margin is at least 180: 0.1 × 1000 = 100 becomes 180.
        if ((!(bool)values[2] && !(bool)values[3]) && num < 180)
            num = 180;

        return new System.Windows.Thickness(0, 0, 0, num);
    }

    public object[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo? culture)
    {
        return new object[]
        {
            ((System.Windows.Thickness)value).Bottom / actualHeight
        };
    }
} 
