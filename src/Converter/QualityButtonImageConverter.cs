/*
 * Maps a VideoQualityEnum value to its quality button image in the pack resources, and returns
 * null when the value is not that enum or has no image name.
 */
using DalroTia.Resources.Models;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace DalroTia.Resources.Converter;

public class QualityButtonImageConverter : IValueConverter
{
    public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        if (value is not VideoQualityEnum quality)
            return null;

        // OneK, SevenP, FourP and ThreeP map to resolution labels; an enum value outside these
        // cases falls to the default and gives null.
        string? imageName = quality switch
        {
            VideoQualityEnum.ORG => "org",
            VideoQualityEnum.EightK => "8k",
            VideoQualityEnum.FourK => "4k",
            VideoQualityEnum.TwoK => "2k",
            VideoQualityEnum.OneK => "1080p",
            VideoQualityEnum.SevenP => "720p",
            VideoQualityEnum.FourP => "480p",
            VideoQualityEnum.ThreeP => "360p",
            VideoQualityEnum.Auto => "auto",
            _ => null
        };

        if (imageName == null)
            return null;

        try
        {
            // If the image cannot be created, the catch returns null instead of throwing into the
            // binding.
            return new BitmapImage(new Uri($"pack://application:,,,/Resources/Images/VlcPlayer/Quality/BtnImgs/{imageName}.png", UriKind.Absolute));
        }
        catch
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
    {
        throw new NotSupportedException();
    }
} 
