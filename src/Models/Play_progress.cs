namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 一集的播放进度。
    /// </summary>
    public class Play_progress
    {
        /// <summary>播放到的秒数。</summary>
        public int seconds { get; set; }

        /// <summary>是否已看完，是为1。</summary>
        public int over { get; set; }
    }
}
