/*
 * Builds a left-to-right gradient brush from a list of signed offsets; each number's sign picks
 * the stop colour and its size sets the position.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DalroTia.Resources.Converter;

public class SliderLinearBackgroundConverter: IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            if (value is List<double> list)
            {
                List<GradientStop> stopList = [];
                foreach (var num in list)
                {
                    // Positive values become white stops, while zero and negatives become dark
                    // grey stops at the absolute value, so -0.4 gives grey at 0.4.
                    if (num > 0)
                    {
                        stopList.Add(new GradientStop(Colors.White, num));
                    }
                    else
                    {
                        stopList.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#FF404040")!, Math.Abs(num)));
                    }
                }

                if (stopList.Count > 1)
                {
                    // The first stop takes the second stop's colour; for example, [0, 0.5] gives
                    // two white stops.
                    stopList[0].Color = stopList[1].Color;
                }
                return new LinearGradientBrush(new GradientStopCollection(stopList), new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
            }
        }
        catch
        { }

        // Values that are not a list, and any exception, give null.
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
} 
