/*
 * Joins the first character of each space-separated word without changing case, so "hello world"
 * gives "hw".
 */
using System.Globalization;
using System.Windows.Data;

namespace DalroTia.Resources.Converter;

public class StringToCapitalLettersConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            // Consecutive spaces create empty words, and their FirstOrDefault '\0' is added to the
            // result.
            return new string($"{value}".Split(" ").Select(str => str.FirstOrDefault()).ToArray());
        }
        catch
        {
            return string.Empty;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
