/*
 * Maps an audio channel description to a channel icon in the application's pack resources, with
 * the stereo icon as the fallback.
 */
using System.Globalization;
using System.Windows.Data;

namespace DalroTia.Resources.Converter;

public class PlayerChannelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            // This value is kept for null, blank or unrecognised input.
            string channelImageName = "stereo";  // 音频通道
            if (value is string channelStr && !string.IsNullOrWhiteSpace(channelStr))
            {
                string lowerChannel = channelStr.ToLower();
                // These are substring matches checked in order, so the first label found wins; for
                // example "7.1 surround" gives 7.1 and "Stereo" gives stereo after lower-casing.
                if (lowerChannel.Contains("7.1"))
                    channelImageName = "7.1";
                else if (lowerChannel.Contains("6.1"))
                    channelImageName = "6.1";
                else if (lowerChannel.Contains("5.1"))
                    channelImageName = "5.1";
                else if (lowerChannel.Contains("5.0"))
                    channelImageName = "5.0";
                else if (lowerChannel.Contains("4.0"))
                    channelImageName = "4.0";
                else if (lowerChannel.Contains("3.0"))
                    channelImageName = "3.0";
                else if (lowerChannel.Contains("mono"))
                    channelImageName = "mono";
                else if (lowerChannel.Contains("quad"))
                    channelImageName = "quad";
                else if (lowerChannel.Contains("stereo"))
                    channelImageName = "stereo";
                else
                {
                    // A bare number is read as a channel count only when no label matched: "1"
                    // gives mono, any other integer such as "6" gives stereo, and other text stays
                    // stereo.
                    if (int.TryParse(channelStr.Trim(), out int channelCount))
                    {
                        channelImageName = (channelCount == 1) ? "mono" : "stereo";
                    }
                }
            }

            // The label becomes part of the pack URI path; if building the image throws, the catch
            // returns the stereo icon instead.
            return new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/Resources/Images/VlcPlayer/Audio/Channel/{channelImageName}.png", UriKind.Absolute));
        }
        catch
        {
            return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/VlcPlayer/Audio/Channel/stereo.png", UriKind.Absolute));
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
} 
