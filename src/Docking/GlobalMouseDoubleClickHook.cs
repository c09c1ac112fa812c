using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using selvanex.App.Infrastructure;

namespace selvanex.App.Docking;

/// <summary>
/// 全局低级鼠标钩子（WH_MOUSE_LL）：报告左键单击与双击的屏幕物理像素坐标。
/// 低级钩子收不到双击消息，双击按系统双击时间与双击范围自行判定。从不吞掉输入；
/// 事件经调度器异步触发，使钩子回调尽快返回。须在 UI 线程创建与安装。
/// </summary>
public sealed class GlobalMouseDoubleClickHook : IDisposable
{
    private const int WhMouseLl = 14;
    private const int WmLButtonDown = 0x0201;
    private const int SmCxDoubleClick = 36;
    private const int SmCyDoubleClick = 37;

    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>Held in a field so the delegate given to the OS is not collected while the hook is installed.</summary>
    private readonly HookProc _callback;
    private nint _hook;
    private bool _hasPreviousClick;
    private uint _previousTime;
    private int _previousX;
    private int _previousY;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookInfo
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>创建未安装的钩子；须在 UI 线程调用，事件经该线程的调度器触发。</summary>
    public GlobalMouseDoubleClickHook()
    {
        _callback = OnMouseEvent;
    }

    /// <summary>左键双击（第二次按下时），屏幕物理像素坐标。</summary>
    public event Action<int, int>? DoubleClicked;

    /// <summary>每次左键按下，屏幕物理像素坐标。</summary>
    public event Action<int, int>? LeftClicked;

    /// <summary>钩子当前是否已安装。</summary>
    public bool IsInstalled => _hook != 0;

    /// <summary>安装钩子；已安装时不做任何事。失败时记日志，<see cref="IsInstalled"/> 保持 false。</summary>
    public void Install()
    {
        if (IsInstalled)
        {
            return;
        }

        _hook = SetWindowsHookEx(WhMouseLl, _callback, GetModuleHandle(null), 0);
        if (_hook == 0)
        {
            WindowDiagnosticLogger.Instance.Warn("安装鼠标钩子失败：" + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }
    }

    /// <summary>卸载钩子；未安装时不做任何事。</summary>
    public void Uninstall()
    {
        if (!IsInstalled)
        {
            return;
        }

        UnhookWindowsHookEx(_hook);
        _hook = 0;
        _hasPreviousClick = false;
    }

    /// <summary>卸载钩子。</summary>
    public void Dispose() => Uninstall();

    private nint OnMouseEvent(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && wParam == WmLButtonDown)
        {
            var info = Marshal.PtrToStructure<MouseHookInfo>(lParam);
            OnLeftButtonDown(info.X, info.Y, info.Time);
        }

        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private void OnLeftButtonDown(int x, int y, uint time)
    {
        // The tick count wraps, so the difference is taken unchecked. A double click consumes both
        // presses, so a third quick press starts a new pair instead of raising a second double click.
        bool isDouble = _hasPreviousClick
            && unchecked(time - _previousTime) <= GetDoubleClickTime()
            && Math.Abs(x - _previousX) * 2 <= GetSystemMetrics(SmCxDoubleClick)
            && Math.Abs(y - _previousY) * 2 <= GetSystemMetrics(SmCyDoubleClick);
        _hasPreviousClick = !isDouble;
        _previousTime = time;
        _previousX = x;
        _previousY = y;

        _dispatcher.BeginInvoke(() =>
        {
            LeftClicked?.Invoke(x, y);
            if (isDouble)
            {
                DoubleClicked?.Invoke(x, y);
            }
        });
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);
}
