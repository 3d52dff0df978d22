using System.Collections.Generic;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// Article_list 返回的 data
    /// </summary>
    class ArticleListData
    {
        public List<ArticleModel> article_list { get; set; }
    }
}
