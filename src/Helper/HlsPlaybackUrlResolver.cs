/*
 * Downloads an HLS master playlist, parses its audio renditions and variant rows, and writes a
 * reduced master to a temp file. The reduced master keeps every audio rendition that has a URI
 * plus one chosen variant. ResolveAsync drives the flow: FetchTextAsync downloads the text, and
 * ParseMaster turns it into StreamInf and MediaInfo records with URLs resolved against the master
 * URL. PickVariant then chooses one row, FindPreferredAudio and ResolveVariantAudioGroup decide
 * which rendition is DEFAULT and which group the variant points to, and BuildSyntheticMaster
 * renders the text. Fetch and write failures, and playlists without a usable variant, return the
 * upstream URL instead of a synthesized file. The other public helpers list a master's audio
 * tracks, turn a language priority into a PreferredAudioSpec, and delete the temp file; the class
 * keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// Prepares HLS master playlists for LibVLC playback.
    ///
    /// Some dynamic masters declare all audio renditions at the top level
    /// (#EXT-X-MEDIA:TYPE=AUDIO,... ,URI="…") and reference them from each variant
    /// through AUDIO="group". The resolver fetches such a master, picks one variant,
    /// and writes a rewritten copy to a temp file that contains every audio rendition
    /// carrying a URI (with at most one DEFAULT=YES per group, preferring the requested one)
    /// followed by the single selected variant row.
    /// </summary>
    internal static class HlsPlaybackUrlResolver
    {
        /// <summary>
        /// Result of ResolveAsync. When IsSynthesized is false, only PlayUrl, IsSynthesized and
        /// Description are set, and PlayUrl is the upstream URL. When it is true, PlayUrl and
        /// TempMasterPath hold the same local path and the remaining properties describe the
        /// written file.
        /// </summary>
        public sealed class ResolvedPlayback
        {
            /// <summary>URL to pass to LibVLC Media(...).</summary>
            public string PlayUrl { get; init; } = string.Empty;

            /// <summary>Path to a temp rewritten master.m3u8, if synthesized.</summary>
            public string? TempMasterPath { get; init; }

            /// <summary>True when we replaced the upstream master URL.</summary>
            public bool IsSynthesized { get; init; }

            /// <summary>Short description for logging / diagnostics.</summary>
            public string Description { get; init; } = string.Empty;

            /// <summary>Original upstream master URL.</summary>
            public string? SourceMasterUrl { get; init; }

            /// <summary>Selected variant's AUDIO GROUP-ID when synthesized (e.g. "aud-0"). null when not synthesized.</summary>
            public string? VariantAudioGroup { get; init; }

            /// <summary>
            /// All audio renditions with a URI declared at the master level, when synthesized.
            /// </summary>
            public IReadOnlyList<MasterAudioTrack> MasterAudios { get; init; } = Array.Empty<MasterAudioTrack>();

            /// <summary>Selected variant's CODECS attribute (e.g. "hvc1.1.6.L123.b0,ec-3"). null when unknown.</summary>
            public string? VariantCodecs { get; init; }

            public override string ToString() => Description;
        }

        /// <summary>Audio rendition declared in a master playlist.</summary>
        public sealed class MasterAudioTrack
        {
            /// <summary>
            /// ToMasterAudioTracks is only given renditions that have a URI, so this holds the
            /// rendition URL as resolved against the master URL.
            /// </summary>
            public string Uri { get; init; } = string.Empty;
            public string? Name { get; init; }
            public string? GroupId { get; init; }
            public string? Language { get; init; }
            public string? Channels { get; init; }
        }

        /// <summary>Which audio rendition of the master the player wants.</summary>
        public sealed class PreferredAudioSpec
        {
            /// <summary>Exact rendition URI from a previous ResolvedPlayback.MasterAudios entry.</summary>
            public string? Url { get; init; }

            /// <summary>Optional "audio_{map}" fallback matched against the rendition URI.</summary>
            public int Map { get; init; }

            /// <summary>Optional Name fallback.</summary>
            public string? Name { get; init; }
        }

        /// <summary>
        /// One #EXT-X-STREAM-INF row together with the URL line that follows it; the numeric fields
        /// stay 0 when their attribute is missing or cannot be parsed.
        /// </summary>
        private sealed class StreamInf
        {
            public long Bandwidth;
            public string? Codecs;
            public int ResolutionWidth;
            public int ResolutionHeight;
            public string? AudioGroupId;
            public string? Url;
        }

        /// <summary>
        /// One #EXT-X-MEDIA entry; ParseMaster only creates these for TYPE=AUDIO, and Uri has
        /// already been resolved against the master URL.
        /// </summary>
        private sealed class MediaInfo
        {
            public string? Type;
            public string? GroupId;
            public string? Name;
            public string? Language;
            public string? Channels;
            public bool Default;
            public bool AutoSelect;
            public string? Uri;
        }

        /// <summary>
        /// Resolve a master URL without an audio preference. Network failures fall back to the original URL.
        /// </summary>
        public static Task<ResolvedPlayback> ResolveAsync(string masterUrl)
        {
            return ResolveAsync(masterUrl, preferredAudio: null);
        }

        /// <summary>
        /// Resolve a master URL, optionally marking a specific audio rendition as DEFAULT.
        /// When no preference is supplied the master's own DEFAULT flags are kept.
        /// </summary>
        public static async Task<ResolvedPlayback> ResolveAsync(string masterUrl, PreferredAudioSpec? preferredAudio)
        {
            string master;
            try
            {
                // Any exception here, including the 15-second timeout and non-success status
                // codes, yields the upstream URL so playback can still be tried directly.
                master = await FetchTextAsync(masterUrl).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new ResolvedPlayback
                {
                    PlayUrl = masterUrl,
                    IsSynthesized = false,
                    Description = $"Fetch failed, fallback original. Reason={ex.Message}",
                };
            }

            // A media playlist has no STREAM-INF rows, so there is nothing to rewrite and the URL
            // is passed through.
            if (!master.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
            {
                return new ResolvedPlayback
                {
                    PlayUrl = masterUrl,
                    IsSynthesized = false,
                    Description = "Not a master playlist, use original url",
                };
            }

            ParseMaster(master, masterUrl, out var variants, out var audios);

            // Reached when STREAM-INF tags exist but none is followed by a URL line; PickVariant
            // needs at least one entry.
            if (variants.Count == 0)
            {
                return new ResolvedPlayback
                {
                    PlayUrl = masterUrl,
                    IsSynthesized = false,
                    Description = "Master has no variants, use original url",
                };
            }

            var variant = PickVariant(variants, masterUrl);

            // Keep only audio renditions that carry a URI.
            var effectiveAudios = audios
                .Where(a => !string.IsNullOrEmpty(a.Uri))
                .ToList();

            // Null when no preference was given or nothing matches; BuildSyntheticMaster then
            // keeps the master's own DEFAULT flags.
            MediaInfo? preferred = FindPreferredAudio(effectiveAudios, preferredAudio);
            // A preferred rendition pulls the variant to its own group. Example: the variant says
            // AUDIO="aud-0" but the chosen track sits in "aud-1", so the synthetic variant row is
            // written with AUDIO="aud-1" and the player looks for the default there.
            var wantedGroupId = preferred?.GroupId ?? variant.AudioGroupId;
            var variantAudioGroup = ResolveVariantAudioGroup(wantedGroupId, effectiveAudios);

            var synthetic = BuildSyntheticMaster(variant, effectiveAudios, variantAudioGroup, preferred);

            string tempPath;
            try
            {
                var dir = Path.GetTempPath();
                // The GUID name keeps concurrent resolutions from overwriting each other. The file
                // is not removed here, so the caller owns it through TempMasterPath and
                // TryDeleteTempFile.
                tempPath = Path.Combine(dir, $"mbpro_hls_{Guid.NewGuid():N}.m3u8");
                // UTF-8 without a byte order mark, so the file's first bytes are the #EXTM3U tag.
                await File.WriteAllTextAsync(tempPath, synthetic, new UTF8Encoding(false)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new ResolvedPlayback
                {
                    PlayUrl = masterUrl,
                    IsSynthesized = false,
                    Description = $"Write synthetic master failed, fallback. Reason={ex.Message}",
                };
            }

            // A height of 0 means RESOLUTION was missing or not in WxH form.
            var variantDesc = variant.ResolutionHeight > 0
                ? $"{variant.ResolutionWidth}x{variant.ResolutionHeight}"
                : "unknown";
            var audioList = effectiveAudios.Count > 0
                ? $"{effectiveAudios.Count} tracks: " + string.Join(" / ", effectiveAudios.Select(a => a.Name ?? a.Language ?? a.GroupId ?? "audio"))
                : "none";

            // PlayUrl is a local file path here. The variant and rendition URLs written inside the
            // file were resolved against the upstream master URL in ParseMaster, so the player
            // does not read them relative to the temp directory.
            return new ResolvedPlayback
            {
                PlayUrl = tempPath,
                TempMasterPath = tempPath,
                IsSynthesized = true,
                SourceMasterUrl = masterUrl,
                VariantAudioGroup = variantAudioGroup,
                VariantCodecs = variant.Codecs,
                MasterAudios = ToMasterAudioTracks(effectiveAudios),
                Description = $"Synthesized master at {tempPath}. " +
                              $"Variant={variantDesc} BW={variant.Bandwidth} Codecs={variant.Codecs ?? "?"} " +
                              $"VariantAudioGroup={variantAudioGroup ?? "none"} Audio=[{audioList}]",
            };
        }

        /// <summary>Parse audio renditions from a remote master without rewriting it.</summary>
        public static async Task<IReadOnlyList<MasterAudioTrack>> ParseMasterAudiosAsync(string masterUrl)
        {
            // An empty list covers both a failed fetch and a master with no audio rendition that
            // carries a URI.
            try
            {
                var master = await FetchTextAsync(masterUrl).ConfigureAwait(false);
                if (!master.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
                    return Array.Empty<MasterAudioTrack>();

                ParseMaster(master, masterUrl, out _, out var audios);
                // Uses the same URI filter as ResolveAsync, so for the same playlist content these
                // entries line up with MasterAudios of a synthesized result.
                var effective = audios.Where(a => !string.IsNullOrEmpty(a.Uri)).ToList();
                return ToMasterAudioTracks(effective);
            }
            catch
            {
                return Array.Empty<MasterAudioTrack>();
            }
        }

        /// <summary>
        /// Copies the internal records into the public type; Type, Default and AutoSelect are not
        /// carried over.
        /// </summary>
        private static IReadOnlyList<MasterAudioTrack> ToMasterAudioTracks(IEnumerable<MediaInfo> audios)
        {
            return audios.Select(a => new MasterAudioTrack
            {
                Uri = a.Uri ?? string.Empty,
                Name = a.Name,
                GroupId = a.GroupId,
                Language = a.Language,
                Channels = a.Channels,
            }).ToList();
        }

        /// <summary>
        /// Chooses the AUDIO group for the synthetic variant row. Example: a wanted "aud-2" with
        /// renditions only in "aud-0" and "aud-1" returns "aud-0", the group of the first listed
        /// rendition that has a GROUP-ID. The result is null when the list is empty or no rendition
        /// has a group.
        /// </summary>
        private static string? ResolveVariantAudioGroup(string? wantedGroupId, List<MediaInfo> audios)
        {
            if (audios.Count == 0) return null;

            if (!string.IsNullOrEmpty(wantedGroupId) &&
                audios.Any(a => string.Equals(a.GroupId, wantedGroupId, StringComparison.Ordinal)))
                return wantedGroupId;

            // fall back to the first group that carries audio renditions.
            return audios.Select(a => a.GroupId).FirstOrDefault(g => !string.IsNullOrEmpty(g));
        }

        /// <summary>
        /// Does nothing for a null or empty path. A missing file or an I/O error is ignored, so it
        /// can be called more than once for the same path.
        /// </summary>
        public static void TryDeleteTempFile(string? path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// URI of the track with exactly the preferred URL, else of the first track matching the
        /// preference; null when none matches.
        /// </summary>
        public static string? FindMasterAudioUri(IReadOnlyList<MasterAudioTrack>? audios, PreferredAudioSpec preferredAudio)
        {
            // The exact URL comparison ignores case. When it finds nothing, MatchesPreferredAudio
            // also tries last-path-segment, audio_{Map} and Name matches, in list order.
            if (audios == null || audios.Count == 0 || preferredAudio == null) return null;
            var hit = audios.FirstOrDefault(a => string.Equals(a.Uri, preferredAudio.Url, StringComparison.OrdinalIgnoreCase))
                ?? audios.FirstOrDefault(a => MatchesPreferredAudio(a.Uri, a.Name, preferredAudio));
            return hit?.Uri;
        }

        /// <summary>
        /// Pick a track for the first language code (in priority order) that matches any track,
        /// preferring non-surround tracks, then fewer channels, then by name.
        /// </summary>
        public static PreferredAudioSpec? PickPreferredAudioByLanguagePriority(
            IReadOnlyList<MasterAudioTrack>? audios,
            IEnumerable<string> languagePriority)
        {
            if (audios == null || audios.Count == 0) return null;

            // Codes are tried strictly in the given order, and a later code is only considered
            // when no track matches any earlier one; blank codes are skipped.
            foreach (var code in languagePriority)
            {
                if (string.IsNullOrWhiteSpace(code)) continue;

                var matched = audios
                    .Where(a => HlsAudioTrackMatcher.MatchesLanguageCode(a.Language, a.Name, code))
                    .ToList();
                if (matched.Count == 0) continue;

                // Example: two English tracks with CHANNELS "6" and "2" give the "2" track,
                // because six channels counts as surround. Between two stereo tracks the name
                // decides. Unknown channel counts sort as 99, after any parsed count below that.
                var track = matched
                    .OrderBy(a => IsSurroundMasterTrack(a) ? 1 : 0)
                    .ThenBy(a =>
                    {
                        var ch = ParseChannelCount(a.Channels);
                        return ch > 0 ? ch : 99;
                    })
                    .ThenBy(a => a.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .First();

                // Only Url and Name are set, so Map stays 0 and the audio_{Map} heuristic is not
                // used for this spec.
                return new PreferredAudioSpec
                {
                    Url = track.Uri,
                    Name = track.Name,
                };
            }

            return null;
        }

        /// <summary>
        /// A track counts as surround when its URI contains eac3, ec3 or atmos in any case, or when
        /// its channel count is above 2.
        /// </summary>
        private static bool IsSurroundMasterTrack(MasterAudioTrack track)
        {
            var uri = track.Uri ?? string.Empty;
            if (uri.Contains("eac3", StringComparison.OrdinalIgnoreCase) ||
                uri.Contains("ec3", StringComparison.OrdinalIgnoreCase) ||
                uri.Contains("atmos", StringComparison.OrdinalIgnoreCase))
                return true;
            var ch = ParseChannelCount(track.Channels);
            return ch > 2;
        }

        /// <summary>
        /// Turns a CHANNELS value into a count, with 0 meaning unknown. A plain integer is used as
        /// is; otherwise layout labels are mapped by substring, e.g. "5.1" gives 6 and "Stereo"
        /// gives 2.
        /// </summary>
        private static int ParseChannelCount(string? channels)
        {
            if (string.IsNullOrWhiteSpace(channels)) return 0;
            if (int.TryParse(channels, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return n;
            var t = channels.Trim().ToLowerInvariant();
            if (t.Contains("7.1")) return 8;
            if (t.Contains("6.1")) return 7;
            if (t.Contains("5.1")) return 6;
            if (t.Contains("stereo") || t == "2") return 2;
            if (t.Contains("mono") || t == "1") return 1;
            return 0;
        }

        /// <summary>
        /// Creates and disposes its own handler and client on each call, follows redirects and
        /// gives up after 15 seconds.
        /// </summary>
        private static async Task<string> FetchTextAsync(string url)
        {
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
            };
            using var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15),
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(App.GlobalVariable.UserAgent);
            client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.apple.mpegurl, application/x-mpegURL, */*");

            using var response = await client.GetAsync(url).ConfigureAwait(false);
            // Non-success status codes throw here, and the callers turn that into their fallback
            // results.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Single pass over the lines: MEDIA tags become MediaInfo entries, and each STREAM-INF tag
        /// waits in pendingVariant until the next non-tag line supplies its URL.
        /// </summary>
        private static void ParseMaster(string text, string baseUrl, out List<StreamInf> variants, out List<MediaInfo> audios)
        {
            variants = new List<StreamInf>();
            audios = new List<MediaInfo>();

            // Splitting on LF alone still handles CRLF files, because Trim removes the trailing
            // carriage return.
            var lines = text.Split('\n');
            StreamInf? pendingVariant = null;

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;

                if (line.StartsWith("#EXT-X-MEDIA:", StringComparison.OrdinalIgnoreCase))
                {
                    var attrs = ParseAttributes(line.Substring("#EXT-X-MEDIA:".Length));
                    var type = Attr(attrs, "TYPE") ?? string.Empty;
                    // Renditions of any TYPE other than AUDIO are skipped and never reach the
                    // synthetic master.
                    if (!string.Equals(type, "AUDIO", StringComparison.OrdinalIgnoreCase))
                        continue;

                    audios.Add(new MediaInfo
                    {
                        Type = type,
                        GroupId = Attr(attrs, "GROUP-ID"),
                        Name = Attr(attrs, "NAME"),
                        Language = Attr(attrs, "LANGUAGE"),
                        Channels = Attr(attrs, "CHANNELS"),
                        Default = string.Equals(Attr(attrs, "DEFAULT"), "YES", StringComparison.OrdinalIgnoreCase),
                        AutoSelect = string.Equals(Attr(attrs, "AUTOSELECT"), "YES", StringComparison.OrdinalIgnoreCase),
                        Uri = ResolveUrl(baseUrl, Attr(attrs, "URI")),
                    });
                    continue;
                }

                if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase))
                {
                    var attrs = ParseAttributes(line.Substring("#EXT-X-STREAM-INF:".Length));
                    // A second STREAM-INF before any URL line replaces the pending one, so only
                    // the last tag before a URL counts.
                    pendingVariant = new StreamInf
                    {
                        Bandwidth = ParseLong(Attr(attrs, "BANDWIDTH"), 0),
                        Codecs = Attr(attrs, "CODECS"),
                        AudioGroupId = Attr(attrs, "AUDIO"),
                    };

                    var res = Attr(attrs, "RESOLUTION");
                    if (!string.IsNullOrEmpty(res))
                    {
                        // Only plain WxH such as 1280x720 is accepted; anything else leaves both
                        // dimensions at 0.
                        var m = Regex.Match(res, @"^(\d+)x(\d+)$", RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            pendingVariant.ResolutionWidth = int.Parse(m.Groups[1].Value);
                            pendingVariant.ResolutionHeight = int.Parse(m.Groups[2].Value);
                        }
                    }
                    continue;
                }

                // Other tag lines between a STREAM-INF and its URL are passed over, and a URL line
                // with no pending tag is ignored.
                if (!line.StartsWith("#", StringComparison.Ordinal) && pendingVariant != null)
                {
                    pendingVariant.Url = ResolveUrl(baseUrl, line);
                    if (!string.IsNullOrEmpty(pendingVariant.Url))
                    {
                        variants.Add(pendingVariant);
                    }
                    pendingVariant = null;
                }
            }
        }

        /// <summary>
        /// Pick a variant by the "quality" query param when present;
        /// otherwise highest resolution, then highest bandwidth.
        /// </summary>
        private static StreamInf PickVariant(List<StreamInf> variants, string masterUrl)
        {
            // Example with variants 1080p at 6 Mbit/s, 720p at 3 and 4 Mbit/s, and 480p:
            // quality=720 picks the 4 Mbit/s 720p row. For quality=900 nothing matches exactly;
            // 1080 and 720 are both 180 away, so the 6 Mbit/s 1080p row wins on bandwidth.
            var targetHeight = TryGetQualityHeight(masterUrl);
            if (targetHeight.HasValue)
            {
                // exact height match first, then closest height, tie-break by bandwidth
                var exact = variants
                    .Where(v => v.ResolutionHeight == targetHeight.Value)
                    .OrderByDescending(v => v.Bandwidth)
                    .FirstOrDefault();
                if (exact != null) return exact;

                var closest = variants
                    .Where(v => v.ResolutionHeight > 0)
                    .OrderBy(v => Math.Abs(v.ResolutionHeight - targetHeight.Value))
                    .ThenByDescending(v => v.Bandwidth)
                    .FirstOrDefault();
                // When no variant has a known height, the quality hint is dropped and the default
                // ordering below applies.
                if (closest != null) return closest;
            }

            // The list is not empty here, because ResolveAsync returns earlier when no variants
            // were parsed.
            return variants
                .OrderByDescending(v => v.ResolutionHeight)
                .ThenByDescending(v => v.Bandwidth)
                .First();
        }

        /// <summary>
        /// Try match the caller-requested MediaInfo (by URI exact / audio_N in URI / NAME fallback).
        /// When no rendition matches, return null so the master's own DEFAULT flags are kept.
        /// </summary>
        private static MediaInfo? FindPreferredAudio(List<MediaInfo> audios, PreferredAudioSpec? preferredAudio)
        {
            if (preferredAudio == null || audios.Count == 0) return null;

            // An exact URL match is tried across all renditions first, so a URL taken from
            // MasterAudios wins even when a Map or Name would pick an earlier rendition.
            return audios.FirstOrDefault(a => string.Equals(a.Uri, preferredAudio.Url, StringComparison.OrdinalIgnoreCase))
                ?? audios.FirstOrDefault(a => MatchesPreferredAudio(a.Uri, a.Name, preferredAudio));
        }

        private static bool MatchesPreferredAudio(string? uri, string? name, PreferredAudioSpec preferredAudio)
        {
            if (string.IsNullOrEmpty(uri)) return false;

            // UriEquals also treats two URLs as equal when their last path segments match,
            // ignoring query and fragment.
            if (!string.IsNullOrWhiteSpace(preferredAudio.Url) && UriEquals(uri, preferredAudio.Url))
                return true;

            // A Map of 0 means no map was given.
            if (preferredAudio.Map > 0)
            {
                // heuristic for structured HLS names like /audio_0/index_eng.m3u8
                if (uri.Contains($"audio_{preferredAudio.Map}", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // Name matching needs both names to be present and ignores case.
            if (!string.IsNullOrWhiteSpace(preferredAudio.Name) && !string.IsNullOrWhiteSpace(name) &&
                string.Equals(name, preferredAudio.Name, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        private static bool UriEquals(string left, string right)
        {
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(NormalizeAudioUrlKey(left), NormalizeAudioUrlKey(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Last path segment (index_*.m3u8) without query or fragment.</summary>
        private static string NormalizeAudioUrlKey(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            // Example: a URL ending in /audio_0/index_eng.m3u8?t=1 gives index_eng.m3u8, so URLs
            // that differ only in folders or query compare equal in UriEquals.
            var trimmed = url.Split('?', '#')[0];
            var slash = trimmed.LastIndexOf('/');
            return slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        }

        private static string BuildSyntheticMaster(StreamInf variant, List<MediaInfo> audios, string? variantAudioGroup, MediaInfo? preferredAudio)
        {
            var sb = new StringBuilder();
            sb.Append("#EXTM3U\n");
            sb.Append("#EXT-X-VERSION:7\n");
            sb.Append("#EXT-X-INDEPENDENT-SEGMENTS\n");

            // Emit every audio rendition; the preferred one (or the master's DEFAULT) is marked DEFAULT=YES.
            var seenDefault = new Dictionary<string, bool>(StringComparer.Ordinal);
            // seenDefault records, per GROUP-ID, whether a DEFAULT=YES line was already written;
            // renditions without a GROUP-ID share the "aud" group.
            foreach (var a in audios)
            {
                if (string.IsNullOrEmpty(a.Uri)) continue;
                var gid = string.IsNullOrEmpty(a.GroupId) ? "aud" : a.GroupId!;
                // With a preference, only that exact MediaInfo instance can be default, so every
                // other rendition is written DEFAULT=NO; without one, the master's flags are
                // reused. Example without a preference: two DEFAULT=YES renditions in "aud-0" keep
                // YES on the first and get NO on the second.
                var isDefault = preferredAudio != null ? ReferenceEquals(a, preferredAudio) : a.Default;
                // never leave more than one DEFAULT=YES rendition inside a GROUP-ID
                if (isDefault)
                {
                    if (seenDefault.TryGetValue(gid, out var seenThisGroup) && seenThisGroup)
                    {
                        isDefault = false;
                    }
                    else
                    {
                        seenDefault[gid] = true;
                    }
                }
                // AUTOSELECT is YES whenever the rendition is the default or was AUTOSELECT=YES in
                // the master; both branches give that result.
                var autoSelect = preferredAudio != null ? (isDefault || a.AutoSelect) : (a.AutoSelect || isDefault);

                sb.Append("#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"").Append(EscapeAttr(gid)).Append('"');
                // NAME is written for every rendition and falls back to the language, then to
                // "audio".
                sb.Append(",NAME=\"").Append(EscapeAttr(a.Name ?? a.Language ?? "audio")).Append('"');
                if (!string.IsNullOrEmpty(a.Language))
                {
                    sb.Append(",LANGUAGE=\"").Append(EscapeAttr(a.Language!)).Append('"');
                }
                if (!string.IsNullOrEmpty(a.Channels))
                {
                    sb.Append(",CHANNELS=\"").Append(EscapeAttr(a.Channels!)).Append('"');
                }
                sb.Append(",DEFAULT=").Append(isDefault ? "YES" : "NO");
                sb.Append(",AUTOSELECT=").Append(autoSelect ? "YES" : "NO");
                sb.Append(",URI=\"").Append(a.Uri).Append("\"\n");
            }

            // BANDWIDTH is required on every STREAM-INF row, so 5,000,000 is written when the
            // master gave none or an unparsable value.
            sb.Append("#EXT-X-STREAM-INF:BANDWIDTH=").Append(variant.Bandwidth > 0 ? variant.Bandwidth : 5_000_000);
            if (!string.IsNullOrEmpty(variant.Codecs))
            {
                sb.Append(",CODECS=\"").Append(EscapeAttr(variant.Codecs!)).Append('"');
            }
            if (variant.ResolutionWidth > 0 && variant.ResolutionHeight > 0)
            {
                sb.Append(",RESOLUTION=").Append(variant.ResolutionWidth).Append('x').Append(variant.ResolutionHeight);
            }
            // Point the variant at the resolved audio group, when there is one.
            if (!string.IsNullOrEmpty(variantAudioGroup))
            {
                // Left out when ResolveVariantAudioGroup returned null, which leaves the variant
                // with no linked audio group.
                sb.Append(",AUDIO=\"").Append(EscapeAttr(variantAudioGroup!)).Append('"');
            }
            sb.Append('\n');

            // The URL line has to follow the STREAM-INF tag directly, as ParseMaster also expects
            // when reading.
            sb.Append(variant.Url).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Read "quality" query param (e.g. ?quality=720 or quality=1080p) from a URL.
        /// </summary>
        private static int? TryGetQualityHeight(string url)
        {
            try
            {
                // A relative or malformed URL makes the Uri constructor throw, which ends in null.
                var uri = new Uri(url);
                var query = uri.Query;
                if (string.IsNullOrEmpty(query)) return null;

                // [?&] makes the name start at a parameter boundary, so videoquality=720 is not
                // read. quality=1080p gives 1080, and digits too large for an int give null.
                var m = Regex.Match(query, @"[?&]quality=(\d+)p?", RegexOptions.IgnoreCase);
                if (m.Success && int.TryParse(m.Groups[1].Value, out var h)) return h;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Example: a base ending in /a/master.m3u8 with rel v/index.m3u8 gives the same folder
        /// plus v/index.m3u8, while rel /x.m3u8 replaces the whole path. When the base cannot be
        /// parsed, rel is returned unchanged and may stay relative.
        /// </summary>
        private static string? ResolveUrl(string baseUrl, string? rel)
        {
            if (string.IsNullOrEmpty(rel)) return null;
            if (rel.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                rel.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return rel;
            }
            try
            {
                return new Uri(new Uri(baseUrl), rel).ToString();
            }
            catch
            {
                return rel;
            }
        }

        private static long ParseLong(string? s, long fallback)
        {
            // Used for BANDWIDTH; a missing or non-numeric value gives the fallback.
            return long.TryParse(s, out var v) ? v : fallback;
        }

        private static string? Attr(Dictionary<string, string> attrs, string key)
        {
            // The lookup ignores case, because ParseAttributes builds the map with
            // OrdinalIgnoreCase.
            return attrs.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>
        /// Strips double quotes, which a quoted HLS attribute value cannot contain, so a written
        /// value cannot close its quotes early.
        /// </summary>
        private static string EscapeAttr(string s) => s.Replace("\"", "");

        /// <summary>
        /// RFC 8216 simplified parser: comma separated key=value attributes, values may be quoted.
        /// </summary>
        private static Dictionary<string, string> ParseAttributes(string input)
        {
            // Keys compare without case, and a repeated key keeps its last value.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            int n = input.Length;
            while (i < n)
            {
                while (i < n && (input[i] == ',' || char.IsWhiteSpace(input[i]))) i++;
                if (i >= n) break;

                int keyStart = i;
                while (i < n && input[i] != '=') i++;
                // A trailing fragment with no '=' ends parsing; pairs read before it are kept.
                if (i >= n) break;
                var key = input.Substring(keyStart, i - keyStart).Trim();
                i++;

                string val;
                // Quoted values run to the next quote, so commas inside them survive. Example:
                // BANDWIDTH=5000000,CODECS="avc1.64001f,mp4a.40.2",RESOLUTION=1280x720 yields
                // three entries, with CODECS holding both codecs.
                if (i < n && input[i] == '"')
                {
                    i++;
                    int valStart = i;
                    while (i < n && input[i] != '"') i++;
                    val = input.Substring(valStart, i - valStart);
                    // An unterminated quote takes the rest of the input as the value.
                    if (i < n) i++;
                }
                else
                {
                    int valStart = i;
                    while (i < n && input[i] != ',') i++;
                    // Unquoted values end at the next comma and are trimmed; quoted values keep
                    // their spaces.
                    val = input.Substring(valStart, i - valStart).Trim();
                }
                map[key] = val;
            }
            return map;
        }
    }
}
