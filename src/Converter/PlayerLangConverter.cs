/*
 * Normalises a language code to a three-letter code and returns that language's icon from the pack
 * resources, falling back to the und icon for non-string input or failures.
 */
using System.Globalization;
using System.Windows.Data;

namespace DalroTia.Resources.Converter;

public class PlayerLangConverter : IValueConverter
{
    /// <summary>
    /// Lower-cases and trims the code, turns listed two-letter codes into their three-letter form,
    /// and returns everything else unchanged apart from that normalisation.
    /// </summary>
    private string ConvertToISO639_2(string langCode)
    {
        // Null, empty or whitespace input gives und.
        if (string.IsNullOrWhiteSpace(langCode)) return "und";

        string lowerLang = langCode.ToLower().Trim();

        // Only the two-letter keys listed here are translated, and the table is built anew on each
        // call.
        var mapping = new Dictionary<string, string>
        {
            { "de", "deu" },
            { "en", "eng" },
            { "fr", "fra" },
            { "it", "ita" },
            { "es", "spa" },
            { "ru", "rus" },
            { "ja", "jpn" },
            { "ko", "kor" },
            { "zh", "zho" },
            { "ar", "ara" },
            { "pt", "por" },
            { "hi", "hin" },
            { "th", "tha" },
            { "vi", "vie" },
            { "tr", "tur" },
            { "pl", "pol" },
            { "nl", "nld" },
            { "sv", "swe" },
            { "da", "dan" },
            { "no", "nor" },
            { "fi", "fin" },
            { "cs", "ces" },
            { "hu", "hun" },
            { "ro", "ron" },
            { "el", "gre" },
            { "he", "heb" },
            { "id", "ind" },
            { "ms", "may" },
            { "uk", "urk" },
            { "bg", "bul" },
            { "hr", "hrv" },
            { "sr", "srp" },
            { "sk", "slo" },
            { "sl", "slv" },
            { "et", "est" },
            { "lv", "lav" },
            { "lt", "lit" }
        };

        // All keys have two letters, so any three-letter code returns here unchanged; for example
        // "JPN" becomes "jpn".
        if (lowerLang.Length == 3)
        {
            if (!mapping.ContainsKey(lowerLang))
            {
                return lowerLang;
            }
        }

        // Example: " EN " trims to "en" and maps to "eng".
        if (mapping.ContainsKey(lowerLang))
        {
            return mapping[lowerLang];
        }

        // Unlisted codes such as "pt-br" pass through as they are and name the icon file directly.
        return lowerLang;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            if (value is string originalLangCode)
            {
                string langCode = ConvertToISO639_2(originalLangCode);
                // If creating the image for the resulting name throws, the catch below returns the
                // und icon.
                return new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/Resources/Images/VlcPlayer/Audio/Lang/{langCode}.png", UriKind.Absolute));
            }
            // Non-string values, including null, get the und icon.
            return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/VlcPlayer/Audio/Lang/und.png", UriKind.Absolute));
        }
        catch
        {
            return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/VlcPlayer/Audio/Lang/und.png", UriKind.Absolute));
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
} 
