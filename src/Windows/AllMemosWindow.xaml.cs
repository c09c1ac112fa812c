using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using selvanex.App.Docking;
using selvanex.App.Infrastructure;
using selvanex.App.Localization;
using selvanex.App.Memos;

namespace selvanex.App.Windows;

/// <summary>「所有备忘」窗口：以表格汇总全局（所有对象 / 会话）活跃备忘，可过滤、复制或跳转。</summary>
public partial class AllMemosWindow : Window
{
    private readonly DockController _controller;
    /// <summary>
    /// Holds every loaded row whether or not the search filter hides it; the summary's total count
    /// is taken from here.
    /// </summary>
    private readonly ObservableCollection<AllMemoRow> _rows = new();
    /// <summary>
    /// Filtered view over _rows that the grid binds to; VisibleRows enumerates it, so batch actions
    /// only reach rows that pass the current filter.
    /// </summary>
    private readonly ICollectionView _view;

    public AllMemosWindow(DockController controller)
    {
        InitializeComponent();
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _view = CollectionViewSource.GetDefaultView(_rows);
        // The filter is attached before the view is bound and loaded, so the first Reload already
        // shows filtered rows.
        _view.Filter = FilterRow;
        MemoGrid.ItemsSource = _view;
        Reload();
    }

    public void Reload()
    {
        try
        {
            // Items are loaded before any row is cleared, so a failed load leaves the previous
            // rows in place.
            var items = _controller.OverviewStore.LoadAllActiveMemos();
            // Checked rows are captured before clearing so their check state survives the rebuild
            // through AllMemoSelection.Restore.
            var previouslySelected = AllMemoSelection.CaptureKeys(_rows);
            _rows.Clear();
            for (var i = 0; i < items.Count; i++)
            {
                // Row numbers are 1-based in load order; for example, the third item becomes row
                // 3.
                _rows.Add(new AllMemoRow(i + 1, items[i]));
            }

            AllMemoSelection.Restore(_rows, previouslySelected);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            WindowDiagnosticLogger.Instance.Error("加载所有备忘失败", ex);
            SummaryText.Text = "加载失败：" + ex.Message;
            // Returning here skips RefreshSummary, which would otherwise overwrite the failure
            // text just shown.
            return;
        }

        RefreshSummary();
    }

    private bool FilterRow(object candidate)
    {
        // An empty or whitespace-only keyword, or an object that is not an AllMemoRow, passes the
        // filter.
        var keyword = SearchBox?.Text?.Trim();
        if (string.IsNullOrEmpty(keyword) || candidate is not AllMemoRow row)
        {
            return true;
        }

        return row.ObjectName.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || row.Item.Content.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshSummary()
    {
        var visible = VisibleRows();
        var selectedCount = AllMemoSelection.SelectedOf(visible).Count;
        // The first part counts all loaded rows, including filtered-out ones, while the checked
        // count only covers visible rows.
        SummaryText.Text = UiText.Get("AllMemosWindow_Text_005").Replace("0", _rows.Count.ToString()) + (selectedCount > 0 ? $"已勾选 {selectedCount} 条。" : string.Empty);

        SelectionText.Text = selectedCount > 0 ? $"已勾选 {selectedCount} / {visible.Count} 条" : "未勾选";
        // Batch buttons need at least one checked visible row; the secondary-edit and HTML-export
        // buttons below only need a visible row, because they can fall back to all visible rows.
        foreach (var button in new[] { BatchSecondaryEditButton, BatchTodoButton, BatchExportHtmlButton, BatchExportButton, BatchCompleteButton, BatchDeleteButton })
        {
            button.IsEnabled = selectedCount > 0;
        }

        SecondaryEditButton.IsEnabled = visible.Count > 0;
        ExportHtmlButton.IsEnabled = visible.Count > 0;

        SelectAllCheckBox.IsChecked = AllMemoSelection.Summarize(visible);
        EmptyText.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The view is refreshed before the summary so that the counts read the newly filtered
        // rows.
        _view.Refresh();
        RefreshSummary();
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        // Targets are the checked visible rows, or all visible rows when none are checked.
        var targets = GetTargetRows();
        if (targets.Count == 0)
        {
            return;
        }

        var builder = new StringBuilder();
        foreach (var row in targets)
        {
            // Each memo becomes one tab-separated line. CRLF is replaced before lone LF so that
            // "a\r\nb" becomes "a b" and not "a  b".
            builder.AppendLine($"{row.ObjectName}\t{row.UpdatedText}\t{row.Item.Content.Replace("\r\n", " ").Replace('\n', ' ')}");
        }

        try
        {
            Clipboard.SetText(builder.ToString());
            SummaryText.Text = $"已复制 {targets.Count} 条备忘到剪贴板。";
        }
        catch (COMException ex)
        {
            // Clipboard.SetText throws COMException when another process holds the clipboard open.
            SummaryText.Text = "复制失败（剪贴板被占用）：" + ex.Message;
        }
    }

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks that start inside a row button are ignored, so a button click does not
        // also open detail mode.
        if (e.OriginalSource is DependencyObject source && source.FindAncestor<Button>() != null)
        {
            return;
        }

        if (MemoGrid.SelectedItem is AllMemoRow row)
        {
            _controller.EnterDetailMode(row.Item.ScopeKey, row.ObjectName);
        }
    }

