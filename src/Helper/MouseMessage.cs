namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// 提供鼠标事件的枚举。
    /// 方便调用Win32 API函数mouse_event时使用。
    /// </summary>
    public enum MouseMessage
    {
        /// <summary>
        /// Each value is a single bit, so several can be OR-ed into one mouse_event flags argument.
        /// </summary>
        MOUSEEVENTF_MOVE = 0x0001, //移动鼠标 
        MOUSEEVENTF_LEFTDOWN = 0x0002, //模拟鼠标左键按下 
        MOUSEEVENTF_LEFTUP = 0x0004, //模拟鼠标左键抬起 
        MOUSEEVENTF_RIGHTDOWN = 0x0008, //模拟鼠标右键按下 
        MOUSEEVENTF_RIGHTUP = 0x0010, //模拟鼠标右键抬起 
        MOUSEEVENTF_MIDDLEDOWN = 0x0020, //模拟鼠标中键按下 
        MOUSEEVENTF_MIDDLEUP = 0x0040, //模拟鼠标中键抬起 
        MOUSEEVENTF_ABSOLUTE = 0x8000, //标示是否采用绝对坐标
    }
}
