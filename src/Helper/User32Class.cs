using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// user32.dll 调用
    /// </summary>
    public static class User32Class
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOPMOST = 0x00000008;
        private const int WM_CLOSE = 0x0010;
        private const uint GW_OWNER = 4;
        private const uint GA_ROOT = 2;
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOACTIVATE = 0x0010;
        private const int SWP_NOOWNERZORDER = 0x0200;
        private static readonly IntPtr HWND_TOP = IntPtr.Zero;
        /// <summary>
        /// HWND_NOTOPMOST (-2) moves the window behind all topmost windows and clears its topmost
        /// flag.
        /// </summary>
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, IntPtr pvParam, int fWinIni);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);

        [DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        /// <summary>
        /// 查找进程的主窗口（包括隐藏到托盘的窗口）：无所有者、有标题的 WPF 顶层窗口
        /// </summary>
        public static IntPtr GetWindowHandle(int processId)
        {
            IntPtr result = IntPtr.Zero;
            // EnumWindows visits top-level windows, including hidden ones, so a window hidden to
            // the tray is still found. The callback runs only during this synchronous call, so the
            // lambda needs no extra reference.
            EnumWindows((hWnd, _) =>
            {
                GetWindowThreadProcessId(hWnd, out uint pid);
                // Windows of other processes are skipped, as are owned windows such as dialogs and
                // overlays, and untitled helper windows.
                if (pid != (uint)processId || GetWindow(hWnd, GW_OWNER) != IntPtr.Zero || GetWindowTextLength(hWnd) == 0)
                {
                    return true;
                }

                var className = new StringBuilder(256);
                // 256 covers the longest window class name Windows allows.
                GetClassName(hWnd, className, className.Capacity);
                // WPF top-level windows have class names starting with "HwndWrapper[". Returning
                // false stops at the first match, and IntPtr.Zero is returned when nothing
                // matches.
                if (className.ToString().StartsWith("HwndWrapper[", StringComparison.Ordinal))
                {
                    result = hWnd;
                    return false;
                }

                return true;
            }, IntPtr.Zero);
            return result;
        }

        /// <summary>
        /// SystemParametersInfo 设置（pvParam 为整数值）
        /// </summary>
        public static bool SystemParametersInfoSet(int uiAction, int uiParam, int pvParam, int fWinIni)
        {
            // The integer is passed in the pointer-sized pvParam slot, for actions that take a
            // value there instead of a buffer address.
            return SystemParametersInfo(uiAction, uiParam, new IntPtr(pvParam), fWinIni);
        }

        /// <summary>
        /// 取消窗口置顶（不激活）
        /// </summary>
        public static void ClearWindowTopMost(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return;
            SetWindowPos(hWnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        /// <summary>
        /// 异步请求关闭窗口（WM_CLOSE）
        /// </summary>
        public static void PostClose(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return;
            PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// 窗口是否置顶
        /// </summary>
        public static bool IsWindowTopMost(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return false;
            // Extended styles fit in 32 bits, so GetWindowLong is enough in a 64-bit process too.
            return (GetWindowLong(hWnd, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0;
        }

        /// <summary>
        /// 前台窗口是否属于该窗口的顶层窗口（本身、子窗口或其拥有的窗口）
        /// </summary>
        public static bool IsForegroundUnderTopLevelWindow(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return false;
            IntPtr top = GetAncestor(hWnd, GA_ROOT);
            // GetAncestor returns 0 for a handle it cannot resolve, and hWnd itself is then used
            // as the top window.
            if (top == IntPtr.Zero) top = hWnd;

            IntPtr foreground = GetForegroundWindow();
            if (foreground == IntPtr.Zero) return false;

            // The foreground root is walked up its owner chain, so owned overlays and dialogs of
            // the window count as the window itself.
            for (IntPtr w = GetAncestor(foreground, GA_ROOT); w != IntPtr.Zero; w = GetWindow(w, GW_OWNER))
            {
                if (w == top) return true;
            }
            return false;
        }

        /// <summary>
        /// 前台窗口是否属于当前进程
        /// </summary>
        public static bool IsForegroundOwnedByCurrentProcess()
        {
            IntPtr foreground = GetForegroundWindow();
            if (foreground == IntPtr.Zero) return false;
            GetWindowThreadProcessId(foreground, out uint pid);
            // Environment.ProcessId is an int. The cast compares it with the uint that Win32
            // reports.
            return pid == (uint)Environment.ProcessId;
        }

        /// <summary>
        /// 把窗口放到 Z 序顶部（不激活、不改变置顶状态）
        /// </summary>
        public static void BringWindowToTopOfZOrder(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return;
            // SWP_NOOWNERZORDER moves only this window, not its owner or owned windows.
            SetWindowPos(hWnd, HWND_TOP, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
        }

        /// <summary>
        /// 让 hWnd 紧贴在 target 之上：把 target 放到 hWnd 的正下方（不激活）
        /// </summary>
        public static void PlaceWindowAbove(IntPtr hWnd, IntPtr target)
        {
            if (hWnd == IntPtr.Zero || target == IntPtr.Zero || hWnd == target) return;
            // With hWnd as insertAfter, target goes directly below hWnd. Neither window is
            // activated.
            SetWindowPos(target, hWnd, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
        }

        /// <summary>
        /// 鼠标穿透：禁用的子窗口不参与命中测试，鼠标消息交给下面/父窗口
        /// </summary>
        public static void MakeWindowClickThrough(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return;
            // A disabled window gets no mouse or keyboard input. Its z-order and visibility stay
            // as they are.
            EnableWindow(hWnd, false);
        }
    }
}
