/*
 * A WPF window for checking and renaming bound group sessions. It lists rows from the
 * DockController in an editable grid, lets the user adjust each suggested name, and applies
 * renames through the controller while keeping the old name as an alias. Reload pulls fresh rows,
 * can merge WorkBuddy suggestions into them, and wraps each row in a RowViewModel held in _rows,
 * which the grid displays. Row and batch handlers act on those view models and update them in
 * place after a rename or an AI reply. The constructor does not fill the grid; rows appear only
 * after Reload runs. RunBusyAsync and the _busy flag keep the two async actions from running at
 * the same time.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Data.Sqlite;
using selvanex.App.Docking;
using selvanex.App.Infrastructure;
using selvanex.App.Memos;

namespace selvanex.App.Windows;

/// <summary>
/// “群命名助手”：把当前已绑定的群会话逐个核对一遍命名，给出“建议新群名”，
/// 用户可微调后一键改回无边记会话名（旧名作为识别别名保留）。
///
/// 建议名来自离线规则，不读取聊天原文，也不操作微信本体（改名后请用户自己在微信里改成同名）。
///
/// AI 只在允许使用且用户预览确认后才会被调用，发送的只是清洗过的群名与提取出的关键词。
/// </summary>
public sealed class GroupBatchNamingWindow : Window
{
    private readonly DockController _controller;
    /// <summary>
    /// The grid's ItemsSource. Reload clears and refills it, so every row view model is replaced on
    /// each reload.
    /// </summary>
    private readonly ObservableCollection<RowViewModel> _rows = new();
    private readonly DataGrid _grid;
    private readonly TextBlock _status;
    private readonly TextBlock _templateText;
    private readonly Button _aiButton;
    /// <summary>
    /// Set only by RunBusyAsync, which ignores a second async action while this is true.
    /// </summary>
    private bool _busy;

    public GroupBatchNamingWindow(DockController controller)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));

        Title = "群命名助手";
        Width = 980;
        Height = 620;
        MinWidth = 760;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // FindResource throws if the "UiFontFamily" key is not found in the application resources.
        FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("UiFontFamily");

        Background = UiFactory.Brush("#F9FAFB");

        _templateText = UiFactory.Text(string.Empty, 12, "#6B7280");
        _status = UiFactory.Text(string.Empty, 12, "#374151", margin: new Thickness(0, 8, 0, 0));
        _grid = BuildGrid();
        // The button is kept in a field so BuildButtons can give it a margin and Reload can enable
        // it.
        _aiButton = UiFactory.Button(
            "AI 辅助命名…",
            OnAiClicked,
            styleKey: "SecondaryButtonStyle",
            toolTip: "默认关闭；开启后只发送清洗后的群名与关键词，发送前会让你预览确认");

        var root = new DockPanel { Margin = new Thickness(14) };

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(UiFactory.Text("按命名模板检查每个已绑定会话。建议名来自你自己保存的备忘（离线规则），不会读取聊天原文；也不会操作微信——改名后请自行在微信里改成同名。", 12, "#6B7280"));
        header.Children.Add(_templateText);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new StackPanel();
        footer.Children.Add(BuildButtons());
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        root.Children.Add(_grid);
        Content = root;
    }

    /// <summary>
    /// Rebuilds every row from the controller. When inbound holds at least one suggestion, those
    /// are merged into the rows first, and the merge's applied count and warnings go into the
    /// status text. Passing null or an empty list only refreshes.
    /// </summary>
    public void Reload(IReadOnlyList<WorkBuddyGroupNameSuggestion>? inbound = null)
    {
        var rows = _controller.BuildGroupNamingRows();
        var diagnostics = new List<string>();
        var applied = 0;
        if (inbound is { Count: > 0 })
        {
            var merged = AiBatchGroupNamingService.MergeExternalSuggestions(rows, inbound);
            rows = merged.Rows;
            applied = merged.Applied;
            diagnostics.AddRange(merged.Warnings);
        }

        _rows.Clear();
        foreach (var row in rows)
        {
            _rows.Add(new RowViewModel(row));
        }

        _templateText.Text = $"当前命名模板：{_controller.NamingTemplate.Pattern}（可在“集成设置”中修改）";
        _aiButton.IsEnabled = true;

        // Counts from the merged GroupNamingRow list rather than from the view models.
        var needNaming = rows.Count(r => r.NeedsNaming);
        var summary = $"共 {rows.Count} 个会话，其中 {needNaming} 个待规范命名。";
        if (inbound is { Count: > 0 })
        {
            summary += $" 已合并 {applied} 条 WorkBuddy 建议。";
        }

        if (diagnostics.Count > 0)
        {
            // At most five warnings are shown. With eight warnings, the first five appear, each on
            // its own line.
            summary += "\n⚠ " + string.Join("\n⚠ ", diagnostics.Take(5));
        }

        SetStatus(summary);
    }

    private DataGrid BuildGrid()
    {
        var grid = new DataGrid
        {
            ItemsSource = _rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeaderWidth = 0,
            FontSize = 12,
            BorderBrush = UiFactory.Brush("#E5E7EB"),
            Background = UiFactory.Brush("#FFFFFF")
        };

        grid.Columns.Add(TextColumn("当前群名", nameof(RowViewModel.CurrentName), width: 200, readOnly: true));
        grid.Columns.Add(TextColumn("合规状态", nameof(RowViewModel.StatusText), width: 150, readOnly: true));
        grid.Columns.Add(TextColumn("提取到的芯片/项目/客户", nameof(RowViewModel.KeywordSummary), width: 210, readOnly: true));
        grid.Columns.Add(TextColumn("建议新群名（可编辑）", nameof(RowViewModel.SuggestedName), width: 240, readOnly: false));
        grid.Columns.Add(BuildActionColumn());

        return grid;
    }

    /// <summary>
    /// Read-only columns bind one way. The single editable column binds two way with a
    /// PropertyChanged trigger, so edits are pushed to RowViewModel.SuggestedName as the text
    /// changes.
    /// </summary>
    private static DataGridTextColumn TextColumn(string header, string path, double width, bool readOnly)
    {
        var binding = new Binding(path)
        {
            Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };

        return new DataGridTextColumn
        {
            Header = header,
            Binding = binding,
            Width = new DataGridLength(width),
            IsReadOnly = readOnly
        };
    }

    /// <summary>
    /// The template builds a new button pair for each row. Each button inherits the row's
    /// RowViewModel as its DataContext, which is how the row handlers find the row they act on.
    /// </summary>
    private DataGridTemplateColumn BuildActionColumn()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        panel.AppendChild(ActionButton("应用", "在无边记里改名，原群名保留为识别别名", OnRowApplyClicked));
        panel.AppendChild(ActionButton("复制", "复制新群名到剪贴板（再去微信里手动改名）", OnRowCopyClicked));

        return new DataGridTemplateColumn
        {
            Header = "操作",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 120,
            CellTemplate = new DataTemplate { VisualTree = panel }
        };
    }

    /// <summary>
    /// AddHandler attaches onClick to every button the template creates.
    /// </summary>
    private static FrameworkElementFactory ActionButton(string text, string toolTip, RoutedEventHandler onClick)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(ContentControl.ContentProperty, text);
        button.SetValue(FrameworkElement.ToolTipProperty, toolTip);
        button.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        button.SetValue(Control.PaddingProperty, new Thickness(10, 2, 10, 2));
        button.AddHandler(Button.ClickEvent, onClick);
        return button;
    }

    private WrapPanel BuildButtons()
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Refresh calls Reload with no inbound list, so unapplied edits and merged WorkBuddy
        // suggestions in the grid are replaced.
        panel.Children.Add(UiFactory.Button("刷新", (_, _) => Reload(), "SecondaryButtonStyle", new Thickness(0, 0, 8, 6)));
        panel.Children.Add(UiFactory.Button("批量应用改名", OnBatchApplyClicked, "PrimaryButtonStyle", new Thickness(0, 0, 8, 6), "对选中行（未选则对全部有建议的行）改名，原群名保留为别名"));
        panel.Children.Add(UiFactory.Button("复制新名称", OnBatchCopyClicked, "SecondaryButtonStyle", new Thickness(0, 0, 8, 6), "复制“当前群名 → 新群名”清单，由你自己到微信里逐个改名"));
        panel.Children.Add(UiFactory.Button("加入群命名待办", OnBatchTodoClicked, "SecondaryButtonStyle", new Thickness(0, 0, 8, 6), "把待规范命名的群加入《群命名规范化待办清单》"));
        // The margin is set here because _aiButton is created in the constructor, before this
        // panel exists.
        _aiButton.Margin = new Thickness(0, 0, 8, 6);
        panel.Children.Add(_aiButton);
        panel.Children.Add(UiFactory.Button("导入 WorkBuddy 建议", OnImportInboundClicked, "SecondaryButtonStyle", new Thickness(0, 0, 8, 6), "读取交换目录里的 workbuddy_inbound.json"));
        return panel;
    }

    // ----- 行级操作 -----

    private void OnRowApplyClicked(object sender, RoutedEventArgs e)
    {
        // Returns quietly if the sender is not a templated row button bound to a RowViewModel.
        if (sender is not FrameworkElement { DataContext: RowViewModel row })
        {
            return;
        }

        var result = ApplyRename(row);
        SetStatus(result.Message);
        // The controller is told about a single-row apply as a count of 1 on success or 0 on
        // failure.
        _controller.NotifyGroupNamingApplied(result.Renamed ? 1 : 0);
    }

    private void OnRowCopyClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: RowViewModel row })
        {
            return;
        }

        // Only whitespace-trimmed text is copied. An empty or blank suggestion produces a message
        // instead.
        var suggested = row.SuggestedName.Trim();
        if (suggested.Length == 0)
        {
            SetStatus("这一行还没有建议新群名，请先填写。");
            return;
        }

        SetStatus(TryCopy(suggested)
            ? $"已复制新群名：{suggested}。请到微信里手动改成同名。"
            : "复制失败：剪贴板正被其它程序占用，请稍后再试。");
    }

    /// <summary>
    /// 把一行的建议新名称写回无边记会话（旧名保留为识别别名）。
    /// 改名成功后，行本地同步刷新为新名称与新的合规状态。
    /// </summary>
    private SessionRenameResult ApplyRename(RowViewModel vm)
    {
        // Renames one row through the controller and, on success, updates the view model in place.
        // The single-row and batch apply paths share this method.
        var suggested = vm.SuggestedName.Trim();
        if (suggested.Length == 0)
        {
            return new SessionRenameResult(false, "这一行还没有建议新群名，请先填写。");
        }

        // publishToWorkBuddy is false on both paths that call this method.
        var outcome = _controller.RenameBindingKeepingAlias(vm.Row.AppId, vm.Row.BindingId, suggested, publishToWorkBuddy: false);
        if (!outcome.Renamed)
        {
            return new SessionRenameResult(false, outcome.Message);
        }

        // The new name is checked against the current template with a fresh engine, so the row's
        // status reflects the name that was actually stored.
        var assessment = new GroupNamingRuleEngine(_controller.NamingTemplate).Evaluate(suggested);
        vm.MarkRenamed(suggested, assessment);
        // A rename can succeed and still fail the template. In that case the outcome message gets
        // the assessment summary appended as a warning.
        var note = assessment.IsCompliant ? string.Empty : $"（注意：新名称仍{assessment.Summary}）";
        return new SessionRenameResult(true, outcome.Message + note);
    }

    // ----- 批量操作 -----

    /// <summary>选中行若有，则只处理选中的；否则处理全部。</summary>
    private List<RowViewModel> TargetRows()
    {
        // With Extended selection, any selected rows restrict the target set. OfType drops
        // anything that is not a RowViewModel.
        return _grid.SelectedItems.Count > 0
            ? _grid.SelectedItems.OfType<RowViewModel>().ToList()
            : _rows.ToList();
    }

    private void OnBatchApplyClicked(object sender, RoutedEventArgs e)
    {
        // CanApply drops rows with a blank suggestion or one that matches the normalized current
        // name, ignoring case.
        var actionable = TargetRows().Where(r => r.CanApply).ToList();
        if (actionable.Count == 0)
        {
            SetStatus("没有可应用的行：需要有与当前群名不同的建议新群名。");
            return;
        }

        // The modal box is owned by this window. Any result other than OK cancels without renaming
        // anything.
        var confirm = MessageBox.Show(
            this,
            $"将在无边记里把 {actionable.Count} 个会话改为建议新群名，原群名会保留为识别别名，备忘不会丢失。\n\n" +
            "注意：这只修改无边记里的会话名，不会改动微信；请之后自己在微信里把群改成同名。\n\n" +
            "是否继续？",
            "批量应用改名",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        var renamed = 0;
        var failures = new List<string>();
        // Rows are renamed one at a time. A failure is recorded and the loop goes on. For example,
        // with 7 actionable rows of which 2 fail, the status reads 5 renamed and 2 failed.
        foreach (var row in actionable)
        {
            var result = ApplyRename(row);
            if (result.Renamed)
            {
                renamed++;
            }
            else
            {
                failures.Add($"“{row.CurrentName}”：{result.Message}");
            }
        }

        // The controller is notified once with the batch total, even when that total is zero.
        _controller.NotifyGroupNamingApplied(renamed);
        var summary = $"已改名 {renamed} 个，失败 {failures.Count} 个。";
        if (failures.Count > 0)
        {
            summary += "\n⚠ " + string.Join("\n⚠ ", failures.Take(5));
        }

        SetStatus(summary);
    }

    private void OnBatchCopyClicked(object sender, RoutedEventArgs e)
    {
        // Unlike batch apply, this uses any non-blank suggestion, including one equal to the
        // current name. Each line is "current⇥→⇥suggested", and lines are joined with
        // Environment.NewLine.
        var lines = TargetRows()
            .Where(r => r.SuggestedName.Trim().Length > 0)
            .Select(r => $"{r.CurrentName}\t→\t{r.SuggestedName.Trim()}")
            .ToList();
        if (lines.Count == 0)
        {
            SetStatus("没有可复制的建议新群名。");
            return;
        }

        var ok = TryCopy(string.Join(Environment.NewLine, lines));
        SetStatus(ok
            ? $"已复制 {lines.Count} 行“当前群名 → 新群名”清单，请到微信里手动改名。"
            : "复制失败：剪贴板正被其它程序占用，请稍后再试。");
    }

    private async void OnBatchTodoClicked(object sender, RoutedEventArgs e)
    {
        // The filter uses the underlying row's NeedsNaming flag. CurrentRowForTodo then carries
        // over any name the user edited in the grid.
        var rows = TargetRows().Where(r => r.Row.NeedsNaming).Select(r => r.CurrentRowForTodo()).ToList();
        if (rows.Count == 0)
        {
            SetStatus("所选的群都已符合命名规范，无需加入待办。");
            return;
        }

        // The controller call runs through RunBusyAsync, so the window is disabled until it ends,
        // and the listed exception types become a status message.
        await RunBusyAsync(async () =>
        {
            var result = await _controller.AddGroupNamingTodosAsync(rows);
            SetStatus(result.Message);
        });
    }

    // ----- AI 辅助命名 -----

    private async void OnAiClicked(object sender, RoutedEventArgs e)
    {
        // Stops before building a request if the controller blocks AI naming, and shows the reason
        // it gives.
        if (!_controller.CanUseAiNaming(out var blockedReason))
        {
            SetStatus(blockedReason);
            return;
        }

        // 先快照：await 之后 _rows 可能已被刷新，不能再信任提交时的行号。
        var snapshot = _rows.ToList();
        var rows = snapshot.Select(r => r.Row).ToList();

        // A null request means nothing can be sent, and preparationError explains why.
        var request = _controller.BuildAiNamingRequest(rows, out var preparationError);
        if (request is null)
        {
            SetStatus(preparationError);
            return;
        }

        // Nothing goes to the endpoint unless the user confirms the preview of this exact request.
        if (!AiSendPreviewWindow.Confirm(this, _controller.Settings.AiNamingEndpoint, request))
        {
            SetStatus("已取消，没有发送任何内容。");
            return;
        }

        await RunBusyAsync(async () =>
        {
            SetStatus("正在请求 AI，请稍候…");
            var result = await _controller.RunAiNamingAsync(rows, request);

            // On error, the offline suggestions already in the grid are left unchanged.
            if (result.Error is not null)
            {
                SetStatus($"AI 命名失败：{result.Error}（已保留离线规则的建议）");
                return;
            }

            // Results are paired by index with snapshot, because rows was built from snapshot in
            // the same order. The loop stops at the shorter of the two lists.
            for (var i = 0; i < snapshot.Count && i < result.Rows.Count; i++)
            {
                // Only rows the AI actually produced replace a row's suggestion. Other sources
                // keep the offline suggestion.
                if (result.Rows[i].Source == GroupNameSuggestionSource.Ai)
                {
                    snapshot[i].ApplySuggestion(result.Rows[i]);
                }
            }

            var summary = $"AI 已给出 {result.Applied} 条建议，请核对后再应用。";
            if (result.Warnings.Count > 0)
            {
                // At most three warnings are listed.
                summary += "\n⚠ " + string.Join("\n⚠ ", result.Warnings.Take(3));
            }

            SetStatus(summary);
        });
    }

    /// <summary>
    /// A read error or an empty suggestion list stops with a message. Otherwise the suggestions are
    /// merged through Reload, which rebuilds every row.
    /// </summary>
    private void OnImportInboundClicked(object sender, RoutedEventArgs e)
    {
        var inbound = _controller.ReadWorkBuddyInbound();
        if (inbound.Error is not null)
        {
            SetStatus($"读取 WorkBuddy 入站文件失败：{inbound.Error}");
            return;
        }

        if (inbound.GroupNames.Count == 0)
        {
            SetStatus("入站文件里没有群名建议。");
            return;
        }

        Reload(inbound.GroupNames);
    }

    // ----- 辅助 -----

    private async Task RunBusyAsync(Func<Task> action)
    {
        // A second call while one is running returns at once, without running its action and
        // without any message.
        if (_busy)
        {
            return;
        }

        _busy = true;
        // The whole window is disabled for the duration of the await. The finally block always
        // re-enables it and clears _busy.
        IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or HttpRequestException or SqliteException)
        {
            // 出错时保留已有的建议行，并把原因记录下来、显示给用户。
            WindowDiagnosticLogger.Instance.Error("群命名助手操作失败", ex);
            SetStatus($"操作失败：{ex.Message}");
        }
        finally
        {
            IsEnabled = true;
            _busy = false;
        }
    }

    private void SetStatus(string text)
    {
        _status.Text = text;
    }

    /// <summary>
    /// Returns false instead of throwing when the clipboard cannot be written, so callers can show
    /// a message.
    /// </summary>
    private static bool TryCopy(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            // 剪贴板被别的进程霸占时会抛 COMException（ExternalException）。
            WindowDiagnosticLogger.Instance.Warn($"写入剪贴板失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The result of one rename: whether the session was renamed, and the message to display.
    /// </summary>
    private readonly record struct SessionRenameResult(bool Renamed, string Message);

    /// <summary>每行的可编辑视图模型；与 <see cref="GroupNamingRow"/> 区分开（后者是不可变的纯契约）。</summary>
    private sealed class RowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the three properties that raise PropertyChanged. They start from the
        /// values of the GroupNamingRow.
        /// </summary>
        private string _currentName;
        private string _statusText;
        private string _suggestedName;

        public RowViewModel(GroupNamingRow row)
        {
            _currentName = row.CurrentName;
            _statusText = row.Assessment.Summary;
            _suggestedName = row.SuggestedName;
            Row = row;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Replaced by ApplySuggestion and MarkRenamed. KeywordSummary reads from it and has no
        /// change notification of its own.
        /// </summary>
        public GroupNamingRow Row { get; private set; }

        public string CurrentName
        {
            get => _currentName;
            private set => Set(ref _currentName, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => Set(ref _statusText, value);
        }

        public string KeywordSummary => Row.KeywordSummary;

        /// <summary>建议新群名（可编辑）。直接绑到 <see cref="DataGridTextColumn"/>，无须单独的命令按钮。</summary>
        public string SuggestedName
        {
            get => _suggestedName;
            // Null is stored as an empty string, so the Trim calls elsewhere never see null.
            set => Set(ref _suggestedName, value ?? string.Empty);
        }

        /// <summary>
        /// True only for a non-blank suggestion that differs from NormalizeName(CurrentName)
        /// ignoring case. For example, a suggestion that differs from that normalized name only in
        /// letter case is not applicable.
        /// </summary>
        public bool CanApply => SuggestedName.Trim().Length > 0
            && !string.Equals(SuggestedName.Trim(), GroupNamingRuleEngine.NormalizeName(CurrentName), StringComparison.OrdinalIgnoreCase);

        /// <summary>待办条目应记录用户最终确认的新名称，避免只收到旧名则导出值错乱。</summary>
        public GroupNamingRow CurrentRowForTodo()
        {
            // A blank edit keeps the row as it is. Otherwise the untrimmed edited name replaces
            // the suggestion, and the row's Source and Note are kept.
            return SuggestedName.Trim().Length == 0
                ? Row
                : Row.WithSuggestion(SuggestedName, Row.Source, Row.Note);
        }

        /// <summary>
        /// Takes the whole updated row from the AI result and tags its status as an AI suggestion.
        /// </summary>
        public void ApplySuggestion(GroupNamingRow updated)
        {
            Row = updated;
            SuggestedName = updated.SuggestedName;
            StatusText = $"{updated.Assessment.Summary}（AI 建议）";
        }

        public void MarkRenamed(string newName, GroupNamingAssessment assessment)
        {
            // The new name goes into CurrentName and SuggestedName of both the record and the view
            // model. The suggestion then equals the current name, so the grid shows the row as
            // already renamed.
            Row = Row with { CurrentName = newName, Assessment = assessment, SuggestedName = newName };
            CurrentName = newName;
            SuggestedName = newName;
            StatusText = assessment.IsCompliant ? "合规（已改名）" : $"{assessment.Summary}（已改名）";
        }

        /// <summary>
        /// Uses ordinal string equality and raises no event when the value is unchanged.
        /// CallerMemberName supplies the property name, so the SuggestedName setter raises
        /// "SuggestedName".
        /// </summary>
        private void Set(ref string field, string value, [CallerMemberName] string? name = null)
        {
            if (field == value)
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
