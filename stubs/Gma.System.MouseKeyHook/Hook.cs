// Stand-in for MouseKeyHook's global keyboard hook (package not served): a small working
// replacement. GlobalEvents installs a low-level keyboard hook (WH_KEYBOARD_LL) on the calling
// thread, which must pump messages (a UI thread does); each key-down raises KeyDownTxt with the key
// and the Control, Shift and Alt modifiers held. Dispose removes the hook.
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public static class Hook
    {
        public static IKeyboardMouseEvents GlobalEvents()
        {
            return new KeyboardHookEvents();
        }

        private sealed class KeyboardHookEvents : IKeyboardMouseEvents
        {
            private const int WH_KEYBOARD_LL = 13;
            private const int WM_KEYDOWN = 0x0100;
            private const int WM_SYSKEYDOWN = 0x0104;

            // Kept in a field so the delegate handed to Windows is not collected while hooked.
            private readonly HookProc _proc;
            private IntPtr _hook;

            public KeyboardHookEvents()
            {
                _proc = OnHook;
                _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
            }

            public event EventHandler<KeyDownTxtEventArgs>? KeyDownTxt;

            public void Dispose()
            {
                if (_hook != IntPtr.Zero)
                {
                    UnhookWindowsHookEx(_hook);
                    _hook = IntPtr.Zero;
                }
            }

            private IntPtr OnHook(int nCode, IntPtr wParam, IntPtr lParam)
            {
                if (nCode >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
                {
                    // The virtual-key code is the first field of KBDLLHOOKSTRUCT.
                    var keyData = (Keys)Marshal.ReadInt32(lParam);
                    if (IsDown(Keys.ControlKey))
                    {
                        keyData |= Keys.Control;
                    }
                    if (IsDown(Keys.ShiftKey))
                    {
                        keyData |= Keys.Shift;
                    }
                    if (IsDown(Keys.Menu))
                    {
                        keyData |= Keys.Alt;
                    }
                    KeyDownTxt?.Invoke(this, new KeyDownTxtEventArgs(new KeyEventArgsExt(keyData)));
                }
                return CallNextHookEx(_hook, nCode, wParam, lParam);
            }

            private static bool IsDown(Keys key)
            {
                return (GetAsyncKeyState((int)key) & 0x8000) != 0;
            }

            private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", SetLastError = true)]
            private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll")]
            private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            private static extern short GetAsyncKeyState(int vKey);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            private static extern IntPtr GetModuleHandle(string? lpModuleName);
        }
    }

    public interface IKeyboardMouseEvents : IDisposable
    {
        event EventHandler<KeyDownTxtEventArgs>? KeyDownTxt;
    }

    public class KeyEventArgsExt : KeyEventArgs
    {
        public KeyEventArgsExt(Keys keyData) : base(keyData)
        {
        }
    }

    public class KeyDownTxtEventArgs : EventArgs
    {
        public KeyDownTxtEventArgs(KeyEventArgsExt keyEvent)
        {
            KeyEvent = keyEvent;
        }

        public KeyEventArgsExt KeyEvent { get; }
    }
}
