using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using selvanex.App.Docking;

namespace selvanex.App.Windows;

/// <summary>
/// 侧边栏收起时的摘录结果提示：不抢焦点，几秒后自动隐藏。
/// </summary>
public sealed class CaptureToastWindow : Window
{
    private readonly TextBlock _text;
    private readonly Border _border;
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(4) };

    /// <summary>创建置顶、不激活、不进任务栏的提示窗口；调用方按 <see cref="ShowMessage"/> 返回的大小放置。</summary>
    public CaptureToastWindow()
    {
        // The caller sets the bounds from the returned size, so the window does not size to its
        // content.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFontFamily");
        _text = UiFactory.Text(string.Empty, 12, "#FFFFFF");
        _text.MaxWidth = 260;
        _border = new Border
        {
            Background = UiFactory.Brush("#E6111827"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Child = _text,
        };
        Content = _border;
        // Nothing else hides the toast, so the timer is its only way out.
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            Hide();
        };
        SourceInitialized += (_, _) => NativeWindowEnumeration.SetExtendedStyleFlag(new WindowInteropHelper(this).Handle, NativeWindowEnumeration.WsExNoActivate | NativeWindowEnumeration.WsExToolWindow, true);
    }

    /// <summary>
    /// Shows the message without activation and restarts the auto-hide delay; returns the size in
    /// DIPs, which the caller scales and places.
    /// </summary>
    public Size ShowMessage(string message)
    {
        _text.Text = message;
        _border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _border.DesiredSize;
        Width = size.Width;
        Height = size.Height;
        if (!IsVisible)
        {
            Show();
        }
        _hideTimer.Stop();
        _hideTimer.Start();
        return size;
    }
}
