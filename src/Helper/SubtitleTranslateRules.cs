/*
 * Decides when subtitle translation may start or should run automatically, and finds an earlier
 * translation that can be reused instead of translating again. A process-wide flag allows one
 * translation to run at a time: TryBeginTranslate claims it, and EndTranslate or
 * ResetTranslateSession releases it. Translations recorded with RememberTranslation are kept in a
 * locked in-memory list keyed by source sid and normalized language group. FindReusableTranslation
 * merges that list with matching items from a supplied list and returns the newest. Every language
 * comparison goes through NormalizeLanguageGroupName, so labels that differ only by a trailing
 * number count as the same language.
 */
using DalroTia.Resources.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace DalroTia.Resources.Helper;

public static class SubtitleTranslateRules
{
    /// <summary>
    /// 0 when no translation is running and 1 while one is; it is only changed through Interlocked,
    /// so concurrent callers see a single winner.
    /// </summary>
    private static int _activeTranslate;
    public const string VipRequiredTitle = "Notes";
    public const string VipRequiredMessage = "Translation is only for VIP users";
    /// <summary>
    /// Guards every read and write of Remembered, which is a plain List shared across threads.
    /// </summary>
    private static readonly object SessionLock = new();
    /// <summary>
    /// Translations made in the current session, with at most one entry per source sid and language
    /// group, because RememberTranslation removes any matching entry before adding.
    /// </summary>
    private static readonly List<RememberedTranslation> Remembered = new();
    /// <summary>
    /// Matches trailing whitespace followed by digits, so "English 2" normalizes to "English" and
    /// falls in the same group.
    /// </summary>
    private static readonly Regex OverflowLanguageSuffix =
        new(@"\s+\d+$", RegexOptions.Compiled);
    /// <summary>
    /// Translated-file signature: the source SRT stem followed immediately by a
    /// '.'-prefixed sid (e.g. zh -> zh.1423473). Distinct source stems never
    /// collide on that prefix ("zh.100" vs "en.100" can never be the same string).
    /// </summary>
    private static readonly Regex DerivedSidSuffix =
        new(@"^\.\d+$", RegexOptions.Compiled);

    public static bool CanStartTranslate(bool isTranslating)
    {
        return !isTranslating;
    }

    /// <summary>
    /// Blocks unless isvip is exactly 1; null and every other value block.
    /// </summary>
    public static bool ShouldBlockTranslate(int? isvip)
    {
        return isvip != 1;
    }

    public static bool ShouldBlockTranslate()
    {
        // With no user info the flag is null, so translation is blocked.
        return ShouldBlockTranslate(App.GlobalVariable.UserInfo?.isvip);
    }

    public static bool TryBeginTranslate()
    {
        // Atomically swaps 0 to 1 and returns true only for the caller that made the swap; later
        // callers get false until the flag is set back to 0.
        return Interlocked.CompareExchange(ref _activeTranslate, 1, 0) == 0;
    }

    public static void EndTranslate()
    {
        // Sets the flag to 0 without checking which caller claimed it.
        Interlocked.Exchange(ref _activeTranslate, 0);
    }

    /// <summary>
    /// Clears both the running flag and every remembered translation, so FindReusableTranslation
    /// then draws candidates only from the items passed to it.
    /// </summary>
    public static void ResetTranslateSession()
    {
        Interlocked.Exchange(ref _activeTranslate, 0);
        lock (SessionLock)
        {
            Remembered.Clear();
        }
    }

