/*
 * Keeps one queued download as a bindable entity. The episode, detail, quality and subtitle
 * objects are stored as JSON strings for persistence and rebuilt lazily on first read, while
 * status, progress and size properties raise change notifications for the UI. DownloadStart
 * validates the item, may refresh an expired direct link, and then routes either to an HLS path
 * driven by HLSDownloadService or to a chunked path driven by the Downloader library's
 * DownloadService. Both paths cap concurrency by counting Running items in App.Context, persist
 * through App.Context.ContextSave, and usually start the first item still in Created state when
 * they finish, pause or stop. Callbacks from background threads are marshalled to the WPF
 * dispatcher before they touch bindable state.
 */
using Downloader;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static DalroTia.Resources.Helper.FileHelper;

namespace DalroTia.Resources.Context
{
    /// <summary>
    /// Inherits Prism's BindableBase, so SetProperty assigns and raises PropertyChanged only when
    /// the new value differs from the stored one.
    /// </summary>
    public class EntityDownloadItem : BindableBase
    {
        /// <summary>
        /// Caches for the objects deserialized from the Json* string properties. Once a cache is
        /// non-null, later changes to the matching JSON string are not read back.
        /// </summary>
        private Models.MTDetailModel _mTDetail;
        private Models.EpisodeItem _episode;
        private Models.QualityItemModel _qualityItem;
        private List<Models.SubtitleItemModel> _subtitles;
        /// <summary>
        /// Cached FileInfo for the target file. Several places set it to null so that the next read
        /// of FileInfo builds a fresh instance with current Exists and Length.
        /// </summary>
        private FileInfo _fileInfo;
        /// <summary>
        /// Audio track size reported by the HLS service. It is added to the video size in the HLS
        /// size estimates.
        /// </summary>
        private long? _audioSizeBytes;
        private string _audioLanguage;
        private DownloadService _downloader;
        private Helper.HLSDownloadService _hlsDownloader;
        /// <summary>
        /// True while an expired-link restart is scheduled or running. It stops the completion
        /// handler from starting a second restart and from moving the queue to the next item.
        /// </summary>
        private bool _isHandlingLinkExpiration = false;
        /// <summary>
        /// Counts expired-link restarts in a row. It is cleared on success, when the limit is hit,
        /// and on a failure that is not an expiry and arrives while no restart is pending.
        /// </summary>
        private int _linkExpirationRetryCount = 0;
        /// <summary>
        /// With the check-before-increment in the completion handler, this allows three restarts; a
        /// fourth expiry marks the item Failed.
        /// </summary>
        private const int MAX_LINK_EXPIRATION_RETRIES = 3;
        /// <summary>
        /// Minimum gap between HLS progress updates sent to the dispatcher. Events at 99.9 percent
        /// or more are never throttled.
        /// </summary>
        private const int PROGRESS_UPDATE_THROTTLE_MS = 100;
        /// <summary>
        /// Total byte count frozen once HLS progress reaches 95 percent, so the displayed total
        /// stops moving near the end. StartHLSDownload sets it back to 0 for each run.
        /// </summary>
        private long _hlsLockedTotalBytes = 0;
        /// <summary>
        /// Starts at MinValue so the first HLS progress event always passes the throttle check.
        /// </summary>
        private DateTime _lastProgressUpdateTime = DateTime.MinValue;
        public int Id { get; set; }
        /// <summary>
        /// NotMapped, from the DataAnnotations schema namespace, keeps this object property out of
        /// the database mapping; JsonFTDetail is the persisted form.
        /// </summary>
        [NotMapped]
        public MTDetailModel MTDetail
        {
            get
            {
                if (_mTDetail == null)
                {
                    // Deserialization runs only while the cache is null, so the JSON string is
                    // parsed at most once per successful read.
                    _mTDetail = JsonOperation.DeserializeObject<MTDetailModel>(JsonFTDetail);
                }
                return _mTDetail;
            }
            set
            {
                SetProperty(ref _mTDetail, value);
                // The setter serializes the cached value even when SetProperty skipped an equal
                // value. This keeps the persisted string in step with the object.
                JsonFTDetail = JsonConvert.SerializeObject(_mTDetail);
            }
        }
        public string JsonFTDetail { get; set; }
        [NotMapped]
        public EpisodeItem Episode
        {
            get
            {
                if (_episode == null)
                {
                    _episode = JsonOperation.DeserializeObject<EpisodeItem>(JsonEpisode);
                }
                return _episode;
            }
            set
            {
                SetProperty(ref _episode, value);
                JsonEpisode = JsonConvert.SerializeObject(_episode);
                // EpisodeSuffix is computed from Episode, so bindings to it are refreshed here.
                RaisePropertyChanged(nameof(EpisodeSuffix));
            }
        }
        public string JsonEpisode { get; set; }
        [NotMapped]
        [Newtonsoft.Json.JsonIgnore]
        public string EpisodeSuffix
        {
            get
            {
                if (Episode == null)
                {
                    return string.Empty;
                }
                // For season 2, episode 5 this yields " (S2E5)". The leading space lets it be
                // appended straight after a title.
                return $" (S{Episode.season}E{Episode.episode})";
            }
        }
        [NotMapped]
        public QualityItemModel QualityItem
        {
            get
            {
                if (_qualityItem == null)
                {
                    _qualityItem = JsonOperation.DeserializeObject<QualityItemModel>(JsonQualityItem);
                }
                return _qualityItem;
            }
            set
            {
                SetProperty(ref _qualityItem, value);
                JsonQualityItem = JsonConvert.SerializeObject(_qualityItem);
            }
        }
        public string JsonQualityItem { get; set; }
        [NotMapped]
        public List<SubtitleItemModel> Subtitles
        {
            get
            {
                if (_subtitles == null)
                {
                    // A missing JSON string gives an empty list without calling the deserializer.
                    if (JsonSubtitles != null)
                    {
                        _subtitles = JsonOperation.DeserializeObject<List<SubtitleItemModel>>(JsonSubtitles);
                    }
                    else
                    {
                        _subtitles = new List<SubtitleItemModel>();
                    }
                }
                return _subtitles;
            }
            set
            {
                SetProperty(ref _subtitles, value);
                JsonSubtitles = JsonConvert.SerializeObject(_subtitles);
            }
        }
        public string JsonSubtitles { get; set; }
        [NotMapped]
        [Newtonsoft.Json.JsonIgnore]
        public FileInfo FileInfo
        {
            get
            {
                // For a running HLS download, the FileInfo is rebuilt on every read so Exists and
                // Length follow the growing file. In every other state the cached instance is
                // reused.
                bool shouldRefresh = (QualityItem?.isHLS ?? false) && Status == DownloadStatus.Running;
                
                if (_fileInfo == null || shouldRefresh)
                {
                    var filePath = string.Empty;
                    // The path is built only when PathFileInfo is blank and is then stored there,
                    // so later reads reuse it even if the download folder setting changes.
                    if (string.IsNullOrWhiteSpace(PathFileInfo))
                    {
                        if (Episode == null)
                        {
                            // A movie goes to DownloadPath/<title>/<title>.mp4, with titles passed
                            // through FilePathSwitch from FileHelper.
                            filePath = Path.Combine(App.GlobalVariable.SettingConstant.DownloadPath, FilePathSwitch(MTDetail.title), FilePathSwitch(MTDetail.title) + ".mp4");
                        }
                        else
                        {
                            // An episode goes to DownloadPath/<show
                            // title>/Season<n>/Episode<m>/<episode title>.mp4.
                            filePath = Path.Combine(App.GlobalVariable.SettingConstant.DownloadPath, FilePathSwitch(MTDetail.title), $"Season{Episode.season}", $"Episode{Episode.episode}", FilePathSwitch(Episode.title) + ".mp4");
                        }
                        PathFileInfo = filePath;
                    }
                    else
                    {
                        filePath = PathFileInfo;
                    }
                    _fileInfo = new FileInfo(filePath);
                }
                return _fileInfo;
            }
        }
        public string PathFileInfo { get; set; }
        public long? AudioSizeBytes
        {
            get => _audioSizeBytes;
            set
            {
                SetProperty(ref _audioSizeBytes, value);
                // A new audio size changes the HLS size estimate, so DisplaySizeBytes bindings are
                // refreshed.
                RaisePropertyChanged(nameof(DisplaySizeBytes));
            }
        }
        public string AudioLanguage
        {
            get => _audioLanguage;
            set => SetProperty(ref _audioLanguage, value);
        }
        /// <summary>
        /// Size shown to the user. While Id is 0 it returns the size stored in the quality item.
        /// For HLS items it estimates the size from the completed file, the progress ratio, the
        /// file on disk, or the video plus audio sizes. Otherwise it falls back to the quality
        /// item's size, which may be null.
        /// </summary>
        public long? DisplaySizeBytes
        {
            get
            {
                if (Id == 0 && QualityItem != null)
                {
                    var originalSize = QualityItem.size_bytes;
                    if (originalSize.HasValue)
                    {
                        return originalSize.Value;
                    }
                }
                
                if (QualityItem != null && QualityItem.isHLS)
                {
                    var hlsSize = QualityItem.size_bytes;
                    if (hlsSize.HasValue)
                    {
                        // A completed HLS download reports the real length of the file on disk.
                        if (Status == DownloadStatus.Completed && FileInfo != null && FileInfo.Exists)
                        {
                            return FileInfo.Length;
                        }
                        
                        var videoSize = hlsSize.Value;
                        
                        if (Status == DownloadStatus.Running)
                        {
                            // From 95 percent on, the progress handler has frozen
                            // TotalBytesToReceive, so that frozen value is shown.
                            if (ProgressPercentage >= 95.0 && TotalBytesToReceive > 0)
                            {
                                return TotalBytesToReceive;
                            }
                            
                            try
                            {
                                var filePathForCalc = FileInfo?.FullName ?? PathFileInfo;
                                if (!string.IsNullOrWhiteSpace(filePathForCalc) && File.Exists(filePathForCalc))
                                {
                                    var videoFileInfo = new FileInfo(filePathForCalc);
                                    var currentFileSize = videoFileInfo.Length;
                                    
                                    // The total is taken from the ratio of received bytes to
                                    // progress, but never less than the bytes on disk. Example:
                                    // 400,000,000 bytes received at 40 percent gives
                                    // 1,000,000,000, unless the file is already larger.
                                    if (ReceivedBytesSize > 0 && ProgressPercentage > 0 && ProgressPercentage < 100)
                                    {
                                        return (long)Math.Max(ReceivedBytesSize / (ProgressPercentage / 100.0), currentFileSize);
                                    }
                                    
                                    // Without a usable ratio, the estimate is video plus audio,
                                    // raised to the current file size if the file is bigger.
                                    if (AudioSizeBytes != null && AudioSizeBytes.Value > 0)
                                    {
                                        return Math.Max(videoSize + AudioSizeBytes.Value, currentFileSize);
                                    }
                                    
                                    // With no audio size known, a file that has grown past the
                                    // listed video size reports its own length.
                                    if (currentFileSize > videoSize)
                                    {
                                        return currentFileSize;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        
                        // Used when the item is not running or the on-disk checks returned
                        // nothing: listed video size plus known audio size.
                        if (AudioSizeBytes != null && AudioSizeBytes.Value > 0)
                        {
                            return videoSize + AudioSizeBytes.Value;
                        }
                        
                        return videoSize;
                    }
                }
                
                // Used for non-HLS items, and for HLS items that have no listed size.
                return QualityItem?.size_bytes;
            }
        }
        [NotMapped]
        [Newtonsoft.Json.JsonIgnore]
        private DownloadService Downloader
        {
            get => _downloader;
            set => _downloader = value;
        }
        [NotMapped]
        [Newtonsoft.Json.JsonIgnore]
        private Helper.HLSDownloadService HLSDownloader
        {
            get => _hlsDownloader;
            set
            {
                if (_hlsDownloader != null && _hlsDownloader != value)
                {
                    _hlsDownloader.Dispose();
                }
                _hlsDownloader = value;
            }
        }
        [NotMapped]
        [Newtonsoft.Json.JsonIgnore]
        private DownloadPackage DownloadPackage { get; set; }
        private DownloadStatus _status;
        /// <summary>
        /// Every assignment refreshes DisplaySizeBytes and fires DownloadStatusChanged, even when
        /// SetProperty found the value unchanged.
        /// </summary>
        public DownloadStatus Status
        {
            get => _status;
            set
            {
                SetProperty(ref _status, value);
                RaisePropertyChanged(nameof(DisplaySizeBytes));
                DownloadStatusChanged?.Invoke(this);
            }
        }
        private double _progressPercentage;
        public double ProgressPercentage
        {
            get => _progressPercentage;
            set => SetProperty(ref _progressPercentage, value);
        }
        private double _bytesPerSecondSpeed;
        public double BytesPerSecondSpeed
        {
            get => _bytesPerSecondSpeed;
            set => SetProperty(ref _bytesPerSecondSpeed, value);
        }
        private long _receivedBytesSize;
        public long ReceivedBytesSize
        {
            get => _receivedBytesSize;
            set => SetProperty(ref _receivedBytesSize, value);
        }
        private long _totalBytesToReceive;
        public long TotalBytesToReceive
        {
            get => _totalBytesToReceive;
            set => SetProperty(ref _totalBytesToReceive, value);
        }
        #region 事件
        /// <summary>
        /// 状态更改事件
        /// </summary>
        public event DownloadStatusChangedHandler DownloadStatusChanged;
        /// <summary>
        /// 状态更改事件委托
        /// </summary>
        /// <param name="downloadItem"></param>
        public delegate void DownloadStatusChangedHandler(EntityDownloadItem downloadItem);
        #endregion
        #region 方法
        /// <summary>
        /// 开始下载
        /// </summary>
        public void DownloadStart()
        {
            // Entry point for starting or resuming this item. Any exception thrown here marks it
            // Failed and tries to save. A failed save is ignored so the caller never sees an
            // exception.
            try
            {
                AppLogger.EnterMethod("DownloadStart", "EntityDownloadItem", $"Id={Id}, Title={MTDetail?.title ?? "Unknown"}, Status={Status}");
                
                // Without detail or quality data there is nothing to download, so the item fails
                // at once and the state is saved.
                if (MTDetail == null)
                {
                    AppLogger.Error("DownloadStart: MTDetail为null", "EntityDownloadItem");
                    Status = DownloadStatus.Failed;
                    App.Context.ContextSave();
                    return;
                }
                
                if (QualityItem == null)
                {
                    AppLogger.Error("DownloadStart: QualityItem为null", "EntityDownloadItem");
                    Status = DownloadStatus.Failed;
                    App.Context.ContextSave();
                    return;
                }

                // An item counts as HLS if its flag is set or it has a playlist URL. DownloadPause
                // and DownloadStop use the same test.
                bool isHLS = QualityItem.isHLS || !string.IsNullOrWhiteSpace(QualityItem.m3u8_url);
                AppLogger.Info($"开始下载 - 标题: {MTDetail?.title ?? "Unknown"}, HLS: {isHLS}, 文件路径: {FileInfo?.FullName ?? "null"}", "EntityDownloadItem");

                if (!isHLS && !string.IsNullOrWhiteSpace(QualityItem.path))
                {
                    try
                    {
                        // For a direct link, the text after the last "&KEY2=" is read as an expiry
                        // in Unix seconds. If that time has passed, the quality list is fetched
                        // again. The fetch blocks the calling thread through Wait(), and
                        // QualityItem is replaced with the first matching entry.
                        if (QualityItem.path.Contains("&KEY2="))
                        {
                            var key2Value = QualityItem.path.Split("&KEY2=").Last();
                            var expireTime = long.Parse(key2Value);
                            // The current time in whole seconds since the Unix epoch, computed in
                            // UTC so it is comparable with the parsed value.
                            var currentTimestamp = (long)(DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
                            if (expireTime < currentTimestamp)
                            {
                                Task.Run(() => MbpInterface.MovieTV_downloadurl_v2Async(MTDetail.box_type, MTDetail.id, Episode?.season ?? 0, Episode?.episode ?? 0)).ContinueWith(task =>
                                {
                                    var qualityLst = IFHandle.Analyze<Models.QualityLstModel>(task.Result, out _);
                                    if (qualityLst != null)
                                    {
                                        QualityLstModel.ParseHLSFromList(qualityLst, task.Result);
                                        if (qualityLst.list != null && qualityLst.list.Count > 0)
                                        {
                                            // The old item is captured before the property is
                                            // reassigned, so the matcher compares against the
                                            // quality that was originally chosen.
                                            var currentQuality = QualityItem;
                                            QualityItem = qualityLst.list.First(x => DownloadQualityMatcher.Matches(x, currentQuality));
                                        }
                                    }
                                }).Wait();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A tail that is not a number, a failed fetch, or a list with no matching
                        // entry ends here. The download then goes ahead with the existing path.
                        AppLogger.Warning("检查URL过期时发生异常", "EntityDownloadItem", ex);
                    }
                }

                // HLS downloads use the playlist URL; regular downloads use the direct path.
                var downloadUrl = isHLS ? QualityItem.m3u8_url : QualityItem.path;
                
                if (isHLS)
                {
                    AppLogger.Info($"使用HLS方式下载: {downloadUrl ?? "null"}", "EntityDownloadItem");
                    StartHLSDownload(downloadUrl);
                }
                else
                {
                    AppLogger.Info($"使用常规方式下载: {downloadUrl ?? "null"}", "EntityDownloadItem");
                    StartRegularDownload();
                }
                
                AppLogger.ExitMethod("DownloadStart", "EntityDownloadItem");
            }
            catch (Exception ex)
            {
                // Failures during validation or dispatch mark the item Failed. The save is wrapped
                // separately so an error while saving cannot escape this handler.
                AppLogger.Exception(ex, "DownloadStart发生异常", "EntityDownloadItem");
                Status = DownloadStatus.Failed;
                try
                {
                    App.Context.ContextSave();
                }
                catch { }
            }
        }

        private void StartHLSDownload(string m3u8Url)
        {
            // Start time used for every elapsed-time log and for the hang check in the completion
            // handler.
            var startTime = DateTime.Now;
            AppLogger.EnterMethod("StartHLSDownload", "EntityDownloadItem", $"m3u8Url={m3u8Url ?? "null"}, FilePath={FileInfo?.FullName ?? "null"}, Status={Status}");

            // Clears speed, throttle and the frozen total, so a restarted run does not inherit
            // values from an earlier attempt.
            BytesPerSecondSpeed = 0;
            _lastProgressUpdateTime = DateTime.MinValue;
            _hlsLockedTotalBytes = 0;

            if (string.IsNullOrWhiteSpace(m3u8Url))
            {
                AppLogger.Error("HLS下载失败: m3u8Url为空", "EntityDownloadItem");
                Status = DownloadStatus.Failed;
                App.Context.ContextSave();
                return;
            }

            if (FileInfo == null || string.IsNullOrWhiteSpace(FileInfo.FullName))
            {
                AppLogger.Error("HLS下载失败: 文件路径为空", "EntityDownloadItem");
                Status = DownloadStatus.Failed;
                App.Context.ContextSave();
                return;
            }

            // A second start while this item is already running is ignored. After an expired-link
            // restart the status is Created, so the restart does get through.
            if (Status == DownloadStatus.Running)
            {
                AppLogger.Warning("HLS下载已在进行中，跳过", "EntityDownloadItem");
                return;
            }

            // This item is not Running yet, so it is not in the count. At the limit it stays
            // Created and is started later by a completion, pause or stop handler that picks the
            // first Created item.
            var downloadingCount = App.Context.DownloadLstGet().Count(x => x.Status == DownloadStatus.Running);
            var maxConcurrent = App.GlobalVariable.SettingConstant.DownloadCount;
            if (downloadingCount >= maxConcurrent)
            {
                Status = DownloadStatus.Created;
                return;
            }

            // Status becomes Running before the service is created. This makes the FileInfo
            // refresh rule apply, and later concurrency checks count this item.
            Status = DownloadStatus.Running;
            
            AppLogger.Info($"HLS下载状态设置为Running，文件路径: {FileInfo.FullName}", "EntityDownloadItem");

            // The property setter disposes any service left over from an earlier run.
            HLSDownloader = new Helper.HLSDownloadService();
            AppLogger.Info("HLSDownloadService已创建", "EntityDownloadItem");
            
            HLSDownloader.ProgressChanged += (sender, e) =>
            {
                // Logs roughly at each 10 percent step, when the remainder of the percentage
                // divided by 10 is under 0.1, and again near completion.
                if (e.ProgressPercentage % 10 < 0.1 || e.ProgressPercentage >= 99.9)
                {
                    AppLogger.Debug($"HLS下载进度: {e.ProgressPercentage:F2}%, 已下载: {e.TotalBytes} bytes, 速度: {e.BytesPerSecond:F0} bytes/s", "EntityDownloadItem");
                }
                
                var now = DateTime.Now;
                // The throttle runs on the service's event thread and lets through at most one
                // update every 100 ms, except events at 99.9 percent or more.
                if ((now - _lastProgressUpdateTime).TotalMilliseconds >= PROGRESS_UPDATE_THROTTLE_MS || 
                    e.ProgressPercentage >= 99.9)
                {
                    _lastProgressUpdateTime = now;
                    
                    // Property updates run on the UI dispatcher at Background priority, so
                    // bindings are touched only on the UI thread.
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        BytesPerSecondSpeed = e.BytesPerSecond;
                        ReceivedBytesSize = e.TotalBytes;
                        
                        // Takes the audio size reported by the service whenever it is positive and
                        // differs from the stored value.
                        if (e.KnownAudioBytes.HasValue && e.KnownAudioBytes.Value > 0 && 
                            (AudioSizeBytes == null || AudioSizeBytes == 0 || AudioSizeBytes != e.KnownAudioBytes.Value))
                        {
                            AudioSizeBytes = e.KnownAudioBytes.Value;
                        }
                        
                        if (FileInfo != null)
                        {
                            try
                            {
                                // Clearing the cache and reading the property rebuilds FileInfo,
                                // so the Exists and Length checks below see the current file.
                                _fileInfo = null;
                                _ = FileInfo;
                            }
                            catch
                            {
                            }
                        }
                        
                        // When the video size is known, the expected total is built from the
                        // listed video size, the known audio size and the bytes already on disk.
                        if (QualityItem.size_bytes != null && QualityItem.size_bytes.Value > 0)
                        {
                            var originalVideoSize = QualityItem.size_bytes.Value;
                            
                            long estimatedVideoSize;
                            
                            if (FileInfo != null && FileInfo.Exists && FileInfo.Length > 0)
                            {
                                var actualFileSize = FileInfo.Length;
                                
                                // Example: video listed at 800,000,000 bytes, audio at
                                // 100,000,000, and 950,000,000 bytes on disk; the estimate is
                                // max(900,000,000, 950,000,000) = 950,000,000.
                                if (e.TotalBytes > 0 && actualFileSize > originalVideoSize)
                                {
                                    if (AudioSizeBytes != null && AudioSizeBytes.Value > 0)
                                    {
                                        estimatedVideoSize = Math.Max(originalVideoSize + AudioSizeBytes.Value, actualFileSize);
                                    }
                                    else
                                    {
                                        estimatedVideoSize = Math.Max(actualFileSize, originalVideoSize);
                                    }
                                }
                                else
                                {
                                    // When the file is not yet larger than the listed video, the
                                    // estimate is video plus audio, or without audio the larger of
                                    // file size and listed size.
                                    if (AudioSizeBytes != null && AudioSizeBytes.Value > 0)
                                    {
                                        estimatedVideoSize = originalVideoSize + AudioSizeBytes.Value;
                                    }
                                    else
                                    {
                                        estimatedVideoSize = Math.Max(actualFileSize, originalVideoSize);
                                    }
                                }
                            }
                            else
                            {
                                // With no file on disk yet, the estimate is video plus audio, or
                                // the larger of the bytes reported so far and the listed video
                                // size.
                                if (AudioSizeBytes != null && AudioSizeBytes.Value > 0)
                                {
                                    estimatedVideoSize = originalVideoSize + AudioSizeBytes.Value;
                                }
                                else
                                {
                                    estimatedVideoSize = Math.Max(e.TotalBytes, originalVideoSize);
                                }
                            }
                            
                            if (e.ProgressPercentage >= 95.0)
                            {
                                // The total is frozen on the first event at or above 95 percent,
                                // using the largest of the previous total, the reported bytes, the
                                // received bytes and the estimate. Later events reuse that value.
                                if (_hlsLockedTotalBytes <= 0)
                                {
                                    var lockedBytes = Math.Max(
                                        Math.Max(TotalBytesToReceive, e.TotalBytes),
                                        ReceivedBytesSize
                                    );
                                    lockedBytes = Math.Max(lockedBytes, estimatedVideoSize);
                                    _hlsLockedTotalBytes = lockedBytes > 0 ? lockedBytes : estimatedVideoSize;
                                }
                                TotalBytesToReceive = _hlsLockedTotalBytes;
                            }
                            else
                            {
                                TotalBytesToReceive = estimatedVideoSize;
                            }
                            
                            // Below 95 percent, progress is the byte ratio scaled to 95 and never
                            // lower than the service's own figure. Example: 300,000,000 of
                            // 900,000,000 gives 31.67, but a reported 40 is used instead. At 95
                            // percent or more it is capped at 99; only the completion handler sets
                            // 100.
                            double correctedPercentage;
                            if (e.ProgressPercentage >= 95.0)
                            {
                                correctedPercentage = Math.Min(99.0, e.ProgressPercentage);
                            }
                            else if (estimatedVideoSize > 0 && e.TotalBytes > 0)
                            {
                                correctedPercentage = Math.Min(95.0, (e.TotalBytes / (double)estimatedVideoSize) * 95.0);
                                
                                if (correctedPercentage < e.ProgressPercentage)
                                {
                                    correctedPercentage = Math.Min(95.0, e.ProgressPercentage);
                                }
                            }
                            else
                            {
                                correctedPercentage = Math.Min(99.0, e.ProgressPercentage);
                            }
                            
                            ProgressPercentage = correctedPercentage;
                            
                            // The cache is dropped again so DisplaySizeBytes reads fresh file data
                            // when it is refreshed.
                            _fileInfo = null;
                            RaisePropertyChanged(nameof(DisplaySizeBytes));
                        }
                        else
                        {
                            ProgressPercentage = Math.Min(99.0, e.ProgressPercentage);
                            // Without a listed size, the total shown is ten times the bytes
                            // received, with a floor of 104857600. Example: 20,000,000 received
                            // gives 200,000,000; 5,000,000 received gives the floor.
                            TotalBytesToReceive = e.TotalBytes > 0 ? Math.Max(e.TotalBytes * 10, 104857600L) : 104857600L;
                        }
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
            };

            // The handler is declared as null first so its own body can refer to it and
            // unsubscribe it before an expired-link restart.
            EventHandler<Helper.HLSDownloadCompletedEventArgs> completedHandler = null;
            completedHandler = (sender, e) =>
            {
                var elapsed = DateTime.Now - startTime;
                if (e.Success)
                {
                    AppLogger.Info($"HLS下载完成，耗时: {elapsed.TotalSeconds:F2}秒", "EntityDownloadItem");
                }
                else if (e.IsCancelledByUser)
                {
                    AppLogger.Info($"HLS下载已暂停/停止，耗时: {elapsed.TotalSeconds:F2}秒", "EntityDownloadItem");
                }
                else
                {
                    AppLogger.Error($"HLS下载失败: {e.Message}, IsLinkExpired={e.IsLinkExpired}, 耗时: {elapsed.TotalSeconds:F2}秒", "EntityDownloadItem");
                }
                
                // Runs over 300 seconds that were not cancelled by the user are logged as possible
                // hangs.
                if (!e.IsCancelledByUser && elapsed.TotalSeconds > 300)
                {
                    AppLogger.LogPotentialHang("HLS下载", elapsed, "EntityDownloadItem");
                }
                
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A user pause or stop only saves here. DownloadPause and DownloadStop already
                    // move the queue to the next item.
                    if (e.IsCancelledByUser)
                    {
                        App.Context.ContextSave();
                        return;
                    }

                    // A paused item keeps its state and is not saved or advanced here.
                    if (Status == DownloadStatus.Paused)
                    {
                        return;
                    }

                    if (e.Success)
                    {
                        _isHandlingLinkExpiration = false;
                        _linkExpirationRetryCount = 0;
                        Status = DownloadStatus.Completed;
                        ProgressPercentage = 100;
                        _fileInfo = null;
                        RaisePropertyChanged(nameof(DisplaySizeBytes));
                    }
                    else
                    {
                        // An expired link triggers a restart only when none is already pending.
                        // The counter is checked before it is incremented: counts 0, 1 and 2
                        // restart, and a fourth expiry with the count at 3 fails the item.
                        if (e.IsLinkExpired && !_isHandlingLinkExpiration)
                        {
                            if (_linkExpirationRetryCount >= MAX_LINK_EXPIRATION_RETRIES)
                            {
                                _isHandlingLinkExpiration = false;
                                _linkExpirationRetryCount = 0;
                                Status = DownloadStatus.Failed;
                                App.Context.ContextSave();
                                return;
                            }

                            _isHandlingLinkExpiration = true;
                            _linkExpirationRetryCount++;
                            // Unsubscribing keeps later completion events from the old service
                            // from running this handler again.
                            if (HLSDownloader != null && completedHandler != null)
                            {
                                HLSDownloader.Completed -= completedHandler;
                            }
                            
                            _ = Task.Run(() =>
                            {
                                // The restart waits 500 ms on a pool thread, then runs on the
                                // dispatcher. The return skips the save and the queue advance
                                // below.
                                Thread.Sleep(500);
                                Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    RestartDownloadForExpiredLink();
                                }, System.Windows.Threading.DispatcherPriority.Normal);
                            });
                            return;
                        }
                        else
                        {
                            // A non-expiry failure, or an expiry while a restart is already
                            // pending, fails the item. The retry count survives if a restart is
                            // still in progress.
                            if (!_isHandlingLinkExpiration)
                            {
                                _linkExpirationRetryCount = 0;
                            }
                            Status = DownloadStatus.Failed;
                        }
                    }

                    App.Context.ContextSave();
                    
                    // The queue moves to the next Created item only when no restart is pending,
                    // because a restart will use this item's slot again.
                    if (!_isHandlingLinkExpiration)
                    {
                        var nextDownload = App.Context.DownloadLstGet()
                            .FirstOrDefault(x => x.Status == DownloadStatus.Created);
                        if (nextDownload != null)
                        {
                            nextDownload.DownloadStart();
                        }
                    }
                }, System.Windows.Threading.DispatcherPriority.Normal);
            };
            HLSDownloader.Completed += completedHandler;

            // Audio language preferences become a list of non-blank values. A missing or empty
            // setting gives null.
            var audioLanguagePriority = App.GlobalVariable.SettingConstant?.AudioDownloadLanguagePriority != null
                && App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority.Count > 0
                ? App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority
                    .Select(x => x.Value)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList()
                : null;
            
            _ = Task.Run(async () =>
            {
                // A 600-second timeout monitor wraps the HLS run. Complete is called only after a
                // normal return, and the monitor is disposed when the task ends.
                using var timeoutMonitor = new OperationTimeoutMonitor("HLS下载", 600.0, "EntityDownloadItem");
                try
                {
                    // HLSDownloader and FileInfo are read on the pool thread when the task starts.
                    var downloadResult = await HLSDownloader.StartDownloadAsync(m3u8Url, FileInfo.FullName, null, audioLanguagePriority);
                    timeoutMonitor.Complete();
                    
                    if (downloadResult != null)
                    {
                        // Audio size and language from the result are copied on the dispatcher,
                        // and only when they hold usable values.
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (downloadResult.AudioSizeBytes.HasValue && downloadResult.AudioSizeBytes.Value > 0)
                            {
                                AudioSizeBytes = downloadResult.AudioSizeBytes.Value;
                            }
                            
                            if (!string.IsNullOrWhiteSpace(downloadResult.AudioLanguage))
                            {
                                AudioLanguage = downloadResult.AudioLanguage;
                            }
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any other exception from the HLS run marks the item Failed on the dispatcher
                    // and saves.
                    var elapsed = DateTime.Now - startTime;
                    AppLogger.Exception(ex, $"HLS下载任务异常，耗时: {elapsed.TotalSeconds:F2}秒", "EntityDownloadItem");
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        Status = DownloadStatus.Failed;
                        App.Context.ContextSave();
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
            });
        }

        /// <summary>
        /// Runs on the dispatcher after an HLS failure flagged as an expired link. It tears down
        /// the old service, refetches the quality list, picks a matching entry with a playlist URL
        /// and restarts StartHLSDownload. Every failure path clears the restart flag and marks the
        /// item Failed.
        /// </summary>
        private void RestartDownloadForExpiredLink()
        {
            if (HLSDownloader != null)
            {
                try
                {
                    // Stop, a 200 ms pause and then Dispose shut down the old service. Errors
                    // while doing so are ignored so the refetch still runs.
                    HLSDownloader.Stop();
                    Thread.Sleep(200);
                    HLSDownloader.Dispose();
                    HLSDownloader = null;
                }
                catch (Exception)
                {
                }
            }

            // Status goes back to Created and is saved before the fetch. This lets
            // StartHLSDownload get past its Running guard later.
            Status = DownloadStatus.Created;
            App.Context.ContextSave();

            // The continuation runs synchronously on the thread that completes the fetch. All
            // status changes inside it are sent back to the dispatcher.
            MbpInterface.MovieTV_downloadurl_v2Async(MTDetail.box_type, MTDetail.id, Episode?.season ?? 0, Episode?.episode ?? 0).ContinueWith(task =>
            {
                try
                {
                    if (task.IsFaulted)
                    {
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            _isHandlingLinkExpiration = false;
                            Status = DownloadStatus.Failed;
                            App.Context.ContextSave();
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                        return;
                    }

                    if (task.IsCanceled)
                    {
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            _isHandlingLinkExpiration = false;
                            Status = DownloadStatus.Failed;
                            App.Context.ContextSave();
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                        return;
                    }

                    var qualityLst = IFHandle.Analyze<Models.QualityLstModel>(task.Result, out _);
                    if (qualityLst != null)
                    {
                        QualityLstModel.ParseHLSFromList(qualityLst, task.Result);
                        
                        // When the response holds only HLS groups and no flat list, a list is
                        // built from those groups.
                        if (qualityLst.hasHLS && (qualityLst.list == null || qualityLst.list.Count == 0))
                        {
                            qualityLst.list = ConvertHLSToQualityList(qualityLst);
                        }
                        
                        if (qualityLst.list != null && qualityLst.list.Count > 0)
                        {
                            QualityItemModel matchedItem = null;
                            
                            // Matching is tried in order: DownloadQualityMatcher against the
                            // current item, then the same quality name with a playlist URL, then
                            // the same fid and quality name with a playlist URL.
                            matchedItem = qualityLst.list.FirstOrDefault(x => DownloadQualityMatcher.Matches(x, QualityItem));
                            
                            if (matchedItem == null && !string.IsNullOrWhiteSpace(QualityItem.quality))
                            {
                                matchedItem = qualityLst.list.FirstOrDefault(x => 
                                    !string.IsNullOrWhiteSpace(x.quality) &&
                                    x.quality.Equals(QualityItem.quality, StringComparison.OrdinalIgnoreCase) &&
                                    !string.IsNullOrWhiteSpace(x.m3u8_url));
                            }
                            
                            if (matchedItem == null && QualityItem.fid > 0 && !string.IsNullOrWhiteSpace(QualityItem.quality))
                            {
                                matchedItem = qualityLst.list.FirstOrDefault(x => 
                                    x.fid == QualityItem.fid &&
                                    !string.IsNullOrWhiteSpace(x.quality) &&
                                    x.quality.Equals(QualityItem.quality, StringComparison.OrdinalIgnoreCase) &&
                                    !string.IsNullOrWhiteSpace(x.m3u8_url));
                            }
                            
                            if (matchedItem != null)
                            {
                                // QualityItem is replaced on the continuation thread, and its JSON
                                // copy is updated along with it.
                                QualityItem = matchedItem;

                                Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    if (!string.IsNullOrWhiteSpace(QualityItem.m3u8_url))
                                    {
                                        // The restart flag is cleared before starting, so a later
                                        // expiry can schedule a new restart. The retry count is
                                        // kept, so it keeps growing until a success.
                                        _isHandlingLinkExpiration = false;
                                        StartHLSDownload(QualityItem.m3u8_url);
                                    }
                                    else
                                    {
                                        _isHandlingLinkExpiration = false;
                                        Status = DownloadStatus.Failed;
                                        App.Context.ContextSave();
                                    }
                                }, System.Windows.Threading.DispatcherPriority.Normal);
                            }
                            else
                            {
                                Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    _isHandlingLinkExpiration = false;
                                    Status = DownloadStatus.Failed;
                                    App.Context.ContextSave();
                                }, System.Windows.Threading.DispatcherPriority.Normal);
                            }
                        }
                        else
                        {
                            Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                _isHandlingLinkExpiration = false;
                                Status = DownloadStatus.Failed;
                                App.Context.ContextSave();
                            }, System.Windows.Threading.DispatcherPriority.Normal);
                        }
                    }
                    else
                    {
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            _isHandlingLinkExpiration = false;
                            Status = DownloadStatus.Failed;
                            App.Context.ContextSave();
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                }
                catch (Exception)
                {
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _isHandlingLinkExpiration = false;
                        Status = DownloadStatus.Failed;
                        App.Context.ContextSave();
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Flattens grouped HLS data into quality items. Each group adds its original file if it
        /// has a path, then one item per playlist entry with a valid URL. A null group collection
        /// returns an empty list.
        /// </summary>
        private List<QualityItemModel> ConvertHLSToQualityList(QualityLstModel qualityLst)
        {
            var result = new List<QualityItemModel>();
            
            if (qualityLst.hlsGroupedFiles != null)
            {
                foreach (var group in qualityLst.hlsGroupedFiles)
                {
                    // The file name falls back from the group's original file to the first
                    // playlist entry. It is used for entries that have no name of their own.
                    var fileName = group.orgFile?.filename;
                    if (string.IsNullOrWhiteSpace(fileName) && group.qualityList != null && group.qualityList.Count > 0)
                    {
                        fileName = group.qualityList.FirstOrDefault()?.fileName;
                    }
                    
                    if (group.orgFile != null && !string.IsNullOrWhiteSpace(group.orgFile.path))
                    {
                        // The group's original file object is changed in place: it is marked
                        // original and given quality "org" if it has none.
                        group.orgFile.original = 1;
                        if (string.IsNullOrWhiteSpace(group.orgFile.quality))
                        {
                            group.orgFile.quality = "org";
                        }
                        result.Add(group.orgFile);
                    }
                    
                    if (group.qualityList != null)
                    {
                        foreach (var m3u8Item in group.qualityList)
                        {
                            if (m3u8Item.hasValidURL)
                            {
                                string formattedBitrate = "";
                                
                                if (!string.IsNullOrWhiteSpace(m3u8Item.bitrate))
                                {
                                    // Numeric bitrates are read as kilobits and formatted with the
                                    // invariant culture: "2048" gives "2.0MB/s" and "512" gives
                                    // "512.0KB/s". Other text keeps its value and gets "/s"
                                    // appended if missing.
                                    if (int.TryParse(m3u8Item.bitrate, out int bitrateKbps) && bitrateKbps > 0)
                                    {
                                        if (bitrateKbps >= 1024)
                                        {
                                            var mbps = bitrateKbps / 1024.0;
                                            formattedBitrate = string.Format(CultureInfo.InvariantCulture, "{0:0.0}MB/s", mbps);
                                        }
                                        else
                                        {
                                            formattedBitrate = string.Format(CultureInfo.InvariantCulture, "{0:0.0}KB/s", bitrateKbps);
                                        }
                                    }
                                    else
                                    {
                                        formattedBitrate = m3u8Item.bitrate;
                                        if (!formattedBitrate.EndsWith("/s"))
                                        {
                                            formattedBitrate = formattedBitrate + "/s";
                                        }
                                    }
                                }
                                
                                var qualityItem = new QualityItemModel
                                {
                                    m3u8_url = m3u8Item.m3u8_url,
                                    filename = !string.IsNullOrWhiteSpace(m3u8Item.fileName) ? m3u8Item.fileName : fileName,
                                    quality = m3u8Item.quality,
                                    vip_only = m3u8Item.vip_only,
                                    dateline = m3u8Item.dateline,
                                    fid = m3u8Item.fid,
                                    format = m3u8Item.format,
                                    hdr = m3u8Item.hdr,
                                    h265 = m3u8Item.is_h265,
                                    fps = m3u8Item.fps,
                                    bitstream = formattedBitrate,
                                    size_bytes = m3u8Item.file_size > 0 ? m3u8Item.file_size : (long?)null,
                                    original = (m3u8Item.org != 0) ? 1 : 0
                                };
                                
                                // The group's mmfid and tmfid are copied onto each playlist item
                                // when an original file is present.
                                if (group.orgFile != null)
                                {
                                    qualityItem.mmfid = group.orgFile.mmfid;
                                    qualityItem.tmfid = group.orgFile.tmfid;
                                }
                                
                                result.Add(qualityItem);
                            }
                        }
                    }
                }
            }

            return result;
        }

        private void StartRegularDownload()
        {
            // A paused library download is resumed in place if a slot is free. Otherwise it is
            // marked Created and waits in the queue.
            if (Downloader?.Status == DownloadStatus.Paused)
            {
                var downloadingCount = App.Context.DownloadLstGet().Count(x => x.Status == DownloadStatus.Running);
                var maxConcurrent = App.GlobalVariable.SettingConstant.DownloadCount;
                
                if (downloadingCount < maxConcurrent)
                {
                    Downloader?.Resume();
                }
                else
                {
                    Status = DownloadStatus.Created;
                }
                return;
            }

            // Each start builds a fresh service that splits the file into 8 chunks and fetches
            // them in parallel, with 8 workers.
            var config = new DownloadConfiguration()
            {
                ChunkCount = 8,
                ParallelDownload = true,
                ParallelCount = 8
            };
            Downloader = new DownloadService(config);
            // The handlers are attached to the new service only, so events from a replaced service
            // do not reach this item.
            Downloader.DownloadStarted += Downloader_DownloadStarted;
            Downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;
            Downloader.ChunkDownloadProgressChanged += Downloader_ChunkDownloadProgressChanged;
            Downloader.DownloadFileCompleted += Downloader_DownloadFileCompleted;

            var downloadingCountForStart = App.Context.DownloadLstGet().Count(x => x.Status == DownloadStatus.Running);
            var maxConcurrentForStart = App.GlobalVariable.SettingConstant.DownloadCount;
            
            // A partial file already on disk sets the received byte count before the library
            // reports progress, unless the item is already Completed.
            bool localFileExists = File.Exists(FileInfo.FullName);
            
            long localFileSize = 0;
            if (localFileExists)
            {
                try
                {
                    var fileInfo = new FileInfo(FileInfo.FullName);
                    localFileSize = fileInfo.Length;
                    
                    if (localFileSize > 0 && Status != DownloadStatus.Completed)
                    {
                        ReceivedBytesSize = localFileSize;
                    }
                }
                catch (Exception)
                {
                }
            }
            
            // A new item becomes Created and starts only if a slot is free. The DownloadStarted
            // handler then copies the library's status. The returned task is not awaited, so
            // errors surface through the completion event.
            if (Status == DownloadStatus.None)
            {
                Status = DownloadStatus.Created;
                if (downloadingCountForStart < maxConcurrentForStart)
                {
                    Downloader.DownloadFileTaskAsync(QualityItem.path, FileInfo.FullName);
                }
            }
            else
            {
                if (downloadingCountForStart < maxConcurrentForStart)
                {
                    // A package saved after a failure is resumed only if it targets the current
                    // path. After a link refresh the path differs, so the download starts over.
                    if (DownloadPackage?.Address == QualityItem.path)
                    {
                        Downloader.DownloadFileTaskAsync(DownloadPackage);
                    }
                    else
                    {
                        Downloader.DownloadFileTaskAsync(QualityItem.path, FileInfo.FullName);
                    }
                }
                else
                {
                    Status = DownloadStatus.Created;
                }
            }
        }

        /// <summary>
        /// 暂停下载
        /// </summary>
        public void DownloadPause()
        {
            AppLogger.EnterMethod("DownloadPause", "EntityDownloadItem", $"Id={Id}, Status={Status}");
            
            // For HLS, Paused is set before the service is paused, so the completion handler's
            // Paused check is already true when it runs. The pause runs on a pool thread, and the
            // next Created item is started on the dispatcher.
            if (QualityItem.isHLS || !string.IsNullOrWhiteSpace(QualityItem.m3u8_url))
            {
                Status = DownloadStatus.Paused;
                
                AppLogger.Info("暂停HLS下载", "EntityDownloadItem");
                _ = Task.Run(() =>
                {
                    try
                    {
                        HLSDownloader?.Pause();
                        AppLogger.Info("HLS下载已暂停", "EntityDownloadItem");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Exception(ex, "暂停HLS下载时发生异常", "EntityDownloadItem");
                    }
                });

                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var nextDownload = App.Context.DownloadLstGet()
                            .FirstOrDefault(x => x.Status == DownloadStatus.Created);
                        if (nextDownload != null)
                        {
                            nextDownload.DownloadStart();
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            else
            {
                // A running regular download is paused in the library and the next Created item is
                // started. In any other state the item is simply marked Stopped.
                if (Downloader?.Status == DownloadStatus.Running)
                {
                    Downloader.Pause();
                    AppLogger.Info("暂停常规下载", "EntityDownloadItem");
                    Status = DownloadStatus.Paused;

                    var nextDownload = App.Context.DownloadLstGet()
                        .FirstOrDefault(x => x.Status == DownloadStatus.Created);
                    if (nextDownload != null)
                    {
                        nextDownload.DownloadStart();
                    }
                }
                else
                {
                    Status = DownloadStatus.Stopped;
                    AppLogger.Info("下载状态设置为Stopped", "EntityDownloadItem");
                }
            }

            AppLogger.ExitMethod("DownloadPause", "EntityDownloadItem");
        }

        /// <summary>
        /// 停止下载
        /// </summary>
        public void DownloadStop()
        {
            AppLogger.EnterMethod("DownloadStop", "EntityDownloadItem", $"Id={Id}, Status={Status}");
            
            if (QualityItem.isHLS || !string.IsNullOrWhiteSpace(QualityItem.m3u8_url))
            {
                // For HLS, Stopped is set first, the service is stopped on a pool thread, and the
                // next Created item is started at once on the calling thread.
                Status = DownloadStatus.Stopped;
                
                AppLogger.Info("停止HLS下载", "EntityDownloadItem");
                _ = Task.Run(() =>
                {
                    try
                    {
                        HLSDownloader?.Stop();
                        AppLogger.Info("HLS下载已停止", "EntityDownloadItem");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Exception(ex, "停止HLS下载时发生异常", "EntityDownloadItem");
                    }
                });

                var nextDownload = App.Context.DownloadLstGet()
                    .FirstOrDefault(x => x.Status == DownloadStatus.Created);
                nextDownload?.DownloadStart();
            }
            else
            {
                AppLogger.Info("停止常规下载", "EntityDownloadItem");
                // A regular stop only cancels. The library's completion event then sets the status
                // from the service, saves, and starts the next item.
                Downloader?.CancelAsync();
            }
            
            AppLogger.ExitMethod("DownloadStop", "EntityDownloadItem");
        }
        #endregion
        #region 事件
        /// <summary>
        /// Raised by the library when transfer begins. The item takes the service's status and the
        /// total size, then saves.
        /// </summary>
        private void Downloader_DownloadStarted(object sender, DownloadStartedEventArgs e)
        {
            if (sender is DownloadService service)
            {
                Status = service.Status;
            }
            TotalBytesToReceive = e.TotalBytesToReceive;
            App.Context.ContextSave();
        }

        /// <summary>
        /// Copies library progress straight into the bindable properties on every event, with no
        /// throttling.
        /// </summary>
        private void Downloader_DownloadProgressChanged(object sender, Downloader.DownloadProgressChangedEventArgs e)
        {
            if (sender is DownloadService service)
            {
                Status = service.Status;
            }
            ProgressPercentage = e.ProgressPercentage;
            BytesPerSecondSpeed = e.BytesPerSecondSpeed;
            ReceivedBytesSize = e.ReceivedBytesSize;
        }

        /// <summary>
        /// Status follows the service's final state. On failure the library package is kept so
        /// StartRegularDownload can resume from it. After any outcome the state is saved and the
        /// first Created item is started.
        /// </summary>
        private void Downloader_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (sender is DownloadService service)
            {
                Status = service.Status;
                
                if (Status == DownloadStatus.Failed)
                {
                    DownloadPackage = Downloader?.Package;
                    AppLogger.Error($"常规下载失败: {e?.Error?.Message ?? "未知错误"}", "EntityDownloadItem", e?.Error);
                }
                else if (Status == DownloadStatus.Completed)
                {
                    AppLogger.Info("常规下载完成", "EntityDownloadItem");
                }
            }
            App.Context.ContextSave();

            var nextDownload = App.Context.DownloadLstGet()
                .FirstOrDefault(x => x.Status == DownloadStatus.Created);
            if (nextDownload != null)
            {
                nextDownload.DownloadStart();
            }
        }

        private void Downloader_ChunkDownloadProgressChanged(object sender, Downloader.DownloadProgressChangedEventArgs e)
        {
        }
        #endregion
    }
}
