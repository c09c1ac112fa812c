/*
 * Shows a topmost overlay over a given screen rectangle and lets the user drag out a region,
 * handing it back through a task. SelectAsync creates and shows the window and returns the task
 * from `_completion`. The mouse handlers track a drag on Surface and draw SelectionRect while it
 * moves. On release, the drag is converted from device-independent units to physical pixels and
 * offset into screen coordinates. Escape or closing the window completes with null, and because
 * every path uses TrySetResult, only the first outcome counts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Media = System.Windows.Media;
using selvanex.App.Docking;

namespace selvanex.App.Windows;

public partial class TitleRegionSelectionOverlayWindow : Window
{
    /// <summary>
    /// Minimum width and height in physical pixels, checked after DPI scaling; a smaller drag is
    /// discarded and the overlay stays open for another try.
    /// </summary>
    private const int MinSelectionPx = 12;

    private readonly TaskCompletionSource<Drawing.Rectangle?> _completion = new();
    private readonly Drawing.Rectangle _targetBounds;
    private Point _start;
    private bool _selecting;

    private TitleRegionSelectionOverlayWindow(Drawing.Rectangle targetBounds)
    {
        InitializeComponent();
        _targetBounds = targetBounds;
        Loaded += (_, _) =>
        {
            NativeWindowEnumeration.Place(
                new System.Windows.Interop.WindowInteropHelper(this).Handle,
                _targetBounds,
                ZOrderAction.Topmost);
            // Centres the first child of Surface on the assumption that it is 320 units wide,
            // keeping it at least 8 from the left edge; for example, an ActualWidth of 1000 gives
            // a left of 340.
            Canvas.SetLeft(Surface.Children[0], Math.Max(8, (ActualWidth - 320) / 2));
            Activate();
            Focus();
        };
        // If a rectangle or an Escape result was already set, this null is ignored, so closing
        // never overwrites a real result.
        Closed += (_, _) => _completion.TrySetResult(null);
    }

    public static Task<Drawing.Rectangle?> SelectAsync(Drawing.Rectangle targetBounds)
    {
        var window = new TitleRegionSelectionOverlayWindow(targetBounds);
        window.Show();
        return window._completion.Task;
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(Surface);
        _selecting = true;
        // Capture keeps move and release events arriving even when the pointer leaves the surface
        // mid-drag.
        Surface.CaptureMouse();
        SelectionRect.Visibility = Visibility.Visible;
        UpdateSelection(_start);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_selecting)
        {
            UpdateSelection(e.GetPosition(Surface));
        }
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_selecting)
        {
            return;
        }

        _selecting = false;
        Surface.ReleaseMouseCapture();
        var end = e.GetPosition(Surface);
        var dpi = Media.VisualTreeHelper.GetDpi(this);
        // Example: a drag from (10,20) to (110,70) at 1.5 scale gives x 15, y 30, width 150,
        // height 75; dragging backwards gives the same result because of Min and Abs.
        var x = Math.Min(_start.X, end.X) * dpi.DpiScaleX;
        var y = Math.Min(_start.Y, end.Y) * dpi.DpiScaleY;
        var width = Math.Abs(end.X - _start.X) * dpi.DpiScaleX;
        var height = Math.Abs(end.Y - _start.Y) * dpi.DpiScaleY;
        if (width < MinSelectionPx || height < MinSelectionPx)
        {
            SelectionRect.Visibility = Visibility.Collapsed;
            return;
        }

        // Casts truncate the fractions, and adding the target origin turns overlay-relative pixels
        // into screen pixels.
        var rectangle = new Drawing.Rectangle(
            _targetBounds.X + (int)x,
            _targetBounds.Y + (int)y,
            (int)width,
            (int)height);
        _completion.TrySetResult(rectangle);
        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _completion.TrySetResult(null);
            Close();
            e.Handled = true;
        }
    }

    private void UpdateSelection(Point current)
    {
        Canvas.SetLeft(SelectionRect, Math.Min(_start.X, current.X));
        Canvas.SetTop(SelectionRect, Math.Min(_start.Y, current.Y));
        SelectionRect.Width = Math.Abs(current.X - _start.X);
        SelectionRect.Height = Math.Abs(current.Y - _start.Y);
    }
}
