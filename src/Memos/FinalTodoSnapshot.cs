namespace selvanex.App.Memos;

/// <summary>
/// 单条 Todo 的不可变快照载荷，用于在线程间传递当前待办内容。
/// </summary>
public sealed record FinalTodoSnapshot(
    string TodoId,
    string SessionName,
    string Content,
    string Priority,
    string Sender,
    string MessageDate,
    string Assignee,
    string CategoryTag,
    bool Completed,
    DateTimeOffset UpdatedAt);
