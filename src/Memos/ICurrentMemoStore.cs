namespace selvanex.App.Memos;

/// <summary>
/// Memos, to-dos and archives of one app/account scope, keyed by conversation scope key.
/// </summary>
public interface ICurrentMemoStore
{
    /// <summary>The app/account scope whose rows this store reads and writes.</summary>
    AppScope Scope { get; }

    CurrentMemo LoadMemo(string scopeKey);
    void SaveMemo(string scopeKey, string content, IReadOnlyList<MemoAttachment> attachments);
    IReadOnlyList<MemoTodo> LoadTodos(string scopeKey);
    int CountPendingTodos(string scopeKey);
    MemoTodo AddTodo(string scopeKey, string content = "");
    void UpdateTodo(string todoId, string content, IReadOnlyList<MemoAttachment> attachments);
    void DeleteTodo(string todoId);
    ArchivedMemo? CompleteAndArchiveTodo(string todoId);
    ArchivedMemo? ArchiveTodo(string todoId, ArchiveContentKind kind);
    void ReorderTodos(string scopeKey, IReadOnlyList<string> orderedTodoIds);
    IReadOnlyList<ArchivedMemo> LoadArchives(string scopeKey);
    void DeleteArchive(string archiveId);
    MemoTodo? RestoreArchive(string archiveId, string? targetScopeKey = null);
    int CountAllActive();
    void ClearScope(string scopeKey);
    void MoveScope(string fromScopeKey, string toScopeKey);
    void MoveTodo(string todoId, string targetScopeKey);
    void UpdateAndMoveArchive(string archiveId, string targetScopeKey, string content);
}
