/*
 * Three choices for what a secondary to-do edit saves or exports.
 */
namespace selvanex.App.Windows;

public enum TodoSecondaryEditAction
{
    SaveToFinalTodo,
    ExportHtmlOnly,
    SaveSourceOnly
}