    private async void OnJumpClick(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row is null)
        {
            return;
        }

        try
        {
            var result = await _controller.JumpToConversationAsync(row.Item);
            // A null result leaves the summary text unchanged.
            if (result != null)
            {
                SummaryText.Text = result;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            WindowDiagnosticLogger.Instance.Error("跳转失败", ex);
            SummaryText.Text = ex.Message;
        }
    }

    private void OnCompleteClick(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row is null)
        {
            return;
        }

        try
        {
            // Notification comes after the store change succeeds; when the change fails, the catch
            // below reports it and no scope is notified.
            CompleteItem(row.Item);
            _controller.NotifyMemosChanged(row.Item.ScopeKey);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            WindowDiagnosticLogger.Instance.Error("完成备忘失败", ex);
            SummaryText.Text = "操作失败：" + ex.Message;
        }
    }

    private void CompleteItem(CurrentMemoOverviewItem item)
    {
        var store = _controller.Memos;
        if (item.IsTodo)
        {
            store.CompleteAndArchiveTodo(item.TodoId);
        }
        else
        {
            var todo = store.AddTodo(item.ScopeKey, item.Content);
            store.UpdateTodo(todo.Id, item.Content, item.Attachments);
            store.CompleteAndArchiveTodo(todo.Id);
            store.SaveMemo(item.ScopeKey, string.Empty, Array.Empty<MemoAttachment>());
        }
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row is null)
        {
            return;
        }

        // Nothing is deleted unless the user confirms with the row's summary shown.
        if (!TodoDeleteConfirmationWindow.Confirm(this, row.Summary))
        {
            return;
        }

        try
        {
            DeleteItem(row.Item);
            _controller.NotifyMemosChanged(row.Item.ScopeKey);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            WindowDiagnosticLogger.Instance.Error("删除备忘失败", ex);
            SummaryText.Text = "删除失败：" + ex.Message;
        }
    }

    private void DeleteItem(CurrentMemoOverviewItem item)
    {
        var store = _controller.Memos;
        if (item.IsTodo)
        {
            store.DeleteTodo(item.TodoId);
        }
        else
        {
            // A memo is deleted by saving empty content and no attachments for its scope.
            store.SaveMemo(item.ScopeKey, string.Empty, Array.Empty<MemoAttachment>());
        }

        foreach (var attachment in item.Attachments)
        {
            _controller.Attachments.Delete(attachment);
        }
    }

    private async void OnAddFinalTodoClick(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row is null)
        {
            return;
        }

        var item = row.Item;
        var itemId = ItemIdOf(item);
        try
        {
            // Uses every export format and passes the memo's scope key along.
            var result = await _controller.AddToFinalTodoAsync(item.ObjectName, itemId, item.Content, item.Attachments, TodoExportFormat.All, item.ScopeKey);
            SummaryText.Text = result.Message;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            WindowDiagnosticLogger.Instance.Error("加入汇总待办失败", ex);
            SummaryText.Text = "加入汇总待办失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Enumerates the filtered view, so rows hidden by the search box are excluded.
    /// </summary>
    private List<AllMemoRow> VisibleRows() => _view.Cast<AllMemoRow>().ToList();

    private List<AllMemoRow> GetTargetRows()
    {
        var visible = VisibleRows();
        var selected = AllMemoSelection.SelectedOf(visible);
        // Returns the checked rows when any exist, otherwise every visible row.
        return selected.Count > 0 ? selected.ToList() : visible;
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        // Only visible rows are toggled; rows hidden by the filter keep their check state.
        AllMemoSelection.ToggleAll(VisibleRows());
        RefreshSummary();
    }

    private void OnRowCheckClick(object sender, RoutedEventArgs e)
    {
        RefreshSummary();
    }

    /// <summary>
    /// Returns the checked visible rows. When the list is empty it also sets a prompt, and callers
    /// then simply return.
    /// </summary>
    private List<AllMemoRow> RequireSelectedRows()
    {
        var selected = AllMemoSelection.SelectedOf(VisibleRows()).ToList();
        if (selected.Count == 0)
        {
            SummaryText.Text = "请先勾选要处理的备忘。";
        }

        return selected;
    }

    private static string ItemIdOf(CurrentMemoOverviewItem item) => item.IsTodo ? item.TodoId : "memo:" + item.ScopeKey;

    private static ExportItem ToExportItem(CurrentMemoOverviewItem item) =>
        new ExportItem(ItemIdOf(item), item.Content, item.Attachments, item.UpdatedAt, item.ObjectName);

    private static TodoSource ToTodoSource(CurrentMemoOverviewItem item) =>
        new TodoSource(ItemIdOf(item), item.Content, item.Attachments, item.ObjectName, item.ScopeKey);

    private async void OnSecondaryEditClick(object sender, RoutedEventArgs e)
    {
        // The rows to edit are, in order of precedence, the checked rows, then the grid's
        // highlighted row, then all visible rows.
        var visible = VisibleRows();
        var selected = AllMemoSelection.SelectedOf(visible);
        List<AllMemoRow> rows;
        if (selected.Count > 0)
        {
            rows = selected.ToList();
        }
        else if (MemoGrid.SelectedItem is AllMemoRow single)
        {
            rows = new() { single };
        }
        else
        {
            rows = visible;
        }

        if (rows.Count == 0)
        {
            SummaryText.Text = "当前没有可编辑的备忘。";
            return;
        }

        await OpenSecondaryEditForRowsAsync(rows);
    }

    private async void OnBatchSecondaryEditClick(object sender, RoutedEventArgs e)
    {
        var selected = RequireSelectedRows();
        if (selected.Count == 0)
        {
            return;
        }

        await OpenSecondaryEditForRowsAsync(selected);
    }

    private async void OnRowSecondaryEditClick(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row is null)
        {
            return;
        }

        await OpenSecondaryEditForRowsAsync(new[] { row });
    }

    private async Task OpenSecondaryEditForRowsAsync(IReadOnlyList<AllMemoRow> rows)
    {
        try
        {
            var sources = rows.Select(r => ToTodoSource(r.Item)).ToList();
            var result = TodoSecondaryEditWindow.Edit(this, sources, _controller.KnownSessionNames());
            // A null edit result ends here with nothing executed or reloaded.
            if (result == null)
            {
                return;
            }

            var outcome = await _controller.ExecuteSecondaryEditResultAsync(result);
            // Reload runs before the outcome message is set, because Reload's RefreshSummary would
            // overwrite the message.
            Reload();
            SummaryText.Text = outcome.Message;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
        {
            WindowDiagnosticLogger.Instance.Error("二次编辑备忘失败", ex);
            SummaryText.Text = "二次编辑失败：" + ex.Message;
        }
    }

    private async void OnExportHtmlClick(object sender, RoutedEventArgs e)
    {
        var targets = GetTargetRows();
        if (targets.Count == 0)
        {
            SummaryText.Text = "当前没有可导出的备忘。";
            return;
        }

        // The title reflects the same choice GetTargetRows makes between checked rows and all
        // visible rows.
        await ExportRowsAsHtmlAsync(targets, AllMemoSelection.SelectedOf(VisibleRows()).Count > 0
            ? "所有备忘 · 已选备忘（HTML 过滤看板）"
            : "所有备忘（HTML 过滤看板）");
    }

    private async void OnBatchExportHtmlClick(object sender, RoutedEventArgs e)
    {
        var selected = RequireSelectedRows();
        if (selected.Count == 0)
        {
            return;
        }

        await ExportRowsAsHtmlAsync(selected, "所有备忘 · 已选备忘（HTML 过滤看板）");
    }

    private async void OnRowExportHtmlClick(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row is null)
        {
            return;
        }

        var item = row.Item;
        try
        {
            // A single row is exported and opened as HTML without going through the batch path.
            var result = await _controller.ExportSingleAndOpenHtmlAsync(item.ObjectName, ItemIdOf(item), item.Content, item.Attachments);
            SummaryText.Text = result.Message;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            WindowDiagnosticLogger.Instance.Error("单条导出 HTML 失败", ex);
            SummaryText.Text = "导出 HTML 失败：" + ex.Message;
        }
    }

    private async Task ExportRowsAsHtmlAsync(IReadOnlyList<AllMemoRow> rows, string title)
    {
        try
        {
            var items = rows.Select(r => ToExportItem(r.Item)).ToList();
            var result = await _controller.ExportAndOpenMemosHtmlAsync(items, title);
            SummaryText.Text = result.Message;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            WindowDiagnosticLogger.Instance.Error("导出 HTML 失败", ex);
            SummaryText.Text = "导出 HTML 失败：" + ex.Message;
        }
    }

    private async void OnBatchAddFinalTodoClick(object sender, RoutedEventArgs e)
    {
        var selected = RequireSelectedRows();
        if (selected.Count == 0)
        {
            return;
        }

        await OpenSecondaryEditForRowsAsync(selected);
    }

    private async void OnBatchExportClick(object sender, RoutedEventArgs e)
    {
        var rows = RequireSelectedRows();
        if (rows.Count == 0)
        {
            return;
        }

        // Rows are exported one at a time. A failed result is recorded and the loop continues, but
        // a thrown exception stops the remaining exports and counts as one failure.
        var succeeded = 0;
        var failures = new List<string>();
        try
        {
            foreach (var row in rows)
            {
                var item = row.Item;
                var result = await _controller.ExportSingleAsync(
                    item.ObjectName, ItemIdOf(item), item.Content, item.Attachments, TodoExportFormat.All);
                if (result.Success)
                {
                    succeeded++;
                }
                else
                {
                    failures.Add(item.ObjectName + "：" + result.Message);
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            WindowDiagnosticLogger.Instance.Error("批量导出失败", ex);
            failures.Add(ex.Message);
        }

        var message = $"已导出 {succeeded}/{rows.Count} 条备忘。";
        if (failures.Count > 0)
        {
            // Only the first failure message is shown. For example, 5 rows with 3 successes and 2
            // failures read "3/5" with 2 failures.
            message += $" 失败 {failures.Count} 条：{failures[0]}";
        }
        else
        {
            // The exports folder only opens when every row succeeded.
            _controller.OpenExportsDirectory();
        }

        SummaryText.Text = message;
    }

    private void OnBatchCompleteClick(object sender, RoutedEventArgs e)
    {
        var rows = RequireSelectedRows();
        if (rows.Count == 0)
        {
            return;
        }

        // Each row is attempted independently; the summary reports how many succeeded and the
        // first error met.
        var processed = RunBatch(rows, row => CompleteItem(row.Item), "完成备忘失败", out var firstError);
        SummaryText.Text = firstError is null
            ? $"已完成并归档 {processed} 条备忘。"
            : $"已完成 {processed}/{rows.Count} 条，其余失败：{firstError}";
    }

    private void OnBatchDeleteClick(object sender, RoutedEventArgs e)
    {
        var rows = RequireSelectedRows();
        if (rows.Count == 0)
        {
            return;
        }

        // A single row is confirmed with its own summary, and several rows with a count instead.
        var summary = rows.Count == 1 ? rows[0].Summary : $"已勾选的 {rows.Count} 条备忘（及其附件）";
        if (!TodoDeleteConfirmationWindow.Confirm(this, summary))
        {
            return;
        }

        var processed = RunBatch(rows, row => DeleteItem(row.Item), "删除备忘失败", out var firstError);
        SummaryText.Text = firstError is null
            ? $"已删除 {processed} 条备忘。"
            : $"已删除 {processed}/{rows.Count} 条，其余失败：{firstError}";
    }

    /// <summary>
    /// Runs the action on every row and catches store, state and I/O exceptions per row, so one
    /// failure does not stop the rest. Only the first error message is returned. Each scope that
    /// had at least one success is notified once after the loop; for example, three successful rows
    /// in two scopes produce two notifications.
    /// </summary>
    private int RunBatch(IReadOnlyList<AllMemoRow> rows, Action<AllMemoRow> action, string errorLog, out string? firstError)
    {
        var processed = 0;
        firstError = null;
        var touchedScopes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            try
            {
                action(row);
                processed++;
                touchedScopes.Add(row.Item.ScopeKey);
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
            {
                WindowDiagnosticLogger.Instance.Error(errorLog, ex);
                // Later errors are logged but not kept, so firstError holds the earliest message.
                firstError ??= ex.Message;
            }
        }

        foreach (var scopeKey in touchedScopes)
        {
            _controller.NotifyMemosChanged(scopeKey);
        }

        return processed;
    }

    private async void OnOpenFinalTodoClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag } || !Enum.TryParse<TodoExportFormat>(tag, out var format))
        {
            return;
        }

        try
        {
            SummaryText.Text = (await _controller.OpenFinalTodoAsync(format)).Message;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            WindowDiagnosticLogger.Instance.Error("打开汇总待办失败", ex);
            SummaryText.Text = "打开汇总待办失败：" + ex.Message;
        }
    }

    private void OnOpenExportsClick(object sender, RoutedEventArgs e)
    {
        SummaryText.Text = _controller.OpenExportsDirectory().Message;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window unless the search box has keyboard focus, so pressing Escape
        // while typing does not dismiss it.
        if (e.Key == Key.Escape && !SearchBox.IsKeyboardFocusWithin)
        {
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Per-row buttons carry their AllMemoRow in Tag; any other sender gives null and the handlers
    /// return early.
    /// </summary>
    private static AllMemoRow? RowOf(object sender) => (sender as FrameworkElement)?.Tag as AllMemoRow;
}
