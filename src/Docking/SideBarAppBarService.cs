/*
 * Registers the sidebar window as a desktop app bar and reserves a strip on one edge of a monitor.
 * Apply registers once per window handle, asks the shell for a position with ABM_QUERYPOS, adjusts
 * the answer and commits it with ABM_SETPOS. It caches the request so that an identical call
 * returns the stored rectangle. A window hook on the registered callback message clears that cache
 * when the shell reports a position change, so the next Apply resends. Unregister removes the hook
 * and then releases the reservation.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using selvanex.App.Infrastructure;

namespace selvanex.App.Docking;

/// 侧边栏保留/释放屏幕空间（Desktop App Bar，ABM_* 消息）。侧边栏钉住期间让工作区收缩，
/// 以免最大化的窗口遮住侧边栏。
internal sealed class SideBarAppBarService : IDisposable
{
    private const uint AbmNew = 0x00000000;
    private const uint AbmRemove = 0x00000001;
    private const uint AbmQueryPos = 0x00000002;
    private const uint AbmSetPos = 0x00000003;

    private const uint AbeLeft = 0;
    private const uint AbeRight = 2;

    // AppBar 回调的通知码：工作区位置发生变化。
    private const int AbnPosChanged = 1;

    /// <summary>
    /// The same string yields the same message id on every call. The shell sends app bar
    /// notifications with this id, and WndProc filters on it.
    /// </summary>
    private static readonly uint CallbackMessage = RegisterWindowMessageW("SideMemoAppBarCallback");

    private readonly object _sync = new();
    private nint _hwnd = nint.Zero;
    private HwndSource? _source;

    // 透传的分辨率/方位未变时跳过，既避免 ABM_SETPOS 循环，也避免无谓调用。
    private (Rectangle Monitor, int WidthPx, DockSide Side)? _lastRequest;

    public Rectangle ReservedBounds { get; private set; } = Rectangle.Empty;

    public bool IsRegistered { get; private set; }

    /// 注册（首次）并按给定的监视器区域/宽度/方位发送 ABM_QUERYPOS + ABM_SETPOS，返回 Windows
    /// 据此得到的预留矩形。
    public Rectangle Apply(nint hwnd, Rectangle monitor, int widthPx, DockSide side)
    {
        // A zero handle cannot be registered, so nothing is reserved and the result is empty.
        if (hwnd == nint.Zero) return Rectangle.Empty;

        // One service tracks only one handle, so switching windows releases the old registration
        // first.
        if (IsRegistered && hwnd != _hwnd)
            Unregister();

        if (!IsRegistered && !Register(hwnd))
            return Rectangle.Empty;

        var request = (monitor, widthPx, side);
        // The cache is used only when the last SETPOS produced a non-empty rectangle; an empty
        // result forces a resend.
        if (_lastRequest == request && !ReservedBounds.IsEmpty)
            return ReservedBounds;

        // Any side other than Right maps to the left edge.
        var edge = side == DockSide.Right ? AbeRight : AbeLeft;
        var requested = AppBarGeometry.ComputeRequestedRect(monitor, widthPx, side);

        var data = NewData(hwnd);
        data.Edge = edge;
        data.Rect = ToNative(requested);
        // QUERYPOS writes the shell's proposed rectangle back into data.Rect, which the next line
        // reads.
        SHAppBarMessage(AbmQueryPos, ref data);

        // Windows 会调整请求矩形，侧边栏必须以 Windows 的结果为准。
        var adjusted = AppBarGeometry.AdjustAfterQuery(FromNative(data.Rect), widthPx, side);
        data.Rect = ToNative(adjusted);
        SHAppBarMessage(AbmSetPos, ref data);

        // SETPOS may change data.Rect again, so the stored bounds are read from the struct after
        // the call and not from adjusted.
        ReservedBounds = FromNative(data.Rect);
        _lastRequest = request;

        WindowDiagnosticLogger.Instance.Info(
            $"侧边栏预留屏幕空间：{(side == DockSide.Right ? "右" : "左")}侧 {ReservedBounds.Width}x{ReservedBounds.Height} @({ReservedBounds.X},{ReservedBounds.Y})");
        return ReservedBounds;
    }

    public void Unregister()
    {
        // The hook is removed here because ReleaseFromAnyThread only sends the shell message and
        // clears state, and leaves any hook in place.
        _source?.RemoveHook(WndProc);
        _source = null;

        ReleaseFromAnyThread();
    }

    /// 释放预留的屏幕空间；可从任意线程调用。
    public void ReleaseFromAnyThread()
    {
        lock (_sync)
        {
            // Calls after the first release do nothing, so Dispose after Unregister sends no
            // second ABM_REMOVE.
            if (!IsRegistered) return;

            var data = NewData(_hwnd);
            SHAppBarMessage(AbmRemove, ref data);
            IsRegistered = false;
            ReservedBounds = Rectangle.Empty;
            _lastRequest = null;
            _hwnd = nint.Zero;

            WindowDiagnosticLogger.Instance.Info("侧边栏停止预留屏幕空间，工作区已恢复");
        }
    }

    public void Dispose()
    {
        Unregister();
    }

    private bool Register(nint hwnd)
    {
        lock (_sync)
        {
            var data = NewData(hwnd);
            data.CallbackMessage = CallbackMessage;

            // ABM_NEW returns zero on failure, for example when the handle is already registered.
            if (SHAppBarMessage(AbmNew, ref data) == nuint.Zero)
            {
                // 先 ABM_REMOVE 再试一次，清除同一窗口句柄的残留注册。
                SHAppBarMessage(AbmRemove, ref data);
                if (SHAppBarMessage(AbmNew, ref data) == nuint.Zero)
                {
                    WindowDiagnosticLogger.Instance.Warn("注册侧边栏 AppBar 失败，保持覆盖模式");
                    return false;
                }
            }

            _hwnd = hwnd;
            IsRegistered = true;
            // A new registration has no committed position yet, so the cache is cleared to force
            // the first SETPOS.
            _lastRequest = null;
        }
        // FromHwnd returns null for a window not hosted by WPF. In that case no hook is added and
        // position-change notifications go unseen.
        _source = HwndSource.FromHwnd(hwnd);
        _source?.AddHook(WndProc);
        return true;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // 工作区变了，侧边栏几何过期：清缓存，让下一次调用重新发送
        if (msg == (int)CallbackMessage && wParam == AbnPosChanged)
        {
            _lastRequest = null;
        }
        // Returns zero without setting handled, so other hooks and the window still receive every
        // message.
        return nint.Zero;
    }

    [DllImport("shell32.dll")]
    private static extern nuint SHAppBarMessage(uint message, ref AppBarData data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);

    private static AppBarData NewData(nint hwnd)
    {
        // The shell expects Size to hold the struct size.
        return new AppBarData { Size = (uint)Marshal.SizeOf<AppBarData>(), Hwnd = hwnd };
    }

    private static NativeRect ToNative(Rectangle r)
    {
        return new NativeRect { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
    }

    private static Rectangle FromNative(NativeRect r)
    {
        return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
    }

    /// <summary>
    /// Field order and types follow the native APPBARDATA layout that SHAppBarMessage reads, so
    /// reordering them breaks the call.
    /// </summary>
    private struct AppBarData
    {
        public uint Size;
        public nint Hwnd;
        public uint CallbackMessage;
        public uint Edge;
        public NativeRect Rect;
        public nint LParam;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
