/*
 * Positions and refreshes the floating windows that sit beside a tracked conversation window, and
 * handles memo export and edits for that session. UpdateOverlays lays out the edge strip, bubble,
 * sidebar and association alert against the target's bounds. The minimized path instead anchors a
 * mini bubble to the last usable target bounds or to the primary screen. Drag handlers turn
 * physical-pixel deltas into logical offsets in _settings, then call ReapplyPlacement, which picks
 * one of the two layout paths. PlaceWindow caches the last placement per window in _placements to
 * skip repeated native moves. Export snapshots are merged by scope key under _exportLock and
 * drained by a single background task.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using selvanex.App.Association;
using selvanex.App.Infrastructure;
using selvanex.App.Memos;
using selvanex.App.Sessions;
using selvanex.App.Windows;

namespace selvanex.App.Docking;

public sealed partial class DockController : IDisposable
{
    private void UpdateOverlays(ConversationWindowSnapshot target, ForegroundDecision decision)
    {
        // The scale is stored in _lastScale because the drag handlers later divide physical deltas
        // by it.
        var scale = NativeWindowEnumeration.GetScale(target.Handle);
        _lastScale = scale;
        var monitor = NativeWindowEnumeration.GetMonitorArea(target.Handle);
        // The native monitor work area comes first; if it is unavailable, the work area of the
        // screen holding the target's bounds is used.
        var workArea = monitor?.Work ?? System.Windows.Forms.Screen.FromRectangle(target.Bounds).WorkingArea;
        var placement = _selection.Current.Placement;
        var action = ZActionFor(decision.State);
        var reference = target.Handle;
        // The sidebar and bubble flags are decided before any window is placed, because they
        // decide which of the strip, sidebar and bubble can be shown together.
        var showSidebar = ShouldExpandSidebar();
        var showBubble = _settings.EntryMode == EntryMode.Bubble;
        var reserveBounds = UpdateMaximizedReserve(target, monitor, showSidebar, scale);
        EnsureEntryWindows();
        UpdateEntryState();
        if (showSidebar)
        {
            EnsureSidebar();
            // When a maximized reserve rectangle is returned, the sidebar fills it rather than
            // using the computed dock position.
            PlaceWindow(_sidebar!, reserveBounds
                ?? DockLayoutCalculator.ComputeSidebar(target.Bounds, placement, _settings, scale, workArea), action, reference);
            // An expanded sidebar replaces the edge strip, so the strip is hidden.
            _strip.HideIfVisible();
        }
        else
        {
            _sidebar?.HideIfVisible();
            if (showBubble)
            {
                _strip.HideIfVisible();
            }
            else
            {
                // The strip is shown only when the sidebar is collapsed and the entry mode is not
                // Bubble.
                PlaceWindow(_strip!, DockLayoutCalculator.ComputeEdgeStrip(target.Bounds, placement, _settings, scale, workArea), action,
                    reference);
            }
        }
        // Bubble visibility does not depend on the sidebar: in Bubble mode the bubble is placed
        // even while the sidebar is expanded.
        if (showBubble)
        {
            PlaceWindow(_bubble!, DockLayoutCalculator.ComputeBubble(target.Bounds, _settings, scale), action, reference);
        }
        else
        {
            _bubble.HideIfVisible();
        }
        // The alert is handled last because it needs to know whether the sidebar was shown.
        UpdateAlertWindow(target, scale, workArea, showSidebar, action);
    }
    /// <summary>
    /// Idempotent: repeat calls while already minimized change nothing. It saves the auto-expand
    /// suppression flag so ExitMinimizedMode can restore it, drops any manual pin, and clears the
    /// placement cache so the next PlaceWindow calls really move the windows.
    /// </summary>
    private void EnterMinimizedMode()
    {
        if (_minimizedMode)
        {
            return;
        }

        _minimizedMode = true;
        _suppressAutoExpandBeforeMinimized = _suppressAutoExpand;
        _userPinnedExpanded = false;
        _placements.Clear();
        WindowDiagnosticLogger.Instance.Info("目标应用已最小化 / 收起：无边记缩小为迷你圆片");
    }
    /// <summary>
    /// Undoes EnterMinimizedMode. It restores the suppression flag saved on entry, clears the pin
    /// and the placement cache so the docked layout is applied fresh, and does nothing when not
    /// minimized.
    /// </summary>
    private void ExitMinimizedMode()
    {
        if (!_minimizedMode)
        {
            return;
        }

        _minimizedMode = false;
        _suppressAutoExpand = _suppressAutoExpandBeforeMinimized;
        _userPinnedExpanded = false;
        _placements.Clear();
        WindowDiagnosticLogger.Instance.Info("目标应用已恢复：无边记回到贴边模式");
    }

    /// 迷你状态下的锚点与可用工作区。优先复用最近一次可用的目标窗口位置，否则取主屏工作区。
    private Rectangle ResolveMinimizedAnchor(out Rectangle workArea)
    {
        var recent = _lastUsableTargetBounds;
        if (!recent.IsEmpty)
        {
            workArea = System.Windows.Forms.Screen.FromRectangle(recent).WorkingArea;
            return recent;
        }
        // With no recent target and no primary screen, a fixed 1280x720 rectangle at the origin is
        // used. In that case the work area is both the anchor and the bounds.
        workArea = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        return workArea;
    }

    /// <summary>
    /// Lays out the minimized view. It enters minimized mode first so the mode flags and cleared
    /// cache are in place, hides the strip and alert, and places the mini bubble. The sidebar is
    /// placed only when it is expanded, positioned from the bubble's rectangle.
    /// </summary>
    private void UpdateMinimizedOverlays(ConversationWindowSnapshot? target)
    {
        EnterMinimizedMode();
        ReleaseMaximizedReserve();
        var anchor = ResolveMinimizedAnchor(out var workArea);
        // With no target the reference handle is zero; it only matters for placements above a
        // reference window.
        var reference = target?.Handle ?? IntPtr.Zero;
        var action = ZActionFor(ForegroundState.TargetMinimized);
        EnsureEntryWindows();
        UpdateEntryState();
        _strip.HideIfVisible();
        _alert?.HideIfVisible();
        // 尚无可用目标窗口时，缩放取自气泡窗口本身。
        if (_lastUsableTargetBounds.IsEmpty)
        {
            // The bubble's native handle is created here, if needed, so its monitor scale can be
            // read before it has ever been shown.
            _lastScale = NativeWindowEnumeration.GetScale(EnsureHandle(_bubble!));
        }
        // The bubble rectangle is computed first because the minimized sidebar is laid out
        // relative to it.
        var bubble = DockLayoutCalculator.ComputeMinimizedBubble(anchor, _settings, _lastScale, workArea);
        PlaceWindow(_bubble!, bubble, action, reference);
        if (ShouldExpandSidebarMinimized())
        {
            EnsureSidebar();
            PlaceWindow(_sidebar!, DockLayoutCalculator.ComputeMinimizedSidebar(bubble, _settings, _lastScale, workArea), action, reference);
        }
        else
        {
            _sidebar?.HideIfVisible();
        }
    }

    /// 迷你态下的展开条件：详情面板展开、手动固定展开、或侧边栏编辑 / 菜单展开都生效。
    private bool ShouldExpandSidebarMinimized()
        => _detail is not null
           || _userPinnedExpanded
           || (_sidebar is { IsVisible: true, IsEditing: true })
           || (_sidebar is { IsVisible: true, IsDefaultPanel: false });

    /// <summary>
    /// Recomputes the layout from current settings after a drag or a state change. It does nothing
    /// while capture is suspended or after disposal, and in the docked path it only runs when the
    /// last foreground decision allowed showing a usable target.
    /// </summary>
    private void ReapplyPlacement()
    {
        if (_captureSuspended || _disposed)
        {
            return;
        }
        // 迷你态下优先按迷你路径重算，避免拖拽偏移后退回非迷你逻辑。
        if (_minimizedMode)
        {
            UpdateMinimizedOverlays(_target);
            return;
        }
        var target = _target;
        if (target is not null && target.IsUsable && _lastDecision.ShouldShow)
        {
            UpdateOverlays(target, _lastDecision);
        }
    }

    /// <summary>
    /// Shows the association alert beside the entry. It is hidden when there are no visible
    /// associations, when the sidebar is shown, or when alerts are disabled in settings. The window
    /// is created lazily on first use.
    /// </summary>
    private void UpdateAlertWindow(ConversationWindowSnapshot target, double scale, Rectangle workArea,
        bool sidebarVisible, ZOrderAction action)
    {
        var associations = VisibleAssociations();
        if (associations.Count == 0 || sidebarVisible || !_settings.EnableCrossConversationAssociationAlerts)
        {
            _alert?.HideIfVisible();
            return;
        }
        if (_alert == null)
        {
            _alert = CreateAlertWindow();
        }
        _alert.Update(associations);
        // The width is 296 logical units scaled to pixels, so a scale of 1.5 gives 444.
        var width = (int)Math.Round(296 * scale);
        var placement = _selection.Current.Placement;
        var entryBounds = _settings.EntryMode == EntryMode.Bubble
            ? DockLayoutCalculator.ComputeBubble(target.Bounds, _settings, scale)
            : DockLayoutCalculator.ComputeEdgeStrip(target.Bounds, placement, _settings, scale, workArea);
        // The alert goes on the outer side of the entry. Example at scale 1 with DockSide Right:
        // entry right 1900 gives x = 1906, and 1906 + 296 > 1920 sends it to entry.Left - 302.
        var x = _settings.DockSide == DockSide.Right
            ? entryBounds.Right + (int)(6 * scale)
            : entryBounds.Left - width - (int)(6 * scale);
        if (x + width > workArea.Right)
        {
            x = entryBounds.Left - width - (int)(6 * scale);
        }
        // If the flipped position runs off the left edge, the alert is aligned 12 scaled pixels
        // inside the target's right edge, but never left of the work area.
        if (x < workArea.Left)
        {
            x = Math.Max(workArea.Left, target.Bounds.Right - width - (int)(12 * scale));
        }
        var handle = EnsureHandle(_alert);
        // The window is shown before its bounds are read so the measured size is its real laid-out
        // size. If no bounds can be read, the scaled width with a height of 1 is used.
        if (!_alert.IsVisible)
        {
            _alert.Show();
        }
        var actualSize = NativeWindowEnumeration.TryGetWindowBounds(handle)?.Size ?? new System.Drawing.Size(width, 1);
        // The top matches the entry's top but is kept at or below the work area's top.
        PlaceWindow(_alert, new Rectangle(x, Math.Max(workArea.Top, entryBounds.Top),
            actualSize.Width, actualSize.Height), action, target.Handle);
    }

    /// <summary>
    /// Shows a short message near the visible entry, or in the bottom-right corner of the screen
    /// when no entry is visible. It does nothing after disposal, for blank text, or while the
    /// sidebar is visible.
    /// </summary>
    private void ShowCollapsedToast(string message)
    {
        if (_disposed || string.IsNullOrWhiteSpace(message) || _sidebar is { IsVisible: true })
        {
            return;
        }
        _toast ??= new CaptureToastWindow();
        var size = _toast.ShowMessage(message);
        var handle = EnsureHandle(_toast);
        var reference = VisibleEntryBounds();
        var screen = reference.HasValue
            ? System.Windows.Forms.Screen.FromRectangle(reference.Value)
            : System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0];
        var work = screen.WorkingArea;
        var scale = NativeWindowEnumeration.GetScale(handle);
        // ShowMessage returns a logical size; it is converted to pixels and rounded up so the text
        // is not clipped.
        var width = (int)Math.Ceiling(size.Width * scale);
        var height = (int)Math.Ceiling(size.Height * scale);
        var gap = (int)(6 * scale);
        int x, y;
        if (reference.HasValue)
        {
            var entry = reference.Value;
            x = _settings.DockSide == DockSide.Right ? entry.Left - width - gap : entry.Right + gap;
            y = entry.Top;
        }
        else
        {
            x = work.Right - width - gap;
            y = work.Bottom - height - gap;
        }
        // The upper bound is raised to at least work.Left because Math.Clamp throws when min >
        // max. With that guard, a toast wider than the work area is pinned to its left edge.
        x = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - width));
        y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - height));
        NativeWindowEnumeration.Place(handle, new Rectangle(x, y, width, height), ZOrderAction.Topmost, 0);
    }
    /// <summary>
    /// Returns the screen bounds of the bubble if it is visible, otherwise those of the strip,
    /// otherwise null; the bubble is checked first.
    /// </summary>
    private Rectangle? VisibleEntryBounds()
    {
        foreach (Window window in new Window?[] { _bubble, _strip })
        {
            if (window is { IsVisible: true }
                && NativeWindowEnumeration.TryGetWindowBounds(EnsureHandle(window)) is { } bounds)
            {
                return bounds;
            }
        }
        return null;
    }
    /// <summary>
    /// Hides every overlay and clears the placement cache so the next show re-places each window
    /// instead of trusting stale keys.
    /// </summary>
    private void HideOverlays()
    {
        ReleaseMaximizedReserve();
        _strip?.HideIfVisible();
        _bubble?.HideIfVisible();
        _sidebar?.HideIfVisible();
        _alert?.HideIfVisible();
        _placements.Clear();
    }
    /// <summary>
    /// Shows the window without taking focus if it is hidden, then moves it natively. The move is
    /// skipped only when the window was already visible and its cached key matches.
    /// </summary>
    private void PlaceWindow(Window window, Rectangle bounds, ZOrderAction action, IntPtr reference)
    {
        var handle = EnsureHandle(window);
        var wasVisible = window.IsVisible;
        if (!wasVisible)
        {
            window.ShowActivated = false;
            window.Show();
        }
        // The reference handle is part of the key only for AboveReference, so a changed reference
        // does not force a new move for other z-order actions.
        var placementKey = new PlacementKey(bounds, action, action == ZOrderAction.AboveReference ? reference : IntPtr.Zero);
        if (wasVisible && _placements.TryGetValue(window, out var current) && current == placementKey)
        {
            return;
        }
        NativeWindowEnumeration.Place(handle, bounds, action, reference);
        _placements[window] = placementKey;
    }
    /// <summary>
    /// WindowInteropHelper.EnsureHandle creates the native window handle without showing the
    /// window, so placement calls can use it at any time.
    /// </summary>
    private static IntPtr EnsureHandle(Window window)
        => new WindowInteropHelper(window).EnsureHandle();
    /// <summary>
    /// An open detail panel always expands the sidebar. AlwaysExpanded expands unless suppressed,
    /// and a manual pin overrides the suppression. AlwaysCollapsed expands only for a pin, an
    /// editing sidebar or a non-default panel. Any other condition also expands for session
    /// content, unless suppressed.
    /// </summary>
    private bool ShouldExpandSidebar()
        => _detail is not null
           || _settings.ExpansionCondition switch
           {
               SidebarExpansionCondition.AlwaysExpanded => !_suppressAutoExpand || _userPinnedExpanded,
               SidebarExpansionCondition.AlwaysCollapsed => _userPinnedExpanded
                   || _sidebar is { IsVisible: true, IsEditing: true }
                   || _sidebar is { IsVisible: true, IsDefaultPanel: false },
               _ => _userPinnedExpanded
                   || _sidebar is { IsVisible: true, IsEditing: true }
                   || _sidebar is { IsVisible: true, IsDefaultPanel: false }
                   || !_suppressAutoExpand && HasContentForCurrentSession()
           };
    private bool HasContentForCurrentSession()
    {
        var scopeKey = CurrentScopeKey;
        if (Current.Memos.CountPendingTodos(scopeKey) > 0)
        {
            return true;
        }
        return !Current.Memos.LoadMemo(scopeKey).IsEmpty;
    }
    /// <summary>
    /// Each entry window is created once, so handlers are subscribed once. Both share the gesture,
    /// recognize, all-memos and exit handlers. Strip drags go through the dock offset handlers and
    /// bubble drags through the bubble ones, and both save on completion.
    /// </summary>
    private void EnsureEntryWindows()
    {
        if (_strip == null)
        {
            _strip = new DockEdgeStripWindow();
            _strip.EntryHovered += () => OnEntryGesture(OpenTrigger.Hover);
            _strip.EntryClicked += () => OnEntryGesture(OpenTrigger.Click);
            _strip.EntryDoubleClicked += () => OnEntryGesture(OpenTrigger.DoubleClick);
            _strip.RecognizeRequested += RecognizeNow;
            _strip.AllMemosRequested += OpenAllMemos;
            _strip.ExitRequested += Exit;
            _strip.DragStarted += OnDockDragStarted;
            _strip.DragMoved += OnDockDragMoved;
            _strip.DragCompleted += OnDragCompleted;
        }
        if (_bubble == null)
        {
            _bubble = new DockBubbleWindow();
            _bubble.EntryHovered += () => OnEntryGesture(OpenTrigger.Hover);
            _bubble.EntryClicked += () => OnEntryGesture(OpenTrigger.Click);
            _bubble.EntryDoubleClicked += () => OnEntryGesture(OpenTrigger.DoubleClick);
            _bubble.RecognizeRequested += RecognizeNow;
            _bubble.AllMemosRequested += OpenAllMemos;
            _bubble.ExitRequested += Exit;
            _bubble.DragStarted += OnBubbleDragStarted;
            _bubble.DragMoved += OnBubbleDragMoved;
            _bubble.DragCompleted += OnDragCompleted;
        }
    }
    private void EnsureSidebar()
    {
        if (_sidebar != null)
        {
            return;
        }
        _sidebar = new SidebarWindow(this);
        _sidebar.DragStarted += OnDockDragStarted;
        _sidebar.DragMoved += OnDockDragMoved;
        _sidebar.DragCompleted += OnDragCompleted;
    }
    private AllMemosWindow CreateAllMemosWindow()
    {
        var window = new AllMemosWindow(this);
        // Clearing the field when the window closes lets the next request create a new window.
        window.Closed += (_, _) => _allMemos = null;
        return window;
    }
    private MemoAssociationAlertWindow CreateAlertWindow()
        => new(OpenAssociation, DismissAssociations);
    /// <summary>
    /// Example with the setting Hover: a hover or a click expands, a double-click does not. With
    /// DoubleClick, only a double-click expands.
    /// </summary>
    private void OnEntryGesture(OpenTrigger gesture)
    {
        // 单击除双击模式外都会展开；双击模式下单击不展开，避免误触。
        if (_settings.OpenTrigger == gesture || gesture == OpenTrigger.Click && _settings.OpenTrigger != OpenTrigger.DoubleClick)
        {
            ExpandSidebar();
        }
    }
    private void OnBubbleDragStarted() => _dragBase = (_settings.BubbleOffsetX, _settings.BubbleOffsetY);
    private void OnBubbleDragMoved(int deltaPxX, int deltaPxY) => MoveBubbleBy(deltaPxX, deltaPxY);
    /// <summary>
    /// In minimized mode, drags from the strip or sidebar move the mini bubble, so the base is the
    /// bubble offsets, matching the redirect in OnDockDragMoved.
    /// </summary>
    private void OnDockDragStarted()
        => _dragBase = _minimizedMode
            ? (_settings.BubbleOffsetX, _settings.BubbleOffsetY)
            : (_settings.DockOffsetX, _settings.DockOffsetY);
    private void OnDockDragMoved(int deltaPxX, int deltaPxY)
    {
        if (_minimizedMode)
        {
            MoveBubbleBy(deltaPxX, deltaPxY);
            return;
        }
        // 偏移以逻辑像素保存，拖动增量是物理像素——用最近一次的缩放换算
        // 成逻辑增量，缩放至少按 0.5 计。
        var scale = Math.Max(0.5, _lastScale);
        // Example: a 30-pixel delta at scale 1.5 adds 20 logical units to the base captured at
        // drag start. Using the base plus the total delta means rounding errors do not build up
        // across move events.
        _settings = (_settings with
        {
            DockOffsetX = _dragBase.X + (int)Math.Round(deltaPxX / scale),
            DockOffsetY = _dragBase.Y + (int)Math.Round(deltaPxY / scale)
        }).Normalize();
        ReapplyPlacement();
    }
    /// <summary>
    /// Moves only update _settings in memory; settings are saved once, when the drag ends.
    /// </summary>
    private void OnDragCompleted() => SaveSettings(_settings);
    /// <summary>
    /// Converts the delta like dock drags do, then clamps the bubble offsets against the anchor and
    /// work area. When not minimized and there is no target, there is nothing to clamp against, so
    /// the move is dropped.
    /// </summary>
    private void MoveBubbleBy(int deltaPxX, int deltaPxY)
    {
        var scale = Math.Max(0.5, _lastScale);
        var next = _settings with
        {
            BubbleOffsetX = _dragBase.X + (int)Math.Round(deltaPxX / scale),
                    BubbleOffsetY = _dragBase.Y + (int)Math.Round(deltaPxY / scale)
        };
        Rectangle anchor;
        Rectangle workArea;
        if (_minimizedMode)
        {
            anchor = ResolveMinimizedAnchor(out workArea);
        }
        else if (_target is { } target)
        {
            anchor = target.Bounds;
            workArea = System.Windows.Forms.Screen.FromRectangle(anchor).WorkingArea;
        }
        else
        {
            return;
        }
        _settings = DockLayoutCalculator.ClampBubbleOffsets(anchor, next, scale, workArea).Normalize();
        ReapplyPlacement();
    }
    /// <summary>
    /// The entry kind follows a priority order: Association when alerts are enabled and
    /// associations are visible, then Unbound, then BoundWithTodos when the count is above zero,
    /// then Bound. Windows are updated only when the state changed or was marked invalid.
    /// </summary>
    private void UpdateEntryState()
    {
        var pendingCount = CountPendingForCurrent();
        var kind = VisibleAssociations().Count > 0 && _settings.EnableCrossConversationAssociationAlerts
            ? DockEntryKind.Association
            : !IsBound
                ? DockEntryKind.Unbound
                : pendingCount > 0 ? DockEntryKind.BoundWithTodos : DockEntryKind.Bound;
        var state = new DockEntryState(
            kind == DockEntryKind.Association ? AssociationEntryLabel : CurrentDisplayName, pendingCount, kind);
        // _entryStateInvalid forces a push to both windows even when the new state compares equal
        // to the cached one.
        if (!_entryStateInvalid && state == _entryState)
        {
            return;
        }
        _entryStateInvalid = false;
        _entryState = state;
        _strip?.Apply(state);
        _bubble?.Apply(state);
    }
    private int CountPendingForCurrent()
    {
        var scopeKey = CurrentScopeKey;
        var count = Current.Memos.CountPendingTodos(scopeKey);
        if (count > 0)
        {
            return count;
        }
        return !Current.Memos.LoadMemo(scopeKey).IsEmpty ? 1 : 0;
    }
    /// <summary>
    /// Marks the entry state stale before notifying, so the next layout pass reapplies it, then
    /// refreshes whichever open windows exist.
    /// </summary>
    private void RaiseStateChanged()
    {
        _entryStateInvalid = true;
        StateChanged?.Invoke();
        _sidebar?.Refresh();
        _settingsWindow?.Refresh();
        _diagnosticsWindow?.Refresh();
    }
    private void RaiseNotice(string message) => Notice?.Invoke(message);
    /// <summary>
    /// Besides notifying listeners, it reloads the all-memos window if open and queues an export
    /// for the changed scope, or for the current scope when none is given.
    /// </summary>
    public void NotifyMemosChanged(string? changedScopeKey = null)
    {
        _entryStateInvalid = true;
        MemosChanged?.Invoke();
        _allMemos?.Reload();
        QueueSessionExport(changedScopeKey);
    }
    public MemoFileExportService Exporter { get; }
    /// <summary>
    /// A blank scope key means the current session. Only the three listed exception types are
    /// caught and logged; any other exception propagates to the caller.
    /// </summary>
    public void QueueSessionExport(string? scopeKey = null)
    {
        if (_disposed)
        {
            return;
        }
        try
        {
            var runtime = Current;
            var key = string.IsNullOrWhiteSpace(scopeKey) ? CurrentScopeKey : scopeKey;
            // The display name is passed only for the current scope; for other keys BuildSnapshot
            // looks the name up itself.
            var name = key == CurrentScopeKey ? CurrentDisplayName : null;
            var snapshot = BuildSnapshot(runtime, key, name);
            EnqueueExports([snapshot]);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or IOException)
        {
            WindowDiagnosticLogger.Instance.Warn("排队导出会话备忘失败：" + ex.Message);
        }
    }
    private void QueueAllSessionExports()
    {
        // The runtime list is copied on the calling thread. All snapshots are then built on a
        // background task and queued in one batch.
        var runtimes = _runtimes.Values.ToList();
        _ = Task.Run(() =>
        {
            try
            {
                var snapshots = new List<SessionExportSnapshot>();
                foreach (var runtime in runtimes)
                {
                    // 未绑定集合也导出一份，避免从未绑定会话的备忘永远没有导出文件。
                    snapshots.Add(BuildSnapshot(runtime, runtime.Scope.UnboundScopeKey, null));
                    snapshots.AddRange(runtime.Sessions.LoadAll().Select(
                        binding => BuildSnapshot(runtime, binding.Id, binding.DisplayName)));
                }
                EnqueueExports(snapshots);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or IOException)
            {
                WindowDiagnosticLogger.Instance.Warn("启动导出全部会话备忘失败：" + ex.Message);
            }
        });
    }
    /// <summary>
    /// The unbound scope always gets the fixed export name, even when a name is passed. Other
    /// scopes use the given name, else the binding's display name, else the scope key itself.
    /// </summary>
    private static SessionExportSnapshot BuildSnapshot(AppRuntime runtime, string scopeKey, string? knownName)
    {
        var name = knownName;
        if (name is null)
        {
            name = runtime.Scope.IsUnboundScopeKey(scopeKey)
                ? UnboundExportName
                : runtime.Sessions.GetById(scopeKey)?.DisplayName ?? scopeKey;
        }
        // 未绑定集合的导出标题始终使用固定名。
        if (runtime.Scope.IsUnboundScopeKey(scopeKey))
        {
            name = UnboundExportName;
        }
        return new SessionExportSnapshot(scopeKey, name, runtime.Memos.LoadTodos(scopeKey), runtime.Memos.LoadArchives(scopeKey));
    }
    /// <summary>
    /// Snapshots are keyed by scope, so a newer snapshot for the same scope replaces one not yet
    /// exported. The running flag is set under the lock, so at most one new drain task is started
    /// per call, and none while one is already marked running.
    /// </summary>
    private void EnqueueExports(IEnumerable<SessionExportSnapshot> snapshots)
    {
        lock (_exportLock)
        {
            foreach (var snapshot in snapshots)
            {
                _pendingExports[snapshot.ScopeKey] = snapshot;
            }
            if (_exportWorkerRunning || _pendingExports.Count == 0)
            {
                return;
            }
            _exportWorkerRunning = true;
        }
        _ = Task.Run(DrainExportQueue);
    }
    /// <summary>
    /// The current name comes first, then binding names in load order without ordinal duplicates.
    /// The fixed unbound name is appended last when it is not already present.
    /// </summary>
    public IReadOnlyList<string> KnownSessionNames()
    {
        var names = new List<string>();
        if (!string.IsNullOrWhiteSpace(CurrentDisplayName))
        {
            names.Add(CurrentDisplayName);
        }
        foreach (var binding in Current.Sessions.LoadAll())
        {
            if (!string.IsNullOrWhiteSpace(binding.DisplayName) && !names.Contains(binding.DisplayName, StringComparer.Ordinal))
            {
                names.Add(binding.DisplayName);
            }
        }
        // 固定名「未绑定会话」始终作为候选项；ResolveOrCreateScopeKey 会将它
        // 解析为未绑定 scope key。
        if (!names.Contains(UnboundExportName, StringComparer.Ordinal))
        {
            names.Add(UnboundExportName);
        }
        return names;
    }
    /// <summary>
    /// Normalizes the name to one line. An empty result, the fixed unbound name, or either of the
    /// two alias literals (case-insensitive) maps to the unbound scope key. Any other name reuses a
    /// binding found by that name or creates a new one, so this call can add a session.
    /// </summary>
    public string ResolveOrCreateScopeKey(string sessionName)
    {
        var name = MemoExportRenderer.SingleLine(sessionName);
        if (name.Length == 0
            || string.Equals(name, UnboundExportName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "未绑定", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "未命名会话", StringComparison.OrdinalIgnoreCase))
        {
            return Current.Scope.UnboundScopeKey;
        }
        var binding = Current.Sessions.FindByName(name);
        return binding is not null ? binding.Id : Current.Sessions.Create(name).Id;
    }
    public int ApplyTodoSourceUpdates(IReadOnlyList<TodoSourceUpdate> updates)
    {
        if (updates is null || updates.Count == 0)
        {
            return 0;
        }
        var changedScopes = new HashSet<string>(StringComparer.Ordinal);
        var updated = 0;
        foreach (var update in updates)
        {
            var targetScopeKey = ResolveOrCreateScopeKey(update.NewSessionName);
            var originalScopeKey = string.IsNullOrWhiteSpace(update.OriginalScopeKey)
                ? CurrentScopeKey
                : update.OriginalScopeKey;
            var content = update.NewContent ?? string.Empty;
            var scopeChanged = !string.Equals(originalScopeKey, targetScopeKey, StringComparison.Ordinal);
            // 档案项的 SourceId 形如 "archive:{id}"：更新档案正文并移动到目标集合。
            if (update.SourceId.StartsWith("archive:", StringComparison.Ordinal))
            {
                // Example: "archive:42" gives the archive id "42".
                var archiveId = update.SourceId["archive:".Length..];
                Memos.UpdateAndMoveArchive(archiveId, targetScopeKey, content);
                updated++;
                changedScopes.Add(originalScopeKey);
                changedScopes.Add(targetScopeKey);
                continue;
            }
            // memo:{scopeKey} 表示某个会话集合的备忘正文。
            if (update.SourceId.StartsWith("memo:", StringComparison.Ordinal))
            {
                var session = update.SourceId["memo:".Length..];
                if (string.Equals(session, targetScopeKey, StringComparison.Ordinal))
                {
                    Memos.SaveMemo(targetScopeKey, content, update.Attachments);
                }
                else
                {
                    // 移到其它集合时作为新待办添加，并清空原备忘。
                    var moved = Memos.AddTodo(targetScopeKey, content);
                    if (update.Attachments.Count > 0)
                    {
                        Memos.UpdateTodo(moved.Id, content, update.Attachments);
                    }
                    Memos.SaveMemo(session, string.Empty, Array.Empty<MemoAttachment>());
                }
                changedScopes.Add(session);
                updated++;
                changedScopes.Add(originalScopeKey);
                changedScopes.Add(targetScopeKey);
                continue;
            }
            Memos.UpdateTodo(update.SourceId, content, update.Attachments);
            if (scopeChanged)
            {
                Memos.MoveTodo(update.SourceId, targetScopeKey);
            }
            updated++;
            changedScopes.Add(originalScopeKey);
            changedScopes.Add(targetScopeKey);
        }
        foreach (var scopeKey in changedScopes)
        {
            NotifyMemosChanged(scopeKey);
        }
        return updated;
    }
    public async Task<ExportActionResult> ExecuteSecondaryEditResultAsync(TodoSecondaryEditResult result, string? defaultScopeKey = null)
    {
        var sourceUpdated = 0;
        if (result.ApplyToSourceMemos && result.SourceUpdates is { Count: > 0 } updates)
        {
            sourceUpdated = ApplyTodoSourceUpdates(updates);
        }
        if (result.Action == TodoSecondaryEditAction.SaveSourceOnly)
        {
            return new ExportActionResult(true, $"已修改并保存 {sourceUpdated} 条备忘的备忘对象与内容。");
        }
        if (result.Action == TodoSecondaryEditAction.ExportHtmlOnly)
        {
            // All exported items share one timestamp taken before the list is built.
            var now = DateTimeOffset.Now;
            var items = result.Drafts
                .Select(d => new ExportItem(d.TodoId, d.Content, d.Attachments, now, d.SessionName, d.Meta))
                .ToList();
            return await ExportAndOpenMemosHtmlAsync(items, "二次编辑备忘导出（HTML 过滤看板）");
        }
        var added = await AddDraftsToFinalTodoAsync(result.Drafts, result.Format, defaultScopeKey);
        if (added.Success && result.OpenHtmlAfterExport && result.Format.HasFlag(TodoExportFormat.Html))
        {
            await OpenFinalTodoAsync(TodoExportFormat.Html);
        }
        return added;
    }
    /// <summary>
    /// Wraps a single item as one draft and sends it through the same path as batch edits.
    /// </summary>
    public Task<ExportActionResult> AddToFinalTodoAsync(string sessionName, string itemId, string content,
        IReadOnlyList<MemoAttachment> attachments, TodoExportFormat format, string? scopeKey = null, TodoMetadata? meta = null)
        => AddDraftsToFinalTodoAsync([new FinalTodoDraft(sessionName, itemId, content, attachments, meta)], format, scopeKey);
}
