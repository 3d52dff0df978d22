namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 剧集上次观看的集。
    /// </summary>
    public class History
    {
        /// <summary>季号。</summary>
        public int season { get; set; }

        /// <summary>集号。</summary>
        public int episode { get; set; }

        /// <summary>是否已看完，是为1。</summary>
        public int over { get; set; }

        /// <summary>该集的上映时间戳（秒）。</summary>
        public long released_timestamp { get; set; }
    }
}
