// Stand-in for the Downloader package (package not served): a small working HTTP downloader on
// HttpClient. It fetches one stream (the chunk settings are accepted but not split), reports
// progress, pauses by dropping the connection and resumes with an HTTP Range request from the
// bytes already written. Events are raised on a worker thread.
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace Downloader
{
    /// <summary>
    /// The order matters: callers compare statuses with &lt; and &gt;.
    /// </summary>
    public enum DownloadStatus
    {
        None,
        Created,
        Running,
        Stopped,
        Paused,
        Completed,
        Failed
    }

    public class DownloadConfiguration
    {
        public int ChunkCount { get; set; } = 1;

        public bool ParallelDownload { get; set; }

        public int ParallelCount { get; set; } = 1;
    }

    /// <summary>
    /// What a download needs to continue later: the address, the file and the bytes already in it.
    /// </summary>
    public class DownloadPackage
    {
        public string Address { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public long ReceivedBytesSize { get; set; }
    }

    public class DownloadStartedEventArgs : EventArgs
    {
        public DownloadStartedEventArgs(string fileName, long totalBytesToReceive)
        {
            FileName = fileName;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public string FileName { get; }

        /// <summary>0 when the server does not say.</summary>
        public long TotalBytesToReceive { get; }
    }

    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public DownloadProgressChangedEventArgs(long receivedBytesSize, long totalBytesToReceive, double bytesPerSecondSpeed)
        {
            ReceivedBytesSize = receivedBytesSize;
            TotalBytesToReceive = totalBytesToReceive;
            BytesPerSecondSpeed = bytesPerSecondSpeed;
            ProgressPercentage = totalBytesToReceive > 0 ? receivedBytesSize * 100.0 / totalBytesToReceive : 0;
        }

        public double ProgressPercentage { get; }

        public double BytesPerSecondSpeed { get; }

        public long ReceivedBytesSize { get; }

        public long TotalBytesToReceive { get; }
    }

    public class DownloadService
    {
        private static readonly HttpClient Http = new();
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(200);

        private readonly object _gate = new();
        private CancellationTokenSource? _transferCts;
        private TaskCompletionSource? _resumed;
        private bool _cancelled;
        private bool _startRaised;

        /// <summary>
        /// The file is fetched as one stream, so the chunk settings are not used.
        /// </summary>
        public DownloadService(DownloadConfiguration configuration)
        {
        }

        public event EventHandler<DownloadStartedEventArgs>? DownloadStarted;

        public event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;

        public event EventHandler<DownloadProgressChangedEventArgs>? ChunkDownloadProgressChanged;

        public event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;

        public DownloadStatus Status { get; private set; } = DownloadStatus.None;

        public DownloadPackage Package { get; private set; } = new();

        public Task DownloadFileTaskAsync(string address, string fileName)
        {
            return DownloadFileTaskAsync(new DownloadPackage { Address = address, FileName = fileName });
        }

        /// <summary>
        /// Continues the package's file from its received bytes (a fresh package starts at 0).
        /// </summary>
        public Task DownloadFileTaskAsync(DownloadPackage package)
        {
            lock (_gate)
            {
                Package = package;
                _cancelled = false;
                _startRaised = false;
                Status = DownloadStatus.Running;
            }
            return Task.Run(RunAsync);
        }

        /// <summary>
        /// Drops the connection and keeps what was written; <see cref="Resume"/> continues from it.
        /// </summary>
        public void Pause()
        {
            lock (_gate)
            {
                if (Status != DownloadStatus.Running)
                {
                    return;
                }
                Status = DownloadStatus.Paused;
                _resumed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _transferCts?.Cancel();
            }
        }

        public void Resume()
        {
            lock (_gate)
            {
                if (Status != DownloadStatus.Paused)
                {
                    return;
                }
                Status = DownloadStatus.Running;
                _resumed?.TrySetResult();
            }
        }

        /// <summary>
        /// Stops the download; DownloadFileCompleted then reports it as cancelled, with status
        /// Stopped. The partial file stays.
        /// </summary>
        public void CancelAsync()
        {
            lock (_gate)
            {
                _cancelled = true;
                _transferCts?.Cancel();
                _resumed?.TrySetResult();
            }
        }

        /// <summary>
        /// Runs requests until the file is complete, waiting while paused; a pause or a cancel
        /// cuts the running request.
        /// </summary>
        private async Task RunAsync()
        {
            while (true)
            {
                Task? waitForResume = null;
                CancellationToken token = default;
                lock (_gate)
                {
                    if (_cancelled)
                    {
                        break;
                    }
                    if (Status == DownloadStatus.Paused && _resumed != null)
                    {
                        waitForResume = _resumed.Task;
                    }
                    else
                    {
                        _transferCts = new CancellationTokenSource();
                        token = _transferCts.Token;
                    }
                }
                if (waitForResume != null)
                {
                    await waitForResume;
                    continue;
                }

                try
                {
                    await TransferAsync(token);
                    Finish(DownloadStatus.Completed, null, false);
                    return;
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    // Paused or cancelled: the top of the loop tells which.
                }
                catch (Exception ex)
                {
                    Finish(DownloadStatus.Failed, ex, false);
                    return;
                }
            }
            Finish(DownloadStatus.Stopped, null, true);
        }

        /// <summary>
        /// One request: from the package's received bytes to the end, written to its file.
        /// DownloadStarted is raised by the first request only.
        /// </summary>
        private async Task TransferAsync(CancellationToken token)
        {
            var package = Package;
            var offset = package.ReceivedBytesSize;
            if (offset > 0 && (!File.Exists(package.FileName) || new FileInfo(package.FileName).Length < offset))
            {
                offset = 0;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, package.Address);
            if (offset > 0)
            {
                request.Headers.Range = new RangeHeaderValue(offset, null);
            }
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            if (response.StatusCode != HttpStatusCode.PartialContent)
            {
                // The server sent the whole file, so it is written again from the start.
                offset = 0;
            }

            var length = response.Content.Headers.ContentLength;
            var total = length.HasValue ? offset + length.Value : 0;
            if (!_startRaised)
            {
                _startRaised = true;
                DownloadStarted?.Invoke(this, new DownloadStartedEventArgs(package.FileName, total));
            }

            var directory = Path.GetDirectoryName(Path.GetFullPath(package.FileName));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await using var file = new FileStream(package.FileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            file.SetLength(offset);
            file.Seek(offset, SeekOrigin.Begin);
            package.ReceivedBytesSize = offset;

            await using var body = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[81920];
            var clock = Stopwatch.StartNew();
            var reportedAt = TimeSpan.Zero;
            var reportedBytes = offset;
            int read;
            while ((read = await body.ReadAsync(buffer, token)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), token);
                package.ReceivedBytesSize += read;

                var now = clock.Elapsed;
                if (now - reportedAt >= ProgressInterval)
                {
                    var speed = (package.ReceivedBytesSize - reportedBytes) / (now - reportedAt).TotalSeconds;
                    ReportProgress(package.ReceivedBytesSize, total, speed);
                    reportedAt = now;
                    reportedBytes = package.ReceivedBytesSize;
                }
            }
            await file.FlushAsync(token);

            var elapsed = (clock.Elapsed - reportedAt).TotalSeconds;
            ReportProgress(package.ReceivedBytesSize, total > 0 ? total : package.ReceivedBytesSize,
                elapsed > 0 ? (package.ReceivedBytesSize - reportedBytes) / elapsed : 0);
        }

        private void ReportProgress(long received, long total, double speed)
        {
            var args = new DownloadProgressChangedEventArgs(received, total, speed);
            ChunkDownloadProgressChanged?.Invoke(this, args);
            DownloadProgressChanged?.Invoke(this, args);
        }

        private void Finish(DownloadStatus status, Exception? error, bool cancelled)
        {
            lock (_gate)
            {
                Status = status;
                _transferCts = null;
                _resumed = null;
            }
            DownloadFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, null));
        }
    }
}
