using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DalroTia.Resources.Helper.Mpv;

/// <summary>
/// mpv 的渲染宿主：一个原生容器子窗口，里面放 mpv 通过 wid 绘制的渲染面。
/// 换源热切换用双缓冲：pending 面建在当前面之下预加载，Raise 后盖到上面，Commit 后成为当前面，
/// 旧面转为 retired，等旧 MPV 释放后由 RecycleRetiredHwnd 销毁。所有调用都在 UI 线程。
/// </summary>
public class MpvVideoView : HwndHost
{
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPCHILDREN = 0x02000000;
    private const int WS_CLIPSIBLINGS = 0x04000000;
    // "Static" 控件对 WM_NCHITTEST 返回 HTTRANSPARENT，鼠标落到 WPF 窗口上；SS_BLACKRECT 画黑底。
    private const int SS_BLACKRECT = 0x00000004;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    /// <summary>
    /// In SetWindowPos, HWND_TOP is 0 and HWND_BOTTOM is 1.
    /// </summary>
    private static readonly nint HWND_TOP = 0;
    private static readonly nint HWND_BOTTOM = 1;

    private nint _host;
    private nint _active;
    private nint _pending;
    private nint _retired;
    private bool _isShutdown;

    /// <summary>MPV 当前渲染面。</summary>
    public nint Hwnd => _active;

    /// <summary>在当前面之下新建一个渲染面（被当前面遮住），供后台 MPV 预加载。</summary>
    public nint CreatePendingHwnd()
    {
        // Returns 0 before BuildWindowCore has run or after Shutdown. Callers must treat 0 as no
        // surface.
        if (_host == 0 || _isShutdown)
            return 0;

        // At most one pending surface exists, so a previous one is destroyed first.
        DiscardPendingHwnd();
        _pending = CreateSurface();
        // The new surface sits below the current one, so preloading stays hidden until
        // RaisePendingHwnd.
        SetWindowPos(_pending, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        return _pending;
    }

    /// <summary>把 pending 面盖到当前面之上。</summary>
    public void RaisePendingHwnd()
    {
        if (_pending != 0)
            SetWindowPos(_pending, HWND_TOP, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>pending 面成为当前面，原当前面转为 retired（旧 MPV 还在用，暂不销毁）。</summary>
    public void CommitPendingHwnd()
    {
        if (_pending == 0)
            return;

        // At most one retired surface is kept. An earlier retired surface is destroyed before this
        // one takes its place.
        RecycleRetiredHwnd();
        _retired = _active;
        _active = _pending;
        _pending = 0;
    }

    /// <summary>热切换放弃：销毁 pending 面。</summary>
    public void DiscardPendingHwnd()
    {
        DestroySurface(ref _pending);
    }

    /// <summary>旧 MPV 释放后销毁 retired 面。</summary>
    public void RecycleRetiredHwnd()
    {
        DestroySurface(ref _retired);
    }

    /// <summary>
    /// 原生渲染面会盖住同一窗口里的 WPF 内容：把渲染容器压到兄弟子窗口最底层，
    /// 并把本窗口拥有的可见窗口（播放器控件层、遮罩）提到最前。
    /// </summary>
    public void RaiseChromeToFront()
    {
        if (_host == 0 || _isShutdown)
            return;

        SetWindowPos(_host, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        var window = Window.GetWindow(this);
        if (window == null)
            return;

        foreach (Window owned in window.OwnedWindows)
        {
            if (!owned.IsVisible)
                continue;
            var handle = new WindowInteropHelper(owned).Handle;
            if (handle != 0)
                SetWindowPos(handle, HWND_TOP, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
    }

    /// <summary>窗口关闭时调用（可重复调用）：销毁备用渲染面，之后不再新建。</summary>
    public void Shutdown()
    {
        // This is set first so CreatePendingHwnd returns 0 from here on, and repeat calls only
        // find zeroed fields.
        _isShutdown = true;
        DiscardPendingHwnd();
        RecycleRetiredHwnd();
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // The host is created with zero size. OnWindowPositionChanged sizes the surfaces once WPF
        // lays the host out.
        _host = CreateWindowEx(0, "Static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | SS_BLACKRECT,
            0, 0, 0, 0, hwndParent.Handle, 0, 0, 0);
        _active = CreateSurface();
        return new HandleRef(this, _host);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // 子窗口随容器一起销毁。
        DestroyWindow(hwnd.Handle);
        // The surfaces are children of the host and die with it, so they are only zeroed here.
        // That also turns later Discard and Recycle calls into no-ops.
        _host = _active = _pending = _retired = 0;
    }

    protected override void OnWindowPositionChanged(Rect rcBoundingBox)
    {
        base.OnWindowPositionChanged(rcBoundingBox);
        // A client rect always starts at 0,0, so Right and Bottom are the width and height.
        GetClientRect(_host, out var rc);
        foreach (var surface in new[] { _active, _pending, _retired })
        {
            if (surface != 0)
                SetWindowPos(surface, 0, 0, 0, rc.Right, rc.Bottom, SWP_NOZORDER | SWP_NOACTIVATE);
        }
    }

    private nint CreateSurface()
    {
        GetClientRect(_host, out var rc);
        // WS_CLIPSIBLINGS stops overlapping surfaces from painting over each other during a
        // switch.
        return CreateWindowEx(0, "Static", "", WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN | SS_BLACKRECT,
            0, 0, rc.Right, rc.Bottom, _host, 0, 0, 0);
    }

    private static void DestroySurface(ref nint surface)
    {
        if (surface == 0)
            return;
        DestroyWindow(surface);
        // Zeroing through ref makes a second destroy of the same field do nothing.
        surface = 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetClientRect(nint hwnd, out RECT rect);
}
