/*
 * Stateless rules and text for switching quality or source during playback: picking the stream
 * URL, deciding whether an in-place swap is allowed, labelling a quality, building status notes
 * and deciding whether subtitles must be reloaded.
 */
using DalroTia.Resources.Models;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// Pure helpers for in-place quality/source hot-swap (no UI refs).
    /// </summary>
    internal static class QualityHotSwapHelper
    {
        /// <summary>Resolve the stream URL for a quality row (HLS m3u8_url wins when isHLS).</summary>
        public static string? ResolvePlaybackUrl(QualityItemModel? item)
        {
            if (item is null)
                return null;

            // HLS rows use only m3u8_url and other rows only path, with no fallback between them;
            // a blank URL gives null.
            string? url = item.isHLS ? item.m3u8_url : item.path;
            if (!string.IsNullOrWhiteSpace(url))
                return url;

            return null;
        }

        /// <summary>
        /// Whether the current playback state allows an in-place swap:
        /// engine support, valid stream URL and usual transition flags.
        /// </summary>
        public static bool CanHotSwapPlayback(bool engineSupportsHotSwap, bool isEnd, bool isError, bool isStart,
            double mediaSeconds, string? url)
        {
            if (!engineSupportsHotSwap)
                return false;

            if (isEnd || isError)
                return false;

            // Example: isStart false with mediaSeconds 0 gives false, while isStart true with 0
            // seconds goes on to the URL check.
            if (!isStart && mediaSeconds <= 0)
                return false;

            return !string.IsNullOrWhiteSpace(url);
        }

        public static bool IsOrgQuality(QualityItemModel? item)
        {
            if (item is null)
                return false;

            // ORG is detected by the original flag, by the enum value, or by ORG anywhere in the
            // quality text, ignoring case.
            if (item.original == 1 || item.qly == VideoQualityEnum.ORG)
                return true;

            return !string.IsNullOrWhiteSpace(item.quality) &&
                   item.quality.Contains("ORG", System.StringComparison.OrdinalIgnoreCase);
        }

        public static string FormatQualityLabel(QualityItemModel? item)
        {
            if (item is null)
                return string.Empty;

            // ORG is checked before AUTO, so a row matching both is labelled ORG.
            if (IsOrgQuality(item))
                return "ORG";

            if (item.qly == VideoQualityEnum.Auto || string.Equals(item.quality, "auto", System.StringComparison.OrdinalIgnoreCase))
                return "AUTO";

            // Non-blank quality text wins over the enum; for example, ' 1080p ' becomes '1080P'.
            if (!string.IsNullOrWhiteSpace(item.quality))
                return item.quality.Trim().ToUpperInvariant();

            // Reached only when the quality text is blank; unmapped enum values show as AUTO.
            return item.qly switch
            {
                VideoQualityEnum.EightK => "8K",
                VideoQualityEnum.FourK => "4K",
                VideoQualityEnum.TwoK => "2K",
                VideoQualityEnum.OneK => "1080P",
                VideoQualityEnum.SevenP => "720P",
                VideoQualityEnum.FourP => "480P",
                VideoQualityEnum.ThreeP => "360P",
                _ => "AUTO"
            };
        }

        public static string FormatSwitchingNote(QualityItemModel? item)
        {
            return $"Switching to {FormatQualityLabel(item)}...";
        }

        public static string FormatSwitchedNote(string? label)
        {
            return $"Switched to {label}";
        }

        public static string FormatSuccessNote()
        {
            return "Switched successfully";
        }

        public static string FormatFailedNote(string? reason)
        {
            var detail = reason?.Trim();
            // A null or whitespace reason gives the bare message.
            return string.IsNullOrEmpty(detail)
                ? "Switch failed"
                : $"Switch failed: {detail}";
        }

        /// <summary>
        /// ORG stream changes usually carry new soft/hard subtitle URLs; AUTO/HLS variants often share captions.
        /// </summary>
        public static bool ShouldReloadSubtitles(QualityItemModel? previous, QualityItemModel? target)
        {
            // A missing row on either side always reloads, as does a change of fid or of the
            // original flag.
            if (previous is null || target is null)
                return true;

            if (previous.fid != target.fid)
                return true;

            if (previous.original != target.original)
                return true;

            // Reads as (!a) == b, which is true when exactly one side is ORG; two non-ORG rows or
            // two ORG rows with the same fid and original keep their subtitles.
            return !IsOrgQuality(previous) == IsOrgQuality(target);
        }
    }
}
