using Microsoft.Data.Sqlite;
namespace selvanex.App.Memos;
/// <summary>
/// 用 SQLite 保存当前备忘录、多任务和归档的正式实现。
/// </summary>
public sealed class SqliteCurrentMemoStore : ICurrentMemoStore
{
    /// <summary>
    /// Column list shared by LoadTodos and GetTodo; its order must match the ordinals ReadTodo
    /// reads, so index 6 is completed_at and index 7 is attachments_json.
    /// </summary>
    private const string TodoColumns = "id, scope_key, content, sort_order, created_at, updated_at, completed_at, attachments_json";
    private readonly SqliteDatabase _database;
    /// <summary>
    /// When null, every logging call is skipped through the null-conditional operator.
    /// </summary>
    private readonly MemoOperationLogger? _logger;
    /// <summary>
    /// 初始化正式 SQLite 实现。
    /// </summary>
    /// <param name="database">共享的 SQLite 连接管理器。</param>
    /// <param name="scope">当前 App 与账号隔离范围。</param>
    /// <param name="logger">可选的业务操作日志。</param>
    public SqliteCurrentMemoStore(SqliteDatabase database, AppScope scope, MemoOperationLogger? logger = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _logger = logger;
    }
    /// <inheritdoc />
    public AppScope Scope { get; }
    /// <inheritdoc />
    public CurrentMemo LoadMemo(string scopeKey)
    {
        RequireKey(scopeKey);
        var rows = _database.Query(
            "SELECT content, attachments_json, updated_at FROM current_memos WHERE scope_key = $scope",
            reader => new CurrentMemo(scopeKey, reader.GetString(0),
                AttachmentJson.Deserialize(reader.GetString(1)),
                SqliteDatabase.ParseTimestamp(reader.GetString(2))),
            ("$scope", scopeKey));
        // A scope with no saved row yields CurrentMemo.Empty rather than null.
        return rows.Count > 0 ? rows[0] : CurrentMemo.Empty(scopeKey);
    }
    /// <inheritdoc />
    public void SaveMemo(string scopeKey, string content, IReadOnlyList<MemoAttachment> attachments)
    {
        RequireKey(scopeKey);
        // Upsert keyed on scope_key: on conflict only content, attachments and updated_at change,
        // so app_id and account_scope keep the values from the first insert. Null content is
        // stored as an empty string.
        _database.Execute("""
            INSERT INTO current_memos(scope_key, app_id, account_scope, content, attachments_json, updated_at)
            VALUES($scope, $app, $account, $content, $attachments, $now)
            ON CONFLICT(scope_key) DO UPDATE SET
                content = excluded.content,
                attachments_json = excluded.attachments_json,
                updated_at = excluded.updated_at
            """,
            ("$scope", scopeKey), ("$app", Scope.AppId), ("$account", Scope.AccountScope),
            ("$content", content ?? string.Empty), ("$attachments", AttachmentJson.Serialize(attachments)),
            ("$now", SqliteDatabase.Timestamp()));
        // Null content logs a length of 0.
        _logger?.Log(nameof(SaveMemo), $"scope={scopeKey} length={content?.Length ?? 0} images={attachments.Count}");
    }
    /// <inheritdoc />
    public IReadOnlyList<MemoTodo> LoadTodos(string scopeKey)
    {
        RequireKey(scopeKey);
        return _database.Query($"""
            SELECT {TodoColumns} FROM memo_todos
            WHERE scope_key = $scope AND app_id = $app AND account_scope = $account AND completed_at IS NULL
            ORDER BY sort_order, created_at
            """, ReadTodo,
            ("$scope", scopeKey), ("$app", Scope.AppId), ("$account", Scope.AccountScope));
    }
    /// <inheritdoc />
    public int CountPendingTodos(string scopeKey)
    {
        RequireKey(scopeKey);
        return _database.Scalar<int>("""
            SELECT COUNT(*) FROM memo_todos
            WHERE scope_key = $scope AND app_id = $app AND account_scope = $account
              AND completed_at IS NULL
              AND (trim(content) <> '' OR attachments_json <> '[]')
            """,
            ("$scope", scopeKey), ("$app", Scope.AppId), ("$account", Scope.AccountScope));
    }
    /// <inheritdoc />
    public MemoTodo AddTodo(string scopeKey, string content = "")
    {
        RequireKey(scopeKey);
        // Captured once so the stored created_at and updated_at match the returned object exactly.
        var now = DateTimeOffset.Now;
        var id = Guid.NewGuid().ToString("N");
        var order = _database.Scalar<int?>(
            "SELECT MAX(sort_order) FROM memo_todos WHERE scope_key = $scope AND completed_at IS NULL",
            ("$scope", scopeKey)) ?? -1;
        _database.Execute("""
            INSERT INTO memo_todos(id, app_id, account_scope, scope_key, content, sort_order,
                                   created_at, updated_at, completed_at, attachments_json)
            VALUES($id, $app, $account, $scope, $content, $order, $now, $now, NULL, '[]')
            """,
            ("$id", id), ("$app", Scope.AppId), ("$account", Scope.AccountScope), ("$scope", scopeKey),
            ("$content", content ?? string.Empty), ("$order", order + 1), ("$now", SqliteDatabase.Timestamp(now)));
        _logger?.Log(nameof(AddTodo), $"scope={scopeKey} id={id}");
        // The result is built from local values instead of being read back, with no attachments to
        // match the '[]' just inserted.
        return new MemoTodo(id, scopeKey, content ?? string.Empty, order + 1, now, now, null,
            Array.Empty<MemoAttachment>());
    }
    /// <inheritdoc />
    public void UpdateTodo(string todoId, string content, IReadOnlyList<MemoAttachment> attachments)
    {
        RequireKey(todoId);
        var rows = _database.Execute("""
            UPDATE memo_todos
               SET content = $content, attachments_json = $attachments, updated_at = $now
             WHERE id = $id AND completed_at IS NULL
            """,
            ("$content", content ?? string.Empty),
            ("$attachments", AttachmentJson.Serialize(attachments)),
            ("$now", SqliteDatabase.Timestamp()),
            ("$id", todoId));
        _logger?.Log(nameof(UpdateTodo), $"id={todoId} length={content?.Length ?? 0} images={attachments.Count} rows={rows}");
    }
    /// <inheritdoc />
    public void DeleteTodo(string todoId)
    {
        RequireKey(todoId);
        // Deletes the row whether it is pending or completed.
        var rows = _database.Execute("DELETE FROM memo_todos WHERE id = $id", ("$id", todoId));
        _logger?.Log(nameof(DeleteTodo), $"id={todoId} rows={rows}");
    }
    /// <inheritdoc />
    public ArchivedMemo? CompleteAndArchiveTodo(string todoId)
    {
        return ArchiveTodo(todoId, ArchiveContentKind.TextAndImages);
    }

