/*
 * Matches the audio tracks the player reports against the audio entries of the current HLS group,
 * copies format, language, channel, bitrate and sample-rate details from the matched entry onto
 * each track model, then picks and applies an HLS audio track. At start-up,
 * ActivateInitialHlsAudioFromStreams converts the streams to AudioInfoModel, loads the group's
 * entries through GetM3U8AudioList, pairs each track with MatchAudioWithM3U8Item and enriches it
 * with EnhanceAudioInfoWithM3U8 before choosing a default. ApplyMpvHlsAudioSelection either
 * publishes a built-in track id to the window view model or publishes a SwitchHlsAudio request
 * with a preferred URL, map, name and language. QualityLst, VideoInfo, _mpvBuiltinAudioTracks and
 * the _initialHlsAudioActivated flag are the state these methods share.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using FlyleafLib;
using FlyleafLib.MediaFramework.MediaStream;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.VlcPlayer.Views;
using Newtonsoft.Json;
using Prism.Mvvm;
using static System.Windows.Forms.AxHost;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.Forms.DataFormats;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal partial class PlayerViewModel : BindableBase
    {
        /// <summary>
        /// 从M3U8数据中匹配与音频轨道对应的M3U8Item
        /// </summary>
        private M3U8Item? MatchAudioWithM3U8Item(AudioInfoModel audioItem, List<M3U8Item> m3u8AudioList)
        {
            // Null or empty input returns null, and the caller then leaves that track without
            // enrichment.
            if (audioItem == null || m3u8AudioList == null || m3u8AudioList.Count == 0)
                return null;

            // 1. 先找出所有相同语言的音轨
            var matchedTracks = m3u8AudioList.Where(m3u8 => IsSameAudio(audioItem, m3u8)).ToList();

            // Only candidates accepted by IsSameAudio go on. With none there is no match, and a
            // single candidate is returned without any format or name test.
            if (matchedTracks.Count == 0)
                return null;

            if (matchedTracks.Count == 1)
                return matchedTracks[0];

            // 2. 检查是否需要基于格式匹配
            var needsFormatCheck = false;

            // 2.1 检查描述中是否包含特定格式关键词
            if (!string.IsNullOrWhiteSpace(audioItem.description))
            {
                // The description's keywords decide which format family is tried. AAC is checked
                // first, so a description naming both aac and ec3 ends in the AAC branch whenever
                // an "aac" candidate exists.
                var desc = audioItem.description;

                // 检查AAC格式
                if (desc.Contains("aac", StringComparison.OrdinalIgnoreCase))
                {
                    // 获取所有AAC音频轨道
                    var aacTracks = matchedTracks.Where(m3u8 =>
                        !string.IsNullOrWhiteSpace(m3u8.format) &&
                        m3u8.format.Equals("aac", StringComparison.OrdinalIgnoreCase)).ToList();

                    // Only candidates whose format equals "aac" exactly, ignoring case, count
                    // here; other spellings of the format fall through to the later checks.
                    if (aacTracks.Count > 0)
                    {
                        // 按名称匹配继续过滤
                        var nameMatchingTracks = aacTracks.Where(m3u8 =>
                        {
                            // A candidate without a name cannot pass the name test, but it stays
                            // in aacTracks for the bitrate fallback.
                            if (string.IsNullOrWhiteSpace(m3u8.name)) return false;

                            // 精确的名称匹配逻辑，比如desc="AAC 2.0" 和 name="AAC 2.0" 进行匹配
                            var descLower = desc.ToLower().Trim();
                            // The name test is a suffix test on lower-cased, trimmed text.
                            // Description "English AAC 2.0" ends with name "aac 2.0" and matches;
                            // a name of just "aac" does not.
                            var nameLower = m3u8.name.ToLower().Trim();

                            // 使用相同的匹配逻辑
                            return descLower.EndsWith(nameLower, StringComparison.OrdinalIgnoreCase);
                        }).ToList();

                        // 如果找到AAC格式且名称匹配，返回其中码率最高的那个；否则返回所有AAC轨道中码率最高的那个
                        M3U8Item? result;
                        // A single name match is returned as it is. Several name matches are
                        // ranked by bitrate, and ties keep list order because OrderByDescending is
                        // stable.
                        if (nameMatchingTracks.Count > 0)
                        {
                            result = nameMatchingTracks.Count == 1
                                ? nameMatchingTracks[0]
                                : nameMatchingTracks.OrderByDescending(m3u8 =>
                                {
                                    // The ranking key is the first number in the bitrate text,
                                    // read as a whole number with its unit ignored: "448kb/s"
                                    // ranks as 448. Text without a number ranks as 0, and so does
                                    // text whose first number has a decimal part, such as "1.5",
                                    // because int.TryParse rejects it.
                                    if (string.IsNullOrWhiteSpace(m3u8.bitrate)) return 0;
                                    var match = Regex.Match(m3u8.bitrate, @"(\d+(?:\.\d+)?)");
                                    return match.Success && int.TryParse(match.Groups[1].Value, out int bitrate) ? bitrate : 0;
                                }).FirstOrDefault();
                        }
                        else
                        {
                            // When no name matches, the highest-ranked of all AAC candidates is
                            // used, so the AAC branch always returns once it has any AAC
                            // candidate.
                            result = aacTracks.OrderByDescending(m3u8 =>
                            {
                                if (string.IsNullOrWhiteSpace(m3u8.bitrate)) return 0;
                                var match = Regex.Match(m3u8.bitrate, @"(\d+(?:\.\d+)?)");
                                return match.Success && int.TryParse(match.Groups[1].Value, out int bitrate) ? bitrate : 0;
                            }).FirstOrDefault();
                        }

                        if (result != null) return result;
                    }
                }

                // 检查EC-3和EAC-3格式（Dolby Digital Plus）
                if (desc.Contains("ec3", StringComparison.OrdinalIgnoreCase) ||
                    desc.Contains("eac3", StringComparison.OrdinalIgnoreCase))
                {
                    // 获取所有EAC-3音频轨道
                    var eac3Tracks = matchedTracks.Where(m3u8 =>
                        !string.IsNullOrWhiteSpace(m3u8.format) &&
                        m3u8.format.Equals("eac3", StringComparison.OrdinalIgnoreCase)).ToList();

                    // This branch runs when the description contains "ec3" or "eac3", but only
                    // candidates whose format is exactly "eac3" count. A description written
                    // "E-AC-3" contains neither keyword and skips the branch.
                    if (eac3Tracks.Count > 0)
                    {
                        // 按名称匹配继续过滤
                        var nameMatchingTracks = eac3Tracks.Where(m3u8 =>
                        {
                            if (string.IsNullOrWhiteSpace(m3u8.name)) return false;

                            // 精确的名称匹配逻辑，比如desc="Dolby Digital Plus 7.1" 和 name="Dolby Digital Plus 7.1" 进行匹配
                            var descLower = desc.ToLower().Trim();
                            // This uses the same suffix rule as the AAC branch: "Dolby Digital
                            // Plus 7.1" matches a name of "Dolby Digital Plus 7.1", and it also
                            // matches a name of "7.1".
                            var nameLower = m3u8.name.ToLower().Trim();

                            // 使用相同的匹配逻辑
                            return descLower.EndsWith(nameLower, StringComparison.OrdinalIgnoreCase);
                        }).ToList();

                        // 如果找到EAC-3格式且名称匹配，返回其中码率最高的那个；否则返回所有EAC-3轨道中码率最高的那个
                        M3U8Item? result;
                        if (nameMatchingTracks.Count > 0)
                        {
                            result = nameMatchingTracks.Count == 1
                                ? nameMatchingTracks[0]
                                : nameMatchingTracks.OrderByDescending(m3u8 =>
                                {
                                    if (string.IsNullOrWhiteSpace(m3u8.bitrate)) return 0;
                                    var match = Regex.Match(m3u8.bitrate, @"(\d+(?:\.\d+)?)");
                                    return match.Success && int.TryParse(match.Groups[1].Value, out int bitrate) ? bitrate : 0;
                                }).FirstOrDefault();
                        }
                        else
                        {
                            // With no name match, the EAC-3 candidate with the highest
                            // whole-number bitrate is chosen, or the first one in list order on a
                            // tie.
                            result = eac3Tracks.OrderByDescending(m3u8 =>
                            {
                                if (string.IsNullOrWhiteSpace(m3u8.bitrate)) return 0;
                                var match = Regex.Match(m3u8.bitrate, @"(\d+(?:\.\d+)?)");
                                return match.Success && int.TryParse(match.Groups[1].Value, out int bitrate) ? bitrate : 0;
                            }).FirstOrDefault();
                        }

                        if (result != null) return result;
                    }
                }
            }

            // 2.2 如果没有找到描述匹配的格式，使用format字段
            if (!needsFormatCheck && !string.IsNullOrWhiteSpace(audioItem.format))
            {
                // 获取所有最匹配的format的音频轨道
                var formatMatchedTracks = matchedTracks.Where(m3u8 =>
                    !string.IsNullOrWhiteSpace(m3u8.format) &&
                    m3u8.format.Equals(audioItem.format, StringComparison.OrdinalIgnoreCase)).ToList();

                // This point is reached when the description had no keyword, or when the keyword's
                // format had no candidate. Candidates are then compared with the track's own
                // format field.
                if (formatMatchedTracks.Count > 0)
                {
                    // 按名称匹配继续过滤（特别针对AAC等有多种变体的情况）
                    var nameMatchingTracks = formatMatchedTracks.Where(m3u8 =>
                    {
                        // Unlike the keyword branches, a blank description also fails the name
                        // test here, so every format match goes straight to bitrate ranking.
                        if (string.IsNullOrWhiteSpace(audioItem.description) || string.IsNullOrWhiteSpace(m3u8.name))
                            return false;

                        // 精确的名称匹配逻辑，比如desc="AAC 2.0" 和 name="AAC 2.0" 进行匹配
                        var descLower = audioItem.description.ToLower().Trim();
                        var nameLower = m3u8.name.ToLower().Trim();

                        // 使用相同的匹配逻辑
                        return descLower.EndsWith(nameLower, StringComparison.OrdinalIgnoreCase);
                    }).ToList();

                    // 如果找到format匹配且名称匹配，返回其中码率最高的那个；否则返回所有format匹配轨道中码率最高的那个
                    M3U8Item? result;
                    if (nameMatchingTracks.Count > 0)
                    {
                        result = nameMatchingTracks.Count == 1
                            ? nameMatchingTracks[0]
                            : nameMatchingTracks.OrderByDescending(m3u8 =>
                            {
                                if (string.IsNullOrWhiteSpace(m3u8.bitrate)) return 0;
                                var match = Regex.Match(m3u8.bitrate, @"(\d+(?:\.\d+)?)");
                                return match.Success && int.TryParse(match.Groups[1].Value, out int bitrate) ? bitrate : 0;
                            }).FirstOrDefault();
                    }
                    else
                    {
                        result = formatMatchedTracks.OrderByDescending(m3u8 =>
                        {
                            if (string.IsNullOrWhiteSpace(m3u8.bitrate)) return 0;
                            var match = Regex.Match(m3u8.bitrate, @"(\d+(?:\.\d+)?)");
                            return match.Success && int.TryParse(match.Groups[1].Value, out int bitrate) ? bitrate : 0;
                        }).FirstOrDefault();
                    }

                    if (result != null) return result;
                }
            }

            // When neither keywords nor the format field settle the choice, every same-audio
            // candidate is ranked by channel count or bitrate.
            return PickHighQualityM3u8Audio(matchedTracks);
        }

        /// <summary>
        /// Chooses among the tracks by channel count when any track has channel information, and by
        /// bitrate otherwise. Null or empty input gives null.
        /// </summary>
        private static M3U8Item? PickHighQualityM3u8Audio(List<M3U8Item>? audioTracks)
        {
            if (audioTracks == null || audioTracks.Count == 0)
                return null;

            if (audioTracks.Count == 1)
                return audioTracks[0];

            // 有明确声道信息时，优先最高声道轨。
            var withChannelInfo = audioTracks
                .Where(x => !string.IsNullOrWhiteSpace(x.channel_layout) || x.channels > 0)
                .ToList();
            // Tracks without a layout and with zero channels are dropped from the ranking. For
            // example, entries with 6 and 2 channels give the 6-channel one, and an entry with
            // only a layout ranks as 0 channels.
            if (withChannelInfo.Count >= 1)
            {
                return withChannelInfo
                    .OrderByDescending(x => x.channels)
                    .First();
            }

            // 兜底按码率选择最高轨。
            return audioTracks
                .OrderByDescending(x =>
                {
                    if (string.IsNullOrWhiteSpace(x.bitrate))
                        return 0;

                    // Unlike the matcher's int ranking, this parses a decimal number with the
                    // invariant culture. For example, "1.5Mb/s" gives 1.5, which the "mb" check
                    // below scales to 1500.
                    var match = Regex.Match(x.bitrate, @"(\d+(?:\.\d+)?)");
                    if (!match.Success || !double.TryParse(
                            match.Groups[1].Value,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out var value))
                    {
                        return 0;
                    }

                    // The "mb" test looks at the whole lower-cased text, so "448kb/s" stays 448
                    // while "2mbps" becomes 2000.
                    if (x.bitrate.ToLowerInvariant().Contains("mb"))
                        value *= 1000;

                    return value;
                })
                .First();
        }

        /// <summary>
        /// 从HLS数据中获取音频列表
        /// </summary>
        private List<M3U8Item> GetM3U8AudioList()
        {
            // The method always returns a list, never null. It stays empty when there is no HLS
            // data or no group matches.
            var result = new List<M3U8Item>();

            if (QualityLst == null || QualityLst.hasHLS != true || QualityLst.hlsGroupedFiles == null)
                return result;

            // Groups are looked up by fid first, then by mmfid, or by mfid when mmfid is null. A
            // zero id skips its lookup step.
            var orgFid = VideoInfo?.fid ?? 0;
            var mmfid = VideoInfo?.mmfid ?? VideoInfo?.mfid ?? 0;
            HLSGroupedFile? matchedGroup = null;

            if (orgFid > 0)
                matchedGroup = QualityLst.hlsGroupedFiles.FirstOrDefault(g => g.fid == orgFid);

            if (matchedGroup == null && mmfid > 0)
                matchedGroup = QualityLst.hlsGroupedFiles.FirstOrDefault(g => g.mmfid == mmfid);

            // 兜底：某些情况下 VideoInfo.fid/mmfid 可能为 0，使用当前 m3u8 URL 命中对应分组，
            // 避免退化到首分组导致音轨与分组主质量不一致。
            if (matchedGroup == null)
            {
                var currentM3u8Url = VideoInfo?.m3u8_url;
                if (!string.IsNullOrWhiteSpace(currentM3u8Url))
                {
                    // A group matches on URL when a quality entry's URL, with its query string
                    // removed, is a prefix of the current URL, or when an audio entry's URL
                    // contains the current URL's file name without extension.
                    matchedGroup = QualityLst.hlsGroupedFiles.FirstOrDefault(g =>
                        (g.qualityList?.Any(q =>
                            !string.IsNullOrWhiteSpace(q.m3u8_url) &&
                            currentM3u8Url.StartsWith(
                                q.m3u8_url.Split('?')[0],
                                StringComparison.OrdinalIgnoreCase)) == true)
                        || (g.audioList?.Any(a =>
                            !string.IsNullOrWhiteSpace(a.m3u8_url) &&
                            a.m3u8_url.Contains(
                                ExtractHlsId(currentM3u8Url),
                                StringComparison.OrdinalIgnoreCase)) == true));
                }
            }

            // Only the matched group's audio entries are copied; with no match the list stays
            // empty and no other group is used.
            if (matchedGroup?.audioList != null && matchedGroup.audioList.Count > 0)
            {
                result.AddRange(matchedGroup.audioList);
            }

            return result;
        }

        private static string ExtractHlsId(string m3u8Url)
        {
            try
            {
                // The Uri constructor throws on relative or malformed text, which is caught and
                // turned into an empty result. AbsolutePath leaves out the query, so the name has
                // neither query nor extension.
                var uri = new Uri(m3u8Url);
                var fileName = Path.GetFileNameWithoutExtension(uri.AbsolutePath);
                return string.IsNullOrWhiteSpace(fileName) ? string.Empty : fileName;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 使用M3U8数据补充完善AudioInfoModel
        /// </summary>
        private void EnhanceAudioInfoWithM3U8(AudioInfoModel audioItem, M3U8Item m3u8Item)
        {
            // Each field is overwritten only when the M3U8 value is not blank, so existing values
            // on the track survive blank entries.
            if (audioItem == null || m3u8Item == null) return;

            // 补充格式信息
            if (!string.IsNullOrWhiteSpace(m3u8Item.format))
            {
                audioItem.format = m3u8Item.format;
            }

            // 补充语言信息
            if (!string.IsNullOrWhiteSpace(m3u8Item.lang))
            {
                audioItem.lang = m3u8Item.lang;
            }

            // 补充声道布局信息
            if (!string.IsNullOrWhiteSpace(m3u8Item.channel_layout))
            {
                // A channel layout wins. Two channels without a layout become "stereo", and any
                // other count leaves the channel field unchanged.
                audioItem.channel = m3u8Item.channel_layout;
            }
            else if (m3u8Item.channels == 2 && string.IsNullOrWhiteSpace(m3u8Item.channel_layout))
            {
                // 如果没有channel_layout但是双声道，设为立体声
                audioItem.channel = "stereo";
            }

            // 补充比特率信息 - 需要格式转换
            if (!string.IsNullOrWhiteSpace(m3u8Item.bitrate))
            {
                // 原本正确的bitstream格式：
                // 要么是"640MB/s" ，"64KB/s"
                // 要么直接是"640"，"64"
                // 格式转换：将M3U8的格式(如"448kb/s")转换为AudioInfoModel的格式

                var bitrateStr = m3u8Item.bitrate.ToLower();

                // 如果已经包含单位，直接使用
                if (bitrateStr.Contains("kb/s") || bitrateStr.Contains("mb/s") ||
                    bitrateStr.Contains("kbps") || bitrateStr.Contains("mbps"))
                {
                    // Text that already carries a unit is kept with its spaces removed, so "448
                    // kb/s" becomes "448kb/s".
                    audioItem.bitstream = m3u8Item.bitrate.Replace(" ", "");
                }
                // 如果是纯数字，根据数值大小选择合适的单位
                else if (int.TryParse(m3u8Item.bitrate, out int rawBitrate) && rawBitrate > 0)
                {
                    // 如果数值大于1024，转换为MB/s格式
                    if (rawBitrate >= 1024)
                    {
                        // A bare number is divided by 1024 once it reaches 1024: "1536" becomes
                        // "1.5MB/s", while "448" becomes "448.0KB/s".
                        double mbPerSec = rawBitrate / 1024.0;
                        audioItem.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}MB/s", mbPerSec);
                    }
                    else
                    {
                        audioItem.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}KB/s", rawBitrate);
                    }
                }
                else
                {
                    // 从字符串中提取数字
                    var bitrateMatch = Regex.Match(m3u8Item.bitrate, @"(\d+(?:\.\d+)?)");
                    // For a number inside other text, the first number is used: "448k" becomes
                    // "448.0KB/s". "1.5Mb" fails the whole-number parse and is kept as raw text.
                    if (bitrateMatch.Success && int.TryParse(bitrateMatch.Groups[1].Value, out int extractedBitrate) && extractedBitrate > 0)
                    {
                        // 如果数值大于1024，转换为MB/s格式
                        if (extractedBitrate >= 1024)
                        {
                            double mbPerSec = extractedBitrate / 1024.0;
                            audioItem.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}MB/s", mbPerSec);
                        }
                        else
                        {
                            audioItem.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}KB/s", extractedBitrate);
                        }
                    }
                    else
                    {
                        // 保持原始格式作为备用
                        audioItem.bitstream = m3u8Item.bitrate.Replace(" ", "");
                    }
                }
            }

            // 补充采样率信息 - 需要格式转换
            if (!string.IsNullOrWhiteSpace(m3u8Item.sample_rate))
            {
                // 处理带单位的字符串（如"44.1KHz"、"48KHz"）
                var sampleRateStr = m3u8Item.sample_rate;

                // 移除单位标识符
                sampleRateStr = sampleRateStr.Replace("KHz", "", StringComparison.OrdinalIgnoreCase)
                                           .Replace("kHz", "", StringComparison.OrdinalIgnoreCase)
                                           .Replace("Hz", "", StringComparison.OrdinalIgnoreCase)
                                           .Trim();

                // 尝试解析为数字
                if (double.TryParse(sampleRateStr, out double sampleRate))
                {
                    // 如果原值大于1000，除以1000转换为KHz显示
                    if (sampleRate >= 1000)
                    {
                        // The unit text has been stripped before this, so "48000" becomes "48" and
                        // "44100" becomes "44.1", while "48KHz" is already below 1000 and stays
                        // "48". Parsing and formatting here use the current culture.
                        audioItem.frequency = $"{sampleRate / 1000.0}";
                    }
                    else
                    {
                        audioItem.frequency = sampleRateStr;
                    }
                }
                else
                {
                    // 尝试从原始字符串中提取数字
                    var sampleRateMatch = Regex.Match(m3u8Item.sample_rate, @"(\d+(?:\.\d+)?)");
                    // When the stripped text still fails to parse, the first number in the
                    // original text is used; values of 1000 or more are divided by 1000 in the
                    // same way.
                    if (sampleRateMatch.Success && double.TryParse(sampleRateMatch.Groups[1].Value, out double extractedSampleRate))
                    {
                        // 如果原值大于1000，除以1000转换为KHz显示
                        if (extractedSampleRate >= 1000)
                        {
                            audioItem.frequency = $"{extractedSampleRate / 1000.0}";
                        }
                        else
                        {
                            audioItem.frequency = sampleRateMatch.Groups[1].Value;
                        }
                    }
                    else
                    {
                        // 保持原始格式
                        audioItem.frequency = sampleRateStr;
                    }
                }
            }

            // HlsM3u8Url is set only when the entry has a URL, the matcher prefers external audio
            // for this track, and download_url gives no stream track id. ApplyMpvHlsAudioSelection
            // tries this URL first.
            if (!string.IsNullOrWhiteSpace(m3u8Item.m3u8_url) &&
                HlsAudioTrackMatcher.ShouldPreferExternalHlsAudio(audioItem) &&
                !TryGetStreamTrackId(audioItem.download_url, out _))
            {
                audioItem.HlsM3u8Url = m3u8Item.m3u8_url;
            }
        }

        private void ActivateInitialHlsAudioFromStreams(ObservableCollection<AudioStream> streams)
        {
            // The start-up selection runs only for Flyleaf, HLS video, a non-empty stream list,
            // and only once. The flag is set only after a default was applied, so a run that finds
            // no default lets a later call try again.
            if (!IsFlyleaf || VideoInfo?.isHLS != true || streams.Count == 0 || _initialHlsAudioActivated)
                return;

            var audioInfos = streams.Select(MediaToAudioModel).ToList();
            if (VideoInfo?.isHLS == true)
            {
                var m3u8Audios = GetM3U8AudioList();
                if (m3u8Audios.Count > 0)
                {
                    foreach (var audioInfo in audioInfos)
                    {
                        // Enrichment changes the models in place, so the format, language and URL
                        // it fills in are what deduplication and default picking see.
                        var m3u8Item = MatchAudioWithM3U8Item(audioInfo, m3u8Audios);
                        if (m3u8Item != null)
                            EnhanceAudioInfoWithM3U8(audioInfo, m3u8Item);
                    }
                }
            }

            // Duplicates are removed before the default is chosen; the chosen track is marked
            // selected and then applied.
            var defaultTrack = PickDefaultHlsAudioTrack(DeduplicateAudioTracks(audioInfos));
            if (defaultTrack == null)
                return;

            defaultTrack.IsSelected = true;
            ApplyHlsAudioSelection(defaultTrack);
            _initialHlsAudioActivated = true;
        }

        private static AudioInfoModel? PickDefaultHlsAudioTrack(List<AudioInfoModel> tracks)
        {
            return HlsAudioTrackMatcher.PickDefaultAudioTrack(tracks);
        }

        private void ApplyMpvHlsAudioSelection(AudioInfoModel audioInfo)
        {
            var preferExternalM3u8 = HlsAudioTrackMatcher.ShouldPreferExternalHlsAudio(audioInfo);

            // A track id parsed from download_url is used first. Otherwise, and only when external
            // audio is not preferred, the matcher resolves a built-in id from
            // _mpvBuiltinAudioTracks.
            if (TryGetStreamTrackId(audioInfo.download_url, out var builtInSid) ||
                (!preferExternalM3u8 &&
                 HlsAudioTrackMatcher.TryResolveBuiltinAid(audioInfo, _mpvBuiltinAudioTracks, out builtInSid)))
            {
                // Even with a built-in id, a track that prefers external audio and is not itself
                // external falls through to the HLS switch below. OnlyIfDifferent is sent along
                // with the track id.
                if (!preferExternalM3u8 || audioInfo.IsExternalTrack)
                {
                    WindowViewModelPublish(new Dictionary<string, object>
                    {
                        { "MediaPlayer", "SetAudioTrack" },
                        { "ID", builtInSid },
                        { "OnlyIfDifferent", true }
                    });
                    return;
                }
            }

            var m3u8 = HlsAudioTrackMatcher.ResolveM3u8Item(audioInfo, QualityLst);
            // The URL is chosen in this order: the enriched HlsM3u8Url, then download_url when it
            // is a string, then the resolved item's URL, then a URL the matcher resolves.
            var hlsUrl = audioInfo.HlsM3u8Url
                         ?? audioInfo.download_url as string
                         ?? m3u8?.m3u8_url
                         ?? HlsAudioTrackMatcher.ResolveM3u8Url(audioInfo, QualityLst);

            audioInfo.IsSelected = true;
            var payload = new Dictionary<string, object>
            {
                { "MediaPlayer", "SwitchHlsAudio" }
            };
            if (!string.IsNullOrWhiteSpace(hlsUrl))
                payload["PreferredHlsAudioUrl"] = hlsUrl;
            if (m3u8 != null)
            {
                // The map and name come from the resolved item. The name falls back to desc and
                // then to an empty string, and the track description is used only when no item
                // resolved.
                payload["PreferredHlsAudioMap"] = m3u8.map;
                payload["PreferredHlsAudioName"] = m3u8.name ?? m3u8.desc ?? string.Empty;
            }
            else if (!string.IsNullOrWhiteSpace(audioInfo.description))
            {
                payload["PreferredHlsAudioName"] = audioInfo.description!;
            }

            // The item's language is preferred over the track's. "und" is treated as no language
            // and is left out of the payload.
            var lang = !string.IsNullOrWhiteSpace(m3u8?.lang) ? m3u8.lang : audioInfo.lang;
            if (!string.IsNullOrWhiteSpace(lang) &&
                !string.Equals(lang, "und", StringComparison.OrdinalIgnoreCase))
            {
                payload["PreferredHlsAudioLang"] = lang;
            }
            // The master URL is added only when it starts with "http", ignoring case.
            if (!string.IsNullOrWhiteSpace(VideoInfo?.m3u8_url) &&
                VideoInfo.m3u8_url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                payload["HlsMasterUrl"] = VideoInfo.m3u8_url;
            }

            WindowViewModelPublish(payload);
        }
    }
}
