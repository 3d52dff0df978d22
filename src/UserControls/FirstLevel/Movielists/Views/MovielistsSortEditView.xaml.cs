/*
 * Lets the user reorder the items of LstSort by dragging a card. A left press records the card,
 * its container, the dragged item and the press offsets, and nothing else happens until a move
 * passes the system drag threshold. Then the drag starts: a snapshot preview floats on DragLayer,
 * the list captures the mouse, and each move repositions the preview and, when the pointer is over
 * a different item, asks the view model to move the dragged item to that index. Releasing the
 * button or losing capture ends the drag and clears the shared fields, so a new press is needed
 * before moves act again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.FirstLevel.Movielists.ViewModels;

namespace DalroTia.Resources.UserControls.FirstLevel.Movielists.Views;

public partial class MovielistsSortEditView : UserControl
{
    /// <summary>
    /// Window-relative press position, compared with later move positions to test the drag
    /// threshold.
    /// </summary>
    private Point _pressPoint;
    /// <summary>
    /// Pointer offset inside the card; with a grab at (30,10) and the pointer at (200,150) on the
    /// layer, the preview sits at (170,140), so the card keeps its spot under the cursor.
    /// </summary>
    private Point _grabOffset;
    private bool _dragStarted;

    private FrameworkElement? _sourceCard;
    private ListViewItem? _sourceContainer;
    private MovielistItem? _draggedItem;
    /// <summary>
    /// Index most recently moved to, or -1 when no drag is running.
    /// </summary>
    private int _lastHoverIndex = -1;

    public MovielistsSortEditView()
    {
        InitializeComponent();

        LstSort.PreviewMouseLeftButtonDown += OnListPreviewMouseLeftButtonDown;
        LstSort.PreviewMouseMove += OnListPreviewMouseMove;
        LstSort.PreviewMouseLeftButtonUp += OnListPreviewMouseLeftButtonUp;
        // Capture can be lost without a button release, so the drag is torn down here too.
        LstSort.LostMouseCapture += (_, _) => CancelDrag();
    }

    private MovielistsSortEditViewModel? Vm => DataContext as MovielistsSortEditViewModel;

    private void OnListPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses are ignored while the view model is loading, so no drag can begin then.
        if (e.ChangedButton != MouseButton.Left || Vm == null || Vm.IsLoading)
            return;

        var card = FindCard(e.OriginalSource as DependencyObject);
        if (card?.DataContext is not MovielistItem item)
            return;

        _sourceCard = card;
        _sourceContainer = FindAncestor<ListViewItem>(card);
        _draggedItem = item;
        _pressPoint = e.GetPosition(null);
        _grabOffset = e.GetPosition(card);
        _dragStarted = false;
        _lastHoverIndex = -1;
    }

    private void OnListPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_sourceCard == null || _draggedItem == null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var pos = e.GetPosition(null);
        var delta = _pressPoint - pos;

        // The drag begins only once the pointer moves at least the system minimum on either axis;
        // smaller moves leave the press as a plain click.
        if (!_dragStarted)
        {
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            StartDrag(_sourceCard);
        }

        UpdatePreviewPosition(e.GetPosition(DragLayer));
        TryLiveReorder(e.GetPosition(LstSort));
    }

    private void OnListPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragStarted)
        {
            ResetDragState();
            return;
        }

        EndDrag();
    }

    private void StartDrag(FrameworkElement card)
    {
        _dragStarted = true;
        _sourceCard = card;

        if (_sourceContainer != null)
            _sourceContainer.Opacity = 0.35;

        // Seeding with the item's own index means hovering over its starting slot causes no move.
        if (Vm != null && _draggedItem != null)
            _lastHoverIndex = Vm.LstMovielist.IndexOf(_draggedItem);

        // Clamping to 1 keeps the snapshot bitmap from getting a zero size.
        var width = Math.Max(card.ActualWidth, 1);
        var height = Math.Max(card.ActualHeight, 1);

        TileBrush? brush = CaptureCardBrush(card, width, height);
        // If the bitmap capture failed, a VisualBrush of the card is used instead.
        if (brush == null)
        {
            brush = new VisualBrush(card)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
        }

        DragPreview.Width = width;
        DragPreview.Height = height;
        DragPreview.Clip = new RectangleGeometry(new Rect(0, 0, width, height), 12, 12);
        DragPreview.Background = brush;
        DragPreview.RenderTransformOrigin = new Point(0.5, 0.5);
        // Enlarges the preview by 6% about its centre, as set by the origin just above.
        DragPreview.RenderTransform = new ScaleTransform(1.06, 1.06);
        DragPreview.Effect = new DropShadowEffect
        {
            BlurRadius = 24,
            ShadowDepth = 8,
            Opacity = 0.55,
            Color = Colors.Black
        };
        DragPreview.Visibility = Visibility.Visible;
        // Capturing the mouse keeps move and release events coming to the list when the pointer
        // leaves it.
        LstSort.CaptureMouse();
        Mouse.OverrideCursor = Cursors.Hand;

        UpdatePreviewPosition(Mouse.GetPosition(DragLayer));
    }

    private void TryLiveReorder(Point posInList)
    {
        if (Vm == null || _draggedItem == null)
            return;

        var target = FindItemAt(LstSort, posInList, null);
        if (target == null)
            return;

        var dragIndex = Vm.LstMovielist.IndexOf(_draggedItem);
        var targetIndex = Vm.LstMovielist.IndexOf(target);

        if (dragIndex < 0 || targetIndex < 0 || dragIndex == targetIndex)
            return;

        // An index already moved to is not moved to again until the pointer reaches a different
        // one.
        if (targetIndex == _lastHoverIndex)
            return;

        // After the move the old container may no longer hold the dragged item, so its dimming is
        // undone and the container is looked up again once UpdateLayout has applied the new order.
        if (_sourceContainer != null)
            _sourceContainer.Opacity = 1;

        Vm.MoveItem(dragIndex, targetIndex);
        _lastHoverIndex = targetIndex;

        LstSort.UpdateLayout();
        _sourceContainer = FindContainerForItem(_draggedItem);
        if (_sourceContainer != null)
            _sourceContainer.Opacity = 0.35;
    }

    private void UpdatePreviewPosition(Point posInLayer)
    {
        Canvas.SetLeft(DragPreview, posInLayer.X - _grabOffset.X);
        Canvas.SetTop(DragPreview, posInLayer.Y - _grabOffset.Y);
    }

    private void EndDrag()
    {
        if (_sourceContainer != null)
            _sourceContainer.Opacity = 1;

        if (_draggedItem != null)
        {
            // The container holding the item now can differ from the one stored, so both are
            // restored.
            var draggedContainer = FindContainerForItem(_draggedItem);
            if (draggedContainer != null)
                draggedContainer.Opacity = 1;
        }

        DragPreview.Visibility = Visibility.Collapsed;
        DragPreview.Background = null;
        DragPreview.Effect = null;
        DragPreview.RenderTransform = null;
        DragPreview.Clip = null;

        // Releasing capture raises LostMouseCapture, which reaches EndDrag again through
        // CancelDrag; this check keeps the nested call from releasing a second time.
        if (LstSort.IsMouseCaptured)
            LstSort.ReleaseMouseCapture();

        Mouse.OverrideCursor = null;

        ResetDragState();
    }

    private void CancelDrag()
    {
        // Also clears a press that never became a drag.
        if (_dragStarted || _sourceCard != null)
            EndDrag();
    }

    private void ResetDragState()
    {
        _dragStarted = false;
        _sourceCard = null;
        _sourceContainer = null;
        _draggedItem = null;
        _lastHoverIndex = -1;
    }

    private ListViewItem? FindContainerForItem(MovielistItem item)
    {
        // Gives null when the item has no generated container.
        return LstSort.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
    }

    private static ImageBrush? CaptureCardBrush(FrameworkElement card, double width, double height)
    {
        try
        {
            // Brings the card's layout up to date before it is rendered.
            card.UpdateLayout();

            var dpi = VisualTreeHelper.GetDpi(card);
            // Sizes are in device pixels: a 200×100 card at scale 1.5 gives a 300×150 bitmap.
            var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * dpi.DpiScaleX));
            var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * dpi.DpiScaleY));

            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                pixelWidth,
                pixelHeight,
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                System.Windows.Media.PixelFormats.Pbgra32);

            bitmap.Render(card);
            // Freezing makes the bitmap read-only once rendered.
            bitmap.Freeze();

            return new ImageBrush(bitmap)
            {
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
        }
        catch
        {
            // Any failure here makes StartDrag fall back to a VisualBrush.
            return null;
        }
    }

    private static FrameworkElement? FindCard(DependencyObject? start)
    {
        // Walking up to the ListView, a Border whose DataContext is an item wins; otherwise the
        // first such element found on the way up is returned.
        FrameworkElement? loose = null;

        while (start != null && start is not ListView)
        {
            if (start is FrameworkElement fe && fe.DataContext is MovielistItem)
            {
                if (start is Border)
                    return fe;

                loose ??= fe;
            }

            start = VisualTreeHelper.GetParent(start);
        }

        return loose;
    }

    private static MovielistItem? FindItemAt(ListView listView, Point pos, MovielistItem? exclude)
    {
        // The point is relative to the list, as TryLiveReorder supplies it.
        var hit = listView.InputHitTest(pos) as DependencyObject;
        if (hit == null)
            return null;

        while (hit != null && hit is not ListView)
        {
            // Walking up from the hit element, the first one whose DataContext is an item other
            // than exclude decides the result.
            if (hit is FrameworkElement fe && fe.DataContext is MovielistItem item && item != exclude)
                return item;

            hit = VisualTreeHelper.GetParent(hit);
        }

        return null;
    }

    /// <summary>
    /// The start element itself counts, so a start that is already a T is returned.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        while (start != null)
        {
            if (start is T target)
                return target;

            start = VisualTreeHelper.GetParent(start);
        }

        return null;
    }
}
