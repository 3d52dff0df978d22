namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 媒体库导出的文件。
    /// </summary>
    public class LibraryExportData
    {
        /// <summary>文件内容。</summary>
        public string content { get; set; }

        /// <summary>文件名。</summary>
        public string filename { get; set; }
    }
}
