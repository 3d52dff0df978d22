namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 一个片头标记及其票数。
    /// </summary>
    public class Start_top_listItem
    {
        /// <summary>片头结束的秒数。</summary>
        public int start { get; set; }

        /// <summary>投票数。</summary>
        public int total { get; set; }
    }
}
