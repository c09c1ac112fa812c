using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using selvanex.App.Localization;

namespace selvanex.App.Windows;

public sealed class TodoDeleteConfirmationWindow : Window
{
    public TodoDeleteConfirmationWindow(string summary)
    {
        Title = UiText.Get("SidebarWindow_Text_110");
        Width = 300;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = UiFactory.Brush("#FFFFFF");
        FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("UiFontFamily");
        // A summary longer than 60 characters is cut to its first 60 plus an ellipsis, so a
        // 75-character summary shows 60 characters and "…".
        var text = summary.Length > 60 ? summary[..60] + "…" : summary;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Setting DialogResult on a window shown with ShowDialog closes it and becomes the value
        // ShowDialog returns.
        actions.Children.Add(UiFactory.Button(UiText.Get("SidebarWindow_Content_122"), (_, _) => DialogResult = false, "SecondaryButtonStyle"));
        actions.Children.Add(UiFactory.Button(UiText.Get("SidebarWindow_Header_068"), (_, _) => DialogResult = true, "DangerButtonStyle", new Thickness(0)));
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(UiFactory.Text(UiText.Get("SidebarWindow_ToolTip_021") + "？", 15, "#111827", FontWeights.SemiBold));
        panel.Children.Add(UiFactory.Text(text, 12, "#6B7280", margin: new Thickness(0, 8, 0, 14)));
        panel.Children.Add(actions);
        Content = panel;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
        };
    }

    public static bool Confirm(Window owner, string summary)
    {
        var dialog = new TodoDeleteConfirmationWindow(summary);
        // The owner is set only when it is visible.
        if (owner is not null && owner.IsVisible)
        {
            dialog.Owner = owner;
        }

        // A null result is treated as "not confirmed".
        return dialog.ShowDialog() ?? false;
    }
}