    /// <inheritdoc />
    public ArchivedMemo? ArchiveTodo(string todoId, ArchiveContentKind kind)
    {
        RequireKey(todoId);
        // GetTodo sees only pending rows, so an unknown or completed id returns null before
        // anything is written.
        var todo = GetTodo(todoId);
        if (todo is null) return null;
        var archiveContent = kind == ArchiveContentKind.ImagesOnly ? string.Empty : todo.Content;
        var archiveAttachments = kind == ArchiveContentKind.TextOnly
            ? Array.Empty<MemoAttachment>()
            : todo.Attachments;
        var remainingContent = kind == ArchiveContentKind.TextOnly ? string.Empty : todo.Content;
        var remainingAttachments = kind == ArchiveContentKind.ImagesOnly
            ? Array.Empty<MemoAttachment>()
            : todo.Attachments;
        var archive = new ArchivedMemo(Guid.NewGuid().ToString("N"), todo.ScopeKey,
            archiveContent, archiveAttachments, DateTimeOffset.Now);
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        SqliteDatabase.Execute(connection, transaction, """
            INSERT INTO archived_memos(id, app_id, account_scope, scope_key, content, attachments_json, archived_at)
            VALUES($id, $app, $account, $scope, $content, $attachments, $at)
            """,
            ("$id", archive.Id), ("$app", Scope.AppId), ("$account", Scope.AccountScope),
            ("$scope", archive.ScopeKey), ("$content", archive.Content),
            ("$attachments", AttachmentJson.Serialize(archive.Attachments)),
            ("$at", SqliteDatabase.Timestamp(archive.ArchivedAt)));
        if (kind == ArchiveContentKind.TextAndImages ||
            string.IsNullOrWhiteSpace(remainingContent) && remainingAttachments.Count == 0)
        {
            SqliteDatabase.Execute(connection, transaction,
                "UPDATE memo_todos SET completed_at = $at, updated_at = $at WHERE id = $id",
                ("$at", SqliteDatabase.Timestamp(archive.ArchivedAt)), ("$id", todoId));
        }
        else
        {
            SqliteDatabase.Execute(connection, transaction, """
                UPDATE memo_todos
                   SET content = $content, attachments_json = $attachments, updated_at = $at
                 WHERE id = $id
                """,
                ("$content", remainingContent),
                ("$attachments", AttachmentJson.Serialize(remainingAttachments)),
                ("$at", SqliteDatabase.Timestamp(archive.ArchivedAt)), ("$id", todoId));
        }
        transaction.Commit();
        _logger?.Log(nameof(ArchiveTodo), $"id={todoId} kind={kind} archive={archive.Id}");
        return archive;
    }
    /// <inheritdoc />
    public void ReorderTodos(string scopeKey, IReadOnlyList<string> orderedTodoIds)
    {
        RequireKey(scopeKey);
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        for (var i = 0; i < orderedTodoIds.Count; i++)
        {
            SqliteDatabase.Execute(connection, transaction,
                "UPDATE memo_todos SET sort_order = $order WHERE id = $id AND scope_key = $scope",
                ("$order", i), ("$id", orderedTodoIds[i]), ("$scope", scopeKey));
        }
        transaction.Commit();
        _logger?.Log(nameof(ReorderTodos), $"scope={scopeKey} count={orderedTodoIds.Count}");
    }
    /// <inheritdoc />
    public IReadOnlyList<ArchivedMemo> LoadArchives(string scopeKey)
    {
        RequireKey(scopeKey);
        // Newest archives come first.
        return _database.Query("""
            SELECT id, scope_key, content, attachments_json, archived_at
              FROM archived_memos
             WHERE scope_key = $scope AND app_id = $app AND account_scope = $account
             ORDER BY archived_at DESC
            """,
            reader => new ArchivedMemo(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                AttachmentJson.Deserialize(reader.GetString(3)), SqliteDatabase.ParseTimestamp(reader.GetString(4))),
            ("$scope", scopeKey), ("$app", Scope.AppId), ("$account", Scope.AccountScope));
    }
    /// <inheritdoc />
    public void DeleteArchive(string archiveId)
    {
        RequireKey(archiveId);
        _database.Execute("DELETE FROM archived_memos WHERE id = $id", ("$id", archiveId));
        _logger?.Log(nameof(DeleteArchive), $"id={archiveId}");
    }
    /// <inheritdoc />
    public MemoTodo? RestoreArchive(string archiveId, string? targetScopeKey = null)
    {
        RequireKey(archiveId);
        // The archive is found by id alone, in any scope.
        var archives = _database.Query("""
            SELECT id, scope_key, content, attachments_json, archived_at
              FROM archived_memos WHERE id = $id
            """,
            reader => new ArchivedMemo(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                AttachmentJson.Deserialize(reader.GetString(3)), SqliteDatabase.ParseTimestamp(reader.GetString(4))),
            ("$id", archiveId));
        var archive = archives.FirstOrDefault();
        if (archive is null) return null;
        var scopeKey = string.IsNullOrWhiteSpace(targetScopeKey) ? archive.ScopeKey : targetScopeKey;
        var todo = AddTodo(scopeKey, archive.Content);
        if (archive.Attachments.Count > 0)
        {
            UpdateTodo(todo.Id, archive.Content, archive.Attachments);
            todo = todo with { Attachments = archive.Attachments };
        }
        DeleteArchive(archiveId);
        _logger?.Log(nameof(RestoreArchive), $"archive={archiveId} todo={todo.Id}");
        return todo;
    }
    /// <inheritdoc />
    public int CountAllActive()
    {
        // Uses a fresh overview store for the same database and scope and returns the size of the
        // list it loads.
        return new SqliteCurrentMemoOverviewStore(_database, Scope).LoadAllActiveMemos().Count;
    }
    /// <inheritdoc />
    public void ClearScope(string scopeKey)
    {
        RequireKey(scopeKey);
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        SqliteDatabase.Execute(connection, transaction, "DELETE FROM memo_todos WHERE scope_key = $scope", ("$scope", scopeKey));
        SqliteDatabase.Execute(connection, transaction, "DELETE FROM current_memos WHERE scope_key = $scope", ("$scope", scopeKey));
        SqliteDatabase.Execute(connection, transaction, "DELETE FROM archived_memos WHERE scope_key = $scope", ("$scope", scopeKey));
        transaction.Commit();
        _logger?.Log(nameof(ClearScope), $"scope={scopeKey}");
    }
    /// <inheritdoc />
    public void MoveScope(string fromScopeKey, string toScopeKey)
    {
        RequireKey(fromScopeKey);
        RequireKey(toScopeKey);
        // Ordinal comparison, so keys differing only by case are treated as different scopes and
        // do move.
        if (string.Equals(fromScopeKey, toScopeKey, StringComparison.Ordinal)) return;
        // Read before the transaction because the transaction deletes the source memo row.
        var source = LoadMemo(fromScopeKey);
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        SqliteDatabase.Execute(connection, transaction, "UPDATE memo_todos SET scope_key = $to WHERE scope_key = $from",
            ("$from", fromScopeKey), ("$to", toScopeKey));
        SqliteDatabase.Execute(connection, transaction, "UPDATE archived_memos SET scope_key = $to WHERE scope_key = $from",
            ("$from", fromScopeKey), ("$to", toScopeKey));
        SqliteDatabase.Execute(connection, transaction, "DELETE FROM current_memos WHERE scope_key = $from", ("$from", fromScopeKey));
        transaction.Commit();
        // After commit the old memo is merged into the target one: target text first, then source.
        // Target "A" and source "B" give "A", a newline, "B"; a blank target gives just "B".
        // Attachments follow the same order.
        if (!source.IsEmpty)
        {
            var target = LoadMemo(toScopeKey);
            var joined = string.IsNullOrWhiteSpace(target.Content)
                ? source.Content
                : target.Content + Environment.NewLine + source.Content;
            SaveMemo(toScopeKey, joined, target.Attachments.Concat(source.Attachments).ToArray());
        }
        _logger?.Log(nameof(MoveScope), $"from={fromScopeKey} to={toScopeKey}");
    }

