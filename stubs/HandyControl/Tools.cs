// Stand-in for HandyControl's tool classes (package not served): WindowHelper really brings a
// window to the front; ConfigHelper only accepts the language, as no stand-in control has texts.
using System.Windows;

namespace HandyControl.Tools
{
    public static class WindowHelper
    {
        /// <summary>
        /// Shows the window, restores it when minimized and activates it.
        /// </summary>
        public static void SetWindowToForeground(Window window)
        {
            if (!window.IsVisible)
            {
                window.Show();
            }
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }
    }

    public class ConfigHelper
    {
        public static ConfigHelper Instance { get; } = new();

        public void SetLang(string lang)
        {
        }
    }
}
