// Stand-in for MouseKeyHook's global keyboard hook (package not served): no global hook is
// installed, so KeyDownTxt never fires.
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public static class Hook
    {
        public static IKeyboardMouseEvents GlobalEvents()
        {
            return new NoHookEvents();
        }

        private sealed class NoHookEvents : IKeyboardMouseEvents
        {
            // No hook delivers keys, so handlers are not kept.
            public event EventHandler<KeyDownTxtEventArgs>? KeyDownTxt
            {
                add { }
                remove { }
            }

            public void Dispose()
            {
            }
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
