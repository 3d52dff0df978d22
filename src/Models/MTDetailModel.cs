using DalroTia.Resources.Context;
using Newtonsoft.Json;
using Prism.Mvvm;
using System.Collections.Generic;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 影视详情（电影或剧集），也用作各列表中的影视项。
    /// Fields changed after the page is bound raise change notification; the rest are plain
    /// payload fields.
    /// </summary>
    public class MTDetailModel : BindableBase
    {
        private int _seconds;
        private int? _plan_watched;
        private long? _plan_watched_mark_time;
        private int _is_collect;
        private int _like_status;
        private int _like_total;
        private int _dislike_total;
        private int _comment_count;
        private bool _isSelected;
        private EntityDownloadItem _downloadItem;
        private List<PlaylistDetailModel> _playlists;
        private List<EpisodeItem> _episode;
        private History _history;

        /// <summary>影视 ID。</summary>
        public int id { get; set; }

        /// <summary>类型：1 电影，2 剧集。</summary>
        public int box_type { get; set; }

        public string title { get; set; }

        public int year { get; set; }

        public string imdb_id { get; set; }

        /// <summary>海报地址。</summary>
        public string poster { get; set; }

        /// <summary>横幅小图地址。</summary>
        public string banner_mini { get; set; }

        /// <summary>来源标识。</summary>
        public string mark { get; set; }

        /// <summary>上次播放到的秒数（电影）。</summary>
        public int seconds { get => _seconds; set => SetProperty(ref _seconds, value); }

        /// <summary>观看计划状态，null 表示不在计划中。</summary>
        public int? plan_watched { get => _plan_watched; set => SetProperty(ref _plan_watched, value); }

        /// <summary>加入观看计划的时间戳（秒）。</summary>
        public long? plan_watched_mark_time { get => _plan_watched_mark_time; set => SetProperty(ref _plan_watched_mark_time, value); }

        /// <summary>是否已收藏，是为1。</summary>
        public int is_collect { get => _is_collect; set => SetProperty(ref _is_collect, value); }

        /// <summary>0 未评价，1 喜欢，2 不喜欢。</summary>
        public int like_status { get => _like_status; set => SetProperty(ref _like_status, value); }

        public int like_total { get => _like_total; set => SetProperty(ref _like_total, value); }

        public int dislike_total { get => _dislike_total; set => SetProperty(ref _dislike_total, value); }

        /// <summary>评论总数。</summary>
        public int Comment_count { get => _comment_count; set => SetProperty(ref _comment_count, value); }

        /// <summary>可播放的语言列表。</summary>
        public List<LanguageItem> language { get; set; }

        /// <summary>预告片列表。</summary>
        public List<Trailer_url_arrItem> trailer_url_arr { get; set; }

        /// <summary>推荐影片。</summary>
        public List<RecommendItem> recommend { get; set; }

        /// <summary>包含该影视的片单。</summary>
        public List<PlaylistDetailModel> playlists { get => _playlists; set => SetProperty(ref _playlists, value); }

        /// <summary>片单列表（剧集片单接口的返回字段）。</summary>
        public List<PlaylistDetailModel> playlist { get; set; }

        /// <summary>剧集列表。</summary>
        public List<EpisodeItem> episode { get => _episode; set => SetProperty(ref _episode, value); }

        /// <summary>季列表。</summary>
        public List<int> season { get; set; }

        /// <summary>剧集的年份列表，-1 表示未上映。</summary>
        public List<int> years { get; set; }

        /// <summary>上次观看的集。</summary>
        public History history { get => _history; set => SetProperty(ref _history, value); }

        /// <summary>清晰度标签。</summary>
        public List<string> quality_tags_new { get; set; }

        /// <summary>
        /// The stored download of this title, kept out of JSON because the detail itself is stored as
        /// JSON in the download row.
        /// </summary>
        [JsonIgnore]
        public EntityDownloadItem DownloadItem { get => _downloadItem; set => SetProperty(ref _downloadItem, value); }

        /// <summary>是否选中。</summary>
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        /// <summary>Skeleton placeholder row before the full model is loaded.</summary>
        public bool IsSkeletonScreen { get; set; } = false;
    }
}
