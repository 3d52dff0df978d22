/*
 * Holds one article's id, title, adding user and integer add and update times as plain properties.
 */
namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 文章库
    /// </summary>
    class ArticleModel
    {
        public int id { get; set; }
        public string title { get; set; }
        public int add_time { get; set; }
        public int update_time { get; set; }
        public string add_user { get; set; }
    }
}
