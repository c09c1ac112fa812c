namespace selvanex.App.Memos;

/// <summary>
/// Memos, to-dos and archives of one app/account scope, keyed by conversation scope key.
/// </summary>
public interface ICurrentMemoStore
{
    /// <summary>The app/account scope whose rows this store reads and writes.</summary>
    AppScope Scope { get; }

    /// <summary>The scope's current memo; an empty memo when none is saved.</summary>
    CurrentMemo LoadMemo(string scopeKey);
    /// <summary>Saves (inserts or replaces) the scope's current memo.</summary>
    void SaveMemo(string scopeKey, string content, IReadOnlyList<MemoAttachment> attachments);
    /// <summary>The scope's pending to-dos in their stored order.</summary>
    IReadOnlyList<MemoTodo> LoadTodos(string scopeKey);
    /// <summary>Pending to-dos of the scope that have text or images.</summary>
    int CountPendingTodos(string scopeKey);
    /// <summary>Adds a pending to-do at the end of the scope.</summary>
    MemoTodo AddTodo(string scopeKey, string content = "");
    /// <summary>
    /// Replaces a pending to-do's text and images; a completed one is left as it is.
    /// </summary>
    void UpdateTodo(string todoId, string content, IReadOnlyList<MemoAttachment> attachments);
    /// <summary>Deletes a to-do.</summary>
    void DeleteTodo(string todoId);
    /// <summary>
    /// Archives a pending to-do's text and images and marks it completed; null when there is no
    /// such pending to-do.
    /// </summary>
    ArchivedMemo? CompleteAndArchiveTodo(string todoId);
    /// <summary>
    /// Archives the given part of a pending to-do; the to-do keeps the rest, or is completed when
    /// nothing remains. Null when there is no such pending to-do.
    /// </summary>
    ArchivedMemo? ArchiveTodo(string todoId, ArchiveContentKind kind);
    /// <summary>Gives the listed to-dos of the scope their position in the list as order.</summary>
    void ReorderTodos(string scopeKey, IReadOnlyList<string> orderedTodoIds);
    /// <summary>The scope's archives, newest first.</summary>
    IReadOnlyList<ArchivedMemo> LoadArchives(string scopeKey);
    /// <summary>Deletes an archive.</summary>
    void DeleteArchive(string archiveId);
    /// <summary>
    /// Turns an archive back into a pending to-do, in <paramref name="targetScopeKey"/> or else its
    /// own scope; null when the archive is missing.
    /// </summary>
    MemoTodo? RestoreArchive(string archiveId, string? targetScopeKey = null);
    /// <summary>
    /// Number of active memos of this app/account scope, as the overview lists them.
    /// </summary>
    int CountAllActive();
    /// <summary>Deletes the scope's to-dos, current memo and archives.</summary>
    void ClearScope(string scopeKey);
    /// <summary>
    /// Moves a scope's to-dos and archives to another scope and appends its memo to that scope's
    /// memo.
    /// </summary>
    void MoveScope(string fromScopeKey, string toScopeKey);
    /// <summary>Moves a pending to-do to the end of another scope.</summary>
    void MoveTodo(string todoId, string targetScopeKey);
    /// <summary>Sets an archive's text and moves it to another scope.</summary>
    void UpdateAndMoveArchive(string archiveId, string targetScopeKey, string content);
}
