/*
 * Shows content in a separate borderless, non-activating WPF window that is stacked against an
 * owner window and sized over one of the owner's elements. ShowBehind stores the owner and target.
 * After that, a 250 ms timer and the owner's move, size and state events all call SyncBounds.
 * RaiseAbove and PlaceBehindOwner set the _raised mode that SyncBounds respects on later syncs.
 * Dispose unhooks everything and closes the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinFormsHost = System.Windows.Forms.Integration.WindowsFormsHost;

namespace DalroTia.Resources.Helper;

/// <summary>Borderless native surface kept behind an owner window and aligned to a target element.</summary>
internal sealed class HotSwapBehindWindow : IDisposable
{
    private const int SWP_NOACTIVATE = 0x0010;
    private const int SWP_NOZORDER = 0x0004;
    private const int SWP_NOOWNERZORDER = 0x0200;
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    private readonly Window _window;
    private readonly ContentPresenter _presenter;
    private readonly DispatcherTimer _syncTimer;
    private Window? _owner;
    private FrameworkElement? _target;
    private bool _raised;
    private bool _disposed;

    public HotSwapBehindWindow()
    {
        _presenter = new ContentPresenter();
        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = false,
            Background = Brushes.Black,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            Focusable = false,
            Topmost = false,
            Width = 64,
            Height = 64,
            Content = _presenter
        };
        // Polls at background priority so the window follows moves of the target inside the owner,
        // which none of the owner's subscribed events report.
        _syncTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _syncTimer.Tick += (_, _) => SyncBounds();
    }

    public Window Window => _window;
    /// <summary>
    /// EnsureHandle creates the native window without showing it, so callers get a non-zero handle
    /// even before ShowBehind.
    /// </summary>
    public IntPtr Handle
    {
        get
        {
            var h = new WindowInteropHelper(_window);
            if (h.Handle == IntPtr.Zero) h.EnsureHandle();
            return h.Handle;
        }
    }

    /// <summary>
    /// Replaces the presenter content with a black WindowsFormsHost whose filling Panel supplies a
    /// native child window. Reading Panel.Handle creates that handle if it does not exist yet, so
    /// the returned value is usable at once.
    /// </summary>
    public IntPtr CreateWinFormsPanelHwnd()
    {
        var panel = new WinFormsPanel
        {
            BackColor = System.Drawing.Color.Black,
            Dock = System.Windows.Forms.DockStyle.Fill
        };
        var host = new WinFormsHost
        {
            Child = panel,
            Background = Brushes.Black,
            IsHitTestVisible = false
        };
        _presenter.Content = host;
        _ = panel.Handle;
        return panel.Handle;
    }

    public void SetContent(UIElement content) => _presenter.Content = content;

    public void ShowBehind(Window owner, FrameworkElement target)
    {
        _owner = owner;
        _target = target;
        _raised = false;
        _window.Show();
        ApplyNoActivate();
        SyncBounds();
        PlaceBehindOwner();
        _syncTimer.Start();
        owner.LocationChanged += OwnerChanged;
        owner.SizeChanged += OwnerChanged;
        owner.StateChanged += OwnerChanged;
    }

    public void RaiseAbove(IntPtr chromeHwnd)
    {
        _raised = true;
        SyncBounds();
        var mine = Handle;
        var owner = OwnerHandle;
        // Without this window's handle nothing is reordered. The owner step and the chrome step
        // are each skipped when their handle is zero.
        if (mine == IntPtr.Zero) return;
        if (owner != IntPtr.Zero) User32Class.PlaceWindowAbove(mine, owner);
        if (chromeHwnd != IntPtr.Zero) User32Class.PlaceWindowAbove(chromeHwnd, mine);
    }

    public void PlaceBehindOwner()
    {
        _raised = false;
        var mine = Handle;
        var owner = OwnerHandle;
        if (mine != IntPtr.Zero && owner != IntPtr.Zero)
            User32Class.PlaceWindowAbove(owner, mine);
    }

    public void Dispose()
    {
        // Repeated calls return early. Each cleanup step after unhooking is wrapped so that a
        // failure in one still lets the window close.
        if (_disposed) return;
        _disposed = true;
        _syncTimer.Stop();
        if (_owner != null)
        {
            _owner.LocationChanged -= OwnerChanged;
            _owner.SizeChanged -= OwnerChanged;
            _owner.StateChanged -= OwnerChanged;
        }
        _owner = null;
        _target = null;
        try { _presenter.Content = null; } catch { }
        try { if (_window.IsVisible) _window.Hide(); } catch { }
        try { _window.Close(); } catch { }
    }

    private IntPtr OwnerHandle => _owner == null ? IntPtr.Zero : new WindowInteropHelper(_owner).Handle;

    private void OwnerChanged(object? sender, EventArgs e) => SyncBounds();

    private void SyncBounds()
    {
        // Skips before ShowBehind, after Dispose, while the owner is minimized, or when the target
        // is hidden or has no size, since no usable rectangle exists then.
        if (_disposed || _owner == null || _target == null) return;
        if (_owner.WindowState == WindowState.Minimized || !_target.IsVisible) return;
        if (_target.ActualWidth <= 0 || _target.ActualHeight <= 0) return;
        var hwnd = Handle;
        if (hwnd == IntPtr.Zero) return;
        // PointToScreen throws InvalidOperationException when the target has no presentation
        // source, for example during teardown; that one sync is then skipped.
        try
        {
            // PointToScreen gives device pixels. Example: corners (100.4, 50.6) and (740.4, 410.6)
            // give x=100, y=51, w=640, h=360. A width or height that rounds to 0 becomes 1.
            var topLeft = _target.PointToScreen(new Point(0, 0));
            var bottomRight = _target.PointToScreen(new Point(_target.ActualWidth, _target.ActualHeight));
            int x = (int)Math.Round(topLeft.X);
            int y = (int)Math.Round(topLeft.Y);
            int w = Math.Max(1, (int)Math.Round(bottomRight.X - topLeft.X));
            int h = Math.Max(1, (int)Math.Round(bottomRight.Y - topLeft.Y));
            // SWP_NOZORDER limits this call to size and position, so the stacking order is
            // restored separately below when the window is not raised.
            SetWindowPos(hwnd, IntPtr.Zero, x, y, w, h,
                SWP_NOACTIVATE | SWP_NOZORDER | SWP_NOOWNERZORDER);
            if (!_raised) PlaceBehindOwner();
        }
        catch (InvalidOperationException) { }
    }

    private void ApplyNoActivate()
    {
        var hwnd = Handle;
        if (hwnd == IntPtr.Zero) return;
        // WS_EX_NOACTIVATE stops clicks from activating the window and WS_EX_TOOLWINDOW keeps it
        // out of Alt+Tab. Both are added to the existing extended styles.
        var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
