/*
 * Handles drag reordering of cards and images dropped on or clicked in cards. A mouse-down records
 * the start point and source card, and a mouse-move starts a move drag once the system drag
 * distance is exceeded. A drop on another card reorders `_todos` and saves the new id order.
 * External image data dropped on a card or on the empty panel surface is attached through
 * `DropImages`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using selvanex.App.Capture;
using selvanex.App.Localization;
using selvanex.App.Memos;

namespace selvanex.App.Windows;

/// <summary>SidebarWindow 的备忘拖拽排序与图片操作分部类。</summary>
public partial class SidebarWindow
{
    /// <summary>
    /// `_dragStart` is the press point relative to the window. `_dragSource` is the card pressed;
    /// it is null when no drag may start.
    /// </summary>
    private Point _dragStart;
    private TodoItemViewModel _dragSource;

    // ---------------- 图片 ----------------

    private void OnTodoImageClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TodoImageViewModel image }
            || FindTodoViewModel(sender as DependencyObject) is not { } vm) return;
        e.Handled = true;
        // A null Path means the image file is no longer present.
        if (image.Path == null)
        {
            ShowNotice("图片文件已不存在。");
            return;
        }
        // The preview is an owned, non-modal window; its callback removes the image from the card
        // and shows a notice.
        new AttachmentPreviewWindow(image.Path, () =>
        {
            vm.RemoveImage(image);
            ShowNotice(UiText.Get("SidebarWindow_Header_020"));
        }) { Owner = this }.Show();
    }

    private void OnTodoCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragSource = null;
        // Presses inside text boxes, buttons or images never arm a drag, so typing, clicking and
        // opening previews work as usual.
        if (e.OriginalSource is not DependencyObject source
            || source.FindAncestor<TextBox>() != null
            || source.FindAncestor<ButtonBase>() != null
            || source.FindAncestor<Image>() != null) return;
        _dragStart = e.GetPosition(this);
        _dragSource = FindTodoViewModel(sender as DependencyObject);
    }

    private void OnTodoCardMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragSource == null || e.LeftButton != MouseButtonState.Pressed
            || sender is not DependencyObject sourceCard) return;
        Vector delta = e.GetPosition(this) - _dragStart;
        if (Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance
            && Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance)
            return;

        TodoItemViewModel dragged = _dragSource;
        // The source is cleared before DoDragDrop, so one press starts at most one drag.
        _dragSource = null;
        DragDrop.DoDragDrop(sourceCard, new DataObject(typeof(TodoItemViewModel), dragged), DragDropEffects.Move);
    }

    /// <summary>放在便签上的拖拽：便签互拖排序；外部图片直接落进该便签。</summary>
    private void OnTodoCardDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(TodoItemViewModel))
            ? DragDropEffects.Move
            : ClipboardImageHelper.ShouldPasteAsImage(e.Data)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTodoCardDrop(object sender, DragEventArgs e)
    {
        // Data that is not a dragged card is treated as possible image content; the drop counts as
        // handled only when images were attached.
        if (e.Data.GetData(typeof(TodoItemViewModel)) is not TodoItemViewModel dragged)
        {
            if (FindTodoViewModel(sender as DependencyObject) is { } target)
                e.Handled = DropImages(e.Data, target);
            return;
        }

        // Dropping a card on itself does nothing.
        if (FindTodoViewModel(sender as DependencyObject) is not { } todo || dragged == todo) return;
        e.Handled = true;
        int from = _todos.IndexOf(dragged);
        int to = _todos.IndexOf(todo);
        // If either card is no longer in `_todos`, the order stays unchanged.
        if (from < 0 || to < 0) return;
        // Move shifts the dragged card into the target's position. For example, dragging A onto C
        // in [A,B,C] moves index 0 to 2 and gives [B,C,A], and the whole id list is then saved.
        _todos.Move(from, to);
        try
        {
            _controller.Memos.ReorderTodos(_controller.CurrentScopeKey, _todos.Select(t => t.Id).ToList());
            NotifyChanged();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("保存排序失败", ex);
        }
    }

    /// <summary>落在备忘面板空白处：外部图片拖入；便签本身的排序以卡片为放置目标。</summary>
    private void OnTodoSurfaceDragOver(object sender, DragEventArgs e)
    {
        e.Effects = ClipboardImageHelper.ShouldPasteAsImage(e.Data)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTodoSurfaceDrop(object sender, DragEventArgs e)
    {
        // TargetTodo can create a new card if the list is empty, so a surface drop always has a
        // destination unless creation fails.
        TodoItemViewModel target = TargetTodo();
        if (target != null)
            e.Handled = DropImages(e.Data, target);
    }

    /// <summary>把被拖进来的图片并入备忘项。</summary>
    private bool DropImages(IDataObject data, TodoItemViewModel vm)
    {
        try
        {
            IReadOnlyList<CapturedImage> images = ClipboardImageHelper.TryReadDataObjectImages(data);
            // Returns false when the data holds no readable image, leaving the drop unhandled.
            if (images.Count == 0) return false;
            AttachImages(vm, images);
            return true;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("拖入图片失败", ex);
            return false;
        }
    }
}
