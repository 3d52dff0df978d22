namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 观看记录中的影视项。
    /// </summary>
    public class MTDetailWatchedModel : MTDetailModel
    {
        /// <summary>观看记录 ID。</summary>
        public int watched_id { get; set; }

        /// <summary>看过的那一集，电影为 null。</summary>
        public EpisodeItem episode_info { get; set; }
    }
}
