using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DalroTia.Resources.Helper
{
    public class HLSDownloadProgressEventArgs : EventArgs
    {
        public double ProgressPercentage { get; set; }
        public long TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }
        /// <summary>
        /// Null when the audio size is not known; only a value here means the audio byte count is
        /// known.
        /// </summary>
        public long? KnownAudioBytes { get; set; }
    }

    public class HLSDownloadCompletedEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public bool IsLinkExpired { get; set; }
        /// <summary>
        /// Set apart from IsLinkExpired so a user cancel is not reported as an expired link.
        /// </summary>
        public bool IsCancelledByUser { get; set; }
    }

    /// <summary>
    /// What StartDownloadAsync hands back on success: the audio rendition that was downloaded, if
    /// the master has one apart from the video.
    /// </summary>
    public class HLSDownloadResult
    {
        public long? AudioSizeBytes { get; set; }
        public string? AudioLanguage { get; set; }
    }

    /// <summary>
    /// Downloads an HLS stream into a file. The variant and the audio renditions come from
    /// HlsPlaybackUrlResolver; the segments of the media playlist are fetched in order (EXT-X-MAP
    /// init segment first, AES-128 decrypted) and appended to the output file. An audio rendition
    /// of its own is written beside the video file as "name.language.ext". After each segment the
    /// count done is written to "file.hls", so a later start on the same file continues from there.
    /// </summary>
    internal class HLSDownloadService : IDisposable
    {
        // One run per output file at a time: a new service waits until the one it replaces has
        // left the file.
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileLocks = new(StringComparer.OrdinalIgnoreCase);

        private readonly HttpClient _client;
        private readonly CancellationTokenSource _cts = new();
        private readonly Stopwatch _stopwatch = new();
        private volatile bool _isPaused;
        private int _isDisposed;
        private int _segmentsDone;
        private int _segmentsTotal;
        private long _totalBytes;
        private long _sessionBytes;
        private long? _knownAudioBytes;

        public event EventHandler<HLSDownloadProgressEventArgs>? ProgressChanged;
        public event EventHandler<HLSDownloadCompletedEventArgs>? Completed;

        public HLSDownloadService()
        {
            _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
            {
                Timeout = TimeSpan.FromMinutes(5),
            };
            _client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", App.GlobalVariable.UserAgent);
        }

        /// <summary>
        /// Returns null when the download did not finish; the outcome is always reported through
        /// Completed. The audio rendition is the one asked for, else the first match of the
        /// language priority, else the first of the variant's audio group.
        /// </summary>
        public async Task<HLSDownloadResult?> StartDownloadAsync(string m3u8Url, string outputFilePath,
            HlsPlaybackUrlResolver.PreferredAudioSpec? preferredAudio, List<string>? audioLanguagePriority)
        {
            var token = _cts.Token;
            var fileLock = FileLocks.GetOrAdd(Path.GetFullPath(outputFilePath), _ => new SemaphoreSlim(1, 1));
            var isLocked = false;
            try
            {
                await fileLock.WaitAsync(token).ConfigureAwait(false);
                isLocked = true;
                _stopwatch.Start();

                var videoUrl = m3u8Url;
                HlsPlaybackUrlResolver.MasterAudioTrack? audio = null;
                var resolved = await HlsPlaybackUrlResolver.ResolveAsync(m3u8Url, preferredAudio).ConfigureAwait(false);
                if (resolved.IsSynthesized)
                {
                    // The rewritten master ends with the URL of the chosen variant.
                    videoUrl = File.ReadLines(resolved.TempMasterPath!).Last(x => x.Length > 0 && !x.StartsWith('#'));
                    HlsPlaybackUrlResolver.TryDeleteTempFile(resolved.TempMasterPath);

                    var spec = preferredAudio ?? (audioLanguagePriority != null
                        ? HlsPlaybackUrlResolver.PickPreferredAudioByLanguagePriority(resolved.MasterAudios, audioLanguagePriority)
                        : null);
                    var audioUri = spec != null ? HlsPlaybackUrlResolver.FindMasterAudioUri(resolved.MasterAudios, spec) : null;
                    // The track picked is the one downloaded: its exact URL first, then the lookups.
                    audio = resolved.MasterAudios.FirstOrDefault(x => x.Uri == spec?.Url)
                        ?? resolved.MasterAudios.FirstOrDefault(x => x.Uri == audioUri)
                        ?? resolved.MasterAudios.FirstOrDefault(x => x.GroupId == resolved.VariantAudioGroup);
                }

                var videoSegments = await LoadPlaylistAsync(videoUrl, token).ConfigureAwait(false);
                if (videoSegments.Count == 0)
                {
                    throw new InvalidDataException("The media playlist has no segments.");
                }
                var audioSegments = audio != null ? await LoadPlaylistAsync(audio.Uri, token).ConfigureAwait(false) : null;
                _segmentsTotal = videoSegments.Count + (audioSegments?.Count ?? 0);

                var files = new List<string> { outputFilePath };
                if (audioSegments != null)
                {
                    var extension = audioSegments.FirstOrDefault()?.Map != null ? ".m4a" : ".ts";
                    var audioPath = Path.Combine(Path.GetDirectoryName(outputFilePath)!,
                        Path.GetFileNameWithoutExtension(outputFilePath) + "." + (audio!.Language ?? "audio") + extension);
                    files.Add(audioPath);
                    _knownAudioBytes = await DownloadSegmentsAsync(audioSegments, audioPath, token).ConfigureAwait(false);
                }
                await DownloadSegmentsAsync(videoSegments, outputFilePath, token).ConfigureAwait(false);

                foreach (var file in files)
                {
                    File.Delete(file + ".hls");
                }
                Completed?.Invoke(this, new HLSDownloadCompletedEventArgs { Success = true });
                return new HLSDownloadResult
                {
                    AudioSizeBytes = _knownAudioBytes,
                    AudioLanguage = audio == null ? null : audio.Language ?? "audio",
                };
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                Completed?.Invoke(this, new HLSDownloadCompletedEventArgs { Message = "Cancelled", IsCancelledByUser = true });
                return null;
            }
            catch (Exception ex)
            {
                // A signed link that has run out answers 401, 403 or 410; the caller fetches a new
                // one and starts again.
                var status = (ex as HttpRequestException)?.StatusCode;
                AppLogger.Warning($"HLS下载失败: {ex.Message}", "HLSDownloadService", ex);
                Completed?.Invoke(this, new HLSDownloadCompletedEventArgs
                {
                    Message = ex.Message,
                    IsLinkExpired = status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Gone,
                });
                return null;
            }
            finally
            {
                _stopwatch.Stop();
                if (isLocked)
                {
                    fileLock.Release();
                }
            }
        }

        /// <summary>
        /// The run stops after the segment in hand and waits, with what is written kept, until
        /// Stop or Dispose; a new start on the same file continues from there.
        /// </summary>
        public void Pause()
        {
            _isPaused = true;
        }

        public void Stop()
        {
            _cts.Cancel();
        }

        /// <summary>
        /// A disposed service raises no more events; its run ends through the cancellation.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
            {
                return;
            }
            ProgressChanged = null;
            Completed = null;
            _cts.Cancel();
            _client.Dispose();
        }

        /// <summary>
        /// Appends the segments to the file and returns its length. A "file.hls" state of
        /// "segment count, segments done, bytes" that fits this playlist and the file is continued.
        /// </summary>
        private async Task<long> DownloadSegmentsAsync(List<Segment> segments, string path, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var statePath = path + ".hls";
            var done = 0;
            long length = 0;
            if (File.Exists(statePath) && File.Exists(path))
            {
                var state = File.ReadAllText(statePath).Split(' ');
                if (state.Length == 3 && int.TryParse(state[0], out var count) && count == segments.Count
                    && int.TryParse(state[1], out var stateDone) && long.TryParse(state[2], out var stateLength)
                    && stateDone <= count && new FileInfo(path).Length >= stateLength)
                {
                    done = stateDone;
                    length = stateLength;
                }
            }

            using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            file.SetLength(length);
            file.Seek(length, SeekOrigin.Begin);
            _segmentsDone += done;
            _totalBytes += length;

            var keys = new Dictionary<string, byte[]>();
            var lastMap = done > 0 ? segments[done - 1].Map : null;
            for (var i = done; i < segments.Count; i++)
            {
                if (_isPaused)
                {
                    await Task.Delay(Timeout.Infinite, token).ConfigureAwait(false);
                }
                token.ThrowIfCancellationRequested();

                var segment = segments[i];
                var data = await GetSegmentAsync(segment, keys, token).ConfigureAwait(false);
                if (segment.Map != null && segment.Map != lastMap)
                {
                    data = (await GetSegmentAsync(segment.Map, keys, token).ConfigureAwait(false)).Concat(data).ToArray();
                    lastMap = segment.Map;
                }

                // Written whole after the download, so a cancel never leaves half a segment.
                await file.WriteAsync(data, CancellationToken.None).ConfigureAwait(false);
                await file.FlushAsync(CancellationToken.None).ConfigureAwait(false);
                length += data.Length;
                File.WriteAllText(statePath, $"{segments.Count} {i + 1} {length}");

                _segmentsDone++;
                _totalBytes += data.Length;
                _sessionBytes += data.Length;
                var seconds = _stopwatch.Elapsed.TotalSeconds;
                ProgressChanged?.Invoke(this, new HLSDownloadProgressEventArgs
                {
                    ProgressPercentage = _segmentsDone * 100.0 / _segmentsTotal,
                    TotalBytes = _totalBytes,
                    BytesPerSecond = seconds > 0 ? _sessionBytes / seconds : 0,
                    KnownAudioBytes = _knownAudioBytes,
                });
            }
            return length;
        }

        private async Task<byte[]> GetSegmentAsync(Segment segment, Dictionary<string, byte[]> keys, CancellationToken token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, segment.Uri);
            if (segment.Length.HasValue)
            {
                request.Headers.Range = new RangeHeaderValue(segment.Offset, segment.Offset + segment.Length.Value - 1);
            }
            using var response = await _client.SendAsync(request, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var data = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
            if (segment.KeyUri == null)
            {
                return data;
            }

            if (!keys.TryGetValue(segment.KeyUri, out var key))
            {
                key = await _client.GetByteArrayAsync(segment.KeyUri, token).ConfigureAwait(false);
                keys[segment.KeyUri] = key;
            }
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptCbc(data, segment.Iv!);
        }

        /// <summary>
        /// Reads a media playlist: segment URIs (resolved against the playlist URL) with their
        /// EXT-X-BYTERANGE, the EXT-X-KEY in force (IV given, or else the media sequence number)
        /// and the EXT-X-MAP in force.
        /// </summary>
        private async Task<List<Segment>> LoadPlaylistAsync(string url, CancellationToken token)
        {
            var text = await _client.GetStringAsync(url, token).ConfigureAwait(false);
            if (text.Contains("#EXT-X-STREAM-INF", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Expected a media playlist, got a master playlist.");
            }
            var baseUri = new Uri(url);
            var segments = new List<Segment>();
            long sequence = 0;
            long nextOffset = 0;
            string? keyUri = null;
            byte[]? keyIv = null;
            Segment? map = null;
            var next = new Segment();
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                var value = line[(line.IndexOf(':') + 1)..];
                if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE:", StringComparison.Ordinal))
                {
                    long.TryParse(value, out sequence);
                }
                else if (line.StartsWith("#EXT-X-KEY:", StringComparison.Ordinal))
                {
                    var method = Attribute(line, "METHOD");
                    if (method != "NONE" && method != "AES-128")
                    {
                        throw new NotSupportedException("HLS encryption " + method + " is not supported.");
                    }
                    keyUri = method == "AES-128" ? new Uri(baseUri, Attribute(line, "URI")).ToString() : null;
                    var iv = Attribute(line, "IV");
                    keyIv = iv != null ? Convert.FromHexString(iv[2..].PadLeft(32, '0')) : null;
                }
                else if (line.StartsWith("#EXT-X-MAP:", StringComparison.Ordinal))
                {
                    // An encrypted init segment always names its IV.
                    map = new Segment { Uri = new Uri(baseUri, Attribute(line, "URI")).ToString(), KeyUri = keyIv != null ? keyUri : null, Iv = keyIv };
                    var range = Attribute(line, "BYTERANGE");
                    if (range != null)
                    {
                        SetRange(map, range, 0);
                    }
                }
                else if (line.StartsWith("#EXT-X-BYTERANGE:", StringComparison.Ordinal))
                {
                    nextOffset = SetRange(next, value, nextOffset);
                }
                else if (line.Length > 0 && !line.StartsWith('#'))
                {
                    next.Uri = new Uri(baseUri, line).ToString();
                    next.KeyUri = keyUri;
                    next.Iv = keyIv ?? SequenceIv(sequence + segments.Count);
                    next.Map = map;
                    segments.Add(next);
                    next = new Segment();
                }
            }
            return segments;
        }

        /// <summary>"length[@offset]"; without an offset the range follows the previous one.</summary>
        private static long SetRange(Segment segment, string range, long nextOffset)
        {
            var parts = range.Split('@');
            segment.Length = long.Parse(parts[0]);
            segment.Offset = parts.Length > 1 ? long.Parse(parts[1]) : nextOffset;
            return segment.Offset + segment.Length.Value;
        }

        private static byte[] SequenceIv(long sequence)
        {
            var iv = new byte[16];
            for (var i = 15; i >= 8; i--, sequence >>= 8)
            {
                iv[i] = (byte)sequence;
            }
            return iv;
        }

        private static string? Attribute(string line, string name)
        {
            var match = Regex.Match(line, "[:,]" + name + "=(?:\"([^\"]*)\"|([^,]*))");
            return match.Success ? (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value) : null;
        }

        private sealed class Segment
        {
            public string Uri = string.Empty;
            public long? Length;
            public long Offset;
            public string? KeyUri;
            public byte[]? Iv;
            public Segment? Map;
        }
    }
}