    public static void RememberTranslation(int sourceSid, string targetLanguage, SubtitleItemModel item)
    {
        // Nothing is stored for a non-positive sid or a null item.
        if (sourceSid <= 0 || item is null)
        {
            return;
        }
        // The target label is used first and the item's own language is the fallback; with
        // neither, there is no key and nothing is stored.
        var key = NormalizeLanguageGroupName(targetLanguage);
        if (string.IsNullOrWhiteSpace(key))
        {
            key = NormalizeLanguageGroupName(item.language);
        }
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }
        lock (SessionLock)
        {
            // Replaces instead of appending: an older translation of the same source stored as
            // "French" is dropped when "French 2" arrives.
            Remembered.RemoveAll(x => x.SourceSid == sourceSid && IsSameLanguageGroup(x.LanguageKey, key));
            Remembered.Add(new RememberedTranslation(sourceSid, key, item));
        }
    }

    public static bool ShouldTranslateOnLanguagePicked(bool isSelecting, string currentTo, string selectedKey)
    {
        // True only while the user is actively picking and the picked language is in a different
        // group from the current target, so picking the same group again does not retranslate.
        if (!isSelecting || string.IsNullOrWhiteSpace(selectedKey))
        {
            return false;
        }
        return !IsSameLanguageGroup(selectedKey, currentTo);
    }

    public static bool IsTranslatedSubtitle(string orgFilePath, string orgLanguage = null)
    {
        // A subtitle counts as translated when it carries either an original file path or an
        // original language.
        return !string.IsNullOrWhiteSpace(orgFilePath) || !string.IsNullOrWhiteSpace(orgLanguage);
    }

    public static int ResolveSourceSid(int itemSid, int orgSid, bool alreadyTranslated)
    {
        // For a translated subtitle the source is its original; a non-positive orgSid becomes 0,
        // which RememberTranslation and ShouldAutoTranslateOnOpen treat as having no source.
        if (alreadyTranslated)
        {
            return orgSid <= 0 ? 0 : orgSid;
        }
        return itemSid;
    }

    public static string ResolveSourceLang(string itemLang, string orgLang, bool alreadyTranslated)
    {
        // A blank original value falls back to the item's own value, even for a translated
        // subtitle; ResolveSourceLanguageName below follows the same rule.
        return alreadyTranslated && !string.IsNullOrWhiteSpace(orgLang) ? orgLang : itemLang;
    }

    public static string ResolveSourceLanguageName(string itemLanguage, string orgLanguage, bool alreadyTranslated)
    {
        return alreadyTranslated && !string.IsNullOrWhiteSpace(orgLanguage) ? orgLanguage : itemLanguage;
    }

    public static string ResolveInitialTargetLanguage(bool alreadyTranslated, string currentLanguage, string preferredLanguage)
    {
        // A translated subtitle keeps its current language as the initial target; otherwise, or
        // when that language is blank, the preferred language is used.
        return alreadyTranslated && !string.IsNullOrWhiteSpace(currentLanguage)
            ? currentLanguage
            : preferredLanguage;
    }

    public static bool ShouldAutoTranslateOnOpen(
        string sourceLanguage,
        string targetLanguage,
        int sid = 1,
        bool alreadyTranslated = false)
    {
        // Skips subtitles that are already translations, have no valid sid, or have a blank
        // language on either side; otherwise it translates only across groups, so "English" to
        // "English 2" is skipped.
        if (alreadyTranslated || sid <= 0 || string.IsNullOrWhiteSpace(sourceLanguage) || string.IsNullOrWhiteSpace(targetLanguage))
        {
            return false;
        }
        return !IsSameLanguageGroup(sourceLanguage, targetLanguage);
    }

    public static bool ShouldInsertTranslatedSubtitle(bool existsInList)
    {
        return !existsInList;
    }

    public static bool IsSamePlaybackTarget(
        int mediaId,
        int episodeId,
        int season,
        int episodeNumber,
        int otherMediaId,
        int otherEpisodeId,
        int otherSeason,
        int otherEpisodeNumber)
    {
        // Different media never match. When both episode ids are positive they decide alone;
        // otherwise season and episode number decide, e.g. ids 0 and 57 with S1E3 on both sides
        // count as the same target.
        if (mediaId != otherMediaId)
        {
            return false;
        }

        if (episodeId > 0 && otherEpisodeId > 0)
        {
            return episodeId == otherEpisodeId;
        }

        return season == otherSeason && episodeNumber == otherEpisodeNumber;
    }

    public static bool ShouldClearDisplayedSubtitleOnPlaybackChange(
        int currentMediaId,
        int currentEpisodeId,
        int currentSeason,
        int currentEpisodeNumber,
        int nextMediaId,
        int nextEpisodeId,
        int nextSeason,
        int nextEpisodeNumber)
    {
        return !IsSamePlaybackTarget(
            currentMediaId,
            currentEpisodeId,
            currentSeason,
            currentEpisodeNumber,
            nextMediaId,
            nextEpisodeId,
            nextSeason,
            nextEpisodeNumber);
    }

    public static bool ShouldApplyBackgroundTranslatedSubtitle(
        int startedMediaId,
        int startedEpisodeId,
        int startedSeason,
        int startedEpisodeNumber,
        int currentMediaId,
        int currentEpisodeId,
        int currentSeason,
        int currentEpisodeNumber)
    {
        // A background translation is applied only if playback still points at the same target it
        // started for.
        return IsSamePlaybackTarget(
            startedMediaId,
            startedEpisodeId,
            startedSeason,
            startedEpisodeNumber,
            currentMediaId,
            currentEpisodeId,
            currentSeason,
            currentEpisodeNumber);
    }

    public static bool ShouldClearDisplayedSubtitleWhenNothingSelected(bool foundSelectableSubtitle)
    {
        return !foundSelectableSubtitle;
    }

    public static bool IsSameLanguageGroup(string left, string right)
    {
        // Blank input normalizes to empty and never matches, not even another blank; the
        // comparison ignores case.
        var normalizedLeft = NormalizeLanguageGroupName(left);
        var normalizedRight = NormalizeLanguageGroupName(right);
        return !string.IsNullOrEmpty(normalizedLeft) &&
               string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeLanguageGroupName(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return string.Empty;
        }
        // Trims before stripping, so " English 2 " becomes "English".
        return OverflowLanguageSuffix.Replace(language.Trim(), "");
    }

    public static SubtitleItemModel FindReusableTranslation(
        IEnumerable<SubtitleItemModel> items,
        int sourceSid,
        string sourceFileName,
        string targetLanguage,
        string targetLangCode)
    {
        // Candidates come from two sources: remembered translations for this sid and language
        // group, and list items that pass IsReusableTranslation. Returns null when neither source
        // yields anything.
        var candidates = new List<SubtitleItemModel>();
        // The lock is held only while the remembered entries are copied out.
        lock (SessionLock)
        {
            foreach (var remembered in Remembered)
            {
                if (remembered.SourceSid == sourceSid &&
                    IsSameLanguageGroup(remembered.LanguageKey, targetLanguage) &&
                    remembered.Item is not null)
                {
                    candidates.Add(remembered.Item);
                }
            }
        }

        if (items is not null)
        {
            foreach (var item in items)
            {
                if (item is null)
                {
                    continue;
                }
                if (!IsReusableTranslation(item, sourceSid, sourceFileName, targetLanguage, targetLangCode))
                {
                    continue;
                }
                candidates.Add(item);
            }
        }

        // The newest add_time wins and the larger sid breaks ties: add_time 100 with sid 5 loses
        // to add_time 100 with sid 9, and add_time 120 with sid 1 beats both.
        SubtitleItemModel best = null;
        foreach (var candidate in candidates)
        {
            if (best is null ||
                candidate.add_time > best.add_time ||
                (candidate.add_time == best.add_time && candidate.sid > best.sid))
            {
                best = candidate;
            }
        }
        return best;
    }

    private static bool IsReusableTranslation(
        SubtitleItemModel item,
        int sourceSid,
        string sourceFileName,
        string targetLanguage,
        string targetLangCode)
    {
        // An item is never its own translation. After the language check, a matching original sid
        // is enough; failing that, the file name must be derived from the source name.
        if (item.sid > 0 && item.sid == sourceSid)
        {
            return false;
        }

        if (!MatchesTargetLanguage(item, targetLanguage, targetLangCode))
        {
            return false;
        }

        if (sourceSid > 0)
        {
            var orgSid = item.org_subtitle?.sid ?? 0;
            if (orgSid == sourceSid)
            {
                return true;
            }
        }

        return IsDerivedTranslatedFileName(sourceFileName, item.file_name);
    }

    private static bool MatchesTargetLanguage(SubtitleItemModel item, string targetLanguage, string targetLangCode)
    {
        // A matching language code wins first, with zh-cn and zh-tw case-normalized on both sides;
        // otherwise the display-language groups are compared.
        if (!string.IsNullOrWhiteSpace(targetLangCode) && !string.IsNullOrWhiteSpace(item.lang) &&
            string.Equals(NormalizeLangCode(item.lang), NormalizeLangCode(targetLangCode), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return IsSameLanguageGroup(item.language, targetLanguage);
    }

    public static bool IsDerivedTranslatedFileName(string sourceFileName, string translatedFileName)
    {
        // Example: "zh.srt" and "zh.1423473.srt" give stems "zh" and "zh.1423473", and the
        // remainder ".1423473" matches; "zh2.srt" leaves the remainder "2" and is rejected.
        var source = FileStem(sourceFileName);
        var translated = FileStem(translatedFileName);
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(translated) ||
            string.Equals(source, translated, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Translations are named "<source-stem>.<sid><ext>" (e.g. "zh.1423473").
        // Require the stem prefix AND a '.'-prefixed sid suffix so two episodes
        // with the same sid never collide.
        if (!translated.StartsWith(source, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var suffix = translated[source.Length..];
        return DerivedSidSuffix.IsMatch(suffix);
    }

    private static string FileStem(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }
        // GetFileName drops any directory first, so a full path and a bare name yield the same
        // stem.
        return Path.GetFileNameWithoutExtension(Path.GetFileName(fileName.Trim()));
    }

    private static string NormalizeLangCode(string lang)
    {
        if (string.IsNullOrWhiteSpace(lang))
        {
            return string.Empty;
        }
        // Only the two Chinese variants are rewritten; other codes come back unchanged, and the
        // caller's OrdinalIgnoreCase comparison handles their case.
        return lang.ToLowerInvariant() switch
        {
            "zh-cn" => "zh-CN",
            "zh-tw" => "zh-TW",
            _ => lang,
        };
    }

    /// <summary>
    /// One remembered translation: the source sid, the normalized language-group key and the
    /// resulting subtitle.
    /// </summary>
    private readonly record struct RememberedTranslation(int SourceSid, string LanguageKey, SubtitleItemModel Item);
}
