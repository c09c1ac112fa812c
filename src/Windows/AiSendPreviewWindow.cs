/*
 * Shows a modal confirmation dialog with the exact JSON body about to be sent to a remote AI
 * service, and reports whether the user chose to send it. Callers use Confirm, which builds the
 * window, attaches an owner only when that owner is visible, and blocks until the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using selvanex.App.Memos;

namespace selvanex.App.Windows;

/// <summary>
/// 发送确认弹窗：展示「将要发给远端 AI 的完整请求体」（URL / 模型 / 群名分组送审内容），
/// 用户点「发送」才真正发起请求。
/// </summary>
internal sealed class AiSendPreviewWindow : Window
{
    /// <summary>
    /// Private, so the window is only created through Confirm. It lays out a header with endpoint,
    /// model and group count, a button row, and a read-only view of the request body.
    /// </summary>
    private AiSendPreviewWindow(string endpoint, AiNamingRequest request)
    {
        Title = "确认发送给 AI";
        Width = 720;
        Height = 560;
        MinWidth = 520;
        MinHeight = 360;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFontFamily");
        Background = UiFactory.Brush("#F9FAFB");

        var root = new DockPanel { Margin = new Thickness(14) };

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(UiFactory.Text(
            $"将发送到：{endpoint}\n模型：{request.Model} · 共 {request.Ids.Count} 个群",
            12, "#374151", FontWeights.SemiBold, true));
        header.Children.Add(UiFactory.Text(
            "下面是将要发送的完整内容：只含清洗后的群名与提取到的关键词，不含聊天原文；姓名、电话、邮箱已被清洗。点击“发送”才会联网。",
            12, "#6B7280", null, true, new Thickness(0, 4, 0, 0)));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Setting DialogResult closes the modal dialog. Cancel yields false and Send yields true.
        buttons.Children.Add(UiFactory.Button("取消", (_, _) => DialogResult = false, "SecondaryButtonStyle"));
        buttons.Children.Add(UiFactory.Button("发送", (_, _) => DialogResult = true, "PrimaryButtonStyle", new Thickness(0)));
        DockPanel.SetDock(buttons, Dock.Bottom);
        buttons.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(buttons);

        // Added last, after the top and bottom docked panels, so the text box fills the remaining
        // DockPanel space.
        root.Children.Add(new TextBox
        {
            Text = request.BodyJson,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderBrush = UiFactory.Brush("#D1D5DB")
        });

        Content = root;
    }

    public static bool Confirm(Window? owner, string endpoint, AiNamingRequest request)
    {
        var w = new AiSendPreviewWindow(endpoint, request);
        // An owner that is not shown is skipped, because WPF rejects such a window as Owner.
        if (owner != null && owner.IsVisible) w.Owner = owner;
        // Only an explicit Send click makes this true. Cancel or closing the window returns false.
        return w.ShowDialog() == true;
    }
}
