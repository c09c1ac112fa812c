using System.IO.Compression;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using selvanex.App.Memos;
using Forms = System.Windows.Forms;
using selvanex.App.Localization;
using selvanex.App.Docking;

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
