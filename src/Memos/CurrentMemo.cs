using System;
using System.Collections.Generic;

namespace selvanex.App.Memos;

/// <summary>The single slot — what the immersive memo (现时memo) is holding now.</summary>
/// <param name="ScopeKey">Which object this memo is filed under (<see cref="MemoScope.None"/> = general 随手记).</param>
/// <param name="Content">The draft text.</param>
/// <param name="Attachments">Files, images and screenshots attached to it.</param>
/// <param name="UpdatedAt">Last modification time.</param>
public sealed record CurrentMemo(
    string ScopeKey,
    string Content,
    IReadOnlyList<MemoAttachment> Attachments,
    DateTimeOffset UpdatedAt)
{
    /// <summary>True while there is nothing to keep.</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Content) && Attachments.Count == 0;

    /// <summary>An empty memo bound to a scope.</summary>
    public static CurrentMemo Empty(string scopeKey) => new(scopeKey, string.Empty, Array.Empty<MemoAttachment>(), DateTimeOffset.MinValue);
}
