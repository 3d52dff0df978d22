namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 首页推荐区块中的一项（影视、片单、分类或广告链接）。
    /// </summary>
    public class FTDetailModel
    {
        /// <summary>影视 ID，分类项为分类 ID。</summary>
        public int id { get; set; }

        /// <summary>0 为影视项；5 电影，6 剧集，7 片单，其他为网页链接。</summary>
        public int type { get; set; }

        /// <summary>链接地址，type 不为 0 时为 ID 文本或网址。</summary>
        public string url { get; set; }

        /// <summary>片单 ID，不为 0 表示片单。</summary>
        public int lid { get; set; }

        /// <summary>1 电影，2 剧集。</summary>
        public int box_type { get; set; }

        /// <summary>分类名称，不为空表示分类。</summary>
        public string name { get; set; }

        /// <summary>海报地址。</summary>
        public string poster { get; set; }

        /// <summary>横幅小图地址。</summary>
        public string banner_mini { get; set; }
    }
}
