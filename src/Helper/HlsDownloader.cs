using System;
using System.Collections.Concurrent;
using System.Net.Http;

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
}
