/*
 * Defines what a docked sidebar needs from each conversation app, plus layout helpers for docking.
 * MaximizedReserveDecider detects a maximized-like target and debounces reserve and release
 * decisions with separate delays. AppBarGeometry builds the full-height edge rectangle to request,
 * re-anchors it to the rectangle the system returns, and measures how much two rectangles overlap
 * horizontally.
 */
using System.Drawing;
using selvanex.App.Memos;
using selvanex.App.Recognition;

namespace selvanex.App.Docking;

/// <summary>
/// Visible-content contract for a right-docked conversation sidebar. Implementations
/// encapsulate app-specific discovery, rendering and readiness rules while the shared
/// controller owns docking, polling and presentation.
/// </summary>
public interface IConversationAppAdapter
{
    AppScope Scope { get; }
    string DisplayName { get; }
    DockPlacementProfile Placement { get; }
    /// <summary>
    /// Defaults to true; the descriptor-driven adapter overrides it with the descriptor's flag.
    /// </summary>
    bool SupportsConversationRecognition => true;

    AdaptiveRegionLocator RegionLocator { get; }
    ConversationWindowSnapshot? FindMainWindow();

    bool IsProcessRunning();
    bool OwnsProcess(string? processName);
    bool IsAuxiliaryWindow(RawWindowInfo window, ConversationWindowSnapshot? mainWindow);
    string? TryActivate(ConversationWindowSnapshot window);
}

public sealed record MonitorArea(Rectangle Bounds, Rectangle Work);

/// <summary>
/// 侧栏随目标进入最大化形态时的预留空间决策。滞后计时只消抖判定。
/// </summary>
public sealed class MaximizedReserveDecider
{
    public const double MaximizedCoverage = 0.97;

    public static readonly TimeSpan ReserveDelay = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan ReleaseDelay = TimeSpan.FromMilliseconds(600);

    private DateTimeOffset? _pendingSince;
    private bool _pendingWant;

    public bool IsReserved { get; private set; }

    /// <summary>
    /// Without a system zoom flag, the target counts as maximized when it covers at least 97% of
    /// the work area. For example, a 1920x1040 work area with an overlap of 1900x1040 gives
    /// 1,976,000 / 1,996,800 ≈ 0.99, which is true.
    /// </summary>
    public static bool IsMaximizedLike(bool systemZoomed, Rectangle target, Rectangle work)
    {
        if (systemZoomed)
        {
            return true;
        }

        // Degenerate rectangles return false here, which also keeps workArea from being zero in
        // the division.
        if (work.Width <= 0 || work.Height <= 0 || target.Width <= 0 || target.Height <= 0)
        {
            return false;
        }

        var overlap = Rectangle.Intersect(target, work);
        if (overlap.IsEmpty)
        {
            return false;
        }

        var workArea = (double)work.Width * work.Height;
        return (double)overlap.Width * overlap.Height / workArea >= MaximizedCoverage;
    }

    public static bool WantsReserve(MaximizedLayoutMode mode, bool targetMaximized, bool sidebarVisible) =>
        mode == MaximizedLayoutMode.ReserveSpace && targetMaximized && sidebarVisible;

    /// <summary>
    /// A change must persist before it takes effect. With IsReserved false and wantsReserve true at
    /// t=0, the call starts the pending period and returns Keep, a call at 200 ms returns Keep, and
    /// one at 300 ms returns Reserve.
    /// </summary>
    public ReserveAction Update(bool wantsReserve, DateTimeOffset now)
    {
        if (wantsReserve == IsReserved)
        {
            _pendingSince = null;
            return ReserveAction.Keep;
        }

        // A flip in the wanted state restarts the timer. If the wish returns to the current state,
        // the branch above clears the pending period entirely.
        if (_pendingSince is null || _pendingWant != wantsReserve)
        {
            _pendingSince = now;
            _pendingWant = wantsReserve;
            return ReserveAction.Keep;
        }

        // Releasing waits 600 ms against 300 ms for reserving, so brief un-maximize flickers do
        // not drop the reservation.
        var threshold = wantsReserve ? ReserveDelay : ReleaseDelay;
        if (now - _pendingSince.Value < threshold)
        {
            return ReserveAction.Keep;
        }

        IsReserved = wantsReserve;
        _pendingSince = null;
        return wantsReserve ? ReserveAction.Reserve : ReserveAction.Release;
    }

    /// <summary>强制归零预留状态并清除待定判定，让下一次判定不带滞后。</summary>
    public void ForceReleased()
    {
        IsReserved = false;
        _pendingSince = null;
    }
}

/// <summary>
/// 侧栏作为 appbar 贴边时的几何计算。
/// </summary>
public static class AppBarGeometry
{
    /// <summary>目标区域内按侧栏宽度贴边的请求矩形。</summary>
    public static Rectangle ComputeRequestedRect(Rectangle monitor, int widthPx, DockSide side)
    {
        // Width is clamped to between 1 and half the monitor. On a 1920-wide monitor, 1200 becomes
        // 960 and the right-side rectangle spans 960 to 1920.
        var width = Math.Clamp(widthPx, 1, Math.Max(1, monitor.Width / 2));
        return side == DockSide.Left
            ? Rectangle.FromLTRB(monitor.Left, monitor.Top, monitor.Left + width, monitor.Bottom)
            : Rectangle.FromLTRB(monitor.Right - width, monitor.Top, monitor.Right, monitor.Bottom);
    }

    /// <summary>
    /// 以查询结果锚定目标边，并按请求宽度复原为贴边全高矩形。
    /// </summary>
    public static Rectangle AdjustAfterQuery(Rectangle queried, int widthPx, DockSide side)
    {
        // The width is not capped at half the monitor here; the queried rectangle supplies only
        // the anchored edge, top and bottom.
        var width = Math.Max(1, widthPx);
        return side == DockSide.Left
            ? Rectangle.FromLTRB(queried.Left, queried.Top, queried.Left + width, queried.Bottom)
            : Rectangle.FromLTRB(queried.Right - width, queried.Top, queried.Right, queried.Bottom);
    }

    /// <summary>矩形横向重叠宽度；无重叠时为 0。</summary>
    public static int HorizontalOverlap(Rectangle requested, Rectangle actual)
    {
        // Rectangles that do not share any vertical span return 0 even if their x ranges overlap.
        if (requested.Bottom <= actual.Top || actual.Bottom <= requested.Top)
        {
            return 0;
        }

        // Example: requested x 1600–1920 and actual x 1700–1920 give min(1920,1920) −
        // max(1600,1700) = 220.
        return Math.Max(0, Math.Min(requested.Right, actual.Right) - Math.Max(requested.Left, actual.Left));
    }
}
