/*
 * Archives to-do cards into history, manages the history list (restore, delete, export) and sends
 * cards or archives on to the summary to-do list, HTML boards, or the secondary-edit windows for
 * to-dos and projects. Each action first flushes the card's pending edits, then calls the
 * DockController, then reloads `_todos` or `_archives` and shows a notice. Export and edit flows
 * pass through `RunExportAsync`, which shows the result message and logs failed results. The
 * archive-choice overlay shares state through `_archiveTarget`: `OnArchiveClick` sets it when the
 * overlay opens, and `CloseArchiveOverlay` clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using selvanex.App.Docking;
using selvanex.App.Infrastructure;
using selvanex.App.Localization;
using selvanex.App.Memos;

namespace selvanex.App.Windows;

/// <summary>SidebarWindow 的历史存档与导出、To-Do 二次编辑分部类。</summary>
public partial class SidebarWindow
{
    // ---------------- 存档与历史 ----------------

    private void OnArchiveClick(object sender, RoutedEventArgs e)
    {
        // TargetTodo returns the last focused card if it is still listed, otherwise the last card,
        // otherwise a newly created empty card, so the result can be empty as well as null.
        TodoItemViewModel vm = TargetTodo();
        if (vm == null || vm.IsEmpty)
        {
            ShowNotice(UiText.Get("Cs_9f7c044c926d"));
            return;
        }
        // Flushing first makes Content and HasImages reflect what was just typed before the
        // archive choice is made.
        vm.Flush();
        bool hasText = !string.IsNullOrWhiteSpace(vm.Content);
        bool hasImages = vm.HasImages;
        // Only a card with both text and images needs a choice; the card waits in _archiveTarget
        // until a choice button, the cancel button or the backdrop closes the overlay.
        if (hasText && hasImages)
        {
            _archiveTarget = vm;
            ShowNotice(UiText.Get("Cs_af9fdba177ab"));
            ArchiveChoiceOverlay.Visibility = Visibility.Visible;
            return;
        }
        // With images but no text the kind is ImagesOnly; with text but no images it is All.
        ArchiveTodo(vm, hasImages ? ArchiveContentKind.ImagesOnly : ArchiveContentKind.All);
    }

    private void OnArchiveChoiceClick(object sender, RoutedEventArgs e)
    {
        // Read before CloseArchiveOverlay, because closing the overlay nulls _archiveTarget.
        TodoItemViewModel vm = _archiveTarget;
        CloseArchiveOverlay();
        // The clicked button's Tag must be a string that parses as an ArchiveContentKind; anything
        // else drops the click without a notice.
        if (vm == null
            || sender is not FrameworkElement { Tag: string tag }
            || !Enum.TryParse(tag, out ArchiveContentKind kind))
            return;
        ArchiveTodo(vm, kind);
    }

    private void OnArchiveCancelClick(object sender, RoutedEventArgs e)
    {
        CloseArchiveOverlay();
        ShowNotice(UiText.Get("Cs_c434a208681e"));
    }

    /// <summary>
    /// A backdrop click closes the overlay without the notice that the cancel button shows.
    /// </summary>
    private void OnArchiveOverlayMouseDown(object sender, MouseButtonEventArgs e) => CloseArchiveOverlay();

    /// <summary>
    /// Marking the mouse-down handled stops it from bubbling, so a click inside the choice card is
    /// not treated as a backdrop click that closes the overlay.
    /// </summary>
    private void OnArchiveCardMouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void CloseArchiveOverlay()
    {
        ArchiveChoiceOverlay.Visibility = Visibility.Collapsed;
        _archiveTarget = null;
    }

    private void ArchiveTodo(TodoItemViewModel vm, ArchiveContentKind kind)
    {
        try
        {
            // A null result means the store archived nothing. The forced reload rebuilds the card
            // list even while a text box has focus, so the archived card disappears immediately.
            ArchivedMemo archived = _controller.Memos.ArchiveTodo(vm.Id, kind);
            ReloadTodos(force: true);
            NotifyChanged();
            ShowNotice(archived == null
                ? UiText.Get("Cs_9f7c044c926d")
                : kind == ArchiveContentKind.ImagesOnly
                    ? UiText.Get("Cs_19616d359447")
                    : UiText.Get("Cs_b2e90a1beafc"));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            // Only exceptions accepted by IsRecoverable are caught here; any other exception
            // propagates out of the click handler.
            ReportError("存档失败", ex);
        }
    }

    private void ReloadArchives()
    {
        try
        {
            // The list is rebuilt from scratch for the current scope on each call, so its order
            // follows what LoadArchives returns.
            _archives.Clear();
            foreach (ArchivedMemo m in _controller.Memos.LoadArchives(_controller.CurrentScopeKey))
                _archives.Add(new ArchiveItemViewModel(m));
            ArchiveCountText.Text = $"共 {_archives.Count} 条";
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("读取历史存档失败", ex);
        }
    }

    private void OnRestoreArchiveClick(object sender, RoutedEventArgs e)
    {
        // Each history row's DataContext is its ArchiveItemViewModel, which identifies the archive
        // the button acts on.
        if (sender is not FrameworkElement { DataContext: ArchiveItemViewModel item }) return;
        try
        {
            // The memo is restored into the current scope. A null result shows a different notice,
            // and the archive list is reloaded in both cases.
            MemoTodo restored = _controller.Memos.RestoreArchive(item.Memo.Id, _controller.CurrentScopeKey);
            if (restored == null)
                ShowNotice(UiText.Get("Cs_6b427e8e286b"));
            else
            {
                ShowNotice("历史：已恢复到备忘");
                NotifyChanged();
            }
            ReloadArchives();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("恢复存档失败", ex);
        }
    }

    private void OnDeleteArchiveClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ArchiveItemViewModel item }) return;
        try
        {
            // The archive record is removed first and its attachment files are deleted afterwards,
            // one by one.
            _controller.Memos.DeleteArchive(item.Memo.Id);
            foreach (MemoAttachment attachment in item.Memo.Attachments)
                _controller.Attachments.Delete(attachment);
            ShowNotice(UiText.Get("Cs_1efba1979cd4"));
            ReloadArchives();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("删除存档失败", ex);
        }
    }

    /// <summary>
    /// format is given All up front so the out parameter is assigned even when the sender has no
    /// string Tag; callers return without using it when the method returns false.
    /// </summary>
    private static bool TryReadFormat(object sender, out TodoExportFormat format)
    {
        format = TodoExportFormat.All;
        return sender is FrameworkElement { Tag: string tag }
            && Enum.TryParse(tag, out format);
    }

    private async void OnTodoExportClick(object sender, RoutedEventArgs e)
    {
        // Walks up from the clicked button to the card whose DataContext holds the view model.
        TodoItemViewModel vm = FindTodoViewModel(sender as DependencyObject);
        if (vm == null || !TryReadFormat(sender, out TodoExportFormat format)) return;
        vm.Flush();
        if (vm.IsEmpty)
        {
            ShowNotice("备忘为空，无法加入汇总待办。");
            return;
        }
        // The display name is read once and reused by both controller calls in the lambda.
        string name = _controller.CurrentDisplayName;
        await RunExportAsync(async () =>
        {
            // The card is always added to the summary to-do list first. Only when that succeeds
            // and the format is Html is a single-card HTML file also exported and opened. The two
            // messages are then joined with a newline, and the combined result's Success comes
            // from the HTML step; for example, a successful add followed by a failed export shows
            // both messages and logs a warning.
            ExportActionResult added = await _controller.AddToFinalTodoAsync(
                name, vm.Id, vm.Content, vm.Attachments, format, _controller.CurrentScopeKey);
            if (!added.Success || format != TodoExportFormat.Html) return added;
            ExportActionResult html = await _controller.ExportSingleAndOpenHtmlAsync(
                name, vm.Id, vm.Content, vm.Attachments);
            return new ExportActionResult(html.Success, added.Message + "\n" + html.Message);
        });
    }

    private async void OnArchiveExportClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ArchiveItemViewModel item }
            || !TryReadFormat(sender, out TodoExportFormat format)) return;
        ArchivedMemo memo = item.Memo;
        string name = _controller.CurrentDisplayName;
        await RunExportAsync(async () =>
        {
            ExportActionResult added = await _controller.AddToFinalTodoAsync(
                name, "archive:" + memo.Id, memo.Content, memo.Attachments, format, _controller.CurrentScopeKey);
            if (!added.Success || format != TodoExportFormat.Html) return added;
            ExportActionResult html = await _controller.ExportSingleAndOpenHtmlAsync(
                name, "archive:" + memo.Id, memo.Content, memo.Attachments);
            return new ExportActionResult(html.Success, added.Message + "\n" + html.Message);
        });
    }

    private async void OnExportHtmlClick(object sender, RoutedEventArgs e)
    {
        // Flushing makes IsEmpty and Content current before the cards are filtered.
        FlushAllTodos();
        string sessionName = _controller.CurrentDisplayName;

        // Exports fall back through three tiers. It uses the checked non-empty cards if there are
        // any, then all non-empty cards of this session, and finally every active memo in the
        // overview store. For example, with nothing checked and three non-empty cards, those three
        // are exported.
        List<TodoItemViewModel> selected = _todos.Where(t => t.IsSelected && !t.IsEmpty).ToList();
        if (selected.Count > 0)
        {
            var items = selected.Select(t => new ExportItem(
                t.Id, t.Content, t.Attachments, t.UpdatedAt, sessionName)).ToList();
            await RunExportAsync(
                () => _controller.ExportAndOpenMemosHtmlAsync(items, sessionName + " · 已选备忘（HTML 过滤看板）"));
            return;
        }

        List<TodoItemViewModel> current = _todos.Where(t => !t.IsEmpty).ToList();
        if (current.Count > 0)
        {
            var items = current.Select(t => new ExportItem(
                t.Id, t.Content, t.Attachments, t.UpdatedAt, sessionName)).ToList();
            await RunExportAsync(
                () => _controller.ExportAndOpenMemosHtmlAsync(items, sessionName + " · 备忘（HTML 过滤看板）"));
            return;
        }

        IReadOnlyList<CurrentMemoOverviewItem> all = _controller.OverviewStore.LoadAllActiveMemos();
        if (all.Count == 0)
        {
            ShowNotice("当前没有任何备忘可导出为 HTML。");
            return;
        }
        var allItems = all.Select(m => new ExportItem(
            m.IsTodo ? m.TodoId : "memo:" + m.ScopeKey, m.Content, m.Attachments, m.UpdatedAt, m.ObjectName)).ToList();
        await RunExportAsync(
            () => _controller.ExportAndOpenMemosHtmlAsync(allItems, "所有备忘（HTML 过滤看板）"));
    }

    private async void OnExportArchiveHtmlClick(object sender, RoutedEventArgs e)
    {
        // Works from `_archives` as last loaded by ReloadArchives, not from a new store query.
        if (_archives.Count == 0)
        {
            ShowNotice("当前会话暂无历史存档可导出。");
            return;
        }
        string sessionName = _controller.CurrentDisplayName;
        var items = _archives.Select(a => new ExportItem(
            "archive:" + a.Memo.Id, a.Memo.Content, a.Memo.Attachments, a.Memo.ArchivedAt, sessionName,
            new TodoMetadata(TodoMetadata.DefaultPriority, "", "", "", "", true))).ToList();
        await RunExportAsync(() => _controller.ExportAndOpenMemosHtmlAsync(
            items, sessionName + " · 历史存档（HTML 过滤看板）"));
    }

    private async void OnTodoEditExportClick(object sender, RoutedEventArgs e)
    {
        TodoItemViewModel vm = FindTodoViewModel(sender as DependencyObject);
        if (vm == null) return;
        vm.Flush();
        if (vm.IsEmpty)
        {
            ShowNotice("备忘为空，无法加入汇总待办。");
            return;
        }
        // A single card goes through the same secondary-edit flow as a batch of checked cards.
        await EditAndAddToTodoAsync(new[] { ToTodoSource(vm) });
    }

    private async void OnArchiveEditExportClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ArchiveItemViewModel item }) return;
        ArchivedMemo memo = item.Memo;
        // The archive keeps its own ScopeKey as the source scope.
        await EditAndAddToTodoAsync(new[]
        {
            new TodoSource(
                "archive:" + memo.Id,
                memo.Content,
                memo.Attachments,
                _controller.CurrentDisplayName,
                memo.ScopeKey)
        });
    }

    private async void OnSelectedToTodoClick(object sender, RoutedEventArgs e)
    {
        FlushAllTodos();
        var chosen = _todos.Where(t => t.IsSelected && !t.IsEmpty).ToList();
        if (chosen.Count == 0)
        {
            ShowNotice("请先勾选要转为 To-Do 的备忘（卡片下方的“勾选”）。");
            return;
        }
        // Checked cards are unchecked only inside the success callback, so a dismissed or failed
        // edit leaves the selection as it was.
        await EditAndAddToTodoAsync(chosen.Select(ToTodoSource).ToList(), () =>
        {
            chosen.ForEach(t => t.IsSelected = false);
        });
    }

    private TodoSource ToTodoSource(TodoItemViewModel vm) =>
        new(vm.Id, vm.Content, vm.Attachments, _controller.CurrentDisplayName, vm.ScopeKey);

    private async Task EditAndAddToTodoAsync(IReadOnlyList<TodoSource> sources, Action onSuccess = null)
    {
        try
        {
            // The edit window returns its result directly; a null result ends the flow without
            // running anything or showing a notice.
            TodoSecondaryEditResult result = TodoSecondaryEditWindow.Edit(this,
                sources,
                _controller.KnownSessionNames());
            if (result == null) return;
            await RunExportAsync(async () =>
            {
                ExportActionResult r = await _controller.ExecuteSecondaryEditResultAsync(result,
                    _controller.CurrentScopeKey);
                // On success the optional callback runs, and the card list is force-reloaded to
                // pick up store changes. The archive list is reloaded only while the history panel
                // is showing.
                if (r.Success)
                {
                    onSuccess?.Invoke();
                    ReloadTodos(force: true);
                    if (_panel == SidebarPanel.Archive) ReloadArchives();
                }
                return r;
            });
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("二次编辑备忘失败", ex);
        }
    }

    private async void OnTodoProjectClick(object sender, RoutedEventArgs e)
    {
        TodoItemViewModel vm = FindTodoViewModel(sender as DependencyObject);
        if (vm == null) return;
        vm.Flush();
        if (vm.IsEmpty)
        {
            ShowNotice("备忘为空，无法归入项目。");
            return;
        }
        await EditAndAddToProjectAsync(new[] { ToTodoSource(vm) });
    }

    private async void OnArchiveProjectClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ArchiveItemViewModel item }) return;
        ArchivedMemo memo = item.Memo;
        await EditAndAddToProjectAsync(new[]
        {
            new TodoSource("archive:" + memo.Id, memo.Content, memo.Attachments, _controller.CurrentDisplayName, null)
        });
    }

    private async void OnSelectedToProjectClick(object sender, RoutedEventArgs e)
    {
        FlushAllTodos();
        var chosen = _todos.Where(t => t.IsSelected && !t.IsEmpty).ToList();
        if (chosen.Count == 0)
        {
            ShowNotice("请先勾选要归入项目的备忘（卡片下方的“勾选”）。");
            return;
        }
        await EditAndAddToProjectAsync(chosen.Select(ToTodoSource).ToList(), () =>
        {
            chosen.ForEach(t => t.IsSelected = false);
        });
    }

    private async Task EditAndAddToProjectAsync(IReadOnlyList<TodoSource> sources, Action onSuccess = null)
    {
        try
        {
            // The controller builds the edit context from the sources before the project edit
            // window opens.
            ProjectEditResult edit = ProjectSecondaryEditWindow.Edit(this,
                _controller.BuildProjectEditContext(sources));
            if (edit == null) return;
            await RunExportAsync(async () =>
            {
                ExportActionResult r = await _controller.AddToProjectAsync(edit);
                // Only the success callback runs here; this path reloads neither the cards nor the
                // archives.
                if (r.Success) onSuccess?.Invoke();
                return r;
            });
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("归入项目失败", ex);
        }
    }

    private async void OnOpenProjectHubClick(object sender, RoutedEventArgs e)
    { await RunExportAsync(() => _controller.OpenProjectHubAsync()); }

    private async void OnOpenConsoleTodoClick(object sender, RoutedEventArgs e)
    { await RunExportAsync(() => _controller.OpenConsoleTodoAsync()); }

    private async void OnOpenFinalTodoClick(object sender, RoutedEventArgs e)
    { await RunExportAsync(() => _controller.OpenFinalTodoAsync(TodoExportFormat.Html)); }

    /// <summary>
    /// The controller's message is shown whether or not opening the directory succeeded.
    /// </summary>
    private void OnOpenExportsClick(object sender, RoutedEventArgs e)
    { ShowNotice(_controller.OpenExportsDirectory().Message); }

    /// <summary>
    /// Every export-style action shows its result message. A result with Success false is also
    /// logged as a warning, and recoverable exceptions are reported as export failures. Callers
    /// await this from their async void handlers, so only non-recoverable exceptions leave them.
    /// </summary>
    private async Task RunExportAsync(Func<Task<ExportActionResult>> action)
    {
        try
        {
            ExportActionResult result = await action();
            ShowNotice(result.Message);
            if (!result.Success)
                WindowDiagnosticLogger.Instance.Warn(result.Message);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("导出失败", ex);
        }
    }
}
