/*
 * Turns raw window observations into rebinding triggers. A resize counts only once the size has
 * stayed the same long enough, and a click in the session list fires once after a short delay.
 * ObserveWindowSize is meant to be polled repeatedly with the current size; TryConsumeClickTrigger
 * is polled after RegisterSessionListClick. IsInSessionListArea is a stateless hit test for the
 * session list strip.
 */
using System.Drawing;

namespace selvanex.App.Docking;

public sealed class BindingTriggerCoordinator
{
    private DateTimeOffset _lastResizeAt = DateTimeOffset.MinValue;
    private Size? _lastSize;
    private bool _resizePending;
    private DateTimeOffset? _clickDueAt;

    public const int NavigationRailWidth = 54;
    public const int SessionListTopInset = 60;
    public const int SessionListBottomInset = 20;
    public static readonly TimeSpan ResizeSettleDelay = TimeSpan.FromMilliseconds(420);
    public static readonly TimeSpan SessionListClickDelay = TimeSpan.FromMilliseconds(320);
    public const double FallbackDividerRatio = 0.27;

    public bool IsResizing => _resizePending;

    /// <summary>
    /// Sequence A, A gives Stable, Stable. Then B gives Resizing, B within 420 ms gives Resizing,
    /// and B after 420 ms gives Settled once, then Stable again.
    /// </summary>
    public WindowSizeObservation ObserveWindowSize(Size size, DateTimeOffset now)
    {
        if (_lastSize is not { } previous)
        {
            _lastSize = size;
            return WindowSizeObservation.Stable;
        }

        if (size != previous)
        {
            _lastSize = size;
            _lastResizeAt = now;
            _resizePending = true;
            return WindowSizeObservation.Resizing;
        }

        if (!_resizePending)
        {
            return WindowSizeObservation.Stable;
        }

        // The delay is measured from the latest size change, so continuous dragging keeps pushing
        // Settled back.
        if (now - _lastResizeAt < ResizeSettleDelay)
        {
            return WindowSizeObservation.Resizing;
        }

        _resizePending = false;
        return WindowSizeObservation.Settled;
    }

    /// <summary>
    /// A new click replaces any pending due time, so rapid clicks postpone the trigger rather than
    /// stacking up.
    /// </summary>
    public void RegisterSessionListClick(DateTimeOffset now) =>
        _clickDueAt = now + SessionListClickDelay;

    /// <summary>
    /// The trigger is one-shot: it is true once the due time is reached, then cleared.
    /// </summary>
    public bool TryConsumeClickTrigger(DateTimeOffset now)
    {
        if (_clickDueAt is null || now < _clickDueAt.Value)
        {
            return false;
        }

        _clickDueAt = null;
        return true;
    }

    public void Reset()
    {
        _lastSize = null;
        _lastResizeAt = DateTimeOffset.MinValue;
        _resizePending = false;
        _clickDueAt = null;
    }

    public static bool IsInSessionListArea(
        Rectangle windowBounds,
        int? dividerX,
        double scale,
        int x,
        int y)
    {
        if (windowBounds.Width <= 0 || windowBounds.Height <= 0)
        {
            return false;
        }

        // Scale is floored at 0.5 so a bad or zero DPI factor cannot shrink the insets to nothing.
        var dpiScale = Math.Max(0.5, scale);
        var fallbackWidth = (int)(windowBounds.Width * FallbackDividerRatio);
        // Example: width 1000, no divider (null or ≤ 0), scale 1.5 gives listWidth 270, left =
        // Left+81, top = Top+90, right = Left+270. The bottom inset is not scaled.
        var listWidth = dividerX is > 0 ? dividerX.Value : fallbackWidth;
        var left = windowBounds.Left + (int)Math.Round(NavigationRailWidth * dpiScale);
        var right = windowBounds.Left + Math.Min(listWidth, windowBounds.Width);
        var top = windowBounds.Top + (int)Math.Round(SessionListTopInset * dpiScale);
        var bottom = windowBounds.Bottom - SessionListBottomInset;
        // Edges are inclusive, and the area is empty when the rail or insets leave no room.
        return right > left && bottom > top && x >= left && x <= right && y >= top && y <= bottom;
    }
}
