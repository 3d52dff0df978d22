/*
 * Turns audio tracks reported by three kinds of player object (PlayerTrackInfo, LibVLCSharp
 * MediaTrack and Flyleaf AudioStream) into AudioInfoModel menu rows with normalized language,
 * format, channel, bitrate and sample-rate labels. AppendMpvSurroundHlsAudioOptions then moves
 * external rows to the end of the list and adds surround HLS entries from the M3U8 list, pairing
 * each with an existing external row by URL, quality file name or format plus language.
 * DeduplicateAudioTracks keeps the first row of each duplicate group, using a key that depends on
 * Engine and on whether codec is set. IsSameAudio and the static helpers compare rows, URLs and
 * language codes, and the conversions read the shared VideoInfo member for the file name, date and
 * HLS flag.
 */
using FlyleafLib.MediaFramework.MediaStream;
using ImTools;
using DalroTia.Resources.Models;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal partial class PlayerViewModel : BindableBase
    {
        /// <summary>
        /// mpv 已在打开时合并命名音轨；这里把未匹配的 HLS 条目以外挂 URL 的形式补进菜单（与 PotPlayer 下拉列表一致），避免二次走 loadfile 打断/清空副轨、或外挂轨在 Player 切换后丢失变灰。
        /// </summary>
        private void AppendMpvSurroundHlsAudioOptions(List<AudioInfoModel> tracks, List<M3U8Item> m3u8AudioList, HashSet<M3U8Item> consumed)
        {
            // mpv 合并完成后，把外挂 HLS 放在列表最后；内嵌 MKV 等仍在前部
            var externalsSorted = tracks.Where(x => x.IsExternalTrack).ToList();
            // External rows are pulled out first so that embedded tracks stay at the front; each
            // one comes back later, either merged into a paired HLS row or appended unchanged at
            // the end.
            tracks.RemoveAll(x => x.IsExternalTrack);

            foreach (var m3u8 in m3u8AudioList)
            {
                // Entries with no URL, and entries already in the consumed set, are skipped, so
                // each M3U8 item yields at most one row.
                if (!string.IsNullOrWhiteSpace(m3u8.m3u8_url) && !consumed.Contains(m3u8))
                {
                    // 声道数 > 2、format 为 surround 格式名（如 ac3/eac3/dts）或 channel_layout 含 5.1/6.1/7.1 时才补进菜单
                    bool isSurround = !(m3u8.channels <= 2 && !IsSurroundFormatName(m3u8.format));
                    // A stereo-reported entry still qualifies when its layout text names 5.1, 6.1
                    // or 7.1, for example channels 2, "aac", "5.1(side)"; a null layout makes each
                    // test false.
                    if (isSurround || m3u8.channel_layout?.Contains("5.1") == true
                        || m3u8.channel_layout?.Contains("6.1") == true
                        || m3u8.channel_layout?.Contains("7.1") == true)
                    {
                        // Missing values get defaults: language "und", channel "5.1" when the
                        // layout is blank, and the description falls back from name to desc.
                        var row = new AudioInfoModel
                        {
                            lang = !string.IsNullOrWhiteSpace(m3u8.lang) ? m3u8.lang : "und",
                            format = m3u8.format ?? string.Empty,
                            channel = !string.IsNullOrWhiteSpace(m3u8.channel_layout) ? m3u8.channel_layout : "5.1",
                            download_url = m3u8.m3u8_url,
                            description = m3u8.name ?? m3u8.desc,
                            video_file_name = VideoInfo?.filename,
                            add_time = VideoInfo?.dateline ?? 0,
                            vip_only = m3u8.vip_only
                        };
                        EnhanceAudioInfoWithM3U8(row, m3u8);
                        // 所选清晰度单条 HLS URL 与 mpv 内置副轨 ExternalUrl 一致时用 mpv 行（避免两行）；
                        // 否则再按 quality 文件名、format + 语言依次匹配。
                        var accompanyExternalMatch = externalsSorted.FirstOrDefault(e => HlsAudioUrlEquals(e.ExternalUrl, m3u8.m3u8_url));
                        if (accompanyExternalMatch == null)
                        {
                            // Second tier, only when quality is set: the external URL contains
                            // "{quality}.m3u8", so quality "perf_2160p" matches
                            // ".../audio_perf_2160p.m3u8".
                            accompanyExternalMatch = string.IsNullOrWhiteSpace(m3u8.quality)
                                ? null
                                : externalsSorted.FirstOrDefault(e =>
                                    e.ExternalUrl?.IndexOf(m3u8.quality + ".m3u8", StringComparison.OrdinalIgnoreCase) >= 0);
                            if (accompanyExternalMatch == null)
                            {
                                // Last tier: same format ignoring case, plus a prefix-tolerant
                                // language match, so "en" pairs with "eng".
                                accompanyExternalMatch = externalsSorted.FirstOrDefault(e =>
                                    string.Equals(e.format, row.format, StringComparison.OrdinalIgnoreCase)
                                    && HlsLangEquals(e.lang, row.lang));
                            }
                        }
                        if (accompanyExternalMatch is { } mpvRow)
                        {
                            // Removing the paired row stops it from pairing with a later M3U8
                            // entry and from being appended again at the end.
                            externalsSorted.Remove(mpvRow);
                            // The merged row keeps the M3U8 metadata but takes the playback id,
                            // external URL and selection state of the existing row, so selecting
                            // it switches to the track that is already loaded.
                            row.download_url = mpvRow.download_url;
                            row.IsExternalTrack = true;
                            row.ExternalUrl = mpvRow.ExternalUrl;
                            row.IsSelected = mpvRow.IsSelected;
                        }
                        // Unpaired entries are added as well, keeping the M3U8 URL as
                        // download_url.
                        tracks.Add(row);
                    }
                }
            }

            // 未配对的外挂 HLS（如画质 URL 与 M3U8 条目不一致）仍补进菜单
            tracks.AddRange(externalsSorted);
        }

        /// <summary>format 字段为 surround 格式名（如 ac3/eac3/dts）时返回 true</summary>
        private static bool IsSurroundFormatName(string? format)
        {
            // Null or blank formats are not surround.
            if (string.IsNullOrWhiteSpace(format)) return false;
            var f = format.Trim().ToLowerInvariant();
            // "ac3" and "ac-3" must match the whole trimmed value; the other names match as
            // substrings, so "eac3-joc" and "dts-hd ma" are both true.
            return f.Contains("eac3") || f.Contains("ec3")
                || f == "ac3" || f == "ac-3"
                || f.Contains("dts") || f.Contains("truehd") || f.Contains("atmos");
        }

        /// <summary>同一条 HLS：路径相同且 quality 相同（query 顺序无关）；避免 perf_1081p 误配到 perf_2160p 行。</summary>
        private static bool HlsAudioUrlEquals(string? left, string? right)
        {
            // Returns the raw, still-escaped quality parameter, or an empty string when the query
            // has none.
            static string QualityOf(string? query)
            {
                var m = Regex.Match(query ?? "", @"[?&]quality=([^&]+)", RegexOptions.IgnoreCase);
                return m.Success ? m.Groups[1].Value : string.Empty;
            }

            // A blank URL on either side never counts as a match.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            // Identical strings match at once, ignoring case, without being parsed.
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
            try
            {
                // The Uri constructor throws on relative or malformed strings; the catch below
                // turns that into "not equal".
                var u1 = new Uri(left);
                var u2 = new Uri(right);
                // Paths must match before the query is looked at; host and scheme are not
                // compared.
                if (!string.Equals(u1.AbsolutePath, u2.AbsolutePath, StringComparison.OrdinalIgnoreCase))
                    return false;
                // Only the quality parameter is compared, so "a.m3u8?x=1&quality=perf_2160p"
                // equals "a.m3u8?quality=perf_2160p&x=2", while perf_1081p against perf_2160p is
                // false; two URLs with no quality parameter compare equal.
                return string.Equals(QualityOf(u1.Query), QualityOf(u2.Query), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 从「当前清晰度 VideoInfo.url」解析 quality，例如 perf_1081p、perf_2160p；
        /// m3u8 若是整套仅音/画 HLS，则文件名为 <c>{perf}/audio_perf_2160p.m3u8</c>，需解析路径段 <c>audio_xxx</c>。
        /// </summary>
        private static string ExtractQualityTokenFromUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            // The query parameter takes precedence and is unescaped, unlike QualityOf in
            // HlsAudioUrlEquals.
            var m = Regex.Match(url, @"[?&]quality=([^&]+)", RegexOptions.IgnoreCase);
            if (m.Success)
                return Uri.UnescapeDataString(m.Groups[1].Value);
            // Fallback: the file name before ".m3u8" when it starts with "audio_", so
            // ".../audio_perf_2160p.m3u8" yields "audio_perf_2160p"; otherwise the result is
            // empty.
            m = Regex.Match(url, @"/(audio_[^/?#]+)\.m3u8", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// A null language is treated as "und" on either side.
        /// </summary>
        private static bool HlsLangEquals(string? left, string? right)
        {
            var l = (left ?? "und").Trim().ToLowerInvariant();
            var r = (right ?? "und").Trim().ToLowerInvariant();
            if (l == r) return true;
            // Codes of two or more characters match when one is a prefix of the other, so "en"
            // equals "eng" but "e" never matches "eng".
            return l.Length >= 2 && r.Length >= 2 && (l.StartsWith(r) || r.StartsWith(l));
        }

        /// <summary>
        /// Unrecognized media types return an empty AudioInfoModel with no fields set.
        /// </summary>
        private AudioInfoModel MediaToAudioModel(object media)
        {
            var audioInfo = new AudioInfoModel();
            if (media is PlayerTrackInfo audioTrack)
            {
                string? audioDescription = audioTrack.Title;
                string codecName = audioTrack.Codec ?? string.Empty;
                // Channel counts map to labels: 1 mono, 2 stereo, 6 5.1, 8 7.1, any other positive
                // count stays as the number, and 0 gives an empty label.
                string channelCount = audioTrack.Channels > 0 ? $"{audioTrack.Channels}" : string.Empty;
                if (audioTrack.Channels == 1) channelCount = "mono";
                else if (audioTrack.Channels == 2) channelCount = "stereo";
                else if (audioTrack.Channels == 6) channelCount = "5.1";
                else if (audioTrack.Channels == 8) channelCount = "7.1";
                // 优先使用 channel_layout 派生可读声道标签（涵盖 7.1/6.1 等大声道轨）
                if (!string.IsNullOrWhiteSpace(audioTrack.ChannelLayout))
                {
                    // The layout overrides the count, with 7.1 tested before 6.1 and 5.1; a layout
                    // that matches none of these leaves the count-based label.
                    var layout = audioTrack.ChannelLayout.Trim().ToLowerInvariant();
                    if (layout.Contains("7.1")) channelCount = "7.1";
                    else if (layout.Contains("6.1")) channelCount = "6.1";
                    else if (layout.Contains("5.1")) channelCount = "5.1";
                    else if (layout.Contains("5.0")) channelCount = "5.0";
                    else if (layout.Contains("stereo") || layout == "2") channelCount = "stereo";
                    else if (layout.Contains("mono") || layout == "1") channelCount = "mono";
                }
                if (string.IsNullOrWhiteSpace(audioDescription))
                {
                    // A missing title is built from the non-blank parts: codec "ac3", 2 channels,
                    // layout "5.1(side)" gives "ac3 5.1 5.1(side)".
                    audioDescription = string.Join(" ", new[] { codecName, channelCount, audioTrack.ChannelLayout }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
                }
                // Bitrate of 1048576 or more shows as MB/s, otherwise as KB/s, for example 640000
                // gives "625.0KB/s". Frequency is the integer kHz, so 44100 gives "44" and
                // anything under 1000 gives empty. codec is the string hash of the lowercased
                // codec name, which in .NET Core varies between process runs, so it is only
                // comparable within one session.
                audioInfo = new AudioInfoModel
                {
                    IsOrg = audioDescription?.ToUpper().Contains("(ORG)") ?? false,
                    // 语言为空时标记为 und
                    lang = !string.IsNullOrWhiteSpace(audioTrack.Language) ? audioTrack.Language : "und",
                    format = codecName,
                    channel = channelCount,
                    bitstream = audioTrack.Bitrate > 0
                        ? (audioTrack.Bitrate >= 1024 * 1024
                            ? string.Format(CultureInfo.InvariantCulture, "{0:F1}MB/s", audioTrack.Bitrate / 1024.0 / 1024.0)
                            : string.Format(CultureInfo.InvariantCulture, "{0:F1}KB/s", audioTrack.Bitrate / 1024.0))
                        : string.Empty,
                    frequency = audioTrack.SampleRate / 1000 > 0 ? $"{audioTrack.SampleRate / 1000}" : string.Empty,
                    download_url = audioTrack.Id,
                    video_file_name = VideoInfo?.filename,
                    description = audioDescription,
                    codec = !string.IsNullOrWhiteSpace(codecName) ? codecName.ToLowerInvariant().GetHashCode() : (int?)null,
                    IsExternalTrack = audioTrack.IsExternal,
                    ExternalUrl = audioTrack.ExternalUrl,
                    IsSelected = audioTrack.IsSelected
                };

                // 从声道布局/codec 提升更干净的格式名与声道标签
                // 用于菜单展示 + checkbox 匹配，比如 codec=ac3, channels=2, channel_layout=5.1(side) 时提升为 ac3 / 5.1
                var lowerAll = $"{audioDescription} {codecName} {audioTrack.ChannelLayout}".ToLowerInvariant();
                // The E-AC-3 spellings are tested before "ac3" because "eac3" also contains "ac3".
                if (lowerAll.Contains("eac3") || lowerAll.Contains("ec-3") || lowerAll.Contains("e-ac-3"))
                    audioInfo.format = "eac3";
                else if (lowerAll.Contains("truehd")) audioInfo.format = "truehd";
                else if (lowerAll.Contains("dts")) audioInfo.format = "dts";
                else if (lowerAll.Contains("ac3") || lowerAll.Contains("ac-3")) audioInfo.format = "ac3";
                else if (lowerAll.Contains("opus")) audioInfo.format = "opus";
                else if (lowerAll.Contains("flac")) audioInfo.format = "flac";
                else if (lowerAll.Contains("aac")) audioInfo.format = "aac";

                // 声道：声道布局优先于 audioTrack.Channels（后者常被误读）
                if (lowerAll.Contains("7.1")) audioInfo.channel = "7.1";
                else if (lowerAll.Contains("6.1")) audioInfo.channel = "6.1";
                else if (lowerAll.Contains("5.1")) audioInfo.channel = "5.1";
                else if (lowerAll.Contains("5.0")) audioInfo.channel = "5.0";
                else if (lowerAll.Contains("stereo")) audioInfo.channel = "stereo";
                else if (lowerAll.Contains("mono")) audioInfo.channel = "mono";
            }
            else if (media is LibVLCSharp.Shared.MediaTrack track)
            {
                // The channel starts as the raw count and the format starts empty; both are
                // refined from the description below. codec is always set here, so in
                // DeduplicateAudioTracks these rows use the codec comparison unless the mpv
                // track-number test applies.
                audioInfo = new AudioInfoModel
                {
                    IsOrg = track.Description?.ToUpper().Contains("(ORG)") ?? false,
                    // 如果语言为空则标记为 und（聚合 URL 的轨名 MediaTrack.Description 保持不变）
                    lang = !string.IsNullOrWhiteSpace(track.Language) ? track.Language : "und",
                    format = string.Empty,
                    channel = $"{track.Data.Audio.Channels}",
                    bitstream = string.Empty,
                    frequency = track.Data.Audio.Rate / 1000 > 0 ? $"{track.Data.Audio.Rate / 1000}" : string.Empty,
                    download_url = track.Id,
                    video_file_name = VideoInfo?.filename,
                    description = track.Description,
                    codec = (int)track.Codec,
                };
                // A null description skips all parsing, leaving an empty format and the numeric
                // channel count.
                var desc = track.Description?.ToLower();
                if (desc != null)
                {
                    // Order decides the result: "eac3" is kept out of the ac3 test and falls
                    // through, so "eac3 atmos" ends as "atmos" and "dts" wins over "atmos".
                    if (desc.Contains("aac"))
                        audioInfo.format = "aac";
                    else if (desc.Contains("ac3") && !desc.Contains("eac3"))
                        audioInfo.format = "ac3";
                    else if (desc.Contains("dts"))
                        audioInfo.format = "dts";
                    else if (desc.Contains("atmos"))
                        audioInfo.format = "atmos";
                    else if (desc.Contains("eac3"))
                        audioInfo.format = "eac3";
                    else if (desc.Contains("flac"))
                        audioInfo.format = "flac";
                    else if (desc.Contains("mp2"))
                        audioInfo.format = "mp2";
                    else if (desc.Contains("mp3"))
                        audioInfo.format = "mp3";
                    else if (desc.Contains("opus"))
                        audioInfo.format = "opus";
                    else if (desc.Contains("pcm_s24le"))
                        audioInfo.format = "pcm_s24le";
                    else if (desc.Contains("truehd"))
                        audioInfo.format = "truehd";
                    else if (desc.Contains("vorbis"))
                        audioInfo.format = "vorbis";
                    else if (desc.Contains("wmav2"))
                        audioInfo.format = "wmav2";

                    // First match wins, and the first test is for the comma form "3,0".
                    if (desc.Contains("3,0"))
                        audioInfo.channel = "3,0";
                    else if (desc.Contains("4.0"))
                        audioInfo.channel = "4.0";
                    else if (desc.Contains("5.0"))
                        audioInfo.channel = "5.0";
                    else if (desc.Contains("5.1"))
                        audioInfo.channel = "5.1";
                    else if (desc.Contains("6.1"))
                        audioInfo.channel = "6.1";
                    else if (desc.Contains("7.1"))
                        audioInfo.channel = "7.1";
                    else if (desc.Contains("mono"))
                        audioInfo.channel = "mono";
                    else if (desc.Contains("quad"))
                        audioInfo.channel = "quad";
                    else if (desc.Contains("stereo"))
                        audioInfo.channel = "stereo";

                    // Bitrate is filled only for non-HLS media; for HLS it stays empty.
                    if (VideoInfo?.isHLS != true)
                    {
                        var bitstreamFromComment = false;
                        var comment = track.Description;
                        // The token before the first "b/s" token must parse as a number: "English
                        // 640 kb/s" gives "640 KB/S".
                        if (comment != null && comment.Contains("b/s"))
                        {
                            var arr = comment.Split(" ");
                            var idx = arr.IndexOf(x => x.Contains("b/s"));
                            if (idx > 0 && double.TryParse(arr[idx - 1], out var chBitRate))
                            {
                                audioInfo.bitstream = arr[idx - 1] + " " + arr[idx].ToUpper();
                                bitstreamFromComment = true;
                            }
                        }

                        // Fallback uses the track bitrate with 1024 steps: 1500000 gives
                        // "1.4MB/s", 500 gives "500B/s".
                        var bitRateFallback = track.Bitrate;
                        if (!bitstreamFromComment && bitRateFallback > 0)
                        {
                            if (bitRateFallback >= 1048576)
                            {
                                var mb = bitRateFallback / 1048576.0;
                                audioInfo.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}MB/s", mb);
                            }
                            else if (bitRateFallback >= 1024)
                            {
                                var kb = bitRateFallback / 1024.0;
                                audioInfo.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}KB/s", kb);
                            }
                            else
                            {
                                audioInfo.bitstream = string.Format(CultureInfo.InvariantCulture, "{0}B/s", bitRateFallback);
                            }
                        }
                    }
                    // The number must be attached to "khz" in one token: "48khz" gives "48", but
                    // "48 khz" leaves an empty string that fails to parse, so the Rate-based value
                    // stays.
                    if (desc.Contains("khz"))
                    {
                        if (double.TryParse(desc.Split(" ").First(x => x.ToLower().Contains("khz"))
                            .Replace("khz", ""), out var freq))
                        {
                            audioInfo.frequency = $"{freq}";
                        }
                    }
                }


            }
            // FlyleafMedia
            else if (media is AudioStream audio)
            {
                // 描述优先取元数据 comment，否则由编码/声道布局/采样率拼接
                string? flDescription = null;
                // With null or empty metadata the description stays null, even when codec and
                // layout are known.
                if (audio.Metadata != null && audio.Metadata.Count > 0)
                {
                    var comment = audio.Metadata.FirstOrDefault(x => x.Key.Equals("comment", StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(comment.Value))
                    {
                        flDescription = comment.Value;
                    }
                    else
                    {
                        // 构建融合描述："eac3 7.1 48kHz"（参考 PotPlayer 风格 "AC3 7.1(side) 48kHz"）
                        var descParts = new System.Collections.Generic.List<string>();
                        // Parts are joined in codec, layout, rate order, for example "eac3 7.1
                        // 48kHz".
                        if (!string.IsNullOrWhiteSpace(audio.Codec))
                            descParts.Add(audio.Codec);
                        if (!string.IsNullOrWhiteSpace(audio.ChannelLayoutStr))
                            descParts.Add(audio.ChannelLayoutStr);
                        if (audio.SampleRate > 0)
                            descParts.Add($"{audio.SampleRate / 1000}kHz");
                        if (descParts.Count > 0)
                            flDescription = string.Join(" ", descParts);
                    }
                }

                // 声道布局优先级：
                // 1. channel_layout 元数据（扫描入库字段如 "5.1(side)" 等大声道布局）
                // 2. audio.ChannelLayoutStr（Flyleaf 解码器从文件读出的布局）
                // 3. 按 audio.Channels 映射而来的 "mono"/"stereo" 标签
                string? descLayout = audio.Metadata?.FirstOrDefault(x => x.Key.Equals("channel_layout", StringComparison.OrdinalIgnoreCase)).Value;
                // "stereo" is the default when no layout is known, even for multichannel counts: 6
                // channels with no layout strings still give "stereo".
                string needLayout = "stereo";
                if (!string.IsNullOrWhiteSpace(descLayout))
                {
                    needLayout = descLayout;
                }
                else if (!string.IsNullOrWhiteSpace(audio.ChannelLayoutStr))
                {
                    // Flyleaf 有时返回 "FL+FR" 等布局描述，归并为简洁标签
                    var raw = audio.ChannelLayoutStr.ToLower();
                    // Named layouts are kept as written; others, such as "FL+FR" lists, collapse
                    // to mono or stereo by channel count alone.
                    if (raw.Contains("5.1") || raw.Contains("6.1") || raw.Contains("7.1")
                        || raw.Contains("5.0") || raw.Contains("4.0") || raw.Contains("3.0")
                        || raw.Contains("mono") || raw.Contains("quad"))
                        needLayout = audio.ChannelLayoutStr;
                    else if (audio.Channels == 1)
                        needLayout = "mono";
                    else
                        needLayout = "stereo";
                }
                else if (audio.Channels == 1)
                {
                    needLayout = "mono";
                }

                var descLang = audio.Metadata?.FirstOrDefault(x => x.Key.Equals("language", StringComparison.OrdinalIgnoreCase)).Value;
                // Metadata language takes precedence over the stream's own language.
                var needLang = !string.IsNullOrWhiteSpace(descLang) ? descLang : audio.Language.IdSubLanguage;
                var descFormat = audio.Metadata?.FirstOrDefault(x => x.Key.Equals("comment", StringComparison.OrdinalIgnoreCase)).Value;
                // When a comment exists, format holds the whole comment text rather than the codec
                // name.
                var needFormat = !string.IsNullOrWhiteSpace(descFormat) ? descFormat : audio.Codec;

                audioInfo = new AudioInfoModel
                {
                    IsOrg = audio.Metadata?.Any(x => x.Value.ToUpper().Contains("ORG")) ?? false,
                    lang = needLang,
                    format = needFormat,
                    channel = needLayout,
                    bitstream = string.Empty,
                    frequency = audio.SampleRate / 1000 > 0 ? $"{audio.SampleRate / 1000}" : string.Empty,
                    download_url = audio.StreamIndex,
                    video_file_name = VideoInfo?.filename,
                    description = flDescription!,
                };
                if (VideoInfo?.isHLS != true)
                {
                    var bitstreamFromComment = false;
                    // This lookup matches the "comment" key case-sensitively, unlike the
                    // case-insensitive lookup used for the description.
                    var comment = audio.Metadata?.FirstOrDefault(x => x.Key.Equals("comment")).Value;
                    if (comment != null && comment.Contains("b/s"))
                    {
                        var arr = comment.Split(" ");
                        var idx = arr.IndexOf(x => x.Contains("b/s"));
                        // Same rule as the LibVLC branch: the token before the "b/s" token must
                        // parse as a number.
                        if (idx > 0 && double.TryParse(arr[idx - 1], out var chBitRate))
                        {
                            audioInfo.bitstream = arr[idx - 1] + " " + arr[idx].ToUpper();
                            bitstreamFromComment = true;
                        }
                    }

                    // 使用流的比特率作为备选
                    long bitRate = audio.BitRate;
                    // Same 1024-step formatting as the LibVLC fallback.
                    if (!bitstreamFromComment && bitRate > 0)
                    {
                        if (bitRate >= 1048576) // >= 1MB/s
                        {
                            var mb = bitRate / 1048576.0;
                            audioInfo.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}MB/s", mb);
                        }
                        else if (bitRate >= 1024) // >= 1KB/s
                        {
                            var kb = bitRate / 1024.0;
                            audioInfo.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}KB/s", kb);
                        }
                        else
                        {
                            audioInfo.bitstream = string.Format(CultureInfo.InvariantCulture, "{0}B/s", bitRate);
                        }
                    }
                }

            }
            return audioInfo;
        }

        /// <summary>
        /// 音轨去重：mpv 下按轨道序号比较；两条音轨 codec（整数哈希）均有值时比较 codec + lang + description；
        /// codec 均为 null 时比较 format + lang + description + channel。
        /// 保留列表中首次出现的那一条，移除后续重复项。
        /// </summary>
        private List<AudioInfoModel> DeduplicateAudioTracks(List<AudioInfoModel> audioTracks)
        {
            // Null or empty input gives a new empty list, never null.
            if (audioTracks == null || audioTracks.Count == 0)
                return new List<AudioInfoModel>();

            var deduplicated = new List<AudioInfoModel>();

            // Each track is compared with every row kept so far, so the cost grows with the square
            // of the track count and the original order is kept.
            foreach (var audio in audioTracks)
            {
                int? duplicateIndex = null;

                for (int i = 0; i < deduplicated.Count; i++)
                {
                    var existing = deduplicated[i];

                    // mpv 内嵌音轨切换时使用轨道序号 download_url；同语言同编码的不同轨（如双语 AAC）需保留
                    bool isDuplicate = false;
                    // The track-number test applies only when both ids are ints; under mpv, a row
                    // with a string id such as a URL falls through to the codec or string tests.
                    if (Engine == PlayerEngine.Mpv
                        && audio.download_url is int trackA
                        && existing.download_url is int trackB)
                    {
                        isDuplicate = trackA == trackB;
                    }
                    else if (audio.codec != null || existing.codec != null)
                    {
                        // 传统解码器：codec 整数与 lang、description 全等时视为重复
                        // 加入 description 后，同语言/同编码的扩展布局轨（如 eac3 / eac3+5.1(side) / eac3+7.1(side) 三种都有 lang=eng）不会再被错误去重
                        isDuplicate = audio.codec == existing.codec
                            && (string.IsNullOrWhiteSpace(audio.lang) && string.IsNullOrWhiteSpace(existing.lang)
                                || (!string.IsNullOrWhiteSpace(audio.lang) && !string.IsNullOrWhiteSpace(existing.lang)
                                    && audio.lang.Equals(existing.lang, StringComparison.OrdinalIgnoreCase)))
                            && (string.IsNullOrWhiteSpace(audio.description) && string.IsNullOrWhiteSpace(existing.description)
                                || (!string.IsNullOrWhiteSpace(audio.description) && !string.IsNullOrWhiteSpace(existing.description)
                                    && audio.description.Equals(existing.description, StringComparison.OrdinalIgnoreCase)));
                    }
                    else
                    {
                        // codec 均为 null 时回退到字符串四元比较（含 null 的 lang/format）
                        isDuplicate = (string.IsNullOrWhiteSpace(audio.format) && string.IsNullOrWhiteSpace(existing.format)
                                          || (!string.IsNullOrWhiteSpace(audio.format) && !string.IsNullOrWhiteSpace(existing.format) &&
                                              audio.format.Equals(existing.format, StringComparison.OrdinalIgnoreCase)))
                                         && (string.IsNullOrWhiteSpace(audio.lang) && string.IsNullOrWhiteSpace(existing.lang)
                                          || (!string.IsNullOrWhiteSpace(audio.lang) && !string.IsNullOrWhiteSpace(existing.lang) &&
                                              audio.lang.Equals(existing.lang, StringComparison.OrdinalIgnoreCase)))
                                         && (string.IsNullOrWhiteSpace(audio.description) && string.IsNullOrWhiteSpace(existing.description)
                                          || (!string.IsNullOrWhiteSpace(audio.description) && !string.IsNullOrWhiteSpace(existing.description) &&
                                              audio.description.Equals(existing.description, StringComparison.OrdinalIgnoreCase)))
                                         && (string.IsNullOrWhiteSpace(audio.channel) && string.IsNullOrWhiteSpace(existing.channel)
                                          || (!string.IsNullOrWhiteSpace(audio.channel) && !string.IsNullOrWhiteSpace(existing.channel) &&
                                              audio.channel.Equals(existing.channel, StringComparison.OrdinalIgnoreCase)));
                    }

                    if (isDuplicate)
                    {
                        // The first duplicate found is enough; the later track is dropped and the
                        // earlier one stays.
                        duplicateIndex = i;
                        break;
                    }
                }
                if (!duplicateIndex.HasValue)
                {
                    deduplicated.Add(audio);
                }
            }
            return deduplicated;
        }

        /// <summary>
        /// 判断 audioItem 是否与 m3u8 描述同一音轨（只比较 description + suffix 末尾匹配），
        /// 不使用 codec、channel 或语言比较。
        /// </summary>
        private bool IsSameAudio(AudioInfoModel? audioItem, M3U8Item? m3u8)
        {
            // A null on either side is never the same audio.
            if (audioItem == null || m3u8 == null) return false;

            // 文件名 suffix 与外挂 m3u8 name 对齐：仅在 description 以 name 结尾，
            // 或 name 作为以「_」/空格分隔的末段出现时视为同一音轨。
            if (!string.IsNullOrWhiteSpace(audioItem.description)
                && !string.IsNullOrWhiteSpace(m3u8.name))
            {
                // Both strings are lowercased and trimmed before comparison.
                var a = audioItem.description!.ToLower().Trim();
                var b = m3u8.name!.ToLower().Trim();
                // A plain suffix match: description "film_dts" with name "dts" is true.
                if (a.EndsWith(b, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (b.Length > 0 && a.Contains(b))
                {
                    // Since the suffix test has already failed, this effectively needs '_' or a
                    // space just before the last occurrence: "eng_dts hd" with "dts" is true. Only
                    // the character before the match is checked.
                    var idx = a.LastIndexOf(b);
                    if (idx >= 0 && (idx + b.Length == a.Length
                                    || (idx > 0 && (a[idx - 1] == '_' || a[idx - 1] == ' '))))
                        return true;
                }
            }

            // 去除括号后用 EndsWith：(side) 须整段作为 quality 后缀，避免与裸「7.1」的 contains 误合并
            if (!string.IsNullOrWhiteSpace(audioItem.description)
                && !string.IsNullOrWhiteSpace(m3u8.quality))
            {
                // Parentheses are removed only from the description: "eac3 7.1(side)" becomes
                // "eac3 7.1side", so quality "7.1side" matches, while "7.1" and "7.1(side)" do
                // not.
                var audioDescClean = Regex.Replace(audioItem.description, @"[()]", "").ToLower().Trim();
                var qualityClean = m3u8.quality.ToLower().Trim();
                if (audioDescClean.EndsWith(qualityClean, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // Codec, channel and language are never consulted, so rows that differ only in those
            // fields can still match.
            return false;
        }
    }
}
