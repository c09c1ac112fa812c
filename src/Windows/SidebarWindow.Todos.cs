/*
 * Loads, saves, creates, completes, deletes and focuses the session's cards, and brings content
 * into them from clipboard paste, screen capture and external OCR text. `ReloadTodos` is the
 * central step. It flushes edits, deletes blank cards, moves a legacy single memo into a to-do,
 * and then rebuilds `_todos` from the store for the current scope. Store changes are announced
 * through `NotifyChanged`, which sets `_selfNotify` so this window's own change handler does not
 * reload. `TargetTodo` picks the card that pasted images, captures and recognized text go to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using selvanex.App.Capture;
using selvanex.App.Localization;
using selvanex.App.Memos;
using selvanex.App.Recognition;

namespace selvanex.App.Windows;

/// <summary>SidebarWindow 的备忘清单 / 截图保存 / 图片粘贴分部类。</summary>
public partial class SidebarWindow
{
    /// <summary>
    /// This is non-null only while waiting for OCR text; a second click uses it to cancel the wait.
    /// </summary>
    private CancellationTokenSource _pixPinOcrCts;

    /// <summary>
    /// The Win32 clipboard sequence number changes whenever the clipboard contents change, which
    /// lets new content be detected by comparing numbers.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    // ---------------- To-Do ----------------

    private void ReloadTodos(bool force)
    {
        string scope = _controller.CurrentScopeKey;
        // A non-forced reload is skipped while a text box in the already-loaded scope has focus,
        // so change notifications do not rebuild the list under the caret.
        if (!force && IsEditing && _loadedScope == scope) return;
        try
        {
            // Flushing before purging keeps cards whose text was just typed from being judged
            // blank.
            FlushAllTodos();
            PurgeBlankTodos();
            ICurrentMemoStore todoStore = _controller.Memos;
            // The scope's legacy memo becomes a to-do before loading, so it shows up in the list.
            MigrateLegacyMemo(todoStore, scope);
            _todos.Clear();
            foreach (MemoTodo todo in todoStore.LoadTodos(scope))
            {
                // Empty to-dos found in the store are deleted instead of shown.
                if (todo.IsEmpty)
                {
                    todoStore.DeleteTodo(todo.Id);
                    continue;
                }

                _todos.Add(CreateViewModel(todo));
            }
            _loadedScope = scope;
            // The previous focus reference is dropped because all view models were just replaced.
            _lastFocused = null;
            UpdateEmptyHint();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("读取备忘失败", ex);
        }
    }

    private static void MigrateLegacyMemo(ICurrentMemoStore store, string scope)
    {
        CurrentMemo legacy = store.LoadMemo(scope);
        if (legacy.IsEmpty) return;
        // The legacy content becomes a new to-do, attachments are added by a follow-up update, and
        // the legacy memo is then saved empty.
        MemoTodo migrated = store.AddTodo(scope, legacy.Content);
        if (legacy.Attachments.Count > 0)
            store.UpdateTodo(migrated.Id, legacy.Content, legacy.Attachments);
        store.SaveMemo(scope, string.Empty, Array.Empty<MemoAttachment>());
    }

    private TodoItemViewModel CreateViewModel(MemoTodo todo) =>
        new(todo, _controller.Attachments, SaveTodo);

    private void SaveTodo(TodoItemViewModel vm)
    {
        try
        {
            _controller.Memos.UpdateTodo(vm.Id, vm.Content, vm.Attachments);
            NotifyChanged();
            ShowNotice(UiText.Format("CsFmt_26a6bea514f6", DateTime.Now));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("保存备忘失败", ex);
        }
    }

    private void NotifyChanged()
    {
        // The flag is true only during the synchronous notify call, and finally resets it even if
        // a handler throws.
        _selfNotify = true;
        try
        {
            _controller.NotifyMemosChanged(null);
        }
        finally
        {
            _selfNotify = false;
        }
        UpdateFooterBadge();
    }

    private void FlushAllTodos()
    {
        // Iterates a copy, so the collection can change during a flush without breaking
        // enumeration.
        foreach (TodoItemViewModel todo in _todos.ToList())
            todo.Flush();
    }

    private void PurgeBlankTodos()
    {
        // Each blank card is deleted separately; a failure is reported and leaves that card in the
        // list while the loop continues.
        foreach (TodoItemViewModel todo in _todos.Where(t => t.IsEmpty).ToList())
        {
            try
            {
                _controller.Memos.DeleteTodo(todo.Id);
                _todos.Remove(todo);
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                ReportError("清理空白备忘失败", ex);
            }
        }
        UpdateEmptyHint();
    }

    private void PurgeBlankTodosWhenLeaving()
    {
        // Runs after a panel switch; leaving the to-do panel flushes and drops blank cards.
        if (_panel != SidebarPanel.Todos)
        {
            FlushAllTodos();
            PurgeBlankTodos();
        }
    }

    private void UpdateEmptyHint()
    {
        TodoEmptyHint.Visibility = _todos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private TodoItemViewModel AddTodo(int? insertIndex = null)
    {
        try
        {
            MemoTodo todo = _controller.Memos.AddTodo(_controller.CurrentScopeKey, "");
            TodoItemViewModel viewModel = CreateViewModel(todo);
            // An index from 0 to Count inserts the card there; null or an out-of-range index
            // appends it.
            if (insertIndex.HasValue && insertIndex.Value >= 0 && insertIndex.Value <= _todos.Count)
            {
                // The store appends a new to-do; the order with the inserted card is saved.
                _todos.Insert(insertIndex.Value, viewModel);
                _controller.Memos.ReorderTodos(_controller.CurrentScopeKey, _todos.Select(t => t.Id).ToList());
            }
            else
                _todos.Add(viewModel);
            UpdateEmptyHint();
            // Focus is deferred at Input priority so the card's container exists when FocusTodo
            // looks for it.
            Dispatcher.BeginInvoke(() => FocusTodo(viewModel), DispatcherPriority.Input);
            return viewModel;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("新增备忘失败", ex);
            return null;
        }
    }


    private void FocusTodo(TodoItemViewModel vm)
    {
        // UpdateLayout generates item containers now, so ContainerFromItem can find a just-added
        // card.
        TodoList.UpdateLayout();
        DependencyObject container = TodoList.ItemContainerGenerator.ContainerFromItem(vm);
        if (container == null) return;
        TextBox box = FindDescendant<TextBox>(container);
        if (box == null) return;
        Activate();
        box.Focus();
        Keyboard.Focus(box);
        box.CaretIndex = box.Text.Length;
        box.BringIntoView();
    }

    private void OnAddTodoClick(object sender, RoutedEventArgs e) => AddTodo();

    private void OnTodoSurfaceMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on empty surface, outside any card or button, adds a card.
        if (e.ClickCount != 2 || e.OriginalSource is not DependencyObject source) return;
        if (FindTodoViewModel(source) != null || source.FindAncestor<ButtonBase>() != null) return;
        e.Handled = true;
        AddTodo();
    }

    private void OnTodoCheckClick(object sender, RoutedEventArgs e)
    {
        TodoItemViewModel vm = FindTodoViewModel(sender as DependencyObject);
        if (vm == null) return;
        try
        {
            vm.Flush();
            // The card is flushed so the archived copy has its latest text. On failure, a forced
            // reload resyncs the list with the store.
            _controller.Memos.CompleteAndArchiveTodo(vm.Id);
            _todos.Remove(vm);
            UpdateEmptyHint();
            NotifyChanged();
            ShowNotice(UiText.Get("Cs_d007630a7514"));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("完成备忘失败", ex);
            ReloadTodos(force: true);
        }
    }

    private void OnTodoDeleteClick(object sender, RoutedEventArgs e)
    {
        TodoItemViewModel vm = FindTodoViewModel(sender as DependencyObject);
        if (vm == null) return;
        string summary = MemoOverviewText.BuildSummary(vm.Content, vm.Images.Count);
        // Empty cards are deleted without confirmation; others need the confirmation window to
        // return true.
        if (!vm.IsEmpty && !TodoDeleteConfirmationWindow.Confirm(this, summary))
        {
            return;
        }
        try
        {
            _controller.Memos.DeleteTodo(vm.Id);
            // Image files are deleted after the record, iterating a copy of the image list.
            foreach (TodoImageViewModel image in vm.Images.ToList())
                _controller.Attachments.Delete(image.Attachment);
            _todos.Remove(vm);
            UpdateEmptyHint();
            NotifyChanged();
            ShowNotice(UiText.Get("Cs_318b87edbc14"));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("删除备忘失败", ex);
        }
    }

    private void OnTodoTextGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The last focused card is remembered for TargetTodo.
        _lastFocused = FindTodoViewModel(sender as DependencyObject);
    }

    private void OnTodoTextLostFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        FindTodoViewModel(sender as DependencyObject)?.Flush();

    /// <summary>文本框快捷键：Ctrl+V 粘贴图片；光标在末尾时按 Enter 在下方插入新备忘。</summary>
    private void OnTodoTextKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        TodoItemViewModel vm = FindTodoViewModel(box);
        if (vm == null) return;
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Ctrl+V is intercepted only when the clipboard holds image content; otherwise the text
        // box pastes text as usual.
        if (e.Key == Key.V && control && ClipboardImageHelper.ClipboardShouldPasteAsImage())
        {
            e.Handled = true;
            PasteClipboardImage(vm);
            return;
        }
        // Enter without Shift or Ctrl, with the caret at the end of non-blank text, inserts a new
        // card directly below. For example, Enter on the card at index 2 creates a card at index
        // 3.
        if (e.Key == Key.Enter && !shift && !control
            && box.CaretIndex == box.Text.Length && !string.IsNullOrWhiteSpace(box.Text))
        {
            e.Handled = true;
            vm.Flush();
            AddTodo(_todos.IndexOf(vm) + 1);
        }
    }

    private TodoItemViewModel TargetTodo()
    {
        // The Contains check skips a remembered card that has since been removed.
        if (_lastFocused != null && _todos.Contains(_lastFocused))
            return _lastFocused;
        // Falls back to the last card or a new card, so the result is null only when AddTodo
        // fails.
        return _todos.LastOrDefault() ?? AddTodo();
    }

    private void OnPasteImageClick(object sender, RoutedEventArgs e)
    {
        TodoItemViewModel vm = TargetTodo();
        if (vm != null)
            PasteClipboardImage(vm);
    }

    private void PasteClipboardImage(TodoItemViewModel vm)
    {
        try
        {
            IReadOnlyList<CapturedImage> images = ClipboardImageHelper.TryReadClipboardImages();
            if (images.Count == 0)
            {
                ShowNotice("剪贴板中没有图片（支持位图与 png / jpg / bmp / gif / webp 图片文件）。");
                return;
            }
            AttachImages(vm, images);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("粘贴图片失败", ex);
        }
    }

    /// <summary>把图片保存并挂到备忘下，返回成功数量。</summary>
    private int AttachImages(TodoItemViewModel vm, IReadOnlyList<CapturedImage> images)
    {
        // Each image is saved separately, so one failure does not stop the rest. The notice shows
        // the card's total image count rather than the number just added; for example, a card with
        // 2 images gets 3 pasted, 1 fails, added is 2 and the notice shows 4.
        int added = 0;
        foreach (CapturedImage image in images)
        {
            try
            {
                vm.AddImage(_controller.Attachments.Save(image.Bytes, image.Extension));
                added++;
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                ReportError("保存图片失败", ex);
            }
        }
        if (added > 0)
            ShowNotice(UiText.Format("CsFmt_ae06f0c4b042", vm.Images.Count));
        return added;
    }

    /// <summary>面板内（焦点不在输入框时）Ctrl+V：把剪贴板图片落到当前备忘。</summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Text boxes are excluded because OnTodoTextKeyDown handles their Ctrl+V; here the key is
        // taken only in the to-do panel with image content on the clipboard.
        if (e.Key != Key.V || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            || Keyboard.FocusedElement is TextBoxBase
            || _panel != SidebarPanel.Todos
            || !ClipboardImageHelper.ClipboardShouldPasteAsImage()) return;
        TodoItemViewModel vm = TargetTodo();
        if (vm == null) return;
        e.Handled = true;
        PasteClipboardImage(vm);
    }

    private async void OnCaptureRegionClick(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowNotice("请在屏幕上拖拽框选要保存的区域（Esc 取消）。");
            byte[] png = await _controller.CaptureSelectedRegionPngAsync();
            // A null or empty result means the region selection was cancelled.
            if (png is not { Length: > 0 })
            {
                ShowNotice("已取消框选截图。");
                return;
            }
            TodoItemViewModel vm = TargetTodo();
            if (vm != null)
                AttachImages(vm, new[] { new CapturedImage(png, ".png") });
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("框选截图失败", ex);
        }
    }

    private async void OnCaptureWindowClick(object sender, RoutedEventArgs e)
    {
        try
        {
            byte[] png = await _controller.CaptureTargetWindowPngAsync();
            if (png is not { Length: > 0 })
            {
                ShowNotice("无法截取目标窗口，请先点击微信窗口激活。");
                return;
            }
            TodoItemViewModel vm = TargetTodo();
            if (vm != null)
            {
                // The window capture is saved directly as one PNG attachment on the target card.
                vm.AddImage(_controller.Attachments.Save(png, ".png"));
                ShowNotice(UiText.Format("CsFmt_ae06f0c4b042", vm.Images.Count));
            }
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("截取窗口失败", ex);
        }
    }

    private async void OnCaptureSelectedClick(object sender, RoutedEventArgs e)
    {
        try { await _controller.SaveSelectedMessageAsync(true); }
        catch (Exception ex) when (IsRecoverable(ex))
        { ReportError("摘录微信选中内容失败", ex); }
    }

    private async void OnMultiSelectClick(object sender, RoutedEventArgs e)
    {
        try { await _controller.OpenMultiSelectMessagesAsync(true); }
        catch (Exception ex) when (IsRecoverable(ex))
        { ReportError("多选微信记录失败", ex); }
    }

    // ---------------- PixPin 识字 ----------------

    private async void OnPixPinOcrClick(object sender, RoutedEventArgs e)
    {
        // A click while a wait is in progress cancels it instead of starting another.
        if (_pixPinOcrCts != null)
        {
            CancelPixPinOcrWait();
            ShowNotice("已取消等待 PixPin 识字结果。");
            return;
        }
        try
        {
            // The sequence number is read before launch, so any clipboard change after launch
            // counts as the result.
            uint sequenceBeforeLaunch = GetClipboardSequenceNumber();
            string launchProblem = PixPinOcrBridgeService.TryLaunchCopyOcrText(
                _controller.Settings.PixPinExecutablePath);
            if (launchProblem != null)
            {
                ShowNotice(launchProblem);
                return;
            }

            // The using declaration disposes the source when the method ends, and finally clears
            // `_pixPinOcrCts`. CancelPixPinOcrWait ignores ObjectDisposedException for a cancel
            // that arrives after disposal.
            using var cts = new CancellationTokenSource();
            _pixPinOcrCts = cts;
            ShowNotice("请在 PixPin 中框选文字，识别结果将自动填入备忘（再次点击可取消）。");
            string text = await PixPinOcrBridgeService.WaitForClipboardTextAsync(
                sequenceBeforeLaunch,
                GetClipboardSequenceNumber,
                ReadClipboardText,
                PixPinOcrBridgeService.DefaultClipboardTimeout,
                PixPinOcrBridgeService.DefaultPollInterval,
                cts.Token);
            // After a cancel, any result is discarded; the cancelling click has already shown its
            // notice.
            if (cts.IsCancellationRequested) return;
            // A null text is shown as a timeout notice.
            if (text == null)
            {
                ShowNotice("未在限定时间内收到 PixPin 识字结果。");
                return;
            }
            AppendRecognizedText(text);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("PixPin 识字失败", ex);
        }
        finally
        {
            _pixPinOcrCts = null;
        }
    }

    private void CancelPixPinOcrWait()
    {
        try { _pixPinOcrCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Returns null when the clipboard has no text.
    /// </summary>
    private static string ReadClipboardText() =>
        Clipboard.ContainsText() ? Clipboard.GetText() : null;

    /// <summary>把识别文字追加到当前备忘：为空则直接写入，否则另起一行。</summary>
    private void AppendRecognizedText(string text)
    {
        TodoItemViewModel vm = TargetTodo();
        if (vm == null) return;
        // Blank content is replaced; otherwise the text goes on a new line, so "a" plus "b"
        // becomes "a", a newline and "b".
        vm.Content = string.IsNullOrWhiteSpace(vm.Content)
            ? text
            : vm.Content + Environment.NewLine + text;
        vm.Flush();
        FocusTodo(vm);
        ShowNotice($"已填入 PixPin 识别文字（{text.Length} 字）。");
    }
}
