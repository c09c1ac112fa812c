/*
 * Builds WPF elements in code with fixed font sizes, grey palette and spacing. Most helpers are
 * composed from Text and Brush. Every call returns a new element, which the caller adds to a
 * visual tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace selvanex.App.Windows;

/// <summary>设置窗/信息弹层共用的工厂与小工具。</summary>
internal static class UiFactory
{
    public static SolidColorBrush Brush(string hex)
    {
        // BrushConverter accepts XAML colour strings such as "#374151". An unparseable string
        // throws. The cast assumes the result is a solid colour.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // Freezing makes the brush read-only and usable across threads. Each call still allocates
        // a new brush, even for a repeated colour.
        brush.Freeze();
        return brush;
    }

    public static TextBlock Text(string text, double fontSize = 12, string colorHex = "#374151",
        FontWeight? weight = null, bool wrap = true, Thickness? margin = null)
        => new()
        {
            Text = text,
            FontSize = fontSize,
            Foreground = Brush(colorHex),
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Margin = margin ?? new Thickness(0),
        };

    public static Button Button(string text, RoutedEventHandler onClick,
        string styleKey = "SecondaryButtonStyle", Thickness? margin = null, string? toolTip = null)
    {
        // FindResource throws when styleKey cannot be found, and it needs Application.Current to
        // be set. The default right margin of 8 spaces buttons placed side by side in a Row.
        var button = new Button
        {
            Content = text,
            Style = (Style)Application.Current.FindResource(styleKey),
            Margin = margin ?? new Thickness(0, 0, 8, 0),
            ToolTip = toolTip,
        };
        button.Click += onClick;
        return button;
    }

    public static RadioButton Radio(string text, string group, bool isChecked, Action onSelected)
    {
        var radio = new RadioButton
        {
            Content = text,
            GroupName = group,
            IsChecked = isChecked,
            Margin = new Thickness(0, 0, 14, 0),
            FontSize = 12,
            Foreground = Brush("#374151"),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // The handler runs only on becoming checked, never on uncheck. It is attached after
        // IsChecked is set in the initializer, so the initial state does not invoke onSelected.
        radio.Checked += (_, _) => onSelected();
        return radio;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        // The bottom margin of 8 matches Card and Labeled, so mixed stacks keep even vertical
        // spacing.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static TextBlock SectionTitle(string text)
        => Text(text, 12, "#6B7280", FontWeights.SemiBold, margin: new Thickness(0, 8, 0, 6));

    public static Border Card(UIElement child, string background = "#FFFFFF", string border = "#E5E7EB")
        => new()
        {
            Background = Brush(background),
            BorderBrush = Brush(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = child,
        };

    public static StackPanel Labeled(string label, UIElement control, double labelWidth = 72)
    {
        var text = Text(label, 12, "#374151", wrap: false);
        // A fixed width with no wrapping keeps the controls of consecutive Labeled rows aligned in
        // one column.
        text.Width = labelWidth;
        text.VerticalAlignment = VerticalAlignment.Center;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(text);
        panel.Children.Add(control);
        return panel;
    }
}
