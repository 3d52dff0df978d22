/*
 * Stores a per-show episode filter, holding year mode and the chosen year, in a JSON file under
 * the roaming folder, keyed by the show's tid as a string. It also decides whether a saved year
 * filter still fits the show being opened. Reads and writes share one lock and load the whole file
 * each time; a read error yields null and a save error is swallowed. An episode's year comes from
 * its release timestamp, falling back to the first 19xx or 20xx year in its release text.
 */
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace DalroTia.Resources.Helper;

internal static class TvEpisodeFilterStore
{
    private static readonly object Sync = new();
    private static readonly Regex YearInText = new(
        @"\b((?:19|20)\d{2})\b", RegexOptions.Compiled);

    private static string FilePath => Path.Combine(
        App.GlobalVariable.RoamingPath,
        "TVEpisodeFilter.json");

    public static TvEpisodeFilterRecord TryGet(int tid)
    {
        // Non-positive tids are never stored, so they return null without touching the file.
        if (tid <= 0)
        {
            return null;
        }
        lock (Sync)
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }
                var dic = JsonConvert.DeserializeObject<Dictionary<string, TvEpisodeFilterRecord>>(
                    File.ReadAllText(FilePath));
                return dic != null && dic.TryGetValue(tid.ToString(), out var record) ? record : null;
            }
            catch
            {
                return null;
            }
        }
    }

    public static void Save(int tid, bool isYearMode, int year)
    {
        if (tid <= 0)
        {
            return;
        }
        lock (Sync)
        {
            try
            {
                // Read-modify-write of the whole file, so entries for other shows are kept. A file
                // that deserializes to null starts a fresh dictionary, while one that fails to
                // parse aborts the save.
                var dic = new Dictionary<string, TvEpisodeFilterRecord>();
                if (File.Exists(FilePath))
                {
                    dic = JsonConvert.DeserializeObject<Dictionary<string, TvEpisodeFilterRecord>>(
                        File.ReadAllText(FilePath)) ?? new Dictionary<string, TvEpisodeFilterRecord>();
                }
                // Year is stored as 0 when year mode is off, and the readers below treat 0 as no
                // year.
                dic[tid.ToString()] = new TvEpisodeFilterRecord
                {
                    IsYearMode = isYearMode,
                    Year = isYearMode ? year : 0,
                };
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(dic));
            }
            catch
            {
            }
        }
    }

    public static int? TryGetCachedYear(int tid)
    {
        var record = TryGet(tid);
        // Null unless year mode is on and a nonzero year was saved.
        return record?.IsYearMode == true && record.Year != 0 ? record.Year : null;
    }

    public static int? TryResolveEpisodeYear(EpisodeItem episode)
    {
        if (episode is null)
        {
            return null;
        }
        // The timestamp is read as UTC seconds; an out-of-range value throws and falls through to
        // the release text.
        if (episode.released_timestamp > 0)
        {
            try
            {
                return DateTimeOffset.FromUnixTimeSeconds(episode.released_timestamp)
                    .UtcDateTime.Year;
            }
            catch
            {
            }
        }
        if (!string.IsNullOrWhiteSpace(episode.released))
        {
            // Takes the first standalone four-digit year from 1900 to 2099, e.g. "Aired
            // 2019-05-03" gives 2019.
            var m = YearInText.Match(episode.released);
            if (m.Success && int.TryParse(m.Groups[1].Value, out var y))
            {
                return y;
            }
        }
        return null;
    }

    /// <summary>
    /// Apply a saved episode year filter only when this show supports years.
    /// </summary>
    public static bool ShouldApplyYearFilter(
        TvEpisodeFilterRecord saved,
        IList<int> years,
        EpisodeItem currentEpisode)
    {
        // Requires year mode, a saved year, and that year among the show's available years; with
        // no current episode that is enough. A saved -1 matches only an episode whose year cannot
        // be resolved, and any other year must equal the episode's year, e.g. saved 2019 rejects
        // an episode from 2020.
        if (saved is null || !saved.IsYearMode || saved.Year == 0)
        {
            return false;
        }
        if (years == null || !years.Contains(saved.Year))
        {
            return false;
        }
        if (currentEpisode is null)
        {
            return true;
        }
        var episodeYear = TryResolveEpisodeYear(currentEpisode);
        if (episodeYear is null)
        {
            return saved.Year == -1;
        }
        if (saved.Year == -1)
        {
            return false;
        }
        return episodeYear.Value == saved.Year;
    }
}

internal class TvEpisodeFilterRecord
{
    public bool IsYearMode { get; set; }
    public int Year { get; set; }
}
