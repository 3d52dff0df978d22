// Stand-in for the Downloader package's builder (package not served): builds an IDownload over a
// DownloadService, whose events it passes on with the service as sender.
using System.ComponentModel;

namespace Downloader
{
    public interface IDownload
    {
        event EventHandler<DownloadStartedEventArgs>? DownloadStarted;

        event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;

        event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;

        DownloadStatus Status { get; }

        long DownloadedFileSize { get; }

        Task StartAsync();

        /// <summary>
        /// Only Stop is offered here. The library's IDownload also has Pause and Resume.
        /// </summary>
        void Stop();
    }

    public class DownloadBuilder
    {
        private string? _url;
        private string _directory = string.Empty;
        private string? _fileName;

        public static DownloadBuilder New()
        {
            return new DownloadBuilder();
        }

        public DownloadBuilder WithUrl(string url)
        {
            _url = url;
            return this;
        }

        public DownloadBuilder WithUrl(Uri url)
        {
            _url = url.AbsoluteUri;
            return this;
        }

        public DownloadBuilder WithDirectory(string directory)
        {
            _directory = directory;
            return this;
        }

        /// <summary>
        /// A rooted file name is used as it is; a bare one goes into the directory.
        /// </summary>
        public DownloadBuilder WithFileName(string fileName)
        {
            _fileName = fileName;
            return this;
        }

        public IDownload Build()
        {
            if (string.IsNullOrEmpty(_url))
            {
                throw new InvalidOperationException("No URL was given.");
            }
            var fileName = _fileName ?? Path.GetFileName(new Uri(_url).LocalPath);
            return new Download(_url, Path.Combine(_directory, fileName));
        }

        private sealed class Download : IDownload
        {
            private readonly string _url;
            private readonly string _path;
            /// <summary>
            /// Always uses a default DownloadConfiguration. This builder takes no configuration,
            /// unlike the library's builder, which accepts one through WithConfiguration.
            /// </summary>
            private readonly DownloadService _service = new(new DownloadConfiguration());

            public Download(string url, string path)
            {
                _url = url;
                _path = path;
                _service.DownloadStarted += (sender, e) => DownloadStarted?.Invoke(sender, e);
                _service.DownloadProgressChanged += (sender, e) => DownloadProgressChanged?.Invoke(sender, e);
                _service.DownloadFileCompleted += (sender, e) => DownloadFileCompleted?.Invoke(sender, e);
            }

            public event EventHandler<DownloadStartedEventArgs>? DownloadStarted;

            public event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;

            public event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;

            public DownloadStatus Status => _service.Status;

            public long DownloadedFileSize => _service.Package.ReceivedBytesSize;

            public Task StartAsync()
            {
                return _service.DownloadFileTaskAsync(_url, _path);
            }

            public void Stop()
            {
                _service.CancelAsync();
            }
        }
    }
}
