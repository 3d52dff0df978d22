/*
 * Matches audio track records (AudioInfoModel) to the HLS audio renditions (M3U8Item) listed in a
 * quality list, copies rendition metadata onto the matched tracks, and chooses which track to
 * select or play by default. GetM3u8AudioList flattens the grouped renditions. ResolveM3u8Item,
 * ResolveM3u8Url and ApplyHlsMetadata then try three matchers in a fixed order: name or quality
 * text, then map id, then a structural signature of language, format and channel. The first
 * non-null result wins, and EnhanceAudioInfoWithM3u8 writes that rendition's data back into the
 * track. TrySelectMatchingTrack, TryResolveBuiltinAid and PickDefaultAudioTrack compare tracks
 * with each other through the shared normalizers NormalizeFormat, NormalizeChannel and LangEquals.
 * The only outside state read is the global language and country settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DalroTia.Resources.Models;

namespace DalroTia.Resources.Helper;

/// <summary>
/// Holds no state of its own. EnhanceAudioInfoWithM3u8, ApplyHlsMetadata and TrySelectMatchingTrack
/// modify the AudioInfoModel objects passed to them.
/// </summary>
internal static class HlsAudioTrackMatcher
{
    /// <summary>
    /// Builds a new list on each call, so callers may remove entries without touching qualityLst;
    /// ApplyHlsMetadata depends on this. A null qualityLst makes hasHLS evaluate as null, so it
    /// also returns an empty list.
    /// </summary>
    public static List<M3U8Item> GetM3u8AudioList(QualityLstModel qualityLst)
    {
        if (qualityLst?.hasHLS != true || qualityLst.hlsGroupedFiles == null)
        {
            return new List<M3U8Item>();
        }

        // Groups with a null audioList are skipped, and renditions with a blank m3u8_url are
        // dropped, so every returned item has a usable URL.
        return qualityLst.hlsGroupedFiles
            .Where(g => g.audioList != null)
            .SelectMany(g => g.audioList)
            .Where(x => !string.IsNullOrWhiteSpace(x.m3u8_url))
            .ToList();
    }

    /// <summary>
    /// Keeps the first track of each duplicate group and preserves input order; the duplicate rule
    /// is in IsDuplicateTrack. Each track is compared against every kept track, so the cost grows
    /// with the square of the list length.
    /// </summary>
    public static List<AudioInfoModel> DeduplicateAudioTracks(List<AudioInfoModel> audioTracks)
    {
        if (audioTracks == null || audioTracks.Count == 0)
        {
            return new List<AudioInfoModel>();
        }

        var result = new List<AudioInfoModel>();
        foreach (var track in audioTracks)
        {
            // Checks only the tracks already kept, so a later track that repeats an earlier one is
            // dropped.
            var duplicate = result.Any(existing => IsDuplicateTrack(track, existing));
            if (!duplicate)
            {
                result.Add(track);
            }
        }

        return result;
    }

    /// <summary>
    /// Finds renditions whose name or quality text matches the track description (IsSameAudio). A
    /// single hit is returned directly. Several hits are narrowed by a codec named in the
    /// description, then by the track's own format. When nothing narrows them it returns null,
    /// which lets the caller try the next matcher. m3u8AudioList must not be null.
    /// </summary>
    public static M3U8Item MatchAudioWithM3u8Item(AudioInfoModel audioItem, List<M3U8Item> m3u8AudioList)
    {
        if (audioItem == null || m3u8AudioList.Count == 0)
        {
            return null;
        }

        var candidates = m3u8AudioList.Where(m3u8 => IsSameAudio(audioItem, m3u8)).ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        if (candidates.Count == 1)
        {
            return candidates[0];
        }

        if (!string.IsNullOrWhiteSpace(audioItem.description))
        {
            var desc = audioItem.description;
            // The aac test runs first, so a description that names both aac and ec3 is resolved as
            // aac when an aac candidate fits.
            if (desc.Contains("aac", StringComparison.OrdinalIgnoreCase))
            {
                var match = SelectByFormatAndName(candidates, desc, "aac");
                if (match != null) return match;
            }

            if (desc.Contains("ec3", StringComparison.OrdinalIgnoreCase) ||
                desc.Contains("eac3", StringComparison.OrdinalIgnoreCase))
            {
                var match = SelectByFormatAndName(candidates, desc, "eac3");
                if (match != null) return match;
            }
        }

        // Reached when the description gives no usable codec hint; the track's own format field
        // then picks among the candidates.
        if (!string.IsNullOrWhiteSpace(audioItem.format))
        {
            var byFormat = candidates.Where(x => string.Equals(x.format, audioItem.format, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byFormat.Count > 0)
            {
                // A null description becomes an empty string. No non-empty name can end it, so the
                // call falls back to the highest-bitrate rendition among byFormat.
                return SelectByFormatAndName(byFormat, audioItem.description ?? string.Empty, audioItem.format);
            }
        }

        return null;
    }

    /// <summary>
    /// Works only when map parses as a positive integer; "0", "-1" or "abc" give null. The first
    /// rendition with the same map number wins.
    /// </summary>
    public static M3U8Item MatchByMapId(AudioInfoModel audioItem, List<M3U8Item> m3u8AudioList)
    {
        if (audioItem == null || m3u8AudioList.Count == 0)
        {
            return null;
        }

        if (!int.TryParse(audioItem.map, out var mapId) || mapId <= 0)
        {
            return null;
        }

        return m3u8AudioList.FirstOrDefault(x => x.map == mapId);
    }

    /// <summary>
    /// Keeps renditions that do not contradict the track on language, format or channel layout. If
    /// either side is blank or unrecognized for a field, that field counts as compatible. One
    /// survivor is returned. Several survivors are settled by a rendition name that ends the
    /// description; otherwise, or with no survivors, the result is null.
    /// </summary>
    public static M3U8Item MatchByStructuralSignature(AudioInfoModel audioItem, List<M3U8Item> m3u8AudioList)
    {
        if (audioItem == null || m3u8AudioList.Count == 0)
        {
            return null;
        }

        var trackFormat = NormalizeFormat(audioItem.format, audioItem.description);
        var trackChannel = NormalizeChannel(audioItem.channel, audioItem.description);

        var candidates = m3u8AudioList.Where(m3u8 =>
        {
            if (!LangCompatible(audioItem.lang, m3u8.lang))
            {
                return false;
            }

            // The rendition's format falls back to desc, or to name when desc is blank or
            // whitespace.
            var m3u8Format = NormalizeFormat(m3u8.format, string.IsNullOrWhiteSpace(m3u8.desc) ? m3u8.name : m3u8.desc);
            if (!string.IsNullOrWhiteSpace(trackFormat) && !string.IsNullOrWhiteSpace(m3u8Format) &&
                !string.Equals(trackFormat, m3u8Format, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Here the fallback is desc ?? name, so an empty but non-null desc hides name.
            // channels == 2 counts as stereo when no layout text is found.
            var m3u8Channel = NormalizeChannel(m3u8.channel_layout, m3u8.desc ?? m3u8.name, m3u8.channels);
            if (!string.IsNullOrWhiteSpace(trackChannel) && !string.IsNullOrWhiteSpace(m3u8Channel) &&
                !string.Equals(trackChannel, m3u8Channel, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }).ToList();

        if (candidates.Count == 1)
        {
            return candidates[0];
        }

        if (candidates.Count > 1 && !string.IsNullOrWhiteSpace(audioItem.description))
        {
            var descMatch = candidates.FirstOrDefault(m3u8 =>
                !string.IsNullOrWhiteSpace(m3u8.name) &&
                audioItem.description.EndsWith(m3u8.name, StringComparison.OrdinalIgnoreCase));
            if (descMatch != null)
            {
                return descMatch;
            }
        }

        return null;
    }

    /// <summary>
    /// Copies only non-blank or positive rendition fields, so existing track values survive gaps in
    /// the rendition data. IsOrg is the exception and is always overwritten.
    /// </summary>
    public static void EnhanceAudioInfoWithM3u8(AudioInfoModel audioItem, M3U8Item m3u8Item)
    {
        if (audioItem == null || m3u8Item == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(m3u8Item.format))
        {
            audioItem.format = m3u8Item.format;
        }

        if (!string.IsNullOrWhiteSpace(m3u8Item.lang))
        {
            audioItem.lang = m3u8Item.lang;
        }

        if (!string.IsNullOrWhiteSpace(m3u8Item.channel_layout))
        {
            audioItem.channel = m3u8Item.channel_layout;
        }
        else if (m3u8Item.channels == 2)
        {
            audioItem.channel = "stereo";
        }

        if (!string.IsNullOrWhiteSpace(m3u8Item.bitrate))
        {
            // The bitrate is copied in reformatted form, for example "640" becomes "640.0KB/s";
            // see FormatBitrate.
            audioItem.bitstream = FormatBitrate(m3u8Item.bitrate);
        }

        if (!string.IsNullOrWhiteSpace(m3u8Item.sample_rate))
        {
            audioItem.frequency = FormatSampleRate(m3u8Item.sample_rate);
        }

        if (m3u8Item.add_time > 0)
        {
            audioItem.add_time = m3u8Item.add_time;
        }

        if (m3u8Item.map > 0)
        {
            audioItem.map = $"{m3u8Item.map}";
        }

        // Set on every call, so a track matched to a rendition whose org is not 1 loses a previous
        // true value.
        audioItem.IsOrg = m3u8Item.org == 1;

        // The URL is stored only for multichannel or surround audio, judged from either the
        // rendition or the track. Format and channel were copied above, so the track-side tests
        // already see the rendition's values. For example, a rendition with channels = 6 always
        // passes.
        if (!string.IsNullOrWhiteSpace(m3u8Item.m3u8_url) &&
            (IsMultichannelM3u8Item(m3u8Item) || IsSurroundFormat(m3u8Item.format, m3u8Item.desc ?? m3u8Item.name) ||
             IsMultichannelAudioItem(audioItem) || IsSurroundFormat(audioItem.format, audioItem.description)))
        {
            audioItem.HlsM3u8Url = m3u8Item.m3u8_url;
        }
    }

    /// <summary>
    /// Only finds the rendition and changes nothing; the matchers run in order from most to least
    /// specific.
    /// </summary>
    public static M3U8Item ResolveM3u8Item(AudioInfoModel audioItem, QualityLstModel qualityLst)
    {
        if (audioItem == null)
        {
            return null;
        }

        var m3u8AudioList = GetM3u8AudioList(qualityLst);
        if (m3u8AudioList.Count == 0)
        {
            return null;
        }

        return MatchAudioWithM3u8Item(audioItem, m3u8AudioList)
               ?? MatchByMapId(audioItem, m3u8AudioList)
               ?? MatchByStructuralSignature(audioItem, m3u8AudioList);
    }

    /// <summary>
    /// Priority order is: stream track id from download_url, then map, then equal language, format,
    /// channel and description, then description alone. On success, exactly the matched object gets
    /// IsSelected = true and all others false. On failure the flags are left unchanged. audioList
    /// must not be null.
    /// </summary>
    public static bool TrySelectMatchingTrack(List<AudioInfoModel> audioList, AudioInfoModel target)
    {
        if (audioList.Count == 0 || target == null)
        {
            return false;
        }

        AudioInfoModel match = null;

        // download_url is an object; a boxed number or a numeric string both yield an id (see
        // TryGetStreamTrackId).
        if (TryGetStreamTrackId(target.download_url, out var targetAid))
        {
            match = audioList.FirstOrDefault(x => TryGetStreamTrackId(x.download_url, out var a) && a == targetAid);
        }

        if (match == null && !string.IsNullOrWhiteSpace(target.map))
        {
            match = audioList.FirstOrDefault(x =>
                string.Equals(x.map, target.map, StringComparison.OrdinalIgnoreCase));
        }

        if (match == null)
        {
            // LangEquals and StringEquals treat two blank values as equal. A target with all four
            // fields blank therefore matches the first track whose four fields are also blank.
            match = audioList.FirstOrDefault(x =>
                LangEquals(x.lang, target.lang)
                && StringEquals(x.format, target.format)
                && StringEquals(x.channel, target.channel)
                && StringEquals(x.description, target.description));
        }

        if (match == null && !string.IsNullOrWhiteSpace(target.description))
        {
            match = audioList.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.description) &&
                x.description.Equals(target.description, StringComparison.OrdinalIgnoreCase));
        }

        if (match == null)
        {
            return false;
        }

        foreach (var item in audioList)
        {
            item.IsSelected = ReferenceEquals(item, match);
        }

        return true;
    }

    /// <summary>
    /// Returns the stream track id of the built-in track that best matches target. Candidates are
    /// non-external tracks whose download_url yields an id. They are tried by map, then
    /// description, then normalized language, format and channel, then any surround track in the
    /// same language. aid is 0 whenever the result is false. builtinTracks must not be null.
    /// </summary>
    public static bool TryResolveBuiltinAid(AudioInfoModel target, IEnumerable<AudioInfoModel> builtinTracks, out int aid)
    {
        aid = 0;
        if (target == null)
        {
            return false;
        }

        var candidates = builtinTracks
            .Where(x => !x.IsExternalTrack && TryGetStreamTrackId(x.download_url, out _))
            .ToList();

        if (candidates.Count == 0)
        {
            return false;
        }

        AudioInfoModel match = null;

        if (!string.IsNullOrWhiteSpace(target.map))
        {
            match = candidates.FirstOrDefault(x => string.Equals(x.map, target.map, StringComparison.OrdinalIgnoreCase));
        }

        if (match == null && !string.IsNullOrWhiteSpace(target.description))
        {
            match = candidates.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.description) &&
                x.description.Equals(target.description, StringComparison.OrdinalIgnoreCase));
        }

        if (match == null)
        {
            // Normalizing both sides lets, for example, format "E-AC-3" with description "ec3 5.1"
            // meet format "eac3" with channel "5.1".
            match = candidates.FirstOrDefault(x =>
                LangEquals(x.lang, target.lang)
                && StringEquals(NormalizeFormat(x.format, x.description), NormalizeFormat(target.format, target.description))
                && StringEquals(NormalizeChannel(x.channel, x.description), NormalizeChannel(target.channel, target.description)));
        }

        // Last resort: a surround target accepts any surround codec in the same language. For
        // example, an eac3 target can resolve to a dts track.
        if (match == null && IsSurroundFormat(target.format, target.description))
        {
            match = candidates.FirstOrDefault(x =>
                LangEquals(x.lang, target.lang) && IsSurroundFormat(x.format, x.description));
        }

        if (match == null)
        {
            return false;
        }

        return TryGetStreamTrackId(match.download_url, out aid);
    }

    /// <summary>
    /// Collects the non-blank values of the configured priority entries in enumeration order,
    /// dropping case-insensitive repeats. If none remain, it uses CountryCode, or "en" when the
    /// settings or CountryCode are null. A blank CountryCode leaves the list empty.
    /// </summary>
    public static List<string> GetPlaybackAudioLanguagePriority()
    {
        var result = new List<string>();
        if (App.GlobalVariable.SettingConstant?.AudioDownloadLanguagePriority != null)
        {
            foreach (var kv in App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority)
            {
                if (string.IsNullOrWhiteSpace(kv.Value))
                {
                    continue;
                }

                if (!result.Contains(kv.Value, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(kv.Value);
                }
            }
        }

        if (result.Count == 0)
        {
            var fallback = App.GlobalVariable.SettingConstant?.CountryCode ?? "en";
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                result.Add(fallback);
            }
        }

        return result;
    }

    /// <summary>
    /// Walks the priority languages in order and stops at the first one any track matches. If no
    /// language matches, it chooses among all non-null tracks. Null or empty input returns null.
    /// </summary>
    public static AudioInfoModel PickDefaultAudioTrack(IEnumerable<AudioInfoModel> tracks)
    {
        var candidates = tracks?.Where(t => t != null).ToList() ?? new List<AudioInfoModel>();
        if (candidates.Count == 0)
        {
            return null;
        }

        foreach (var langCode in GetPlaybackAudioLanguagePriority())
        {
            var matches = candidates
                .Where(t => MatchesLanguageCode(t.lang, t.description, langCode))
                .ToList();

            if (matches.Count == 0)
            {
                continue;
            }

            return PickPreferredStereoTrack(matches);
        }

        return PickPreferredStereoTrack(candidates);
    }

    /// <summary>
    /// Orders tracks as common-codec stereo before surround or multichannel, then built-in before
    /// external, then by description ignoring case. OrderBy is stable, so full ties keep input
    /// order. First() needs a non-empty list; both callers guarantee one.
    /// </summary>
    private static AudioInfoModel PickPreferredStereoTrack(List<AudioInfoModel> matches)
    {
        return matches
            .OrderBy(t => ShouldPreferExternalHlsAudio(t) ? 1 : 0)
            .ThenBy(t => t.IsExternalTrack ? 1 : 0)
            .ThenBy(t => t.description ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .First();
    }

    /// <summary>
    /// First compares language codes through LangEquals. If that fails, it looks for known tags in
    /// the upper-cased label. For example, code "de" and label "Audio GER 5.1" match on "GER".
    /// Codes outside the list match on the upper-cased code as a substring, so "pt" matches any
    /// label containing "PT".
    /// </summary>
    public static bool MatchesLanguageCode(string trackLang, string trackLabel, string priorityCode)
    {
        if (string.IsNullOrWhiteSpace(priorityCode))
        {
            return false;
        }

        if (LangEquals(trackLang, priorityCode))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(trackLabel))
        {
            return false;
        }

        var label = trackLabel.ToUpperInvariant();

        return priorityCode.ToLowerInvariant() switch
        {
            "en" => label.Contains("ENG", StringComparison.Ordinal) || label.Contains("ENGLISH", StringComparison.Ordinal),
            "de" => label.Contains("GER", StringComparison.Ordinal) || label.Contains("DEUTSCH", StringComparison.Ordinal) || label.Contains("GERMAN", StringComparison.Ordinal),
            "fr" => label.Contains("FRE", StringComparison.Ordinal) || label.Contains("FRA", StringComparison.Ordinal) || label.Contains("FRENCH", StringComparison.Ordinal),
            "it" => label.Contains("ITA", StringComparison.Ordinal) || label.Contains("ITALIAN", StringComparison.Ordinal),
            "es" => label.Contains("SPA", StringComparison.Ordinal) || label.Contains("SPANISH", StringComparison.Ordinal),
            "ja" => label.Contains("JPN", StringComparison.Ordinal) || label.Contains("JAPANESE", StringComparison.Ordinal),
            "ko" => label.Contains("KOR", StringComparison.Ordinal) || label.Contains("KOREAN", StringComparison.Ordinal),
            "zh" or "zh-cn" => label.Contains("CHI", StringComparison.Ordinal) || label.Contains("CHN", StringComparison.Ordinal) || label.Contains("CHINESE", StringComparison.Ordinal),
            _ => label.Contains(priorityCode.ToUpperInvariant(), StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Boxed int, long and double are converted directly, truncating the fractional part (3.9
    /// becomes 3). Anything else is formatted as text and parsed, so "12" gives 12. Null gives
    /// false with id 0.
    /// </summary>
    private static bool TryGetStreamTrackId(object url, out int id)
    {
        id = 0;
        switch (url)
        {
            case int intValue:
                id = intValue;
                return true;
            case long longValue:
                id = (int)longValue;
                return true;
            case double doubleValue:
                id = (int)doubleValue;
                return true;
        }

        return url != null && int.TryParse($"{url}", out id);
    }

    /// <summary>
    /// A URL already stored on the track wins. Otherwise it runs the same matcher chain as
    /// ResolveM3u8Item and returns the rendition URL without writing it to the track.
    /// </summary>
    public static string ResolveM3u8Url(AudioInfoModel audioItem, QualityLstModel qualityLst)
    {
        if (audioItem == null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(audioItem.HlsM3u8Url))
        {
            return audioItem.HlsM3u8Url;
        }

        var m3u8AudioList = GetM3u8AudioList(qualityLst);
        if (m3u8AudioList.Count == 0)
        {
            return null;
        }

        var matched = MatchAudioWithM3u8Item(audioItem, m3u8AudioList)
                      ?? MatchByMapId(audioItem, m3u8AudioList)
                      ?? MatchByStructuralSignature(audioItem, m3u8AudioList);

        return matched?.m3u8_url;
    }

    /// <summary>
    /// Looks only at the format and channel fields; the description is ignored because null is
    /// passed as the fallback. Examples: "aac" with channel "5.1" gives false because the
    /// common-codec check comes first; a null format with "7.1" gives true.
    /// </summary>
    public static bool ShouldPreferExternalHlsAudio(AudioInfoModel audioItem)
    {
        if (audioItem == null)
        {
            return false;
        }

        var normalizedFormat = NormalizeFormat(audioItem.format, null);
        if (normalizedFormat is "aac" or "mp3" or "opus" or "flac")
        {
            return false;
        }

        if (IsSurroundFormat(audioItem.format, null))
        {
            return true;
        }

        var normalizedChannel = NormalizeChannel(audioItem.channel, null);
        return normalizedChannel is "5.1" or "5.0" or "6.1" or "7.1" or "4.0" or "3.0" or "quad";
    }

    /// <summary>
    /// Returns the digits after the first "audio_" in any letter case, for example "track AUDIO_12
    /// eng" gives "12", or null when absent.
    /// </summary>
    public static string ExtractMapFromDescription(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        var match = Regex.Match(description, @"audio_(\d+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Tracks are processed in list order. Each matched rendition is removed from the working list,
    /// so two tracks never receive the same rendition, and earlier tracks get first claim.
    /// audioTracks must not be null when renditions exist.
    /// </summary>
    public static void ApplyHlsMetadata(List<AudioInfoModel> audioTracks, QualityLstModel qualityLst)
    {
        var m3u8AudioList = GetM3u8AudioList(qualityLst);
        if (m3u8AudioList.Count == 0)
        {
            return;
        }

        foreach (var track in audioTracks)
        {
            var matched = MatchAudioWithM3u8Item(track, m3u8AudioList)
                          ?? MatchByMapId(track, m3u8AudioList)
                          ?? MatchByStructuralSignature(track, m3u8AudioList);

            if (matched == null)
            {
                continue;
            }

            EnhanceAudioInfoWithM3u8(track, matched);
            m3u8AudioList.Remove(matched);
        }
    }

    private static bool IsMultichannelM3u8Item(M3U8Item m3u8Item)
    {
        // More than two channels is enough on its own; otherwise the layout is read from the text
        // fields.
        if (m3u8Item.channels > 2)
        {
            return true;
        }

        var layout = NormalizeChannel(m3u8Item.channel_layout, m3u8Item.desc ?? m3u8Item.name, m3u8Item.channels);
        return layout is "5.1" or "5.0" or "6.1" or "7.1" or "4.0" or "3.0" or "quad";
    }

    private static bool IsMultichannelAudioItem(AudioInfoModel audioItem)
    {
        var layout = NormalizeChannel(audioItem.channel, audioItem.description);
        return layout is "5.1" or "5.0" or "6.1" or "7.1" or "4.0" or "3.0" or "quad";
    }

    /// <summary>
    /// Compares against the normalized format, so any text that NormalizeFormat maps to eac3, ac3
    /// or dts qualifies.
    /// </summary>
    private static bool IsSurroundFormat(string format, string fallback)
    {
        var normalized = NormalizeFormat(format, fallback);
        return normalized is "eac3" or "ac3" or "dts" or "atmos" or "truehd";
    }

    /// <summary>
    /// When both tracks carry a codec, they are compared on codec, language and description. When
    /// neither carries one, format and channel are compared as well. A track with a codec is never
    /// a duplicate of one without.
    /// </summary>
    private static bool IsDuplicateTrack(AudioInfoModel track, AudioInfoModel existing)
    {
        if (track.codec != null && existing.codec != null)
        {
            return track.codec == existing.codec
                   && LangEquals(track.lang, existing.lang)
                   && StringEquals(track.description, existing.description);
        }

        if (track.codec == null && existing.codec == null)
        {
            return StringEquals(track.format, existing.format)
                   && LangEquals(track.lang, existing.lang)
                   && StringEquals(track.description, existing.description)
                   && StringEquals(track.channel, existing.channel);
        }

        return false;
    }

    /// <summary>
    /// Matches in three ways, all case-insensitive and trimmed. The description can end with the
    /// rendition name. The name can occur last right after '_' or a space: "english_aac stereo"
    /// with name "aac" finds index 8, preceded by '_'. Or the description with parentheses removed
    /// can end with the rendition quality.
    /// </summary>
    private static bool IsSameAudio(AudioInfoModel audioItem, M3U8Item m3u8)
    {
        if (!string.IsNullOrWhiteSpace(audioItem.description) && !string.IsNullOrWhiteSpace(m3u8.name))
        {
            var audioDesc = audioItem.description.ToLowerInvariant().Trim();
            var m3u8Name = m3u8.name.ToLowerInvariant().Trim();

            if (audioDesc.EndsWith(m3u8Name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (m3u8Name.Length > 0 && audioDesc.Contains(m3u8Name))
            {
                var index = audioDesc.LastIndexOf(m3u8Name, StringComparison.Ordinal);
                if (index >= 0)
                {
                    var afterEnd = index + m3u8Name.Length;
                    if (afterEnd == audioDesc.Length || (index > 0 && (audioDesc[index - 1] == '_' || audioDesc[index - 1] == ' ')))
                    {
                        return true;
                    }
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(audioItem.description) && !string.IsNullOrWhiteSpace(m3u8.quality))
        {
            // Removing parentheses turns "Track (HQ)" into "track hq", which ends with a quality
            // of "HQ".
            var audioDescOnly = Regex.Replace(audioItem.description, @"[()]", string.Empty).ToLowerInvariant().Trim();
            var m3u8QualityOnly = m3u8.quality.ToLowerInvariant().Trim();
            if (audioDescOnly.EndsWith(m3u8QualityOnly, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Narrows to renditions whose format equals the requested one, then to those whose name ends
    /// the description. One name match is returned directly. Otherwise the highest-bitrate
    /// rendition is taken from the name matches, or from all format matches when there are none.
    /// Returns null when no rendition has the format.
    /// </summary>
    private static M3U8Item SelectByFormatAndName(List<M3U8Item> candidates, string desc, string format)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        var byFormat = candidates.Where(x => string.Equals(x.format, format, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byFormat.Count == 0)
        {
            return null;
        }

        var nameMatches = byFormat
            .Where(x => !string.IsNullOrWhiteSpace(x.name) && desc.EndsWith(x.name, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (nameMatches.Count == 1)
        {
            return nameMatches[0];
        }

        return (nameMatches.Count > 0 ? nameMatches : byFormat).OrderByDescending(ParseBitrateValue).FirstOrDefault();
    }

    /// <summary>
    /// Reads the first number in the text and ignores units. "128 kb/s" gives 128. "1.5 Mb/s"
    /// captures "1.5", which int.TryParse rejects, so it gives 0. Missing or unparsable values sort
    /// last.
    /// </summary>
    private static int ParseBitrateValue(M3U8Item item)
    {
        if (string.IsNullOrWhiteSpace(item.bitrate))
        {
            return 0;
        }

        var match = Regex.Match(item.bitrate, @"(\d+(?:\.\d+)?)");
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    /// <summary>
    /// Text that already has a unit only loses its spaces: "128 kb/s" becomes "128kb/s". A bare
    /// integer below 1024 gets a KB/s suffix, so "640" becomes "640.0KB/s". From 1024 upward it is
    /// divided by 1024, so "1536" becomes "1.5MB/s".
    /// </summary>
    private static string FormatBitrate(string bitrate)
    {
        var lower = bitrate.ToLowerInvariant();
        if (lower.Contains("kb/s") || lower.Contains("mb/s") || lower.Contains("kbps") || lower.Contains("mbps"))
        {
            return bitrate.Replace(" ", string.Empty);
        }

        if (int.TryParse(bitrate, out var number) && number > 0)
        {
            if (number < 1024)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:F1}KB/s", number);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:F1}MB/s", number / 1024.0);
        }

        // Mixed text uses its first whole number; a decimal capture fails int.TryParse and falls
        // through to space removal.
        var match = Regex.Match(bitrate, @"(\d+(?:\.\d+)?)");
        if (match.Success && int.TryParse(match.Groups[1].Value, out var parsed) && parsed > 0)
        {
            if (parsed < 1024)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:F1}KB/s", parsed);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:F1}MB/s", parsed / 1024.0);
        }

        return bitrate.Replace(" ", string.Empty);
    }

    /// <summary>
    /// Strips Hz and kHz suffixes in any case, then treats values of 1000 or more as Hz and divides
    /// them by 1000. "48000" gives 48, while "48 kHz" stays "48".
    /// </summary>
    private static string FormatSampleRate(string sampleRate)
    {
        var sanitized = sampleRate.Replace("KHz", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("kHz", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Hz", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();

        if (double.TryParse(sanitized, NumberStyles.Float, CultureInfo.InvariantCulture, out var khz))
        {
            return khz >= 1000 ? $"{khz / 1000}" : sanitized;
        }

        var match = Regex.Match(sampleRate, @"(\d+(?:\.\d+)?)");
        if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed >= 1000 ? $"{parsed / 1000}" : match.Groups[1].Value;
        }

        return sanitized;
    }

    /// <summary>
    /// Maps a format to a short codec name and returns an empty string when nothing is recognized.
    /// Callers treat the empty string as unknown, which does not rule out a match. The format field
    /// is checked first; the fallback text is scanned only for eac3, aac, ac3 and dts.
    /// </summary>
    private static string NormalizeFormat(string format, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(format))
        {
            var lower = format.Trim().ToLowerInvariant();
            // eac3 and ec3 are tested before ac3 because "eac3" contains "ac3" and would otherwise
            // normalize to plain ac3.
            if (lower.Contains("eac3") || lower.Contains("ec3"))
            {
                return "eac3";
            }

            if (lower.Contains("aac"))
            {
                return "aac";
            }

            if (lower.Contains("ac3"))
            {
                return "ac3";
            }

            if (lower.Contains("dts"))
            {
                return "dts";
            }

            // Reached only for formats that contain no codec tested above, such as flac, opus, mp3
            // or atmos, which are returned unchanged.
            if (lower is "eac3" or "flac" or "opus" or "aac" or "ac3" or "dts" or "mp3" or "atmos")
            {
                return lower;
            }
        }

        var fallbackText = fallback ?? string.Empty;
        if (fallbackText.Contains("eac3", StringComparison.OrdinalIgnoreCase) ||
            fallbackText.Contains("ec3", StringComparison.OrdinalIgnoreCase))
        {
            return "eac3";
        }

        if (fallbackText.Contains("aac", StringComparison.OrdinalIgnoreCase))
        {
            return "aac";
        }

        if (fallbackText.Contains("ac3", StringComparison.OrdinalIgnoreCase))
        {
            return "ac3";
        }

        if (fallbackText.Contains("dts", StringComparison.OrdinalIgnoreCase))
        {
            return "dts";
        }

        return string.Empty;
    }

    /// <summary>
    /// Searches the combined channel and fallback text and returns the first layout found, checking
    /// larger layouts first; "eac3 5.1" gives "5.1". The comma form "3,0" is also accepted. A
    /// channel count of 2 yields stereo only when no layout text matched.
    /// </summary>
    private static string NormalizeChannel(string channel, string fallback, int channels = 0)
    {
        var source = (channel ?? string.Empty) + " " + (fallback ?? string.Empty);
        if (source.Contains("7.1", StringComparison.OrdinalIgnoreCase)) return "7.1";
        if (source.Contains("6.1", StringComparison.OrdinalIgnoreCase)) return "6.1";
        if (source.Contains("5.1", StringComparison.OrdinalIgnoreCase)) return "5.1";
        if (source.Contains("5.0", StringComparison.OrdinalIgnoreCase)) return "5.0";
        if (source.Contains("4.0", StringComparison.OrdinalIgnoreCase)) return "4.0";
        if (source.Contains("3.0", StringComparison.OrdinalIgnoreCase) || source.Contains("3,0", StringComparison.OrdinalIgnoreCase)) return "3.0";
        if (source.Contains("mono", StringComparison.OrdinalIgnoreCase)) return "mono";
        if (source.Contains("quad", StringComparison.OrdinalIgnoreCase)) return "quad";
        if (source.Contains("stereo", StringComparison.OrdinalIgnoreCase) || channels == 2) return "stereo";
        return string.Empty;
    }

    /// <summary>
    /// Unlike LangEquals, a blank language on either side counts as compatible, so unlabelled
    /// renditions are not excluded.
    /// </summary>
    private static bool LangCompatible(string trackLang, string itemLang)
    {
        if (string.IsNullOrWhiteSpace(trackLang) || string.IsNullOrWhiteSpace(itemLang))
        {
            return true;
        }

        return LangEquals(trackLang, itemLang);
    }

    /// <summary>
    /// Case-insensitive. Two blanks are equal; one blank side is unequal. The groups en/eng/english
    /// and zh/chi/zho/cmn are treated as aliases.
    /// </summary>
    private static bool LangEquals(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        var l = left.ToLowerInvariant();
        var r = right.ToLowerInvariant();
        if (l == r)
        {
            return true;
        }

        if ((l == "en" || l == "eng" || l == "english") && (r == "en" || r == "eng" || r == "english"))
        {
            return true;
        }

        if ((l == "zh" || l == "chi" || l == "zho" || l == "cmn") && (r == "zh" || r == "chi" || r == "zho" || r == "cmn"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Two blank values are equal and one blank value is unequal; otherwise comparison is ordinal
    /// and ignores case.
    /// </summary>
    private static bool StringEquals(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
               left.Equals(right, StringComparison.OrdinalIgnoreCase);
    }
}
