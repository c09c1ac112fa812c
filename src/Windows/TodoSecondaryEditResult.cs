using selvanex.App.Docking;
using selvanex.App.Memos;

namespace selvanex.App.Windows;

/// <summary>
/// Defaults describe the usual result: save to the final to-do, apply to source memos and open HTML
/// after export; SourceUpdates may be null.
/// </summary>
public sealed record TodoSecondaryEditResult(
    IReadOnlyList<FinalTodoDraft> Drafts,
    TodoExportFormat Format,
    TodoSecondaryEditAction Action = TodoSecondaryEditAction.SaveToFinalTodo,
    bool ApplyToSourceMemos = true,
    bool OpenHtmlAfterExport = true,
    IReadOnlyList<TodoSourceUpdate>? SourceUpdates = null);
