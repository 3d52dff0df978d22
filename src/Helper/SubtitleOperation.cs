/*
 * Converts between SRT subtitle text and SrtModel lists. ParseSrt normalizes line endings, finds
 * cues with CueRegex, and parses their timestamps. It then maps i, b and u tags to WPF font
 * settings before stripping markup. ToSrtText writes models back with comma-separated
 * milliseconds. ParseSrtRegular returns raw cue blocks, and TryParseSrtTimeRange parses a single
 * "start --> end" string.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using DalroTia.Resources.Models;

namespace DalroTia.Resources.Helper;

internal class SubtitleOperation
{
    public static List<SrtModel> ParseSrt(string content)
    {
        List<SrtModel> ret = new List<SrtModel>();
        if (string.IsNullOrWhiteSpace(content))
        {
            return ret;
        }

        // CueRegex only recognises "\n", so the content must be normalized before matching.
        var normalized = NormalizeSrtPayload(content);
        foreach (System.Text.RegularExpressions.Match match in CueRegex.Matches(normalized))
        {
            // Any exception, such as an order number too large for int, drops that cue alone and
            // parsing continues.
            try
            {
                if (!TryParseSrtTime(match.Groups["start"].Value, out TimeSpan begin)
                    || !TryParseSrtTime(match.Groups["end"].Value, out TimeSpan end))
                {
                    continue;
                }

                SrtModel model = new SrtModel
                {
                    Order = int.Parse(match.Groups["order"].Value, CultureInfo.InvariantCulture),
                    BeginTime = begin,
                    EndTime = end,
                    Sub = match.Groups["text"].Value
                };
                ApplySubtitleMarkup(model);
                ret.Add(model);
            }
            catch
            {
                //it does not need to be processed.
            }
        }

        return ret;
    }

    private static readonly Regex HtmlTagRegex = new(
        @"</?\s*[a-zA-Z][^>]*>",
        RegexOptions.Compiled);

    private static void ApplySubtitleMarkup(SrtModel srtModel)
    {
        var text = srtModel.Sub;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // A tag anywhere in the cue styles the whole cue, not just the tagged span. Opening and
        // closing tags both count.
        if (Regex.IsMatch(text, @"</?\s*i\s*>", RegexOptions.IgnoreCase))
        {
            srtModel.FontStyle = FontStyles.Italic;
        }

        if (Regex.IsMatch(text, @"</?\s*b\s*>", RegexOptions.IgnoreCase))
        {
            srtModel.FontWeight = FontWeights.SemiBold;
        }

        if (Regex.IsMatch(text, @"</?\s*u\s*>", RegexOptions.IgnoreCase))
        {
            srtModel.TextDecorations = TextDecorations.Underline;
        }

        // Tags come off before entity decoding, so an encoded "&lt;i&gt;" survives as literal
        // text.
        text = HtmlTagRegex.Replace(text, string.Empty);
        text = System.Net.WebUtility.HtmlDecode(text);
        // Trimming removes whitespace left behind where tags stood at the start or end of the
        // text.
        srtModel.Sub = text.Trim();
    }

    /// <summary>
    /// A cue is a number line, then a timestamp line with "--&gt;", then text lazily matched up to
    /// a blank line or the end. For "1\n00:00:01,000 --&gt; 00:00:02,500\nHello\n\n2...", order is
    /// 1 and text is "Hello".
    /// </summary>
    private static readonly Regex CueRegex = new(
        @"(?<order>\d+)\n(?<start>[\d:,.]+)\s+-{2}>\s+(?<end>[\d:,.]+)\n(?<text>[\s\S]*?(?=\n{2,}|$))",
        RegexOptions.Compiled);

    public static List<string> ParseSrtRegular(string content)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return new List<string>();
            }

            // Each returned string is the whole match, including the order and time lines, not
            // just the text.
            return CueRegex.Matches(NormalizeSrtPayload(content)).Cast<Match>()
                .Select(math => math.Value)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    private static string NormalizeSrtPayload(string content)
    {
        // The BOM is removed first. "\n\r\n" becomes a blank line before the CRLF pass, so mixed
        // endings still separate cues.
        var normalized = content.TrimStart('\uFEFF')
            .Replace("\n\r\n", "\n\n", StringComparison.Ordinal)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');

        // Runs of blank lines shrink to one, so extra spacing between cues is removed.
        while (normalized.Contains("\n\n\n", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        }

        return normalized;
    }

    public static string ToSrtText(IReadOnlyList<SrtModel> items)
    {
        if (items == null || items.Count == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        for (int i = 0; i < items.Count; i++)
        {
            SrtModel item = items[i];
            // An Order of zero or below is replaced by the item's 1-based position in the list.
            int order = item.Order > 0 ? item.Order : i + 1;

            builder.Append(order).Append('\n');
            builder.Append(FormatSrtTime(item.BeginTime)).Append(" --> ").Append(FormatSrtTime(item.EndTime)).Append('\n');
            // Ending each cue with a blank line matches CueRegex's separator, so the output parses
            // back.
            builder.Append(item.Sub ?? string.Empty).Append("\n\n");
        }

        return builder.ToString();
    }

    internal static bool TryParseSrtTimeRange(string? time, out TimeSpan begin, out TimeSpan end)
    {
        begin = default;
        end = default;
        if (string.IsNullOrWhiteSpace(time))
        {
            return false;
        }

        // The separator must be exactly " --> " with single spaces. "00:00:01,000-->00:00:02,000"
        // gives false.
        string[] parts = time.Split(new[] { " --> " }, StringSplitOptions.None);
        return parts.Length == 2
               && TryParseSrtTime(parts[0], out begin)
               && TryParseSrtTime(parts[1], out end);
    }

    private static string FormatSrtTime(TimeSpan time)
    {
        // Hours come from TotalHours, so 25 h 3 min prints as "25:03:00,000" instead of wrapping
        // past a day.
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0:00}:{1:00}:{2:00},{3:000}",
            (int)time.TotalHours,
            time.Minutes,
            time.Seconds,
            time.Milliseconds);
    }

    private static bool TryParseSrtTime(string? value, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // A dot works as the millisecond separator. With only two parts, the value is read as
        // minutes and seconds.
        string[] parts = value.Trim().Replace('.', ',').Split(':');
        if (parts.Length < 2)
        {
            return false;
        }

        try
        {
            int hours = 0;
            int minutes;
            string secondsAndMillis;

            if (parts.Length >= 3)
            {
                hours = int.Parse(parts[0], CultureInfo.InvariantCulture);
                minutes = int.Parse(parts[1], CultureInfo.InvariantCulture);
                secondsAndMillis = parts[2];
            }
            else
            {
                minutes = int.Parse(parts[0], CultureInfo.InvariantCulture);
                secondsAndMillis = parts[1];
            }

            string[] secondParts = secondsAndMillis.Split(',');
            int seconds = int.Parse(secondParts[0], CultureInfo.InvariantCulture);
            int milliseconds = 0;
            if (secondParts.Length > 1 && secondParts[1].Length > 0)
            {
                string millis = secondParts[1];
                // Milliseconds are cut or padded to three digits: "5" gives 500 and "1234" gives
                // 123.
                milliseconds = millis.Length >= 3
                    ? int.Parse(millis.Substring(0, 3), CultureInfo.InvariantCulture)
                    : int.Parse(millis.PadRight(3, '0'), CultureInfo.InvariantCulture);
            }

            // Out-of-range parts carry over, so 90 minutes becomes 1:30:00. Overflow lands in the
            // catch.
            time = new TimeSpan(0, hours, minutes, seconds, milliseconds);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
