using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using selvanex.App.Association;
using selvanex.App.Memos;

namespace selvanex.App.Windows;

/// <summary>
/// Callers never construct this window directly; the constructor is private and Edit is the entry
/// point.
/// </summary>
public sealed class TodoSecondaryEditWindow : Window
{
    private readonly IReadOnlyList<TodoSource> _sources;
    /// <summary>
    /// Session names built once and shared by the top session combo and every per-row session
    /// combo.
    /// </summary>
    private readonly IReadOnlyList<string> _knownSessions;
    /// <summary>
    /// True when more than one source was passed; it never changes. It decides whether the mode
    /// radios and the apply-to-all buttons are placed in the layout, and which mode is shown first.
    /// </summary>
    private readonly bool _isMulti;

    /// <summary>
    /// Holds the current editor cards; RebuildEditors clears and refills it on every mode change.
    /// </summary>
    private readonly StackPanel _editorHost = new();
    /// <summary>
    /// One entry per source while batch mode is shown, in the same order as _sources; empty while
    /// the merged editor is shown.
    /// </summary>
    private readonly List<BatchRowControls> _batchRows = [];
    /// <summary>
    /// Per-row values that outlive the row controls, indexed like _sources. The constructor seeds
    /// it and CaptureCurrentEditorState refreshes it.
    /// </summary>
    private List<BatchRowState> _savedBatchStates = [];

    private readonly RadioButton _mergeRadio;
    private readonly RadioButton _batchRadio;
    private readonly ComboBox _sessionBox;
    private readonly TextBox _senderBox;
    private readonly TextBox _dateBox;
    private readonly TextBox _assigneeBox;
    private readonly ComboBox _priorityBox;
    private readonly ComboBox _categoryBox;
    private readonly Button _applySessionToAllButton;
    private readonly Button _applyMetaToAllButton;
    private readonly CheckBox _applySourceCheck;
    private readonly CheckBox _markdownCheck;
    private readonly CheckBox _htmlCheck;
    private readonly CheckBox _textCheck;
    private readonly CheckBox _openHtmlCheck;
    private readonly TextBlock _hint;
    /// <summary>
    /// Non-null only while the merged editor is on screen.
    /// </summary>
    private TextBox? _mergedBox;
    /// <summary>
    /// Stays null until the merged editor is first torn down. After that it takes precedence over
    /// joining the row contents when the merged editor is rebuilt.
    /// </summary>
    private string? _savedMergedText;
    /// <summary>
    /// Set only by a successful TrySave and returned by Edit.
    /// </summary>
    private TodoSecondaryEditResult? _result;

