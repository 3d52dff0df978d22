/*
 * Holds one feedback category: its ftid, name, remarks, and integer state and display values.
 */
namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 反馈类型模型
    /// </summary>
    public class FeedbackTypeItemModel
    {
        public int ftid { get; set; }
        public int state { get; set; }
        public string name { get; set; }
        public string remarks { get; set; }
        public int display { get; set; }
    }
}
