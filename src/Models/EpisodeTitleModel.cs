using System.Collections.Generic;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 一集的片头片尾标记。
    /// </summary>
    public class EpisodeTitleModel
    {
        /// <summary>片头结束的秒数。</summary>
        public int start { get; set; }

        /// <summary>片尾距结尾的秒数。</summary>
        public int end { get; set; }

        /// <summary>片头标记是否应用到整季，是为1。</summary>
        public int start_is_multi { get; set; }

        /// <summary>片尾标记是否应用到整季，是为1。</summary>
        public int end_is_multi { get; set; }

        /// <summary>片头标记来源，"my" 为自己标记的。</summary>
        public string start_type { get; set; }

        /// <summary>票数最多的片头标记。</summary>
        public List<Start_top_listItem> start_top_list { get; set; }

        /// <summary>票数最多的片尾标记。</summary>
        public List<End_top_listItem> end_top_list { get; set; }
    }
}