    private TodoSecondaryEditWindow(IReadOnlyList<TodoSource> sources, IReadOnlyList<string>? knownSessions)
    {
        _sources = sources;
        _isMulti = sources.Count > 1;
        _knownSessions = BuildSessionOptions(sources, knownSessions);
        Title = _isMulti
            ? $"二次编辑备忘与导出选项（已选 {sources.Count} 条）"
            : "二次编辑备忘与导出选项（可修改备忘对象与各项内容）";
        Width = 660;
        // The window is taller in multi mode to leave room for the per-row cards.
        Height = _isMulti ? 760 : 680;
        MinWidth = 540;
        MinHeight = 520;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // FindResource throws if the UiFontFamily resource key cannot be found.
        FontFamily = (FontFamily)Application.Current.FindResource("UiFontFamily");
        Background = UiFactory.Brush("#F9FAFB");

        _mergeRadio = new RadioButton
        {
            Content = "合并为一条汇总待办并二次编辑",
            IsChecked = !_isMulti,
            GroupName = "mode",
            FontSize = 12,
            Margin = new Thickness(0, 0, 14, 0)
        };
        _batchRadio = new RadioButton
        {
            Content = "逐条二次编辑（每条独立修改备忘对象与各选项）",
            IsChecked = _isMulti,
            GroupName = "mode",
            FontSize = 12
        };
        // The handlers are attached only after IsChecked was set in the initializers above.
        // Construction therefore never triggers RebuildEditors before the buttons and layout it
        // touches exist.
        _mergeRadio.Checked += (_, _) => RebuildEditors(merge: true);
        _batchRadio.Checked += (_, _) => RebuildEditors(merge: false);

        // Sender and date are prefilled from the joined text of all sources, not from any single
        // memo.
        var prefill = TodoDraftFactory.Prefill(TodoDraftFactory.JoinContents(sources));
        var dominant = TodoDraftFactory.DominantSession(sources);
        _sessionBox = EditableCombo(_knownSessions, dominant, 230,
            "备忘对象（所属会话）：可从下拉选择已有会话，或直接输入新会话名称修正出错的备忘对象");
        _priorityBox = new ComboBox { ItemsSource = TodoMetadata.Priorities, SelectedItem = TodoMetadata.DefaultPriority, Width = 86 };
        // Indexing element 0 requires CategorySuggestions to be non-empty.
        _categoryBox = EditableCombo(TodoMetadata.CategorySuggestions,
            TodoMetadata.CategorySuggestions[0], 150, "分类标签，可下拉选择或直接输入");
        _assigneeBox = Field(string.Empty, 150, "负责跟进的人，可留空");
        _senderBox = Field(prefill.Sender, 210, "消息发送人，已按正文自动识别，可二次编辑修改");
        _dateBox = Field(prefill.MessageDate, 160, "消息日期，格式 yyyy-MM-dd HH:mm；写成 10:21 / 昨天 09:15 等也会自动补全为完整日期");

        _applySessionToAllButton = UiFactory.Button("应用对象到全部条目",
            (_, _) => ApplyTopSessionToAllBatchRows(), "SecondaryButtonStyle",
            new Thickness(8, 0, 0, 0), "把上方选择的【备忘对象】一键填入下方所有逐条编辑卡片");
        _applyMetaToAllButton = UiFactory.Button("应用优先级/分类/跟进人到全部",
            (_, _) => ApplyTopMetaToAllBatchRows(), "SecondaryButtonStyle",
            new Thickness(8, 0, 0, 0), "把上方选择的优先级、分类标签、跟进人一键填入下方所有逐条编辑卡片");

        _applySourceCheck = Check("同时修改原备忘的【备忘对象】与【正文内容】（直接修复绑错的备忘对象）", true,
            "勾选后，保存或导出时会把修改后的备忘对象（所属会话）和正文同步写回本地数据库");

        _markdownCheck = Check("MD（含控制台同步）", true, "生成 todo-list.md，并同步 console_todo.md / todo.json 及你配置的控制台待办文件");
        _htmlCheck = Check("HTML（带日期周期与多选过滤看板）", true, "生成可按日期周期、日期、发送人、会话、优先级多选筛选的 HTML 看板");
        _textCheck = Check("TXT", false, "同时生成纯文本汇总");
        _openHtmlCheck = Check("导出后立即打开 HTML", true, "完成导出后直接用系统默认浏览器打开 HTML 看板");
        _hint = UiFactory.Text(string.Empty, 12, "#B91C1C", null, true, new Thickness(0, 4, 0, 4));

        // Must run before RebuildEditors at the end of the constructor, so the first batch render
        // starts from the values in the sources.
        _savedBatchStates = BuildInitialBatchStates(sources);

        var root = new DockPanel { Margin = new Thickness(14) };
        // DockPanel docks children in the order they are added. Because the footer is added before
        // the meta panel, the footer sits lowest and the meta panel sits above it. The scroll
        // viewer, added last, fills the remaining space.
        root.Children.Add(Docked(BuildHeader(), Dock.Top));
        root.Children.Add(Docked(BuildFooter(), Dock.Bottom));
        root.Children.Add(Docked(BuildMetaPanel(), Dock.Bottom));
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _editorHost
        });
        Content = root;

        // A single source always starts in merged mode; several sources start in batch mode.
        RebuildEditors(merge: !_isMulti);
        // PreviewKeyDown is the tunnelling event, so Esc and Ctrl+Enter are seen before a
        // multiline TextBox with AcceptsReturn can treat Enter as a new line.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// Blocks until the dialog closes. It returns null when the user cancels or closes the window,
    /// and a result after a successful save or export.
    /// </summary>
    public static TodoSecondaryEditResult? Edit(
        Window? owner,
        IReadOnlyList<TodoSource> sources,
        IReadOnlyList<string>? knownSessions = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        if (sources.Count == 0)
        {
            throw new ArgumentException("没有可编辑的备忘。", nameof(sources));
        }

        var window = new TodoSecondaryEditWindow(sources, knownSessions);
        // The owner is attached only when it is visible. WPF refuses to use a window that has
        // never been shown as an Owner.
        if (owner is { IsVisible: true })
        {
            window.Owner = owner;
        }

        window.ShowDialog();
        return window._result;
    }

    /// <summary>
    /// Builds a list with no duplicates under ordinal comparison. Session names from the sources
    /// come first in source order, then the known sessions, then 未绑定会话 if it is still absent. Names
    /// that are empty after SingleLine are skipped. For example, sources "A", "A", "" with known
    /// ["B", "A"] give ["A", "B", 未绑定会话].
    /// </summary>
    private static IReadOnlyList<string> BuildSessionOptions(
        IReadOnlyList<TodoSource> sources,
        IReadOnlyList<string>? knownSessions)
    {
        var result = new List<string>();
        foreach (var source in sources)
        {
            var name = MemoExportRenderer.SingleLine(source.SessionName);
            if (name.Length > 0 && !result.Contains(name, StringComparer.Ordinal))
            {
                result.Add(name);
            }
        }

        if (knownSessions is not null)
        {
            foreach (var known in knownSessions)
            {
                var name = MemoExportRenderer.SingleLine(known);
                if (name.Length > 0 && !result.Contains(name, StringComparer.Ordinal))
                {
                    result.Add(name);
                }
            }
        }

        if (!result.Contains("未绑定会话", StringComparer.Ordinal))
        {
            result.Add("未绑定会话");
        }

        return result;
    }

    /// <summary>
    /// Each source is prefilled from its own content, unlike the top fields, which use the joined
    /// text. An empty session becomes 未命名会话, and null content becomes an empty string. Priority,
    /// category and assignee start at their defaults.
    /// </summary>
    private static List<BatchRowState> BuildInitialBatchStates(IReadOnlyList<TodoSource> sources)
    {
        var states = new List<BatchRowState>(sources.Count);
        foreach (var source in sources)
        {
            var meta = TodoDraftFactory.Prefill(source.Content);
            var session = MemoExportRenderer.SingleLine(source.SessionName);
            states.Add(new BatchRowState(
                session.Length == 0 ? "未命名会话" : session,
                TodoMetadata.DefaultPriority,
                TodoMetadata.CategorySuggestions[0],
                string.Empty,
                meta.Sender,
                meta.MessageDate,
                source.Content ?? string.Empty));
        }

        return states;
    }

    /// <summary>
    /// Sets the attached Dock property and returns the element, so it can be added inline.
    /// </summary>
    private static T Docked<T>(T element, Dock dock) where T : UIElement
    {
        DockPanel.SetDock(element, dock);
        return element;
    }

    private static TextBox Field(string text, double width, string toolTip) => new()
    {
        Text = text,
        Width = width,
        ToolTip = toolTip,
        Padding = new Thickness(4, 2, 4, 2),
        FontSize = 12,
        BorderBrush = UiFactory.Brush("#D1D5DB"),
        HorizontalAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// IsEditable lets the user type a value that is not in the list; Text supplies the starting
    /// value.
    /// </summary>
    private static ComboBox EditableCombo(IReadOnlyList<string> items, string text, double width, string toolTip) => new()
    {
        ItemsSource = items,
        IsEditable = true,
        Text = text,
        Width = width,
        ToolTip = toolTip,
        Padding = new Thickness(4, 2, 4, 2),
        FontSize = 12,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    private static CheckBox Check(string text, bool isChecked, string toolTip) => new()
    {
        Content = text,
        IsChecked = isChecked,
        ToolTip = toolTip,
        FontSize = 12,
        Margin = new Thickness(0, 0, 12, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The mode radios are added only for multiple sources, with the batch option placed first.
    /// </summary>
    private StackPanel BuildHeader()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(UiFactory.Text(
            _isMulti
                ? "可逐条独立修改每条备忘的【备忘对象（所属会话）】、【发送人】、【消息日期】、【优先级】、【分类】、【跟进人】与【正文】，也可合并为一条。"
                : "可在此修正出错的【备忘对象（所属会话）】，并对【发送人】、【消息日期】、【优先级】、【分类标签】、【跟进人】与【正文】进行二次编辑。",
            12, "#4B5563", margin: new Thickness(0, 0, 0, 6)));

        if (_isMulti)
        {
            var modeRow = new StackPanel { Orientation = Orientation.Horizontal };
            modeRow.Children.Add(_batchRadio);
            modeRow.Children.Add(_mergeRadio);
            panel.Children.Add(modeRow);
        }

        return panel;
    }

    /// <summary>
    /// Builds the shared top fields. The apply-to-all buttons are placed in the layout only in
    /// multi mode, so in single mode RebuildEditors changing their Visibility has no visible
    /// effect.
    /// </summary>
    private Border BuildMetaPanel()
    {
        var panel = new StackPanel();

        var sessionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 6)
        };
        sessionRow.Children.Add(UiFactory.Labeled("备忘对象", _sessionBox, 64));
        if (_isMulti)
        {
            sessionRow.Children.Add(_applySessionToAllButton);
        }

        panel.Children.Add(sessionRow);

        var metaRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 4)
        };
        metaRow.Children.Add(UiFactory.Labeled("优先级", _priorityBox, 52));
        metaRow.Children.Add(Spacer());
        metaRow.Children.Add(UiFactory.Labeled("分类标签", _categoryBox, 60));
        if (_isMulti)
        {
            metaRow.Children.Add(_applyMetaToAllButton);
        }

        panel.Children.Add(metaRow);

        panel.Children.Add(UiFactory.Row(
            UiFactory.Labeled("跟进人", _assigneeBox, 52), Spacer(),
            UiFactory.Labeled("消息日期", _dateBox, 60)));
        panel.Children.Add(UiFactory.Labeled("发送人", _senderBox, 52));

        var applyRow = new StackPanel { Margin = new Thickness(0, 2, 0, 6) };
        applyRow.Children.Add(_applySourceCheck);
        panel.Children.Add(applyRow);

        var formats = new WrapPanel { Orientation = Orientation.Horizontal };
        formats.Children.Add(UiFactory.Text("输出格式", 12, "#374151", null, false, new Thickness(0, 2, 8, 0)));
        formats.Children.Add(_markdownCheck);
        formats.Children.Add(_htmlCheck);
        formats.Children.Add(_textCheck);
        formats.Children.Add(_openHtmlCheck);
        panel.Children.Add(formats);

        return UiFactory.Card(panel, "#FFFFFF", "#E5E7EB");
    }

    private static FrameworkElement Spacer() => new Border { Width = 14 };

    /// <summary>
    /// Each action button routes through TrySave with its own action. Cancel just closes, so Edit
    /// returns null.
    /// </summary>
    private StackPanel BuildFooter()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(_hint);

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(UiFactory.Button("取消 (Esc)", (_, _) => Close(), "SecondaryButtonStyle", new Thickness(0, 2, 6, 0)));
        buttons.Children.Add(UiFactory.Button("仅保存原备忘修改", (_, _) => TrySave(TodoSecondaryEditAction.SaveSourceOnly),
            "SecondaryButtonStyle", new Thickness(0, 2, 6, 0), "仅将修改后的【备忘对象】与【正文内容】写回数据库，不导出文件"));
        buttons.Children.Add(UiFactory.Button("二次编辑并直接导出HTML", (_, _) => TrySave(TodoSecondaryEditAction.ExportHtmlOnly),
            "SecondaryButtonStyle", new Thickness(0, 2, 6, 0), "按上述修改后的备忘对象与各选项直接导出 HTML 过滤看板并在浏览器打开"));
        buttons.Children.Add(UiFactory.Button("保存并加入 To-Do / 导出 (Ctrl+Enter)", (_, _) => TrySave(TodoSecondaryEditAction.SaveToFinalTodo),
            "PrimaryButtonStyle", new Thickness(0, 2, 0, 0), "保存原备忘修改（若勾选）并按所选格式加入汇总 To-Do List"));
        panel.Children.Add(buttons);
        return panel;
    }

    private static TextBox MultilineBox(string text, double minHeight) => new()
    {
        Text = text,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = minHeight,
        Padding = new Thickness(6, 4, 6, 4),
        FontSize = 13,
        BorderBrush = UiFactory.Brush("#D1D5DB"),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    /// <summary>
    /// The current editor is captured before it is cleared, so nothing typed into it is lost on a
    /// mode switch.
    /// </summary>
    private void RebuildEditors(bool merge)
    {
        CaptureCurrentEditorState();
        _editorHost.Children.Clear();
        _batchRows.Clear();
        _mergedBox = null;

        if (!_isMulti || merge)
        {
            // The merged text is chosen in this order: the saved merged text, else the trimmed
            // non-empty row contents joined by newlines, else JoinContents of the sources. For
            // example, rows "  a ", "" and "b" give "a\nb". Once merged text has been saved, later
            // edits to the rows are not pulled back into the merged editor.
            var text = _savedMergedText ?? string.Join("\n",
                _savedBatchStates.Select(s => s.Content.Trim()).Where(t => t.Length > 0));
            if (string.IsNullOrWhiteSpace(text))
            {
                text = TodoDraftFactory.JoinContents(_sources);
            }

            _mergedBox = MultilineBox(text, 180);
            var panel = new StackPanel();
            panel.Children.Add(UiFactory.Text("备忘 / 待办正文（可直接修改）：", 12, "#374151", margin: new Thickness(0, 0, 0, 4)));
            panel.Children.Add(_mergedBox);
            _editorHost.Children.Add(UiFactory.Card(panel, "#FFFFFF", "#E5E7EB"));

            // The top sender and date boxes are editable only in merged mode; in batch mode each
            // card has its own.
            SetIdentityFieldsEnabled(true);
            _applySessionToAllButton.Visibility = Visibility.Collapsed;
            _applyMetaToAllButton.Visibility = Visibility.Collapsed;
            return;
        }

        for (var i = 0; i < _sources.Count; i++)
        {
            // Falls back to a fresh state built from the source when fewer states are saved than
            // there are sources.
            var state = i < _savedBatchStates.Count
                ? _savedBatchStates[i]
                : BuildInitialBatchStates([_sources[i]])[0];

            var sessionBox = EditableCombo(_knownSessions, state.SessionName, 190,
                "该条备忘所属的【备忘对象（会话名称）】，可下拉选择或直接输入修改");
            var priorityBox = new ComboBox
            {
                ItemsSource = TodoMetadata.Priorities,
                SelectedItem = TodoMetadata.NormalizePriority(state.Priority),
                Width = 72
            };
            var categoryBox = EditableCombo(TodoMetadata.CategorySuggestions, state.CategoryTag, 120,
                "该条备忘的分类标签");
            var assigneeBox = Field(state.Assignee, 110, "该条备忘的跟进人");
            var senderBox = Field(state.Sender, 140, "该条备忘的发送人");
            var dateBox = Field(state.MessageDate, 145, "该条备忘的消息日期（yyyy-MM-dd HH:mm）");
            var contentBox = MultilineBox(state.Content, 64);

            _batchRows.Add(new BatchRowControls
            {
                SessionBox = sessionBox,
                PriorityBox = priorityBox,
                CategoryBox = categoryBox,
                AssigneeBox = assigneeBox,
                SenderBox = senderBox,
                DateBox = dateBox,
                ContentBox = contentBox
            });

            var card = new StackPanel();
            // The card title shows the original session name from the source, not the edited one.
            card.Children.Add(UiFactory.Text($"第 {i + 1} 条（原备忘对象：{_sources[i].SessionName}）", 11, "#2563EB",
                weight: FontWeights.SemiBold, margin: new Thickness(0, 0, 0, 4)));

            var identityRow = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 2)
            };
            identityRow.Children.Add(UiFactory.Labeled("备忘对象", sessionBox, 56));
            identityRow.Children.Add(new Border { Width = 10 });
            identityRow.Children.Add(UiFactory.Labeled("优先级", priorityBox, 44));
            identityRow.Children.Add(new Border { Width = 10 });
            identityRow.Children.Add(UiFactory.Labeled("分类", categoryBox, 36));
            card.Children.Add(identityRow);

            var messageRow = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 4)
            };
            messageRow.Children.Add(UiFactory.Labeled("发送人", senderBox, 56));
            messageRow.Children.Add(new Border { Width = 10 });
            messageRow.Children.Add(UiFactory.Labeled("消息日期", dateBox, 56));
            messageRow.Children.Add(new Border { Width = 10 });
            messageRow.Children.Add(UiFactory.Labeled("跟进人", assigneeBox, 44));
            card.Children.Add(messageRow);

            card.Children.Add(contentBox);

            _editorHost.Children.Add(UiFactory.Card(card, "#FFFFFF", "#E5E7EB"));
        }

        SetIdentityFieldsEnabled(false);
        _applySessionToAllButton.Visibility = Visibility.Visible;
        _applyMetaToAllButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Merged text is captured whenever the merged editor exists. Rows are captured only when a
    /// complete batch editor is built, which means one row per source. In merged mode _batchRows is
    /// empty, so the saved row states stay as they were.
    /// </summary>
    private void CaptureCurrentEditorState()
    {
        if (_mergedBox is not null)
        {
            _savedMergedText = _mergedBox.Text;
        }

        if (_batchRows.Count == _sources.Count)
        {
            _savedBatchStates = _batchRows.Select(r => r.Capture()).ToList();
        }
    }

    /// <summary>
    /// An empty or whitespace-only top session is ignored without a hint.
    /// </summary>
    private void ApplyTopSessionToAllBatchRows()
    {
        var session = _sessionBox.Text.Trim();
        if (session.Length == 0)
        {
            return;
        }

        foreach (var row in _batchRows)
        {
            row.SessionBox.Text = session;
        }

        _hint.Text = $"已将备忘对象“{session}”应用到全部 {_batchRows.Count} 条备忘。";
    }

    /// <summary>
    /// Priority and category always overwrite every row, even when the category is empty. The
    /// assignee is copied only when it is non-empty, so existing per-row assignees are not cleared.
    /// </summary>
    private void ApplyTopMetaToAllBatchRows()
    {
        var priority = _priorityBox.SelectedItem as string ?? TodoMetadata.DefaultPriority;
        var category = _categoryBox.Text.Trim();
        var assignee = _assigneeBox.Text.Trim();

        foreach (var row in _batchRows)
        {
            row.PriorityBox.SelectedItem = priority;
            row.CategoryBox.Text = category;
            if (assignee.Length > 0)
            {
                row.AssigneeBox.Text = assignee;
            }
        }

        _hint.Text = "已将上方优先级 / 分类标签 / 跟进人应用到全部条目。";
    }

    /// <summary>
    /// Only sender and date are toggled; priority, category and assignee stay editable in both
    /// modes.
    /// </summary>
    private void SetIdentityFieldsEnabled(bool enabled)
    {
        _senderBox.IsEnabled = enabled;
        _dateBox.IsEnabled = enabled;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        // Requires exactly the Control modifier, so Ctrl+Shift+Enter does nothing here.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            TrySave(TodoSecondaryEditAction.SaveToFinalTodo);
        }
    }

    /// <summary>
    /// ExportHtmlOnly always adds HTML. SaveToFinalTodo needs at least one format checked.
    /// SaveSourceOnly is allowed with none checked.
    /// </summary>
    private void TrySave(TodoSecondaryEditAction action)
    {
        var format = ReadFormat();
        if (action == TodoSecondaryEditAction.ExportHtmlOnly)
        {
            format |= TodoExportFormat.Html;
        }
        else if (action == TodoSecondaryEditAction.SaveToFinalTodo && format == TodoExportFormat.None)
        {
            _hint.Text = "请至少选择一种输出格式。";
            return;
        }

        var overrideMeta = ReadTopMetadata();
        var overrideSession = _sessionBox.Text.Trim();
        // Batch mode is decided by the radio at save time, not by which editor was last built.
        var useBatch = _isMulti && _batchRadio.IsChecked == true;

        List<TodoBatchItemInput>? batchInputs = null;
        IReadOnlyList<FinalTodoDraft> drafts;
        if (useBatch)
        {
            // Each row's date is normalized against the current time unless it is empty, and its
            // metadata goes through Normalized. The top metadata is passed separately to
            // BuildBatchDetailed as overrideMeta.
            batchInputs = _batchRows.Select(r =>
            {
                var dateText = r.DateBox.Text.Trim();
                var normalizedDate = dateText.Length == 0
                    ? string.Empty
                    : StructuredChatMessageExtractor.NormalizeToFullDateTime(dateText, DateTime.Now);
                var meta = new TodoMetadata(
                        r.PriorityBox.SelectedItem as string ?? TodoMetadata.DefaultPriority,
                        r.SenderBox.Text.Trim(),
                        normalizedDate,
                        r.AssigneeBox.Text.Trim(),
                        r.CategoryBox.Text.Trim())
                    .Normalized();
                return new TodoBatchItemInput(r.ContentBox.Text, r.SessionBox.Text.Trim(), meta);
            }).ToList();

            drafts = TodoDraftFactory.BuildBatchDetailed(_sources, batchInputs, overrideMeta);
        }
        else
        {
            // In merged mode a single draft is built from the merged text and the top session.
            drafts = [TodoDraftFactory.BuildMerged(_sources, _mergedBox?.Text ?? string.Empty, overrideMeta, overrideSession)];
        }

        // Saving is refused only when every draft has blank content and no attachments; one
        // non-empty draft is enough.
        if (drafts.All(d => string.IsNullOrWhiteSpace(d.Content) && d.Attachments.Count == 0))
        {
            _hint.Text = "备忘内容不能为空。";
            return;
        }

        var updates = TodoDraftFactory.BuildSourceUpdates(_sources, useBatch, overrideSession,
            _mergedBox?.Text ?? string.Empty, batchInputs);
        // SaveSourceOnly always writes back to the source, whatever the checkbox says.
        var applySource = action == TodoSecondaryEditAction.SaveSourceOnly
            || _applySourceCheck.IsChecked == true;
        // ExportHtmlOnly always opens the HTML, whatever the checkbox says.
        var openHtml = action == TodoSecondaryEditAction.ExportHtmlOnly || _openHtmlCheck.IsChecked == true;

        // A format of None can only reach this point for SaveSourceOnly, and it is stored as Html.
        // For example, ExportHtmlOnly with MD checked gives Markdown|Html, while SaveSourceOnly
        // with nothing checked gives Html.
        _result = new TodoSecondaryEditResult(
            drafts,
            format == TodoExportFormat.None ? TodoExportFormat.Html : format,
            action,
            applySource,
            openHtml,
            updates);
        Close();
    }

    /// <summary>
    /// Combines the checked boxes into flags. The open-HTML checkbox is not a format and is read in
    /// TrySave.
    /// </summary>
    private TodoExportFormat ReadFormat()
    {
        var format = TodoExportFormat.None;
        if (_markdownCheck.IsChecked == true)
        {
            format |= TodoExportFormat.Markdown;
        }

        if (_htmlCheck.IsChecked == true)
        {
            format |= TodoExportFormat.Html;
        }

        if (_textCheck.IsChecked == true)
        {
            format |= TodoExportFormat.Text;
        }

        return format;
    }

    /// <summary>
    /// The sender, assignee and category texts are passed untrimmed and left to Normalized. A
    /// non-empty date is converted against the current time.
    /// </summary>
    private TodoMetadata ReadTopMetadata()
    {
        var dateText = _dateBox.Text.Trim();
        return new TodoMetadata(
                _priorityBox.SelectedItem as string ?? TodoMetadata.DefaultPriority,
                _senderBox.Text,
                dateText.Length == 0
                    ? string.Empty
                    : StructuredChatMessageExtractor.NormalizeToFullDateTime(dateText, DateTime.Now),
                _assigneeBox.Text,
                _categoryBox.Text)
            .Normalized();
    }

    /// <summary>
    /// A snapshot of one row's values that survives its controls being rebuilt. MessageDate is kept
    /// as typed; it is normalized only in TrySave.
    /// </summary>
    private sealed record BatchRowState(
        string SessionName,
        string Priority,
        string CategoryTag,
        string Assignee,
        string Sender,
        string MessageDate,
        string Content);

    /// <summary>
    /// The controls of one batch card, kept in the same order as _sources.
    /// </summary>
    private sealed class BatchRowControls
    {
        public required ComboBox SessionBox { get; init; }
        public required ComboBox PriorityBox { get; init; }
        public required ComboBox CategoryBox { get; init; }
        public required TextBox AssigneeBox { get; init; }
        public required TextBox SenderBox { get; init; }
        public required TextBox DateBox { get; init; }
        public required TextBox ContentBox { get; init; }

        /// <summary>
        /// Every field is trimmed except the content, which keeps its whitespace. A missing
        /// priority selection falls back to the default.
        /// </summary>
        public BatchRowState Capture() => new(
            SessionBox.Text.Trim(),
            PriorityBox.SelectedItem as string ?? TodoMetadata.DefaultPriority,
            CategoryBox.Text.Trim(),
            AssigneeBox.Text.Trim(),
            SenderBox.Text.Trim(),
            DateBox.Text.Trim(),
            ContentBox.Text);
    }
}
