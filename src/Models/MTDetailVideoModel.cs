namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 片单中的影视项（提交片单时使用）。
    /// </summary>
    public class MTDetailVideoModel
    {
        /// <summary>1 电影，2 剧集。</summary>
        public int box_type { get; set; }

        /// <summary>影视 ID。</summary>
        public int mid { get; set; }

        /// <summary>来源标识。</summary>
        public string mark { get; set; }
    }
}
