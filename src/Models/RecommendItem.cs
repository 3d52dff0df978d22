namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 详情页的推荐影片。
    /// </summary>
    public class RecommendItem
    {
        /// <summary>影片 ID。</summary>
        public int mid { get; set; }

        /// <summary>海报地址。</summary>
        public string poster { get; set; }

        /// <summary>Skeleton placeholder row before the full model is loaded.</summary>
        public bool IsSkeletonScreen { get; set; } = false;
    }
}
