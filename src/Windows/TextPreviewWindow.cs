/*
 * A modal, read-only text preview: a header line above the body, and a close button below it. Show
 * builds the window and blocks until it closes. The body is shown in a monospaced, non-wrapping
 * box with scrollbars, so column alignment in long lines is kept.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace selvanex.App.Windows;

internal sealed class TextPreviewWindow : Window
{
    private TextPreviewWindow(string title, string header, string body)
    {
        Title = title;
        Width = 720;
        Height = 560;
        MinWidth = 520;
        MinHeight = 360;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFontFamily");
        Background = UiFactory.Brush("#F9FAFB");

        var root = new DockPanel { Margin = new Thickness(14) };
        var summary = UiFactory.Text(header, 12, "#374151", margin: new Thickness(0, 0, 0, 8));
        DockPanel.SetDock(summary, Dock.Top);
        root.Children.Add(summary);

        var close = UiFactory.Button("关闭", (_, _) => Close(), "PrimaryButtonStyle", new Thickness(0, 8, 0, 0));
        close.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        // Read-only, but the text can still be selected and copied; NoWrap plus horizontal
        // scrolling keeps wide lines intact.
        var box = new TextBox
        {
            Text = body,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderBrush = UiFactory.Brush("#D1D5DB")
        };
        // Added last, so the DockPanel's last child fills the space left between the summary and
        // the button.
        root.Children.Add(box);
        Content = root;
    }

    public static void Show(Window? owner, string title, string header, string body)
    {
        var window = new TextPreviewWindow(title, header, body);
        // Only a visible owner is attached; without an owner, CenterOwner has no window to center
        // on.
        if (owner != null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        window.ShowDialog();
    }
}
