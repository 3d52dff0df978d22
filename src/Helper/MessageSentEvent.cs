using Prism.Events;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// 窗口、页面之间传递消息的事件
    /// </summary>
    public class MessageSentEvent : PubSubEvent<KeyDictionary>
    {
    }
}
