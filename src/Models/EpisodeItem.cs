using DalroTia.Resources.Context;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 剧集中的一集。
    /// Fields changed after the list is bound raise change notification; the rest are plain
    /// payload fields.
    /// </summary>
    public class EpisodeItem : BindableBase
    {
        private int _over;
        private int _like_status;
        private int _like_total;
        private int _dislike_total;
        private Play_progress _play_progress;
        private EntityDownloadItem _downloadItem;
        private bool _isPlaying;

        /// <summary>剧集 ID。</summary>
        public int id { get; set; }

        /// <summary>季号。</summary>
        public int season { get; set; }

        /// <summary>集号。</summary>
        public int episode { get; set; }

        public string title { get; set; }

        public string imdb_id { get; set; }

        /// <summary>为1表示有可播放的文件。</summary>
        public int code_file { get; set; }

        /// <summary>上映日期。</summary>
        public string released { get; set; }

        /// <summary>上映时间戳（秒）。</summary>
        public long released_timestamp { get; set; }

        /// <summary>是否已看完，是为1。</summary>
        public int over { get => _over; set => SetProperty(ref _over, value); }

        /// <summary>0 未评价，1 喜欢，2 不喜欢。</summary>
        public int like_status { get => _like_status; set => SetProperty(ref _like_status, value); }

        public int like_total { get => _like_total; set => SetProperty(ref _like_total, value); }

        public int dislike_total { get => _dislike_total; set => SetProperty(ref _dislike_total, value); }

        /// <summary>播放进度。</summary>
        public Play_progress play_progress { get => _play_progress; set => SetProperty(ref _play_progress, value); }

        /// <summary>
        /// The stored download of this episode, kept out of JSON because the episode itself is stored
        /// as JSON in the download row.
        /// </summary>
        [JsonIgnore]
        public EntityDownloadItem DownloadItem { get => _downloadItem; set => SetProperty(ref _downloadItem, value); }

        /// <summary>是否正在播放。</summary>
        public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }

        /// <summary>Skeleton placeholder row before the full model is loaded.</summary>
        public bool IsSkeletonScreen { get; set; } = false;
    }
}
