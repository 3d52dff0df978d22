/*
 * Keeps the window hosting this view laid exactly over its owner window. On load it snaps the
 * dialog to the owner's position and size, then follows the owner's moves, resizes and state
 * changes. When the dialog is dragged by its background, it moves the owner along with it.
 * _isSyncing stops the two windows' handlers from feeding back into each other, and _isDragging
 * suppresses owner-driven resyncs while DragMove runs. OnLoaded attaches the handlers, and
 * OnUnloaded detaches them and clears both window references.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Grid = System.Windows.Controls.Grid;
using UserControl = System.Windows.Controls.UserControl;

namespace DalroTia.Resources.UserControls.Dialog.Views;

/// <summary>
/// LoadingView.xaml 的交互逻辑
/// </summary>
public partial class LoadingView : UserControl
{
    /// <summary>
    /// The window containing this view, captured on load together with its Owner in _owner; both
    /// are null while the view is unloaded.
    /// </summary>
    private Window? _dialog;
    private Window? _owner;
    /// <summary>
    /// Re-entrancy guard, set while either side's bounds are being written, so the LocationChanged
    /// and SizeChanged events those writes raise are ignored.
    /// </summary>
    private bool _isSyncing;
    /// <summary>
    /// True only while the blocking DragMove call is in progress.
    /// </summary>
    private bool _isDragging;

    public LoadingView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the view is not hosted in a window; nothing is wired then,
        // and every handler exits on its null checks.
        _dialog = Window.GetWindow(this);
        if (_dialog is null)
            return;

        _owner = _dialog.Owner;

        _dialog.LocationChanged += Dialog_LocationChanged;

        if (_owner is not null)
        {
            // The first snap happens before the owner handlers are attached, so it does not
            // trigger them.
            SyncOverlayToOwner();

            _owner.LocationChanged += Owner_BoundsChanged;
            _owner.SizeChanged += Owner_BoundsChanged;
            _owner.StateChanged += Owner_BoundsChanged;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_dialog is not null)
            _dialog.LocationChanged -= Dialog_LocationChanged;

        if (_owner is not null)
        {
            _owner.LocationChanged -= Owner_BoundsChanged;
            _owner.SizeChanged -= Owner_BoundsChanged;
            _owner.StateChanged -= Owner_BoundsChanged;
        }

        _dialog = null;
        _owner = null;
    }

    /// <summary>
    /// Dragging is refused when the press lands on a Button or inside one, and when the owner is
    /// maximized, because Dialog_LocationChanged would not move a maximized owner.
    /// </summary>
    private void Root_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || _dialog is null)
            return;

        // 点击按钮时不要触发拖拽
        if (FindAncestor<System.Windows.Controls.Button>(e.OriginalSource as DependencyObject) is not null)
            return;

        if (_owner?.WindowState == WindowState.Maximized)
            return;

        // DragMove blocks until the mouse button is released and throws InvalidOperationException
        // if the left button is not down; that exception is swallowed. The finally block clears
        // the drag flag and snaps the dialog back onto the owner's resulting bounds.
        try
        {
            _isDragging = true;
            _dialog.DragMove();
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            _isDragging = false;
            SyncOverlayToOwner();
        }
    }

    /// <summary>
    /// While the dialog moves, its Left and Top are copied to the owner. The owner's resulting
    /// LocationChanged reaches Owner_BoundsChanged, which returns because _isSyncing is set.
    /// </summary>
    private void Dialog_LocationChanged(object? sender, EventArgs e)
    {
        if (_isSyncing || _owner is null || _dialog is null)
            return;

        if (_owner.WindowState == WindowState.Maximized)
            return;

        _isSyncing = true;
        try
        {
            _owner.Left = _dialog.Left;
            _owner.Top = _dialog.Top;
        }
        finally
        {
            _isSyncing = false;
        }
    }

    private void Owner_BoundsChanged(object? sender, EventArgs e)
    {
        if (_isSyncing || _isDragging)
            return;

        SyncOverlayToOwner();
    }

    /// <summary>
    /// Copies the owner's bounds onto the dialog. If the owner is hidden or minimized, the dialog
    /// keeps its last placement.
    /// </summary>
    private void SyncOverlayToOwner()
    {
        if (_isSyncing || _dialog is null || _owner is null)
            return;

        if (!_owner.IsVisible || _owner.WindowState == WindowState.Minimized)
            return;

        _isSyncing = true;
        try
        {
            // For a maximized owner, PointToScreen gives its origin in device pixels, and
            // TransformFromDevice converts that to device-independent units. At 150% scaling, a
            // screen point of (1920, 0) becomes (1280, 0).
            if (_owner.WindowState == WindowState.Maximized)
            {
                // 最大化时 Left/Top 可能是负数或异常，用桌面坐标覆盖
                var screen = _owner.PointToScreen(new Point(0, 0));
                var source = PresentationSource.FromVisual(_owner);
                if (source?.CompositionTarget is not null)
                    screen = source.CompositionTarget.TransformFromDevice.Transform(screen);

                // The dialog is forced to Normal so that the explicit Left, Top, Width and Height
                // assignments take effect.
                _dialog.WindowState = WindowState.Normal;

                _dialog.Left = screen.X;
                _dialog.Top = screen.Y;
                // Math.Max keeps each size at least 1 even when the owner reports an actual size
                // of 0.
                _dialog.Width = Math.Max(1, _owner.ActualWidth);
                _dialog.Height = Math.Max(1, _owner.ActualHeight);
                return;
            }

            _dialog.WindowState = WindowState.Normal;

            _dialog.Left = _owner.Left;
            _dialog.Top = _owner.Top;

            // 关键：用 ActualWidth/ActualHeight，因为可能是 Auto Size
            _dialog.Width = Math.Max(1, _owner.ActualWidth > 0 ? _owner.ActualWidth : _owner.Width);
            // A positive ActualHeight wins; with ActualHeight 0 and Height 600, the dialog gets
            // 600.
            _dialog.Height = Math.Max(1, _owner.ActualHeight > 0 ? _owner.ActualHeight : _owner.Height);
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// Walks up the visual tree from the click source and returns the first node of type T, which
    /// can be the start node itself, or null once the root is passed.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T found)
                return found;

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
