using System.Collections.ObjectModel;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 首页的一个推荐区块。
    /// </summary>
    public class FeaturedLstModel
    {
        /// <summary>区块名称。</summary>
        public string name { get; set; }

        /// <summary>区块类别，用于加载更多。</summary>
        public string type { get; set; }

        /// <summary>-1 骨架屏，0 广告，1 影片，2 剧集，4 继续观看，6 分类，7 榜单。</summary>
        public int box_type { get; set; }

        /// <summary>区块中的项。</summary>
        public ObservableCollection<FTDetailModel> list { get; set; }
    }
}
