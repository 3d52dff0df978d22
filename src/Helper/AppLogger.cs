/*
 * Asynchronous file logger: callers format entries on their own thread and push them into a
 * concurrent queue, and a background task drains up to 50 entries per pass and appends them to one
 * UTF-8 file per local day. Initialize must run first. It picks the directory (AppData under the
 * process name, then the assembly folder, then a temp folder), probes that it can write there,
 * purges old files and starts the worker; until then Log drops everything. _lockObject guards
 * one-time setup, while _fileLockObject guards path switches, size-based deletion and appends.
 * Shutdown stops the loop and flushes what is left.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// 应用程序日志系统（异步写入版本）
    /// 日志默认存储到应用数据目录下的 Logs 目录，按天创建日志文件
    /// </summary>
    public static class AppLogger
    {
        /// <summary>
        /// 日志等级枚举
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// The numeric order matters, because Log compares levels with &lt; and &gt;=, so Debug
            /// is the lowest and Critical the highest.
            /// </summary>
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
            Critical = 4
        }

        /// <summary>
        /// Held only during Initialize's double-checked setup; all file work uses _fileLockObject
        /// instead.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Taken by the day switch, by rotation, by worker appends and by Shutdown's final append,
        /// so a path change or delete never overlaps a write.
        /// </summary>
        private static readonly object _fileLockObject = new object(); // 专用于文件锁定的锁对象，避免死锁
        /// <summary>
        /// Compared with DateTime.Now.Date before each batch; a mismatch moves _logFilePath to the
        /// new day's file name.
        /// </summary>
        private static DateTime _currentLogDate = DateTime.MinValue; // 当前日志文件的日期
        /// <summary>
        /// Any thread calling Log enqueues; the worker is the consumer, and Shutdown also drains it
        /// after waiting for the worker.
        /// </summary>
        private static readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Set by Log after enqueueing and by Shutdown. The worker waits on it with a one-second
        /// timeout and resets it, so a missed signal delays a batch by at most about a second.
        /// </summary>
        private static readonly ManualResetEventSlim _hasNewLog = new ManualResetEventSlim(false);
        /// <summary>
        /// Set true on every Initialize path, including failure and an unwritable directory, so
        /// later Initialize calls return at once.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Once Shutdown sets this, the worker exits after finishing its current pass.
        /// </summary>
        private static bool _isShuttingDown = false;
        private static LogLevel _minLogLevel = LogLevel.Error; // 默认只记录 Error 及以上级别（保留用于向后兼容）

        /// <summary>
        /// 日志目录
        /// </summary>
        private static string? _logDirectory;

        /// <summary>
        /// 当前日志文件路径
        /// </summary>
        private static string? _logFilePath;

        /// <summary>
        /// 单个日志文件最大大小（2MB）
        /// </summary>
        private const long MaxLogFileSize = 2 * 1024 * 1024;

        /// <summary>
        /// 日志文件保留天数（7天）
        /// </summary>
        private const int MaxLogFileAgeDays = 7;

        /// <summary>
        /// 一次性脱敏清理完成标记（避免每次启动都扫描写文件）
        /// </summary>
        private const string PrivacyCleanupMarker = ".privacy-v1";

        /// <summary>
        /// 设置日志级别（保留用于向后兼容）
        /// </summary>
        /// <param name="minLevel">最小日志级别</param>
        public static void SetMinLogLevel(LogLevel minLevel)
        {
            // Log drops entries below this level, but it also requires Error or above before
            // queuing, so setting a level below Error puts nothing extra in the file.
            _minLogLevel = minLevel;
        }

        /// <summary>
        /// 初始化日志系统
        /// </summary>
        /// <param name="logDirectory">日志目录（可选，默认为应用数据目录下以进程名命名的 Logs 文件夹）</param>
        /// <param name="minLogLevel">最小日志级别（可选，默认为 Error，保留用于向后兼容）</param>
        public static void Initialize(string logDirectory = null, LogLevel? minLogLevel = null)
        {
            // Unlocked fast path; the repeat check inside the lock covers two threads that both
            // pass this one.
            if (_isInitialized) return;

            lock (_lockObject)
            {
                if (_isInitialized) return;

                try
                {
                    // 设置最小日志级别（保留用于向后兼容）
                    if (minLogLevel.HasValue)
                    {
                        _minLogLevel = minLogLevel.Value;
                    }
                    else
                    {
                        // 默认只记录 Error 及以上级别
                        _minLogLevel = LogLevel.Error;
                    }

                    // 未指定目录时，优先使用应用数据目录
                    if (string.IsNullOrWhiteSpace(logDirectory))
                    {
                        try
                        {
                            // GetFolderPath returns an empty string when the folder is
                            // unavailable, which sends control to the else branch.
                            var userDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                            if (!string.IsNullOrWhiteSpace(userDataDir))
                            {
                                // The process name keys the folder, so logs land in AppData, then
                                // a folder named after the process, then Logs.
                                var processName = Process.GetCurrentProcess().ProcessName;
                                _logDirectory = Path.Combine(userDataDir, processName, "Logs");
                            }
                            else
                            {
                                // 备选方案：使用 Assembly.Location
                                var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                // Assembly.Location is empty for single-file published apps, so
                                // the base directory is the fallback.
                                if (string.IsNullOrWhiteSpace(appDirectory))
                                {
                                    appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                                }
                                _logDirectory = Path.Combine(appDirectory, "Logs");
                            }
                        }
                        catch
                        {
                            // Same assembly-folder fallback, used when reading the special folder
                            // or the process name throws.
                            var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                            if (string.IsNullOrWhiteSpace(appDirectory))
                            {
                                appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                            }
                            _logDirectory = Path.Combine(appDirectory, "Logs");
                        }
                    }
                    else
                    {
                        // A caller-supplied directory is taken as is; the creation step and the
                        // write probe below still apply to it.
                        _logDirectory = logDirectory;
                    }

                    // 确保日志目录存在
                    try
                    {
                        if (!Directory.Exists(_logDirectory))
                        {
                            Directory.CreateDirectory(_logDirectory);
                        }
                    }
                    catch (Exception)
                    {
                        // 如果创建目录失败，尝试使用临时目录
                        try
                        {
                            // Used when the chosen directory cannot be created. If this also
                            // fails, _logDirectory keeps its old value, the probe finds no
                            // directory, and no worker is started.
                            var tempDir = Path.Combine(Path.GetTempPath(), "DalroTia_Logs");
                            if (!Directory.Exists(tempDir))
                            {
                                Directory.CreateDirectory(tempDir);
                            }
                            _logDirectory = tempDir;
                        }
                        catch
                        {
                            // 继续使用原始路径（可能会失败，但至少不会阻止应用启动）
                        }
                    }

                    // 设置当前日志日期为今天
                    _currentLogDate = DateTime.Now.Date;
                    // One file per local calendar day; CheckAndUpdateLogFileForNewDay builds the
                    // same name, and the cleanup pattern DalroTia_*.log* must keep matching it.
                    var fileName = $"DalroTia_{_currentLogDate:yyyyMMdd}.log";
                    _logFilePath = Path.Combine(_logDirectory, fileName);

                    // 测试日志目录是否可写
                    var canWrite = false;
                    // A real write and delete of a scratch file is the test, because
                    // Directory.Exists says nothing about permissions.
                    if (!string.IsNullOrWhiteSpace(_logDirectory) && Directory.Exists(_logDirectory))
                    {
                        try
                        {
                            var testFile = Path.Combine(_logDirectory, "test_write.tmp");
                            File.WriteAllText(testFile, "test");
                            File.Delete(testFile);
                            canWrite = true;
                        }
                        catch
                        {
                            canWrite = false;
                        }
                    }

                    // 只有在确实可以写入时，才启用日志系统
                    if (canWrite)
                    {
                        // Runs first. Until the marker file exists, it deletes every
                        // DalroTia_*.log* file whatever its age, so on that start the age-based
                        // pass finds nothing left.
                        CleanupLegacySensitiveLogFiles();
                        // 清理旧日志文件（只在初始化时执行一次）
                        CleanupOldLogFiles();

                        // 启动时检查大小，必要时轮转（按日轮转策略下，每天会重置）
                        CheckAndRotateLogFile();

                        // 启动后台日志写入任务
                        _logWriterTask = Task.Run(() => LogWriterWorker());
                        // Set after the worker task exists, so on this path Shutdown always has a
                        // task to wait on.
                        _isInitialized = true;
                    }
                    else
                    {
                        // No worker is started on this path, so queued entries are only written by
                        // Shutdown's final drain, if at all.
                        _isInitialized = true; // 标记为已初始化，但日志系统可能不可用
                    }
                }
                catch (Exception)
                {
                    // 即使初始化失败，也标记为已初始化，避免重复尝试
                    _isInitialized = true;
                }
            }
        }

        /// <summary>
        /// 检查并更新日志文件（如果需要）
        /// 按日轮转：如果日期发生变化，则切换到新的日志文件
        /// </summary>
        private static void CheckAndUpdateLogFileForNewDay()
        {
            // Without a directory no path can be built, so the current path stays.
            if (string.IsNullOrWhiteSpace(_logDirectory)) return;

            try
            {
                // Local date, so the first batch written after local midnight goes to the next
                // day's file name.
                var today = DateTime.Now.Date;
                
                // 如果日期发生变化（跨天），更新到新的日志文件
                if (_currentLogDate != today)
                {
                    lock (_fileLockObject)
                    {
                        // 再次检查，避免并发问题
                        if (_currentLogDate != today)
                        {
                            // Only the path changes. The previous day's file stays in place until
                            // the age cleanup in a later Initialize removes it.
                            _currentLogDate = today;
                            var fileName = $"DalroTia_{_currentLogDate:yyyyMMdd}.log";
                            _logFilePath = Path.Combine(_logDirectory, fileName);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 更新失败时不影响日志记录，继续使用当前文件
            }
        }

        /// <summary>
        /// 检查并轮转日志文件（如果超过大小限制）
        /// 注意：按日轮转策略下，每天的日志文件最大2MB
        /// </summary>
        private static void CheckAndRotateLogFile()
        {
            // 先检查是否需要更新到新的日志文件（按日轮转）
            CheckAndUpdateLogFileForNewDay();

            // The path can be null if Initialize has not set it.
            if (string.IsNullOrWhiteSpace(_logFilePath)) return;
            
            // 如果文件不存在，不需要轮转
            if (!File.Exists(_logFilePath)) return;

            try
            {
                var fileInfo = new FileInfo(_logFilePath);
                // The threshold is 2 MB (2,097,152 bytes), and >= means a file of exactly that
                // size is removed too.
                if (fileInfo.Length >= MaxLogFileSize)
                {
                    // RotateLogFile checks the size again under the file lock before acting.
                    RotateLogFile();
                }
            }
            catch (Exception)
            {
                // 检查失败时不影响日志记录
            }
        }

        /// <summary>
        /// 轮转日志文件（当前方案：直接删除超过限制的文件）
        /// 此方法主要作为额外保护，防止单日日志过大
        /// </summary>
        private static void RotateLogFile()
        {
            // Same guard as the caller, because RotateLogFile may be reached with the path unset.
            if (string.IsNullOrWhiteSpace(_logFilePath)) return;

            try
            {
                // 使用专用文件锁对象，避免死锁
                lock (_fileLockObject)
                {
                    // Checked again under the lock, because another caller may already have
                    // deleted the file.
                    if (!File.Exists(_logFilePath)) return;

                    // 最后一次检查文件大小，如果已经小于限制，直接返回
                    var fileInfo = new FileInfo(_logFilePath);
                    // A file that shrank below the limit in the meantime, or was recreated after a
                    // delete, is left alone.
                    if (fileInfo.Length < MaxLogFileSize)
                    {
                        return; // 文件已经被处理过，不需要再次处理
                    }

                    try
                    {
                        // Rotation is plain deletion. The day's earlier entries are gone, and the
                        // next AppendAllText starts a new file under the same name.
                        File.Delete(_logFilePath);
                        // 文件删除后，下次写入时会自动创建新文件
                    }
                    catch (Exception)
                    {
                        // 删除失败时不影响日志记录，文件可能正在被占用
                        // 下次轮转时再试
                    }
                }
            }
            catch (Exception)
            {
                // 轮转失败时不影响日志记录
            }
        }

        /// <summary>
        /// 清理旧日志文件
        /// </summary>
        private static void CleanupOldLogFiles()
        {
            // Returns early when the directory is unset or missing.
            if (string.IsNullOrWhiteSpace(_logDirectory) || !Directory.Exists(_logDirectory))
            {
                return;
            }

            try
            {
                // The cutoff is relative to now, not to midnight. With 7 days, a file last written
                // 7 days and 1 minute ago is deleted, and one written 6 days and 23 hours ago
                // stays.
                var cutoffDate = DateTime.Now.AddDays(-MaxLogFileAgeDays);
                // The trailing * also matches names with a suffix after .log; other files in the
                // folder are untouched.
                var logFiles = Directory.GetFiles(_logDirectory, "DalroTia_*.log*");
                
                foreach (var filePath in logFiles)
                {
                    try
                    {
                        var fileInfo = new FileInfo(filePath);
                        // 删除超过保留期限的日志文件
                        if (fileInfo.LastWriteTime < cutoffDate)
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch
                    {
                        // 删除失败时不影响日志记录，忽略错误
                    }
                }
            }
            catch (Exception)
            {
                // 清理失败时不影响日志记录
            }
        }

        /// <summary>
        /// 旧格式里曾包含请求/响应明文或完整视频密钥窗口；启动时一次性移除这些诊断文件（不触碰非日志文件）。
        /// </summary>
        private static void CleanupLegacySensitiveLogFiles()
        {
            if (string.IsNullOrWhiteSpace(_logDirectory) || !Directory.Exists(_logDirectory))
                return;

            // The marker lives in the log directory; once it exists, the purge is skipped on every
            // later start.
            var markerPath = Path.Combine(_logDirectory, PrivacyCleanupMarker);
            if (File.Exists(markerPath))
                return;

            try
            {
                // The marker is written only if every delete succeeded, so one locked file makes
                // the whole purge run again on the next start.
                var allOk = true;
                // If the listing itself throws, the outer catch skips the marker as well.
                var logFiles = Directory.GetFiles(_logDirectory, "DalroTia_*.log*");
                foreach (var filePath in logFiles)
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch
                    {
                        allOk = false;
                    }
                }

                if (allOk)
                    File.WriteAllText(markerPath, "1", Encoding.UTF8);
            }
            catch
            {
                // 启动阶段静默失败；下次启动再重试清理
            }
        }

        /// <summary>
        /// 日志中使用：仅保留简短摘要，避免 JSON 正文进入磁盘。
        /// </summary>
        public static string ResponseSummary(string content)
        {
            // Only sizes survive. For example, "héllo" gives chars=5; bytes=6 because é takes two
            // UTF-8 bytes, and null gives chars=0; bytes=0.
            var chars = content?.Length ?? 0;
            var bytes = content == null ? 0 : Encoding.UTF8.GetByteCount(content);
            return $"<redacted; chars={chars}; bytes={bytes}>";
        }

        /// <summary>
        /// 日志中使用：移除 query/fragment，避免回调、令牌或媒体签名永久写入硬盘。
        /// </summary>
        public static string SafeUrl(string url)
        {
            // Null, empty and whitespace input all map to the same placeholder.
            if (string.IsNullOrWhiteSpace(url))
                return "<not-specified>";

            try
            {
                // A relative string throws in this constructor and becomes "<invalid-url>". An
                // absolute one keeps scheme, authority and path, and GetLeftPart drops the query
                // and fragment.
                var absolute = new Uri(url, UriKind.Absolute);
                return absolute.GetLeftPart(UriPartial.Path);
            }
            catch
            {
                return "<invalid-url>";
            }
        }

        /// <summary>
        /// 后台日志写入工作线程
        /// </summary>
        private static void LogWriterWorker()
        {
            // The flag is read once per pass, after a wait of at most one second.
            while (!_isShuttingDown)
            {
                try
                {
                    // 等待新日志或超时（1秒）
                    if (_hasNewLog.Wait(TimeSpan.FromSeconds(1)))
                    {
                        // The reset comes before draining, so a Set from a Log call during the
                        // drain is not lost; it only makes the next Wait return at once.
                        _hasNewLog.Reset();
                    }

                    // 批量处理日志队列
                    var logsToWrite = new StringBuilder();
                    int count = 0;
                    // At most 50 entries per pass. With 120 queued and no new Log calls, pass one
                    // writes 50 right away, then two more passes each wait out the one-second
                    // timeout and write 50 and then 20.
                    while (count < 50 && _logQueue.TryDequeue(out var logEntry))
                    {
                        // Null entries are skipped and do not count toward the 50.
                        if (logEntry != null)
                        {
                            logsToWrite.AppendLine(logEntry);
                            count++;
                        }
                    }

                    // 批量写入文件
                    if (logsToWrite.Length > 0 && !string.IsNullOrWhiteSpace(_logFilePath))
                    {
                        try
                        {
                            // 每次写入前都检查文件大小，确保不超过2MB
                            CheckAndRotateLogFile();
                            
                            // 使用专用文件锁对象保护文件写入，避免死锁
                            lock (_fileLockObject)
                            {
                                // 再次检查目录是否存在（防止被删除）
                                if (!string.IsNullOrWhiteSpace(_logDirectory) && !Directory.Exists(_logDirectory))
                                {
                                    try
                                    {
                                        // Recreates the directory if it was removed while running,
                                        // because AppendAllText creates a missing file but not a
                                        // missing folder.
                                        Directory.CreateDirectory(_logDirectory);
                                    }
                                    catch
                                    {
                                        // 目录重建失败时忽略
                                    }
                                }
                                
                                // Opens, appends and closes the file for each batch, so no handle
                                // is held between batches and rotation can delete the file.
                                File.AppendAllText(_logFilePath, logsToWrite.ToString(), Encoding.UTF8);
                            }
                        }
                        catch (Exception)
                        {
                            // 写入失败时，静默处理，避免循环日志
                        }
                    }
                }
                catch (Exception)
                {
                    // 日志写入异常不影响主流程
                    // 静默处理，避免循环日志
                }
            }
        }

        /// <summary>
        /// 日志任务（需要在 Shutdown 时访问）
        /// </summary>
        private static Task? _logWriterTask;

        /// <summary>
        /// 记录日志（异步，非阻塞，只有 Error 及以上级别写入文件）
        /// </summary>
        private static void Log(LogLevel level, string message, string? category = null, Exception? exception = null)
        {
            // 检查日志级别
            if (level < _minLogLevel) return;
            
            // 只有在日志系统已初始化时才记录
            if (!_isInitialized) return;

            try
            {
                // 快速格式化日志条目
                var logEntry = new StringBuilder(256);
                // Local time to the millisecond, matching the local-day file naming.
                logEntry.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]");
                logEntry.Append($"[{level}]");

                if (!string.IsNullOrWhiteSpace(category))
                {
                    // The category bracket appears only when it is non-blank, giving a prefix such
                    // as [time][Error][BrowserAuth] followed by the message.
                    logEntry.Append($"[{category}]");
                }

                logEntry.Append($" {message}");

                // 如果有异常信息，添加到日志
                if (exception != null)
                {
                    // Exception details follow on extra lines: type name, message and stack trace,
                    // then only the type and message of the first inner exception, without its
                    // stack.
                    logEntry.AppendLine();
                    logEntry.Append($"Exception Type: {exception.GetType().Name}");
                    logEntry.AppendLine();
                    logEntry.Append($"Exception Message: {exception.Message}");
                    logEntry.AppendLine();
                    logEntry.Append($"StackTrace: {exception.StackTrace}");

                    if (exception.InnerException != null)
                    {
                        logEntry.AppendLine();
                        logEntry.Append($"InnerException: {exception.InnerException.GetType().Name} - {exception.InnerException.Message}");
                    }
                }

                // 只记录 Error 及以上级别的日志
                if (level >= LogLevel.Error)
                {
                    // 异步添加到队列，不阻塞调用线程
                    _logQueue.Enqueue(logEntry.ToString());

                    // 通知工作线程有新日志（非阻塞）
                    _hasNewLog.Set();
                }
            }
            catch (Exception)
            {
                // 日志记录本身失败时不抛出
            }
        }

        /// <summary>
        /// 记录 Debug 日志（低于 Error 级别，不会写入文件）
        /// </summary>
        public static void Debug(string message, string? category = null)
        {
            Log(LogLevel.Debug, message, category);
        }

        /// <summary>
        /// 记录 Info 日志（低于 Error 级别，不会写入文件）
        /// </summary>
        public static void Info(string message, string? category = null)
        {
            Log(LogLevel.Info, message, category);
        }

        /// <summary>
        /// 记录 Warning 日志（低于 Error 级别，不会写入文件）
        /// </summary>
        public static void Warning(string message, string? category = null, Exception? exception = null)
        {
            Log(LogLevel.Warning, message, category, exception);
        }

        /// <summary>
        /// 记录 Error 日志
        /// </summary>
        public static void Error(string message, string? category = null, Exception? exception = null)
        {
            Log(LogLevel.Error, message, category, exception);
        }

        /// <summary>
        /// 记录 Critical 日志
        /// </summary>
        public static void Critical(string message, string? category = null, Exception? exception = null)
        {
            Log(LogLevel.Critical, message, category, exception);
        }

        /// <summary>
        /// 记录异常
        /// </summary>
        public static void Exception(Exception exception, string? message = null, string? category = null)
        {
            var msg = message ?? "发生异常";
            // Routed through Error, so exceptions reach the file once logging is running; "发生异常"
            // is the default text when no message is given.
            Error(msg, category, exception);
        }

        /// <summary>
        /// 记录方法进入（用于调试，已禁用）
        /// </summary>
        public static void EnterMethod(string methodName, string? category = null, params object[] parameters)
        {
            // 方法进入日志已禁用，避免性能开销
        }

        /// <summary>
        /// 记录方法退出（用于调试，已禁用）
        /// </summary>
        public static void ExitMethod(string methodName, string? category = null)
        {
            // 方法退出日志已禁用，避免性能开销
        }

        /// <summary>
        /// 记录线程信息（Info 级别）
        /// </summary>
        public static void LogThreadInfo(string? category = null)
        {
            var thread = Thread.CurrentThread;
            // Info level, so this line is formatted but never reaches the file.
            Info($"线程信息 - ID: {thread.ManagedThreadId}, Name: {thread.Name ?? "未命名"}, IsBackground: {thread.IsBackground}, IsThreadPoolThread: {thread.IsThreadPoolThread}", category);
        }

        /// <summary>
        /// 记录潜在的 Hang 操作
        /// </summary>
        public static void LogPotentialHang(string operation, TimeSpan elapsed, string? category = null)
        {
            // Error level, so it is written. Seconds are shown with two decimals, so 12.3456 s
            // prints as 12.35.
            Error($"操作 '{operation}' 已执行 {elapsed.TotalSeconds:F2} 秒，可能存在卡死或超时", category);
        }

        /// <summary>
        /// 关闭日志系统（应用退出时调用）
        /// </summary>
        public static void Shutdown()
        {
            // Before Initialize there is no worker and no path, so there is nothing to flush.
            if (!_isInitialized) return;

            _isShuttingDown = true;
            // Wakes the worker so it sees the flag without waiting out its one-second timeout.
            _hasNewLog.Set(); // 唤醒工作线程

            try
            {
                // 等待后台线程完成（最多等待5秒）
                _logWriterTask?.Wait(TimeSpan.FromSeconds(5));

                // 写入剩余的日志
                var remainingLogs = new StringBuilder();
                // Takes whatever is still queued, such as entries beyond the worker's last
                // 50-entry batch or entries added after it stopped. If the 5-second wait ran out,
                // the worker may still be dequeuing, and ConcurrentQueue allows both sides to do
                // so.
                while (_logQueue.TryDequeue(out var logEntry))
                {
                    if (logEntry != null)
                    {
                        remainingLogs.AppendLine(logEntry);
                    }
                }

                if (remainingLogs.Length > 0 && !string.IsNullOrWhiteSpace(_logFilePath))
                {
                    lock (_fileLockObject)
                    {
                        // Neither the day switch nor the size check runs here; the rest goes to
                        // the current _logFilePath.
                        File.AppendAllText(_logFilePath, remainingLogs.ToString(), Encoding.UTF8);
                    }
                }
            }
            catch (Exception)
            {
                // 关闭日志系统时不抛出异常
            }
        }

        /// <summary>
        /// 获取当前使用的日志文件路径
        /// </summary>
        public static string? GetLogFilePath()
        {
            // Null until Initialize sets it; later it may point to a newer day's file after a date
            // switch.
            return _logFilePath;
        }

        /// <summary>
        /// 获取当前使用的日志目录路径
        /// </summary>
        public static string? GetLogDirectory()
        {
            // Null until Initialize sets it; this may be the temp fallback folder instead of the
            // requested one.
            return _logDirectory;
        }
    }
}
