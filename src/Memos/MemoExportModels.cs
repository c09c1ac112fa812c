using System;
using System.Collections.Generic;

namespace selvanex.App.Memos;

/// <summary>
/// SessionName defaults to empty and Meta to null, so callers may omit both.
/// </summary>
public sealed record ExportItem(
    string Id,
    string Content,
    IReadOnlyList<MemoAttachment> Attachments,
    DateTimeOffset Time,
    string SessionName = "",
    TodoMetadata? Meta = null);

public sealed record SessionIndexEntry(
    string ScopeKey,
    string SessionName,
    string FileStem,
    string MarkdownFileName,
    string HtmlFileName,
    int TodoCount,
    int ArchiveCount,
    IReadOnlyList<string> TodoPreviews,
    DateTimeOffset UpdatedAt);

public sealed record SessionExportResult(string MarkdownPath, string HtmlPath);

/// <summary>
/// SyncedPaths and SyncWarning stay null unless given.
/// </summary>
public sealed record FinalTodoExportResult(
    IReadOnlyList<string> Paths,
    bool IsNew,
    int TotalCount,
    IReadOnlyList<string>? SyncedPaths = null,
    string? SyncWarning = null);
