using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using selvanex.App.Docking;
using selvanex.App.Infrastructure;
using selvanex.App.Recognition;

namespace selvanex.App.Windows;

/// <summary>检测中心面板：当前会话、检测/识别/跳过/更新状态、最近日志，以及标题区域的重新框选与恢复默认。</summary>
public sealed class DiagnosticsPanelView : UserControl
{
    private static readonly (string Key, string Label)[] StatusKeys =
    {
        ("detection", "检测"),
        ("recognition", "识别"),
        ("skip", "跳过"),
        ("update", "更新"),
    };

    private readonly DockController _controller;
    private readonly TextBlock _conversationText;
    private readonly TextBlock _statusText;
    private readonly TextBlock _regionText;
    private readonly TextBox _logBox;
    /// <summary>1 while a refresh from the logger's Changed event is queued, so a burst of log lines queues one.</summary>
    private int _refreshQueued;

    /// <summary>建面板；只在可视树中时订阅日志变化并刷新。</summary>
    public DiagnosticsPanelView(DockController controller)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));

        var stack = new StackPanel();
        stack.Children.Add(UiFactory.SectionTitle("当前会话"));
        _conversationText = UiFactory.Text(string.Empty, margin: new Thickness(0, 0, 0, 8));
        stack.Children.Add(_conversationText);

        stack.Children.Add(UiFactory.SectionTitle("状态"));
        _statusText = UiFactory.Text(string.Empty, margin: new Thickness(0, 0, 0, 8));
        stack.Children.Add(_statusText);

        stack.Children.Add(UiFactory.SectionTitle("标题区域"));
        stack.Children.Add(UiFactory.Row(
            UiFactory.Button("重新框选", OnReselectTitleRegionClick, "PrimaryButtonStyle"),
            UiFactory.Button("恢复默认", OnResetTitleRegionClick)));
        _regionText = UiFactory.Text(string.Empty, fontSize: 11, colorHex: "#6B7280", margin: new Thickness(0, 0, 0, 8));
        stack.Children.Add(_regionText);

        stack.Children.Add(UiFactory.SectionTitle("最近日志"));
        _logBox = new TextBox
        {
            IsReadOnly = true,
            Height = 240,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderBrush = UiFactory.Brush("#D1D5DB"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        stack.Children.Add(_logBox);
        stack.Children.Add(UiFactory.Row(UiFactory.Button("清空日志", (_, _) => WindowDiagnosticLogger.Instance.Clear())));

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack, Padding = new Thickness(12) };
        // Changed is raised on the logging thread; the subscription lives only while the panel is
        // in a visual tree, so a hidden or closed host does not keep it alive.
        Loaded += (_, _) =>
        {
            WindowDiagnosticLogger.Instance.Changed += OnLoggerChanged;
            Refresh();
        };
        Unloaded += (_, _) => WindowDiagnosticLogger.Instance.Changed -= OnLoggerChanged;
    }

    /// <summary>重新读取会话、状态与日志。</summary>
    public void Refresh()
    {
        var name = _controller.IsBound ? _controller.CurrentDisplayName : "未绑定";
        _conversationText.Text = name + "\n最近识别：" + (_controller.Current.LastOcrText ?? string.Empty);
        var logger = WindowDiagnosticLogger.Instance;
        _statusText.Text = string.Join("\n", StatusKeys.Select(s => s.Label + "：" + logger.GetStatus(s.Key, "—")));
        _logBox.Text = string.Join("\n", logger.Snapshot());
        _logBox.ScrollToEnd();
    }

    private void OnLoggerChanged()
    {
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;
        Dispatcher.BeginInvoke(() =>
        {
            Interlocked.Exchange(ref _refreshQueued, 0);
            Refresh();
        });
    }

    private async void OnReselectTitleRegionClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var target = _controller.Current.Adapter.FindMainWindow();
            if (target == null)
            {
                _regionText.Text = "未找到聊天窗口，请先打开它。";
                return;
            }
            var region = await TitleRegionSelectionOverlayWindow.SelectAsync(target.Bounds);
            if (!region.HasValue) return;
            // The overlay returns screen pixels; the store keeps fractions of the window.
            var relative = new System.Drawing.Rectangle(region.Value.X - target.Bounds.X, region.Value.Y - target.Bounds.Y, region.Value.Width, region.Value.Height);
            _controller.SaveTitleRegion(CaptureRegionSettings.FromPixelRectangle(relative, target.Bounds.Size));
            _regionText.Text = "标题区域已保存。";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or ExternalException)
        {
            WindowDiagnosticLogger.Instance.Error("保存标题区域失败", ex);
            _regionText.Text = "保存标题区域失败：" + ex.Message;
        }
    }

    private void OnResetTitleRegionClick(object sender, RoutedEventArgs e)
    {
        try
        {
            _controller.ResetTitleRegion();
            _regionText.Text = "标题区域已恢复默认。";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ExternalException)
        {
            WindowDiagnosticLogger.Instance.Error("恢复标题区域失败", ex);
            _regionText.Text = "恢复标题区域失败：" + ex.Message;
        }
    }
}
