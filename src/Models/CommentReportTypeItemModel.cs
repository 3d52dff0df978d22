/*
 * Holds the report reasons offered for a comment: a list of items, each an integer id paired with
 * a reason text.
 */
namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 评论举报原因列表项模型
    /// </summary>
    public class CommentReportTypeItemModel
    {
        public int id { get; set; }
        public string reason { get; set; }
    }

    /// <summary>
    /// 评论举报类型响应模型
    /// </summary>
    public class CommentReportTypeModel
    {
        public List<CommentReportTypeItemModel> list { get; set; }
    }
}
