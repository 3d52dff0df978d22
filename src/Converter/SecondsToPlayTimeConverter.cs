/*
 * Formats a total number of seconds as m:ss below one hour and as h:mm:ss from one hour up. Input
 * that cannot be parsed or is negative shows as 0:00.
 */
using System;
using System.Windows.Data;

namespace DalroTia.Resources.Converter
{
    /// <summary>
    /// Converts the total playing seconds to m:ss or h:mm:ss format
    /// </summary>
    public class SecondsToPlayTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is turned into text before parsing, so an int or a numeric string within
            // int range works. A value such as 12.5 fails to parse and shows "0:00".
            if (!int.TryParse($"{value}", out var totalSeconds) || totalSeconds < 0)
            {
                return "0:00";
            }

            int hours = totalSeconds / 3600;
            int minutes = (totalSeconds % 3600) / 60;
            int seconds = totalSeconds % 60;

            // For 3725, hours is 1, minutes is 2 and seconds is 5, giving 1:02:05. For 125, the
            // result is 2:05, with minutes left unpadded.
            if (totalSeconds < 3600)
            {
                return $"{minutes}:{seconds:D2}";
            }
            else
            {
                return $"{hours}:{minutes:D2}:{seconds:D2}";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
