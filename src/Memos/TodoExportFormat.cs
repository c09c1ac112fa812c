using System;

namespace selvanex.App.Memos;

/// <summary>
/// Bit values 1, 2 and 4 combine, so Markdown | Html is 5 and All is 7.
/// </summary>
[Flags]
public enum TodoExportFormat
{
    None = 0,
    Markdown = 1,
    Text = 2,
    Html = 4,
    All = Markdown | Text | Html,

    /// <summary>The item's image attachments, copied beside the final to-do list.</summary>
    Images = 8
}
