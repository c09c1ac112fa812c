/*
 * A borderless, transparent floating window that lists association hits as cards without taking
 * focus. The constructor builds a header (title plus close button) above a scrollable list, and
 * wraps both in a rounded border. The close button only invokes the supplied dismiss callback, so
 * the caller decides whether to hide or close the window. Update rebuilds every card and refreshes
 * the title count, handing each card the open callback stored at construction.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using selvanex.App.Association;
using selvanex.App.Docking;
using selvanex.App.Localization;

namespace selvanex.App.Windows;

/// <summary>
/// 微信备忘录强关联提醒列表：不抢焦点的浮窗，点击命中项打开，关闭按钮收起。
/// </summary>
public sealed class MemoAssociationAlertWindow : Window
{
    /// <summary>
    /// Passed to every card built in Update, so clicking a card reports its hit back to the owner
    /// rather than acting here.
    /// </summary>
    private readonly Action<AssociationHit> _onOpen;
    private readonly StackPanel _list = new();

    private readonly TextBlock _title;

    public MemoAssociationAlertWindow(Action<AssociationHit> onOpen, Action onDismiss)
    {
        _onOpen = onOpen ?? throw new ArgumentNullException(nameof(onOpen));
        ArgumentNullException.ThrowIfNull(onDismiss);

        Width = 296;
        MaxHeight = 380;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFontFamily");
        Title = UiText.Get("SidebarWindow_Text_015");

        _title = UiFactory.Text(UiText.Get("SidebarWindow_Text_015"), 13, "#9F1239", FontWeights.Bold, false);
        _title.VerticalAlignment = VerticalAlignment.Center;

        var close = new Button { Style = (Style)Application.Current.FindResource("IconButtonStyle"), Width = 22, Height = 22 };
        close.Content = new System.Windows.Shapes.Path
        {
            Data = (Geometry)Application.Current.FindResource("IconClose"),
            Style = (Style)Application.Current.FindResource("IconPathStyle"),
            Width = 11,
            Height = 11,
            Stroke = UiFactory.Brush("#9F1239")
        };
        // The window does not close itself here; whatever onDismiss does decides its fate.
        close.Click += (_, _) => onDismiss();

        var header = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(_title);

        // The list scroll area is capped at 320, inside the window's 380 MaxHeight, leaving room
        // for the header, padding and margin; SizeToContent.Height lets the window shrink for
        // short lists.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 320, Content = _list };

        var panel = new StackPanel();
        panel.Children.Add(header);
        panel.Children.Add(scroll);

        Content = new Border
        {
            Background = UiFactory.Brush("#FFF1F2"),
            BorderBrush = UiFactory.Brush("#FDA4AF"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10),
            Margin = new Thickness(6),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 },
            Child = panel
        };

        // The native handle exists only once SourceInitialized fires, so the no-activate and
        // tool-window extended styles are applied here; together with ShowActivated = false this
        // keeps the window from stealing focus.
        SourceInitialized += (_, _) => NativeWindowEnumeration.SetExtendedStyleFlag(new System.Windows.Interop.WindowInteropHelper(this).Handle, NativeWindowEnumeration.WsExNoActivate | NativeWindowEnumeration.WsExToolWindow, true);
    }

    public void Update(IReadOnlyList<AssociationHit> hits)
    {
        // Rebuilt from scratch on each call: the title appends the formatted hit count and old
        // cards are discarded, so an empty list leaves only the header.
        _title.Text = UiText.Get("SidebarWindow_Text_015") + " " + UiText.Format("CsFmt_1932375aa526", hits.Count);
        _list.Children.Clear();
        foreach (var hit in hits)
        {
            _list.Children.Add(AssociationCardFactory.Create(hit, _onOpen));
        }
    }
}
