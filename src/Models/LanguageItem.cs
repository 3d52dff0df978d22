namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 详情可切换的语言。
    /// </summary>
    public class LanguageItem
    {
        /// <summary>语言代码。</summary>
        public string lang { get; set; }
    }
}
