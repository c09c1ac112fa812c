/*
 * Wraps user32 calls for reading, placing and activating top-level windows, and for spotting a
 * screen-capture tool or full-screen overlay. EnumerateTopLevelWindows and Describe both build
 * RawWindowInfo through TryDescribe, which gets the owning process name from a shared
 * ProcessNameCache and reads a title only when asked to or when the window is in the foreground or
 * belongs to a conversation-app process. Place, SendBehind, DropTopmost and InsertAboveReference
 * manage Z-order relative to the topmost band and to a reference window.
 * FindActiveScreenCaptureWindow checks the foreground window first, then a short-lived negative
 * cache, then enumerates windows against the current screen bounds. The cache fields are shared
 * static state, all guarded by one lock.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using selvanex.App.Infrastructure;

namespace selvanex.App.Docking;

internal static class NativeWindowEnumeration
{
    /// <summary>
    /// Index passed to GetWindowLongPtrW to read or write the extended window style; the WsEx masks
    /// below are tested against that value.
    /// </summary>
    internal const int GwlExStyle = -20;
    internal const long WsExToolWindow = 0x0000_0080;
    internal const long WsExNoActivate = 0x0800_0000;
    internal const long WsExTransparent = 0x0000_0020;
    internal const long WsExTopmost = 0x0000_0008;

    /// <summary>
    /// Flag bits for SetWindowPos; with NoSize or NoMove set, the matching arguments are ignored,
    /// which is why callers pass zeros there.
    /// </summary>
    internal const uint SwpNoSize = 0x0001;
    internal const uint SwpNoMove = 0x0002;
    internal const uint SwpNoZOrder = 0x0004;
    internal const uint SwpNoActivate = 0x0010;
    internal const uint SwpShowWindow = 0x0040;
    private const uint GwHwndPrev = 3;
    private const uint WmGetText = 0x000D;
    private const uint SmtoAbortIfHung = 0x0002;
    /// <summary>
    /// Longest time, in milliseconds, that a title read waits on another window's thread before
    /// returning an empty title.
    /// </summary>
    private const uint WindowTextTimeoutMs = 35;
    /// <summary>
    /// Lifetime of a negative capture-detection result, applied in StoreNegativeCaptureCache.
    /// </summary>
    private const long CaptureWindowCacheMs = 300;
    /// <summary>
    /// Insert-after values for SetWindowPos: -1 moves a window into the topmost band, -2 moves it
    /// out of that band, and zero puts it at the top of its band.
    /// </summary>
    internal static readonly nint HwndTopmost = new(-1);
    internal static readonly nint HwndNoTopmost = new(-2);
    internal static readonly nint HwndTop = nint.Zero;
    internal const int SwRestore = 9;
    internal const int SwShowNoActivate = 4;
    private const uint MonitorDefaultToNearest = 2;

    // 全量标题读取会跨进程等待微信/钉钉响应，高频轮询时改为“窗口 + 进程”缓存命中后复用。
    private static readonly ProcessNameCache ProcessNames = new(ResolveProcessName);
    /// <summary>
    /// One lock covers all three cache fields, so a reader never pairs the handles from one store
    /// with the expiry from another.
    /// </summary>
    private static readonly object CaptureCacheLock = new();
    private static nint _captureCacheForeground;
    private static nint _captureCacheMainWindow;
    private static long _captureCacheExpireTick;

    /// <summary>
    /// Callback shape for EnumWindows; returning false stops the enumeration early.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    /// <summary>
    /// Layout must match the native MONITORINFO structure field for field, because it is passed by
    /// reference to GetMonitorInfoW.
    /// </summary>
    private struct NativeMonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeoutW(
        nint hWnd,
        uint msg,
        nint wParam,
        StringBuilder lParam,
        uint flags,
        uint timeoutMs,
        out nint result);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr64(nint hWnd, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint hWnd,
        nint insertAfter,
        int x,
        int y,
        int cx,
        int cy,
        uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hWnd, uint command);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int command);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hWnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfoW(nint monitor, ref NativeMonitorInfo info);

    /// <summary>
    /// A zero handle returns false without calling into the system.
    /// </summary>
    public static bool IsMaximized(nint hWnd) => hWnd != nint.Zero && IsZoomed(hWnd);

    public static MonitorArea? GetMonitorArea(nint hWnd)
    {
        // Nearest-monitor mode returns a monitor even for a window lying off every screen, so a
        // zero result means the call itself failed.
        var monitor = MonitorFromWindow(hWnd, MonitorDefaultToNearest);
        if (monitor == nint.Zero) return null;
        // GetMonitorInfoW requires Size to hold the structure's byte size before the call; if Size
        // is wrong the call fails and this method returns null.
        var info = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
        if (!GetMonitorInfoW(monitor, ref info)) return null;
        // The first rectangle is the whole monitor and the second is its work area, which excludes
        // the taskbar and docked bars.
        return new MonitorArea(
            Rectangle.FromLTRB(info.Monitor.Left, info.Monitor.Top, info.Monitor.Right, info.Monitor.Bottom),
            Rectangle.FromLTRB(info.Work.Left, info.Work.Top, info.Work.Right, info.Work.Bottom));
    }

    public static void FitToWorkArea(nint hWnd, Rectangle work)
    {
        // A zero handle or an empty rectangle such as default(Rectangle) is ignored rather than
        // shrinking the window to nothing.
        if (hWnd == nint.Zero || work.Width <= 0 || work.Height <= 0) return;
        SetWindowPos(hWnd, nint.Zero, work.X, work.Y, work.Width, work.Height,
            SwpNoActivate | SwpNoZOrder);
    }

    public static nint GetForegroundWindowHandle() => GetForegroundWindow();

    public static bool IsValidWindow(nint handle) => handle != nint.Zero && IsWindow(handle);

    public static IReadOnlyList<RawWindowInfo> EnumerateTopLevelWindows()
    {
        var results = new List<RawWindowInfo>();
        // The foreground handle is read once before enumeration, so every window is compared
        // against the same value when deciding whether to read its title.
        var foreground = GetForegroundWindow();
        try
        {
            // The callback always returns true, so every top-level window is visited; invisible
            // ones are skipped before any further system calls.
            EnumWindows((hWnd, _) =>
            {
                if (!IsWindowVisible(hWnd)) return true;
                var info = TryDescribe(hWnd, readTitle: null, foreground);
                if (info is not null) results.Add(info);
                return true;
            }, nint.Zero);
            // Stale process names are dropped once per full enumeration rather than once per
            // window.
            ProcessNames.PurgeExpired();
        }
        catch (Exception exception) when (exception is Win32Exception or MarshalDirectiveException)
        {
            // After a marshalling or Win32 failure, the windows collected so far are still
            // returned.
            WindowDiagnosticLogger.Instance.Error("枚举顶层窗口失败", exception);
        }

        return results;
    }

    /// <summary>
    /// Always reads the title, whatever the process, so a caller inspecting one specific window
    /// gets its title even when the process is unrelated.
    /// </summary>
    public static RawWindowInfo? Describe(nint hWnd)
        => TryDescribe(hWnd, readTitle: true, foreground: nint.Zero);

    private static RawWindowInfo? TryDescribe(nint hWnd, bool? readTitle, nint foreground)
    {
        // A window that has vanished or whose rectangle can't be read yields null, and the
        // enumerator leaves it out.
        if (!GetWindowRect(hWnd, out var rect)) return null;
        GetWindowThreadProcessId(hWnd, out var processId);
        // Windows of the same process share one cached lookup; pid 0, or a process that can't be
        // opened, is cached as an empty name.
        var processName = ProcessNames.GetOrResolve(processId);
        // ?? binds looser than ||, so an explicit readTitle decides on its own, and only a null
        // readTitle falls back to the foreground-or-candidate test. Describe passes true and
        // always reads; EnumerateTopLevelWindows passes null, so a background window of an
        // unrelated process gets an empty title.
        var shouldReadTitle = readTitle ?? hWnd == foreground || IsTitleCandidateProcess(processName);
        // The style is read once, and both the tool-window bit and the topmost bit are taken from
        // that one value.
        var extendedStyle = GetWindowLongPtr64(hWnd, GwlExStyle).ToInt64();
        return new RawWindowInfo(
            hWnd,
            shouldReadTitle ? ReadWindowTitleSafe(hWnd) : string.Empty,
            ReadClassName(hWnd),
            processId,
            processName,
            Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom),
            IsWindowVisible(hWnd),
            IsIconic(hWnd),
            (extendedStyle & WsExToolWindow) != 0,
            (extendedStyle & WsExTopmost) != 0);
    }

    // 只有会话目标需要高频标题；其余进程跳过跨进程 WM_GETTEXT 等待。
    internal static bool IsTitleCandidateProcess(string processName)
        => WeChatWindowService.IsWeChatProcess(processName)
           || WeWorkWindowService.IsWeWorkProcess(processName);

    /// <summary>
    /// Sends WM_GETTEXT with a timeout and the abort-if-hung flag, so a hung or slow target thread
    /// stalls the caller for at most about WindowTextTimeoutMs.
    /// </summary>
    internal static string ReadWindowTitleSafe(nint hWnd)
    {
        // With a 256-character buffer, at most 255 characters of a title are kept.
        var buffer = new StringBuilder(256);
        try
        {
            // A zero return covers failure, timeout and a hung target; each of these is treated as
            // having no title.
            if (SendMessageTimeoutW(
                    hWnd,
                    WmGetText,
                    new nint(buffer.Capacity),
                    buffer,
                    SmtoAbortIfHung,
                    WindowTextTimeoutMs,
                    out var copied) == nint.Zero)
            {
                return string.Empty;
            }

            // copied is the character count the target reports. It is clamped to 0..Capacity-1 and
            // then to the builder's actual Length, so a bad count can't read past the text.
            // Example: a reported 300 becomes 255, and if the builder holds only 20 characters, 20
            // are returned.
            var length = Math.Clamp(copied.ToInt32(), 0, buffer.Capacity - 1);
            return length > 0 ? buffer.ToString(0, Math.Min(length, buffer.Length)) : string.Empty;
        }
        catch (Exception exception) when (exception is Win32Exception or MarshalDirectiveException or EntryPointNotFoundException)
        {
            // A missing entry point or a marshalling error also yields an empty title instead of
            // an exception.
            return string.Empty;
        }
    }

    private static string ReadClassName(nint hWnd)
    {
        var buffer = new StringBuilder(256);
        // Zero means the class name couldn't be read, and it becomes an empty string.
        if (GetClassName(hWnd, buffer, buffer.Capacity) <= 0) return string.Empty;
        return buffer.ToString();
    }

    private static string ResolveProcessName(uint pid)
    {
        // Process id 0 returns an empty name without any lookup.
        if (pid == 0) return string.Empty;
        try
        {
            // The Process object is disposed at once, and only the name string is kept.
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // A process that has exited, can't be found or can't be queried resolves to an empty
            // name, which the cache then stores like any other name.
            return string.Empty;
        }
    }

    public static Rectangle? TryGetWindowBounds(nint hWnd)
    {
        // Returns null when the call fails; otherwise returns the outer window rectangle in screen
        // coordinates.
        return GetWindowRect(hWnd, out var rect)
            ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom)
            : null;
    }

    public static double GetScale(nint hWnd)
    {
        try
        {
            var dpi = GetDpiForWindow(hWnd);
            // 96 DPI means a scale of 1. Example: 144 DPI gives 1.5. A DPI of 0, which the call
            // returns for an invalid handle, also falls back to 1.
            return dpi == 0 ? 1d : dpi / 96d;
        }
        catch (EntryPointNotFoundException)
        {
            // 系统版本过低时回退为 100%，不影响浮窗定位。
            return 1d;
        }
    }

    public static void SetExtendedStyleFlag(nint hWnd, long flag, bool enabled)
    {
        // Reading and rewriting the whole extended style leaves every other bit untouched.
        var oldValue = GetWindowLongPtr64(hWnd, GwlExStyle).ToInt64();
        var newValue = enabled ? oldValue | flag : oldValue & ~flag;
        // The write is skipped when the bit is already in the requested state.
        if (newValue != oldValue)
        {
            SetWindowLongPtr64(hWnd, GwlExStyle, new nint(newValue));
        }
    }

    public static void Place(
        nint hWnd,
        Rectangle bounds,
        ZOrderAction action,
        nint reference = default)
    {
        // Sizes are forced to at least 1 pixel; for example, a 0×0 rectangle is placed as 1×1.
        var width = Math.Max(1, bounds.Width);
        var height = Math.Max(1, bounds.Height);
        switch (action)
        {
            // Moves the window into the topmost band and shows it in a single call.
            case ZOrderAction.Topmost:
                SetWindowPos(hWnd, HwndTopmost, bounds.X, bounds.Y, width, height,
                    SwpNoActivate | SwpShowWindow);
                break;
            // First leaves the topmost band while applying the bounds; InsertAboveReference then
            // sets the final Z position.
            case ZOrderAction.AboveReference:
                // 不能直接 HWND_TOPMOST 后再插到同类 HWND 之后。
                // 插入行为会在已是置顶的窗口内部重排同类棋子，表现为相邻插层互换。
                SetWindowPos(hWnd, HwndNoTopmost, bounds.X, bounds.Y, width, height,
                    SwpNoActivate | SwpShowWindow);
                InsertAboveReference(hWnd, reference);
                break;
            case ZOrderAction.RaiseOnce:
                // Two steps: leave the topmost band while applying the bounds, then raise the
                // window to the top of the normal band without activating it. The second call
                // ignores its zero coordinates because NoMove and NoSize are set.
                SetWindowPos(hWnd, HwndNoTopmost, bounds.X, bounds.Y, width, height,
                    SwpNoActivate | SwpShowWindow);
                SetWindowPos(hWnd, HwndTop, 0, 0, 0, 0,
                    SwpNoMove | SwpNoSize | SwpNoActivate);
                break;
            // Any other action keeps the current Z-order and only applies the bounds and shows the
            // window.
            default:
                SetWindowPos(hWnd, nint.Zero, bounds.X, bounds.Y, width, height,
                    SwpNoZOrder | SwpNoActivate | SwpShowWindow);
                break;
        }
    }

    /// <summary>
    /// Changes position only; size and Z-order stay as they are.
    /// </summary>
    public static void Move(nint hWnd, int x, int y)
        => SetWindowPos(hWnd, nint.Zero, x, y, 0, 0,
            SwpNoSize | SwpNoZOrder | SwpNoActivate | SwpShowWindow);

    /// <summary>
    /// The style bit is checked first, so a window already outside the topmost band gets no
    /// SetWindowPos call.
    /// </summary>
    public static void DropTopmost(nint hWnd)
    {
        if (IsTopmostWindow(hWnd))
        {
            SetWindowPos(hWnd, HwndNoTopmost, 0, 0, 0, 0,
                SwpNoMove | SwpNoSize | SwpNoActivate);
        }
    }

    /// <summary>
    /// Places hWnd directly beneath captureWindow, because SetWindowPos puts a window below the
    /// window passed as insert-after. The topmost drop is applied even when the method returns
    /// early.
    /// </summary>
    public static void SendBehind(nint hWnd, nint captureWindow)
    {
        DropTopmost(hWnd);
        // With no capture window, or when the capture window is hWnd itself, only the topmost drop
        // is applied.
        if (captureWindow == nint.Zero || captureWindow == hWnd)
        {
            return;
        }

        if (!IsValidWindow(captureWindow))
        {
            return;
        }
        if (IsTopmostWindow(captureWindow))
        {
            // 截图工具自身也是置顶窗口；它都不能盖住钉钉截图时，六芒星更不应压过它。
            return;
        }

        SetWindowPos(hWnd, captureWindow, 0, 0, 0, 0,
            SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    /// <summary>
    /// Reads the live style on every call; nothing is cached.
    /// </summary>
    public static bool IsTopmostWindow(nint hWnd)
        => (GetWindowLongPtr64(hWnd, GwlExStyle).ToInt64() & WsExTopmost) != 0;

    /// <summary>
    /// Puts hWnd directly above reference by inserting it after the window just above reference.
    /// When reference is missing or gone, hWnd moves to the top of the normal band instead.
    /// </summary>
    private static void InsertAboveReference(nint hWnd, nint reference)
    {
        if (reference == nint.Zero || !IsValidWindow(reference))
        {
            SetWindowPos(hWnd, HwndTop, 0, 0, 0, 0,
                SwpNoMove | SwpNoSize | SwpNoActivate);
            return;
        }

        // GW_HWNDPREV returns the window just above reference in Z-order, or zero when reference
        // is first.
        var previous = GetWindow(reference, GwHwndPrev);
        // hWnd is already directly above reference, so the Z-order is left alone and repeated
        // placement makes no extra call.
        if (previous == hWnd)
        {
            return;
        }

        nint insertAfter;
        if (IsTopmostWindow(reference))
        {
            // 顶层棋子只能放进所需置顶带底部，不能为切换 Z 顺序而降到非置顶窗口。
            insertAfter = previous == nint.Zero ? HwndTopmost : previous;
        }
        else
        {
            // 非置顶窗口永远不能插到置顶窗或上一个置顶带之后，否则 Z 序会不稳定。
            insertAfter = previous == nint.Zero || IsTopmostWindow(previous)
                ? HwndTop
                : previous;
        }

        // Only the Z-order changes here; position and size were already applied by Place.
        SetWindowPos(hWnd, insertAfter, 0, 0, 0, 0,
            SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    /// <summary>钉钉截图：前台优先 + 全屏枚举兜底，不依赖会话目标的可见性。</summary>
    public static nint FindActiveScreenCaptureWindow(
        RawWindowInfo? foreground,
        ISet<nint> ownWindowHandles,
        nint mainWindow,
        Func<string, bool> belongsToConversationApp)
    {
        // Returns the handle of a capture tool or full-screen overlay, or zero when there is none.
        // Handles in ownWindowHandles are never returned from the foreground check or from the
        // enumeration, and the enumeration also skips mainWindow. The foreground check runs first
        // because it needs no enumeration.
        ArgumentNullException.ThrowIfNull(ownWindowHandles);
        ArgumentNullException.ThrowIfNull(belongsToConversationApp);

        if (foreground is not null
            && !ownWindowHandles.Contains(foreground.Handle)
            && ScreenCaptureDetector.IsCaptureTool(
                foreground.ProcessName, foreground.ClassName, foreground.Title))
        {
            return foreground.Handle;
        }

        // Negative results are keyed on the foreground handle and the main window, so a change in
        // either one misses the cache even before the 300 ms have passed.
        var foregroundHandle = foreground?.Handle ?? nint.Zero;
        if (TryReadNegativeCaptureCache(foregroundHandle, mainWindow))
        {
            return nint.Zero;
        }

        // 全屏枚举比整窗标题读取更重；100 ms 轮询下缓存能避免两条共用轨持续多次枚举。
        var screens = ReadScreenBounds();
        // Having no readable screens counts as no capture, and this result is not cached.
        if (screens.Count == 0)
        {
            return nint.Zero;
        }

        var overlay = FindFullscreenOverlay(
            ownWindowHandles,
            mainWindow,
            belongsToConversationApp,
            screens);
        // Only misses are cached; when an overlay is present, each call repeats the enumeration.
        if (overlay == nint.Zero)
        {
            StoreNegativeCaptureCache(foregroundHandle, mainWindow);
        }

        return overlay;
    }

    private static bool TryReadNegativeCaptureCache(nint foreground, nint mainWindow)
    {
        lock (CaptureCacheLock)
        {
            // A hit needs an unexpired entry and both handles to match. Example: stored at tick
            // 1000 with foreground A, a call at tick 1200 with A returns true, while a call at
            // tick 1300 or with foreground B returns false.
            return _captureCacheExpireTick > Environment.TickCount64
                   && _captureCacheForeground == foreground
                   && _captureCacheMainWindow == mainWindow;
        }
    }

    private static void StoreNegativeCaptureCache(nint foreground, nint mainWindow)
    {
        lock (CaptureCacheLock)
        {
            _captureCacheForeground = foreground;
            _captureCacheMainWindow = mainWindow;
            // TickCount64 counts milliseconds since startup and is not affected by changes to the
            // wall clock.
            _captureCacheExpireTick = Environment.TickCount64 + CaptureWindowCacheMs;
        }
    }

    private static nint FindFullscreenOverlay(
        ISet<nint> ownWindowHandles,
        nint mainWindow,
        Func<string, bool> belongsToConversationApp,
        IReadOnlyList<Rectangle> screens)
    {
        // Set from inside the callback; it stays zero if nothing matches or the enumeration
        // throws.
        var found = nint.Zero;
        try
        {
            EnumWindows((hWnd, _) =>
            {
                if (hWnd == mainWindow || ownWindowHandles.Contains(hWnd)) return true;
                // Cheap checks run first, so the full Describe, with its title read, happens only
                // for visible, non-minimized windows that already cover a screen.
                if (!IsWindowVisible(hWnd) || IsIconic(hWnd) || !GetWindowRect(hWnd, out var rect))
                    return true;
                if (!ScreenCaptureDetector.CoversAnyScreen(
                        Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), screens))
                    return true;
                // The first window that matches ends the enumeration.
                var info = Describe(hWnd);
                if (info is not null
                    && ScreenCaptureDetector.IsFullscreenOverlay(
                        info, screens, belongsToConversationApp(info.ProcessName)))
                {
                    found = hWnd;
                    return false;
                }
                return true;
            }, nint.Zero);
        }
        catch (Exception exception) when (exception is Win32Exception or MarshalDirectiveException)
        {
            WindowDiagnosticLogger.Instance.Error("检测截图遮罩失败", exception);
        }

        return found;
    }

    /// <summary>
    /// Runs the same checks, with the same caching and cost, as FindActiveScreenCaptureWindow, and
    /// reduces the result to a bool.
    /// </summary>
    public static bool IsScreenCaptureOrFullscreenOverlayActive(
        RawWindowInfo? foreground,
        ISet<nint> ownWindowHandles,
        nint mainWindow,
        Func<string, bool> belongsToConversationApp)
        => FindActiveScreenCaptureWindow(
               foreground, ownWindowHandles, mainWindow, belongsToConversationApp) != nint.Zero;

    private static IReadOnlyList<Rectangle> ReadScreenBounds()
    {
        try
        {
            // Bounds are whole-monitor rectangles that include the taskbar.
            return Screen.AllScreens.Select(s => s.Bounds).ToList();
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // 关机/无屏幕等极端场景下保守视为无截图。
            return Array.Empty<Rectangle>();
        }
    }

    /// <summary>
    /// Shows the window without activating it, so focus stays where it is.
    /// </summary>
    public static void ShowNoActivate(nint hWnd)
        => ShowWindow(hWnd, SwShowNoActivate);

    /// <summary>
    /// Returns the result of SetForegroundWindow, or false for an invalid handle.
    /// </summary>
    public static bool ActivateWindow(nint hWnd)
    {
        if (!IsValidWindow(hWnd))
        {
            return false;
        }

        if (IsIconic(hWnd))
        {
            // A minimized window is restored before it is raised and activated.
            ShowWindow(hWnd, SwRestore);
        }

        var foreground = GetForegroundWindow();
        // Thread id of the current foreground window, or 0 when there is none.
        uint foregroundThread = foreground == nint.Zero
            ? 0
            : GetWindowThreadProcessId(foreground, out _);
        var currentThread = GetCurrentThreadId();
        var attached = false;
        try
        {
            // Attaching this thread's input to the foreground thread lets the SetForegroundWindow
            // call take effect, because the system can refuse foreground changes requested from a
            // background thread. The attach is skipped when there is no foreground window or when
            // it already belongs to this thread.
            if (foregroundThread != 0 && foregroundThread != currentThread)
            {
                attached = AttachThreadInput(currentThread, foregroundThread, true);
            }

            BringWindowToTop(hWnd);
            return SetForegroundWindow(hWnd);
        }
        finally
        {
            // The detach runs in finally and only when the attach succeeded, so the two threads
            // never stay joined after an exception.
            if (attached)
            {
                AttachThreadInput(currentThread, foregroundThread, false);
            }
        }
    }
}
