namespace selvanex.App.Memos;

/// <summary>备忘录中待办的一个子任务。</summary>
public sealed record MemoTodo(
    string Id,
    string ScopeKey,
    string Content,
    int SortOrder,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? CompletedAt,
    IReadOnlyList<MemoAttachment> Attachments)
{
    /// <summary>有完成时间即视为已完成。</summary>
    public bool IsCompleted => CompletedAt.HasValue;
    /// <summary>待办没有标题字段，“空”只由正文与图片共同决定。</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Content) && Attachments.Count == 0;
}
