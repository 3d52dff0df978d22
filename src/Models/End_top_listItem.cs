namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 一个片尾标记及其票数。
    /// </summary>
    public class End_top_listItem
    {
        /// <summary>片尾距结尾的秒数。</summary>
        public int end { get; set; }

        /// <summary>投票数。</summary>
        public int total { get; set; }
    }
}