    /// <inheritdoc />
    public void MoveTodo(string todoId, string targetScopeKey)
    {
        RequireKey(todoId);
        RequireKey(targetScopeKey);
        var todo = GetTodo(todoId);
        if (todo is null || string.Equals(todo.ScopeKey, targetScopeKey, StringComparison.Ordinal)) return;
        var order = _database.Scalar<int?>(
            "SELECT MAX(sort_order) FROM memo_todos WHERE scope_key = $scope AND completed_at IS NULL",
            ("$scope", targetScopeKey)) ?? -1;
        _database.Execute("""
            UPDATE memo_todos
               SET scope_key = $scope, sort_order = $order, updated_at = $now
             WHERE id = $id AND completed_at IS NULL
            """,
            ("$scope", targetScopeKey), ("$order", order + 1),
            ("$now", SqliteDatabase.Timestamp()), ("$id", todoId));
        _logger?.Log(nameof(MoveTodo), $"id={todoId} from={todo.ScopeKey} to={targetScopeKey}");
    }

    /// <inheritdoc />
    public void UpdateAndMoveArchive(string archiveId, string targetScopeKey, string content)
    {
        RequireKey(archiveId);
        RequireKey(targetScopeKey);
        // Moves the archive and replaces its text in one statement, leaving attachments and
        // archived_at untouched; null content becomes an empty string.
        _database.Execute("""
            UPDATE archived_memos SET scope_key = $scope, content = $content WHERE id = $id
            """, ("$scope", targetScopeKey), ("$content", content ?? string.Empty), ("$id", archiveId));
        _logger?.Log(nameof(UpdateAndMoveArchive), $"id={archiveId} to={targetScopeKey}");
    }

    private MemoTodo? GetTodo(string todoId)
    {
        return _database.Query($"SELECT {TodoColumns} FROM memo_todos WHERE id = $id AND completed_at IS NULL", ReadTodo, ("$id", todoId)).FirstOrDefault();
    }
    /// <summary>
    /// completed_at may be NULL and is read as a null timestamp; every other column is read as
    /// non-null.
    /// </summary>
    private static MemoTodo ReadTodo(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3),
        SqliteDatabase.ParseTimestamp(reader.GetString(4)), SqliteDatabase.ParseTimestamp(reader.GetString(5)),
        reader.IsDBNull(6) ? null : SqliteDatabase.ParseTimestamp(reader.GetString(6)),
        AttachmentJson.Deserialize(reader.GetString(7)));
    /// <summary>
    /// Throws ArgumentException for null, empty or whitespace-only keys.
    /// </summary>
    private static void RequireKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("键值不能为空。", nameof(key));
    }
}
