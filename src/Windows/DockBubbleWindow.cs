using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using selvanex.App.Docking;
using selvanex.App.Localization;

namespace selvanex.App.Windows;

/// <summary>
/// 悬浮球入口：气泡模式与目标应用最小化时显示的圆形入口，事件与贴边条相同。
/// </summary>
public sealed class DockBubbleWindow : Window
{
    private const int HoverDelayMs = 160;
    private readonly DispatcherTimer _hoverTimer = new() { Interval = TimeSpan.FromMilliseconds(HoverDelayMs) };
    private readonly DragGesture _drag = new();
    private readonly Grid _surface = new();
    private readonly Ellipse _disc = new();
    private readonly TextBlock _countText;

    /// <summary>创建置顶、不激活的悬浮球；大小与位置由控制器设置。</summary>
    public DockBubbleWindow()
    {
        // The controller sizes and places the window as a square, so the content stretches and
        // the window does not size to it.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFontFamily");

        _countText = UiFactory.Text(string.Empty, 13, "#FFFFFF", FontWeights.SemiBold, false);
        _countText.HorizontalAlignment = HorizontalAlignment.Center;
        _countText.VerticalAlignment = VerticalAlignment.Center;
        _surface.Children.Add(_disc);
        _surface.Children.Add(_countText);
        _surface.MouseEnter += OnMouseEnter;
        _surface.MouseLeave += (_, _) => _hoverTimer.Stop();
        _surface.MouseLeftButtonDown += OnMouseLeftButtonDown;
        _surface.MouseMove += (_, e) => _drag.Move(e);
        _surface.MouseLeftButtonUp += OnMouseLeftButtonUp;
        var menu = new ContextMenu();
        AddMenuItem(menu, "Recognize", () => RecognizeRequested?.Invoke());
        AddMenuItem(menu, "All memos", () => AllMemosRequested?.Invoke());
        AddMenuItem(menu, "Exit", () => ExitRequested?.Invoke());
        _surface.ContextMenu = menu;
        Content = _surface;

        _hoverTimer.Tick += (_, _) =>
        {
            // Hover fires once per entry; the timer restarts only on the next MouseEnter.
            _hoverTimer.Stop();
            EntryHovered?.Invoke();
        };
        _drag.Started += () =>
        {
            // Stopping the hover delay keeps EntryHovered from firing in the middle of a drag.
            _hoverTimer.Stop();
            DragStarted?.Invoke();
        };
        _drag.Moved += (dx, dy) => DragMoved?.Invoke(dx, dy);
        _drag.Completed += () => DragCompleted?.Invoke();
        // The native handle exists only from SourceInitialized onward.
        SourceInitialized += (_, _) => NativeWindowEnumeration.SetExtendedStyleFlag(new WindowInteropHelper(this).Handle, NativeWindowEnumeration.WsExNoActivate | NativeWindowEnumeration.WsExToolWindow, true);
        Apply(DockEntryState.Initial);
    }

    /// <summary>鼠标停留片刻（未在拖动）。</summary>
    public event Action? EntryHovered;
    /// <summary>按下后移动超过阈值，开始拖动。</summary>
    public event Action? DragStarted;
    /// <summary>拖动中，光标相对按下点的屏幕像素偏移 (dx, dy)。</summary>
    public event Action<int, int>? DragMoved;
    /// <summary>拖动后松开鼠标。</summary>
    public event Action? DragCompleted;
    /// <summary>单击（未拖动）。</summary>
    public event Action? EntryClicked;
    /// <summary>双击。</summary>
    public event Action? EntryDoubleClicked;
    /// <summary>右键菜单的 Recognize 项。</summary>
    public event Action? RecognizeRequested;
    /// <summary>右键菜单的 All memos 项。</summary>
    public event Action? AllMemosRequested;
    /// <summary>右键菜单的 Exit 项。</summary>
    public event Action? ExitRequested;

    /// <summary>按入口状态设置颜色、待办数与会话名提示。</summary>
    public void Apply(DockEntryState state)
    {
        _disc.Fill = DockEntryColors.BrushFor(state.Kind);
        _countText.Text = state.PendingCount.ToString();
        _surface.ToolTip = string.IsNullOrWhiteSpace(state.ConversationName)
            ? UiText.Get("SidebarWindow_Text_001")
            : state.ConversationName.Trim();
    }

    private static void AddMenuItem(ContextMenu menu, string header, Action onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => onClick();
        menu.Items.Add(item);
    }

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        if (!_drag.IsDragging)
        {
            _hoverTimer.Start();
        }
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The second press of a double-click skips Press, so it never captures the mouse or starts
        // a drag.
        if (e.ClickCount == 2)
        {
            EntryDoubleClicked?.Invoke();
            e.Handled = true;
            return;
        }
        _drag.Press(_surface);
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A press that turned into a drag must not also count as a click.
        if (!_drag.Release(_surface) && e.ClickCount == 1)
        {
            EntryClicked?.Invoke();
        }
    }
}
