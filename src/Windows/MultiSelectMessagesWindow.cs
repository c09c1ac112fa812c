/*
 * A modal picker that shows each given chat message as an editable card with a checkbox, and
 * returns the checked messages as the user edited them. Pick builds the window, blocks in
 * ShowDialog, then reads _result, which only a successful TrySave sets. Closing any other way
 * (Cancel, Esc, the title bar) therefore yields null. Rows keep references to their controls, so
 * saving reads the current text rather than the original messages. The merge checkbox's state is
 * returned as MergeIntoOneMemo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using selvanex.App.Association;

namespace selvanex.App.Windows;

/// <summary>多选窗口的结果：选中的微信记录，以及是否合并为一条备忘。</summary>
public sealed record MultiSelectResult(
    IReadOnlyList<StructuredChatMessage> Messages,
    bool MergeIntoOneMemo);

/// <summary>
/// 「一条一条选择微信内容」窗口：
/// 逐条列出传入的微信记录，每行可核对/修改发信人、
/// 消息时间与内容，勾选后按顺序保存为一条合并备忘或单独的多条备忘；取消则中断创建。
/// </summary>
public sealed class MultiSelectMessagesWindow : Window
{
    /// <summary>
    /// One Row per input item, in input order; this is also the order of the returned messages.
    /// </summary>
    private readonly List<Row> _rows = [];
    private readonly CheckBox _mergeCheck;
    private readonly TextBlock _hint;
    /// <summary>
    /// Stays null unless TrySave succeeds; Pick returns it after the dialog closes, so null means
    /// cancelled.
    /// </summary>
    private MultiSelectResult? _result;

    private MultiSelectMessagesWindow(IReadOnlyList<SelectableChatMessage> items)
    {
        Title = "多选微信记录";
        Width = 540;
        Height = 600;
        MinWidth = 420;
        MinHeight = 360;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFontFamily");
        Background = UiFactory.Brush("#F9FAFB");

        var stack = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
        foreach (var item in items)
        {
            var row = CreateRow(item);
            _rows.Add(row);
            stack.Children.Add(BuildRowCard(row));
        }

        // Defaults to merging; its state is read only at save time.
        _mergeCheck = new CheckBox
        {
            Content = "合并为一条多行备忘",
            IsChecked = true,
            FontSize = 12,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "取消勾选则每条记录单独保存为一条备忘"
        };
        _hint = UiFactory.Text(string.Empty, 12, "#B91C1C", margin: new Thickness(0, 6, 0, 0));

        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        var selection = new StackPanel { Orientation = Orientation.Horizontal };
        selection.Children.Add(UiFactory.Button("全选", (_, _) => SetAll(true), "SecondaryButtonStyle"));
        selection.Children.Add(UiFactory.Button("全不选", (_, _) => SetAll(false), "SecondaryButtonStyle"));
        DockPanel.SetDock(selection, Dock.Left);
        footer.Children.Add(selection);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(_mergeCheck);
        actions.Children.Add(UiFactory.Button("取消 (Esc)", (_, _) => Close(), "SecondaryButtonStyle"));
        actions.Children.Add(UiFactory.Button("保存到备忘 (Enter)", (_, _) => TrySave(), "PrimaryButtonStyle", new Thickness(0)));
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);

        var root = new DockPanel { Margin = new Thickness(14) };
        var tip = UiFactory.Text("勾选要保存的微信记录，可直接修改发信人、时间与内容。", 12, "#6B7280", margin: new Thickness(0, 0, 0, 8));
        DockPanel.SetDock(tip, Dock.Top);
        root.Children.Add(tip);
        var bottom = new StackPanel();
        bottom.Children.Add(footer);
        bottom.Children.Add(_hint);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack });
        Content = root;

        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// Blocks until the window closes. With an empty items list there are no rows, so saving only
    /// shows the hint and the result is always null.
    /// </summary>
    public static MultiSelectResult? Pick(IReadOnlyList<SelectableChatMessage> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var window = new MultiSelectMessagesWindow(items);
        window.ShowDialog();
        return window._result;
    }

    private sealed class Row
    {
        public required CheckBox Check { get; init; }
        public required TextBox Sender { get; init; }
        public required TextBox Time { get; init; }
        public required TextBox Content { get; init; }
    }

    /// <summary>
    /// Copies sender, timestamp and content into text boxes and takes the initial check state from
    /// IsSelected; the source message is not referenced afterwards.
    /// </summary>
    private static Row CreateRow(SelectableChatMessage item)
    {
        var message = item.Message;
        return new Row
        {
            Check = new CheckBox { IsChecked = item.IsSelected, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 8, 0) },
            Sender = Field(message.Sender, 96, "发信人"),
            Time = Field(message.Timestamp, 118, "时间"),
            Content = Field(message.Content, double.NaN, "消息内容", true)
        };
    }

    private static TextBox Field(string text, double width, string toolTip, bool wrap = false)
    {
        var box = new TextBox
        {
            Text = text,
            ToolTip = toolTip,
            Padding = new Thickness(4, 2, 4, 2),
            FontSize = 12,
            BorderBrush = UiFactory.Brush("#D1D5DB"),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            AcceptsReturn = false,
            Margin = new Thickness(0, 0, 6, 0)
        };
        // NaN is the no-width signal: the content box keeps automatic width and stretches across
        // the card's star column, while sender and time get fixed widths.
        if (!double.IsNaN(width))
        {
            box.Width = width;
        }
        return box;
    }

    private static Border BuildRowCard(Row row)
    {
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        meta.Children.Add(row.Sender);
        meta.Children.Add(row.Time);
        var body = new StackPanel();
        body.Children.Add(meta);
        // Field's right margin spaces boxes placed side by side; the content box sits alone, so
        // the margin is cleared to line up with the card edge.
        row.Content.Margin = new Thickness(0);
        body.Children.Add(row.Content);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(row.Check, 0);
        Grid.SetColumn(body, 1);
        grid.Children.Add(row.Check);
        grid.Children.Add(body);
        return UiFactory.Card(grid, "#FFFFFF", "#E5E7EB");
    }

    private void SetAll(bool selected)
    {
        foreach (var row in _rows)
        {
            row.Check.IsChecked = selected;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        // Handled in the preview phase, so the window sees keys before the focused text box, whose
        // AcceptsReturn is false anyway. A focused button is excluded so Enter activates that
        // button instead. Shift or Ctrl with Enter does not save.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && Keyboard.FocusedElement is not Button)
        {
            e.Handled = true;
            TrySave();
        }
    }

    private void TrySave()
    {
        // Only checked rows with non-whitespace content count; sender and time may be blank.
        // Fields are trimmed, and the rectangle is empty because edited rows carry no screen
        // position. Example: three rows, the second unchecked and the third holding only spaces,
        // yields one message.
        var selected = _rows
            .Where(r => r.Check.IsChecked == true && !string.IsNullOrWhiteSpace(r.Content.Text))
            .Select(r => new StructuredChatMessage(
                r.Sender.Text.Trim(),
                r.Time.Text.Trim(),
                r.Content.Text.Trim(),
                System.Drawing.Rectangle.Empty))
            .ToList();
        // The window stays open with the hint shown, so the user can fix the selection.
        if (selected.Count == 0)
        {
            _hint.Text = "请至少勾选一条有内容的记录。";
            return;
        }

        // Setting _result before Close is what lets Pick tell a save from a cancel.
        _result = new MultiSelectResult(selected, _mergeCheck.IsChecked == true);
        Close();
    }
}
