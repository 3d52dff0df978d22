/*
 * Holds the main window's bound state. Each setter goes through SetProperty, so the window reacts
 * only when a value actually changes.
 */
using Prism.Mvvm;
using System.Windows;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 主窗口状态（窗口绑定）
    /// </summary>
    public class MainWindowSwitch : BindableBase
    {
        /// <summary>
        /// The defaults, a normal and visible window, mean the first binding pass leaves the window
        /// as it is shown.
        /// </summary>
        private WindowState _windowState = WindowState.Normal;
        public WindowState WindowState
        {
            get { return _windowState; }
            set { SetProperty(ref _windowState, value); }
        }

        private Visibility _visibility = Visibility.Visible;
        public Visibility Visibility
        {
            get { return _visibility; }
            set { SetProperty(ref _visibility, value); }
        }

        /// <summary>
        /// Starts false, so there is no overlay until a popup sets it.
        /// </summary>
        private bool _hasGlassCover;
        /// <summary>
        /// 弹窗时的遮罩
        /// </summary>
        public bool HasGlassCover
        {
            get { return _hasGlassCover; }
            set { SetProperty(ref _hasGlassCover, value); }
        }
    }
}
