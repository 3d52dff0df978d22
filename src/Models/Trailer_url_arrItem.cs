namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 预告片，也是分享链接接口的返回。
    /// </summary>
    public class Trailer_url_arrItem
    {
        /// <summary>链接地址。</summary>
        public string url { get; set; }

        /// <summary>Skeleton placeholder row before the full model is loaded.</summary>
        public bool IsSkeletonScreen { get; set; } = false;
    }
}
