/*
 * Shows a modal WPF form where the user checks project fields prefilled from one or more selected
 * memos and saves them as a project record. The constructor merges the sources' attachments, joins
 * their contents and runs the extractor, and the resulting draft fills the inputs. The static Edit
 * method checks the context, shows the window as a dialog and returns `_result`. Only TrySave sets
 * `_result`: it validates the inputs and then builds the record, the export option and the source
 * updates before closing. Chip tag buttons rewrite the chip text box in place, and Esc and
 * Ctrl+Enter are handled at window level.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using selvanex.App.Memos;

namespace selvanex.App.Windows;

/// <summary>
/// 转入项目 prj 的二次编辑窗口：梳理七个项目维度并生成项目记录，
/// 同时给出原备忘「备忘对象」与「正文内容」的修改结果。
/// </summary>
public sealed class ProjectSecondaryEditWindow : Window
{
    /// <summary>
    /// Fixed width of the label column in every Row, so that all inputs start at the same
    /// horizontal position.
    /// </summary>
    private const double LabelWidth = 118;

    private readonly ProjectEditContext _context;
    private readonly ProjectStructuredDraft _draft;
    /// <summary>
    /// Attachments of all sources, deduplicated by Id. Their count drives the header notice and the
    /// HTML checkbox, and a non-zero count lets a save go through even when issue and notes are
    /// empty.
    /// </summary>
    private readonly IReadOnlyList<MemoAttachment> _attachments;

    private readonly ComboBox _sessionBox;
    private readonly ComboBox _projectBox;
    private readonly TextBox _issueBox;
    private readonly TextBox _ownerBox;
    private readonly TextBox _senderBox;
    private readonly TextBox _dateBox;
    private readonly TextBox _chipBox;
    private readonly TextBox _solutionBox;
    private readonly TextBox _formBox;
    private readonly TextBox _partnerBox;
    private readonly TextBox _notesBox;
    private readonly CheckBox _applySourceCheck;
    private readonly CheckBox _forceHtmlCheck;
    private readonly TextBlock _hint;
    /// <summary>
    /// Stays null unless TrySave completes, so closing by Esc, the cancel button or the title bar
    /// makes Edit return null.
    /// </summary>
    private ProjectEditResult? _result;

    private ProjectSecondaryEditWindow(ProjectEditContext context)
    {
        _context = context;
        IReadOnlyList<TodoSource> sources = context.Sources;
        // DistinctBy keeps the first attachment seen for each Id. For example, sources holding {a,
        // b} and {b, c} give three attachments: a, b and c.
        _attachments = sources.SelectMany(s => s.Attachments).DistinctBy(a => a.Id).ToList();
        string sourceContent = TodoDraftFactory.JoinContents(sources);
        // The extractor receives the first non-blank session name and the joined text of every
        // source. Its draft supplies the initial values of the boxes below.
        _draft = ProjectStructuredExtractor.Extract(
            FirstSessionName(sources), sourceContent, context.KnownProjects, context.Dictionary);

        // The title shows the selection count only when more than one memo is being merged.
        Title = sources.Count > 1 ? $"转入项目 prj（已选 {sources.Count} 条）" : "转入项目 prj · 七维信息梳理";
        Width = 620;
        Height = 780;
        MinWidth = 480;
        MinHeight = 520;
        Topmost = true; // 保持悬浮，避免梳理时一直被主看板盖住
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFontFamily");
        Background = UiFactory.Brush("#F9FAFB");

        // 备忘对象 / 项目使用可编辑下拉：可直接选择已有项，也可手动输入。
        List<string> sessionOptions = context.Sources.Select(s => s.SessionName)
            .Concat(context.KnownSessions ?? Array.Empty<string>())
            .Select(MemoExportRenderer.SingleLine).Where(s => s.Length > 0)
            .Distinct(StringComparer.Ordinal).ToList();
        // The box is editable, so its Text may hold a name that is not in the list. TrySave reads
        // Text rather than SelectedItem, and falls back again if the text is blank.
        _sessionBox = new ComboBox
        {
            IsEditable = true,
            ItemsSource = sessionOptions,
            Text = string.IsNullOrWhiteSpace(_draft.SourceSessionName) ? "未命名会话" : _draft.SourceSessionName,
            Padding = new Thickness(4, 2, 4, 2),
            FontSize = 12,
            ToolTip = "备忘对象（来源会话）：如发现绑错会话，可在此下拉选择或直接修改"
        };
        // The project name may be typed freely. The starting text comes from InitialProjectName.
        _projectBox = new ComboBox
        {
            IsEditable = true,
            ItemsSource = context.KnownProjects,
            Text = InitialProjectName(),
            Padding = new Thickness(4, 2, 4, 2),
            FontSize = 12,
            ToolTip = "选择已有项目，或直接输入新项目名"
        };

        _issueBox = Multiline(_draft.IssueOrTask, 64);
        _ownerBox = Field(_draft.OwnerOrStakeholders, "发送人、@提及、责任人等，多个用“、”分隔");
        _senderBox = Field(_draft.Sender, "消息发送人，已按正文自动识别，可修改");
        _dateBox = Field(_draft.MessageDate, "消息日期（yyyy-MM-dd HH:mm），已按正文自动识别，可修改");
        _chipBox = Field(_draft.ChipModel, "芯片型号，多个用“、”分隔；可点下方快捷标签");
        _solutionBox = Field(_draft.SolutionScheme, "方案标签，多个用“、”分隔");
        _formBox = Field(_draft.ProductForm, "产品形态，多个用“、”分隔");
        _partnerBox = Field(_draft.PartnerOrCustomer, "方案商 / ODM / 代理 / 终端客户");
        // The notes box is prefilled with the full joined source text rather than a draft field.
        // TrySave sends this text as the new body in the source updates.
        _notesBox = Multiline(sourceContent, 110);

        _applySourceCheck = new CheckBox
        {
            Content = "同时修改原备忘的【备忘对象】与【正文内容】",
            IsChecked = true,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 2)
        };
        // When attachments exist, this box starts checked and is disabled, so HTML output cannot
        // be turned off. It can be toggled only when there are no images.
        _forceHtmlCheck = new CheckBox
        {
            Content = "没有图片时也生成 HTML 项目档案",
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            IsChecked = _attachments.Count > 0,
            IsEnabled = _attachments.Count == 0 // 有图片时自动以 HTML 为主档案
        };

        // Red message line shared by the save validation messages and the hub-opening errors. An
        // empty string shows nothing.
        _hint = UiFactory.Text(string.Empty, 12, "#B91C1C", margin: new Thickness(0, 6, 0, 0));

        // The header and footer are docked before the scroll viewer is added, because a DockPanel
        // fills its remaining space with the last child by default.
        var root = new DockPanel { Margin = new Thickness(14) };
        root.Children.Add(Docked(BuildHeader(), Dock.Top));
        root.Children.Add(Docked(BuildFooter(), Dock.Bottom));
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = BuildForm()
        });
        Content = root;

        // The window's PreviewKeyDown runs before the focused TextBox sees the key. This lets
        // Ctrl+Enter save even inside multiline boxes that accept Return.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>以模态方式打开二次编辑窗口。</summary>
    public static ProjectEditResult? Edit(Window? owner, ProjectEditContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A context with no sources is rejected before any window is built, because the
        // constructor and TrySave both read the sources.
        if (context.Sources.Count == 0)
        {
            throw new ArgumentException("没有可归入项目的备忘。", nameof(context));
        }
        var window = new ProjectSecondaryEditWindow(context);
        // The owner is attached only when it is visible.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        // ShowDialog blocks until the window closes, so `_result` already holds whatever TrySave
        // stored when it is read.
        window.ShowDialog();
        return window._result;
    }

    private string InitialProjectName()
    {
        // Keeps the extracted name unless it equals the default placeholder and a last-used
        // project exists. For example, a default draft name with LastProject "X" gives "X", while
        // an extracted name "Y" gives "Y".
        return _draft.ProjectName != ProjectStructuredExtractor.DefaultProjectName || string.IsNullOrWhiteSpace(_context.LastProject)
            ? _draft.ProjectName
            : _context.LastProject;
    }

    private static string FirstSessionName(IReadOnlyList<TodoSource> sources)
    {
        // Returns the first session name that is not blank, or an empty string when every source's
        // name is blank.
        return sources.Select(s => s.SessionName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? string.Empty;
    }

    /// <summary>
    /// Sets the attached Dock property and returns the same element, so it can be added inline.
    /// </summary>
    private static T Docked<T>(T element, Dock dock) where T : UIElement
    {
        DockPanel.SetDock(element, dock);
        return element;
    }

    private static TextBox Field(string text, string toolTip)
    {
        return new TextBox { Text = text, ToolTip = toolTip, Padding = new Thickness(4, 2, 4, 2), FontSize = 12, BorderBrush = UiFactory.Brush("#D1D5DB") };
    }

    private static TextBox Multiline(string text, double minHeight)
    {
        return new TextBox
        {
            Text = text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = minHeight,
            Padding = new Thickness(6, 4, 6, 4),
            FontSize = 12,
            BorderBrush = UiFactory.Brush("#D1D5DB"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    private StackPanel BuildHeader()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        string source = _draft.SourceSessionName;
        panel.Children.Add(UiFactory.Text($"来源会话：{(string.IsNullOrWhiteSpace(source) ? "未命名会话" : source)}。下列七个维度已自动预填，请核对后归入项目。", 12, "#6B7280"));
        if (_attachments.Count > 0)
        {
            panel.Children.Add(UiFactory.Text(
                $"检测到 {_attachments.Count} 张图片附件，保存时将自动生成内嵌图片的 HTML 项目档案",
                12, "#1D4ED8", FontWeights.SemiBold, margin: new Thickness(0, 6, 0, 0)));
        }
        return panel;
    }

    private StackPanel BuildForm()
    {
        var form = new StackPanel();
        form.Children.Add(Row("备忘对象 (来源会话)", _sessionBox));
        form.Children.Add(Row("项目 (prj)", _projectBox));
        form.Children.Add(Row("问题 / 任务", _issueBox));
        form.Children.Add(Row("执行人 / 相关人", _ownerBox));
        form.Children.Add(Row("发送人", _senderBox));
        form.Children.Add(Row("消息日期", _dateBox));
        var chipRow = new StackPanel();
        chipRow.Children.Add(_chipBox);
        chipRow.Children.Add(BuildChipTags());
        form.Children.Add(Row("芯片型号", chipRow));
        form.Children.Add(Row("方案", _solutionBox));
        form.Children.Add(Row("产品形态", _formBox));
        form.Children.Add(Row("方案/ODM/代理/客户", _partnerBox));
        form.Children.Add(Row("补充说明 / 原始记录", _notesBox));
        form.Children.Add(Row(string.Empty, _applySourceCheck));
        form.Children.Add(Row(string.Empty, _forceHtmlCheck));
        return form;
    }

    /// <summary>
    /// Builds a two-column row with a fixed label and a star-sized input. The checkbox rows pass an
    /// empty label so they line up with the input column.
    /// </summary>
    private static Grid Row(string label, UIElement control)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = UiFactory.Text(label, 12, "#374151");
        text.Margin = new Thickness(0, 4, 8, 0);
        text.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(control, 1);
        grid.Children.Add(text);
        grid.Children.Add(control);
        return grid;
    }

    private WrapPanel BuildChipTags()
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Offers the common chips plus the dictionary's extra chips, deduplicated without regard
        // to case. The first spelling seen is kept.
        foreach (string chip in ProjectDictionary.CommonChips.Concat(_context.Dictionary.ExtraChips).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var button = new Button
            {
                Content = chip,
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                FontSize = 11,
                Padding = new Thickness(8, 1, 8, 1),
                Margin = new Thickness(0, 0, 6, 4),
                ToolTip = "点击加入或移除该芯片型号"
            };
            // Each foreach iteration has its own `chip` variable, so every button toggles the chip
            // shown on it.
            button.Click += (_, _) => ToggleChip(chip);
            panel.Children.Add(button);
        }
        return panel;
    }

    private void ToggleChip(string chip)
    {
        // Splits the current text through DistinctValues, then removes the first case-insensitive
        // match or appends the chip. The text is then rewritten with ListSeparator. For example,
        // with A and B present, clicking "b" leaves only A, and clicking "C" gives A、B、C.
        List<string> values = ProjectHubRenderer.DistinctValues([_chipBox.Text]);
        int index = values.FindIndex(c => string.Equals(c, chip, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            values.RemoveAt(index);
        }
        else
        {
            values.Add(chip);
        }
        _chipBox.Text = string.Join(ProjectStructuredExtractor.ListSeparator, values);
    }

    private StackPanel BuildFooter()
    {
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(UiFactory.Button("取消 (Esc)", (_, _) => Close(), "SecondaryButtonStyle", new Thickness(0, 4, 8, 0)));
        buttons.Children.Add(UiFactory.Button("打开项目汇总看板", (_, _) => OpenHub(), "SecondaryButtonStyle", new Thickness(0, 4, 8, 0),
            "打开 exports\\projects\\project-hub-index.html"));
        buttons.Children.Add(UiFactory.Button("保存并归入项目 prj（生成 HTML / MD / CSV）", (_, _) => TrySave(), "PrimaryButtonStyle", new Thickness(0, 4, 0, 0), "快捷键 Ctrl+Enter"));

        var footer = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        footer.Children.Add(_hint);
        footer.Children.Add(buttons);
        return footer;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            TrySave();
        }
    }

    private void OpenHub()
    {
        // The OpenHub delegate returns an error text or null. A non-null result is shown as an
        // error; a null result, or a missing delegate, clears the hint.
        _hint.Text = _context.OpenHub?.Invoke() is { } openError ? $"打开项目汇总看板失败：{openError}" : string.Empty;
    }

    private void TrySave()
    {
        // The project name is required after it is collapsed to a single line. A blank or
        // whitespace-only entry stops the save.
        string project = MemoExportRenderer.SingleLine(_projectBox.Text);
        if (project.Length == 0)
        {
            _hint.Text = "请选择或输入项目名（prj）。";
            return;
        }
        string issue = _issueBox.Text.Trim();
        string notes = _notesBox.Text.Trim();
        // A save needs at least one of these: an issue, notes or an attachment. Owner, chip and
        // the other fields stay optional.
        if (issue.Length == 0 && notes.Length == 0 && _attachments.Count == 0)
        {
            _hint.Text = "问题/任务与补充说明不能同时为空。";
            return;
        }

        string sessionName = MemoExportRenderer.SingleLine(_sessionBox.Text);
        // A blank session box falls back to the draft's session name, and then to "未命名会话", so the
        // record never carries an empty session.
        if (sessionName.Length == 0)
        {
            sessionName = string.IsNullOrWhiteSpace(_draft.SourceSessionName) ? "未命名会话" : _draft.SourceSessionName;
        }
        string senderValue = MemoExportRenderer.SingleLine(_senderBox.Text);
        string dateValue = MemoExportRenderer.SingleLine(_dateBox.Text);
        // The id is built from the ids of all selected sources. Project, session, sender and date
        // are single-lined, while owner, chip, solution, form and partner are passed as typed.
        var record = new ProjectStructuredRecord(
            $"prj:{TodoDraftFactory.StableId(_context.Sources.Select(s => s.Id))}",
            project,
            issue,
            _ownerBox.Text,
            _chipBox.Text,
            _solutionBox.Text,
            _formBox.Text,
            _partnerBox.Text,
            sessionName,
            senderValue,
            dateValue,
            notes,
            _attachments,
            DateTimeOffset.UtcNow);
        // The updates are always built from the edited session name and notes. The apply flag
        // travels beside them in the result, so the caller decides whether to use them.
        IReadOnlyList<TodoSourceUpdate> updates = TodoDraftFactory.BuildSourceUpdates(_context.Sources, false, sessionName, notes, null);
        _result = new ProjectEditResult(record,
            new ProjectExportFormatOptions(_forceHtmlCheck.IsChecked == true), _applySourceCheck.IsChecked == true, updates);
        // `_result` is assigned before Close, so Edit returns it once ShowDialog ends.
        Close();
    }
}
