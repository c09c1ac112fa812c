using System;
using System.Collections.Generic;

namespace selvanex.App.Memos;

/// <summary>A kept (随手记/存档) memo with its archive time.</summary>
public sealed record ArchivedMemo(
    string Id,
    string ScopeKey,
    string Content,
    IReadOnlyList<MemoAttachment> Attachments,
    DateTimeOffset ArchivedAt);
