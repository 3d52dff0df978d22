using System.Collections.Generic;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// 消息内容：Key 为接收窗口/页面的名称，Value 为传递的参数
    /// </summary>
    public class KeyDictionary
    {
        public KeyDictionary(string windowName, Dictionary<string, object?> value)
        {
            Key = windowName;
            Value = value;
        }

        /// <summary>
        /// 接收者名称（PrismManager 中的名称）
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// 参数
        /// </summary>
        public Dictionary<string, object?> Value { get; }
    }
}
