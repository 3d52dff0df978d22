/*
 * Formats diagnostic entries about Flyleaf opening HLS playlists and hands each one to Write as a
 * session id, a phase tag and a message. Player and event-argument state is read through
 * reflection and per-member try/catch, so a throwing getter or a missing member becomes text or
 * null instead of an exception. One static token source holds the single active watchdog:
 * BeginSession, EndSession and StartWatchdog all cancel the previous one, and the watchdog task
 * logs a caller-supplied snapshot at fixed steps. ProbeM3u8Async runs on its own background task,
 * fetches a playlist and summarises its tags.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FlyleafLib;
using FlyleafLib.MediaPlayer;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// Flyleaf + HLS（m3u8/GalviZa）专用诊断：结构化日志、OpenCompleted 看门狗、HTTP 探测。
    /// </summary>
    internal static class FlyleafHlsDiagnostics
    {
        private static readonly object FileLock = new();
        /// <summary>
        /// Cached log folder set by EnsureLogDirectory; it stays null until a successful resolve
        /// and is reset to null after a failure, so a later call tries again.
        /// </summary>
        private static string? _logDirectory;
        /// <summary>
        /// Token source of the watchdog loop currently running, or null when none; StartWatchdog
        /// replaces it and CancelWatchdog clears it.
        /// </summary>
        private static CancellationTokenSource? _watchdogCts;

        public static bool IsHlsUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;
            return url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
                   || (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                       url.Contains("m3u8", StringComparison.OrdinalIgnoreCase));
        }

        public static string BeginSession(string url, double resumeSeconds)
        {
            // Cancels any watchdog from an earlier open so its timer cannot report into the new
            // one.
            CancelWatchdog();
            return string.Empty;
        }

        public static void EndSession(string sessionId, string reason)
        {
            // A blank id returns before cancelling, so in that case any running watchdog keeps
            // going.
            if (string.IsNullOrWhiteSpace(sessionId))
                return;
            CancelWatchdog();
            Write(sessionId, "SESSION_END", reason);
        }

        public static void Log(string? sessionId, string phase, string message)
        {
            // "----" is the marker used throughout this class when no session id is known.
            Write(sessionId ?? "----", phase, message);
        }

        public static void LogOpenCompleted(
            string? sessionId,
            OpenCompletedArgs args,
            TimeSpan elapsed,
            Player? player,
            bool isEnd)
        {
            // Both the event args and the player are described before writing, so one entry holds
            // the full state; the pending seek is reported as 0 here.
            var argsInfo = DescribeObject(args);
            var playerInfo = DescribePlayer(player, isEnd, 0);
            Write(sessionId ?? "----", "OPEN_COMPLETED",
                $"Elapsed={elapsed.TotalMilliseconds:F0}ms, IsEnd={isEnd}, Args=[{argsInfo}], Player=[{playerInfo}]");

            // A failed open adds a second OPEN_FAILED entry with the error texts found through
            // reflection, printed as "null" when none is found.
            if (!args.Success)
            {
                Write(sessionId ?? "----", "OPEN_FAILED",
                    $"Error={GetOpenCompletedError(args) ?? "null"}, LastError={GetPlayerLastError(player) ?? "null"}");
            }
        }

        public static void LogOpenCompletedSkipped(string? sessionId, TimeSpan elapsed, bool isEnd, double pendingSeconds)
        {
            Write(sessionId ?? "----", "OPEN_COMPLETED_SKIPPED",
                $"Elapsed={elapsed.TotalMilliseconds:F0}ms, IsEnd={isEnd}, PendingSeekSeconds={pendingSeconds}. " +
                "OpenCompleted 被跳过，加载圈可能不会关闭。");
        }

        public static void LogPlaybackStopped(string? sessionId, PlaybackStoppedArgs args, Player? player)
        {
            Write(sessionId ?? "----", "PLAYBACK_STOPPED",
                $"Args=[{DescribeObject(args)}], Player=[{DescribePlayer(player, false, 0)}]");
        }

        public static void LogStatusChange(string? sessionId, Player? player, string propertyName)
        {
            // Only notifications for the Status property are logged; a null player or any other
            // property name is ignored.
            if (player == null || propertyName != nameof(Player.Status))
                return;
            Write(sessionId ?? "----", "STATUS", DescribePlayer(player, false, 0));
        }

        public static void StartWatchdog(string sessionId, Func<string> snapshotProvider)
        {
            // Each delay starts after the previous one ends, so snapshots are taken about 5, 20,
            // 50 and 110 seconds after start, while the phase labels show the per-step value.
            var checkpointsSeconds = new[] { 5, 15, 30, 60 };
            // Cancelling first keeps at most one loop tied to the shared field.
            CancelWatchdog();
            _watchdogCts = new CancellationTokenSource();
            // The loop keeps its own copy of the token, so later replacing or clearing the field
            // does not change which token it watches.
            var token = _watchdogCts.Token;

            // Fire-and-forget: the caller gets no task, and the token is also passed to Task.Run
            // so a loop cancelled before it is scheduled never starts.
            _ = Task.Run(async () =>
            {
                foreach (var sec in checkpointsSeconds)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(sec), token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation during a wait ends the loop with no further snapshot or
                        // hint.
                        break;
                    }

                    string snapshot;
                    try
                    {
                        // The provider runs on a thread-pool thread; if it throws, the message is
                        // logged in place of the snapshot so later steps still run.
                        snapshot = snapshotProvider();
                    }
                    catch (Exception ex)
                    {
                        snapshot = "snapshot error: " + ex.Message;
                    }

                    Write(sessionId, $"WATCHDOG+{sec}s", snapshot);

                    // The 30 and 60 steps add a hint entry and also report to AppLogger, as a
                    // warning and then as an error.
                    if (sec == 30)
                    {
                        Write(sessionId, "HINT",
                            "OpenCompleted 超过 30s 未触发。常见原因: Flyleaf Engine 未就绪、FFmpeg DLL 缺失、" +
                            "m3u8/分片 HTTP 403、EXT-X-KEY 加密 key 拉取失败、续播 Seek 卡住。详见同目录 FlyleafHLS 日志与 HTTP_PROBE。");
                        AppLogger.Warning("Flyleaf HLS OpenCompleted 超时(30s)，详见 FlyleafHLS 日志", "FlyleafHLS");
                    }
                    else if (sec == 60)
                    {
                        Write(sessionId, "HINT",
                            "OpenCompleted 超过 60s 仍未完成。请用 ffplay 测试同一 URL，并对比 HTTP_PROBE 状态码。");
                        AppLogger.Error("Flyleaf HLS OpenCompleted 超时(60s)，详见 FlyleafHLS 日志", "FlyleafHLS");
                    }
                }
            }, token);
        }

        public static void CancelWatchdog()
        {
            if (_watchdogCts == null)
                return;
            try
            {
                // Cancel runs before Dispose so a pending delay sees the cancellation; any
                // exception is swallowed and the field is cleared in finally either way.
                _watchdogCts.Cancel();
                _watchdogCts.Dispose();
            }
            catch
            {
                /* ignore */
            }
            finally
            {
                _watchdogCts = null;
            }
        }

        public static void ProbeM3u8Async(string sessionId, string url, string label = "master")
        {
            // Runs unawaited; results reach the log only through Write, and every exception is
            // caught inside.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A new client per probe with a 20 s timeout; ResponseHeadersRead lets the
                    // status be logged before the body is downloaded.
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(App.GlobalVariable.UserAgent);
                    using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    var contentType = response.Content.Headers.ContentType?.ToString() ?? "unknown";
                    Write(sessionId, "HTTP_PROBE",
                        $"Label={label}, Status={(int)response.StatusCode} {response.StatusCode}, ContentType={contentType}, Url={url}");

                    // A non-2xx status ends the probe after a hint, without reading the body.
                    if (!response.IsSuccessStatusCode)
                    {
                        Write(sessionId, "HTTP_PROBE_HINT",
                            "[" + label + "] m3u8 HTTP 非 2xx，Flyleaf/FFmpeg 打开也会失败。");
                        return;
                    }

                    var body = await response.Content.ReadAsStringAsync();
                    // Plain substring tests: EXT-X-KEY sets the flag logged as AES128,
                    // EXT-X-STREAM-INF marks a master playlist, and EXTINF marks a media playlist.
                    var hasKey = body.Contains("#EXT-X-KEY", StringComparison.OrdinalIgnoreCase);
                    var isMaster = body.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase);
                    var isMedia = body.Contains("#EXTINF", StringComparison.OrdinalIgnoreCase);
                    // Lines are trimmed first so a trailing CR does not matter;
                    // "#EXTM3U\n#EXTINF:10,\na.ts\n#EXTINF:10,\nb.ts" gives Segments=2 and
                    // LineCount=5.
                    var segCount = body.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                        .Count(line => line.Trim().StartsWith("#EXTINF:", StringComparison.Ordinal));
                    var lineCount = body.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
                    // The preview keeps the first 400 characters, drops CR and turns LF into "|"
                    // so the playlist fits on one log line.
                    var preview = body.Length > 400 ? body.Substring(0, 400) : body;
                    preview = preview.Replace("\r", "").Replace('\n', '|');

                    Write(sessionId, "M3U8_CONTENT",
                        $"Label={label}, Master={isMaster}, Media={isMedia}, Segments={segCount}, " +
                        $"AES128={hasKey}, LineCount={lineCount}, Preview={preview}");

                    // The key hint takes precedence; the invalid-playlist hint appears only when
                    // there is no key and neither playlist tag.
                    if (hasKey)
                    {
                        Write(sessionId, "M3U8_HINT",
                            "检测到 EXT-X-KEY 加密流。若 VLC 可播而 FFmpeg 不行，重点检查 key URI 的 HTTP 访问与 UA。");
                    }
                    else if (!isMaster && !isMedia)
                    {
                        Write(sessionId, "M3U8_HINT",
                            "[" + label + "] 不是有效 media playlist（无 #EXTINF），Flyleaf 无法播放。");
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts, DNS and TLS errors all land here with the full exception text.
                    Write(sessionId, "HTTP_PROBE_FAIL", $"Label={label}, {ex}");
                }
            });
        }

        public static string DescribePlayer(Player? player, bool isEnd, double pendingSeconds)
        {
            // Even without a player, isEnd and the pending seek are still reported.
            if (player == null)
                return $"MediaPlayer=null, IsEnd={isEnd}, PendingSeekSeconds={pendingSeconds}";

            var sb = new StringBuilder();
            sb.Append($"IsEnd={isEnd}, PendingSeekSeconds={pendingSeconds}");
            // Each member goes through AppendMember, so one throwing getter becomes "<message>"
            // and the rest are still listed.
            AppendMember(sb, nameof(Player.Status), () => player.Status);
            AppendMember(sb, nameof(Player.IsPlaying), () => player.IsPlaying);
            AppendMember(sb, nameof(Player.CurTime), () => player.CurTime);
            AppendMember(sb, nameof(Player.Duration), () => player.Duration);
            AppendMember(sb, nameof(Player.Activity), () => player.Activity);
            AppendMember(sb, nameof(Player.BufferedDuration), () => player.BufferedDuration);
            AppendMember(sb, "LastError", () => GetPlayerLastError(player));
            return sb.ToString();
        }

        /// <summary>
        /// Public wrappers so callers can use the reflection lookups below.
        /// </summary>
        public static string? GetOpenCompletedErrorPublic(OpenCompletedArgs args) => GetOpenCompletedError(args);
        public static string? GetPlayerLastErrorPublic(Player? player) => GetPlayerLastError(player);

        private static string? GetOpenCompletedError(OpenCompletedArgs args)
        {
            if (args == null)
                return null;
            try
            {
                // Looks up a public instance field named "Error"; returns null if it is absent,
                // not a string, or the read throws.
                return args.GetType().GetField("Error", BindingFlags.Instance | BindingFlags.Public)
                    ?.GetValue(args) as string;
            }
            catch
            {
                return null;
            }
        }

        private static string? GetPlayerLastError(Player? player)
        {
            if (player == null)
                return null;
            try
            {
                // Looks up a public instance property named "LastError"; returns null if it is
                // absent, not a string, or the read throws.
                return player.GetType().GetProperty("LastError", BindingFlags.Instance | BindingFlags.Public)
                    ?.GetValue(player) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty string when the folder could not be resolved or created.
        /// </summary>
        public static string GetLogDirectory()
        {
            EnsureLogDirectory();
            return _logDirectory ?? string.Empty;
        }

        private static string BuildOpenContext(string url, double resumeSeconds)
        {
            var sb = new StringBuilder();
            sb.Append($"Url={url}");
            sb.Append($", ResumeSeconds={resumeSeconds}");
            sb.Append($", Engine.IsLoaded={Safe(() => Engine.IsLoaded)}");
            sb.Append($", FormatOptToUnderlying={Safe(() => "see Player Config on load")}");
            sb.Append($", LogDir={GetLogDirectory()}");
            return sb.ToString();
        }

        /// <summary>
        /// Lists public instance properties and then fields as "Name=value", skipping indexers
        /// because they need arguments; with no members it falls back to ToString, then to the type
        /// name.
        /// </summary>
        private static string DescribeObject(object? obj)
        {
            if (obj == null)
                return "null";
            var list = new System.Collections.Generic.List<string>();
            var type = obj.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Public;
            foreach (var prop in type.GetProperties(flags))
            {
                if (prop.GetIndexParameters().Length != 0)
                    continue;
                try
                {
                    var v = prop.GetValue(obj);
                    list.Add($"{prop.Name}={v ?? "null"}");
                }
                catch (Exception ex)
                {
                    // A getter that throws is recorded as "<message>" so one bad member does not
                    // lose the rest.
                    list.Add($"{prop.Name}=<{ex.Message}>");
                }
            }

            foreach (var field in type.GetFields(flags))
            {
                try
                {
                    var v = field.GetValue(obj);
                    list.Add($"{field.Name}={v ?? "null"}");
                }
                catch (Exception ex)
                {
                    list.Add($"{field.Name}=<{ex.Message}>");
                }
            }

            return list.Count > 0 ? string.Join(", ", list) : obj.ToString() ?? type.Name;
        }

        /// <summary>
        /// Appends ", name=value", showing "null" for a null result and "&lt;message&gt;" when the
        /// getter throws.
        /// </summary>
        private static void AppendMember(StringBuilder sb, string name, Func<object?> getter)
        {
            try
            {
                sb.Append($", {name}={getter() ?? "null"}");
            }
            catch (Exception ex)
            {
                sb.Append($", {name}=<{ex.Message}>");
            }
        }

        /// <summary>
        /// Returns the value, or default(T) if the delegate throws.
        /// </summary>
        private static T? Safe<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch
            {
                return default;
            }
        }

        private static void Write(string sessionId, string phase, string message)
        {
            
        }

        /// <summary>
        /// Resolves to ApplicationData\&lt;exe name&gt;\Logs, or to Logs under the base directory
        /// when ApplicationData is blank; CreateDirectory does nothing if the folder already
        /// exists.
        /// </summary>
        private static void EnsureLogDirectory()
        {
            if (!string.IsNullOrWhiteSpace(_logDirectory))
                return;
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (!string.IsNullOrWhiteSpace(appData))
                {
                    // The folder is named after the executable, with "DalroTia" used when the
                    // process path is unavailable.
                    _logDirectory = Path.Combine(appData, Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "DalroTia", "Logs");
                }
                else
                {
                    _logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                }
                Directory.CreateDirectory(_logDirectory);
            }
            catch
            {
                // A failure leaves the field null so the next call retries the whole resolve.
                _logDirectory = null;
            }
        }
    }
}
