namespace selvanex.App.Memos;

/// <summary>
/// All active memos of one app/account scope: pending to-dos and non-empty current memos, with the
/// name of the conversation each is bound to.
/// </summary>
public sealed class SqliteCurrentMemoOverviewStore : ICurrentMemoOverviewStore
{
    private readonly SqliteDatabase _database;
    private readonly AppScope _scope;

    /// <summary>
    /// Reads the rows of <paramref name="scope"/> from <paramref name="database"/>.
    /// </summary>
    public SqliteCurrentMemoOverviewStore(SqliteDatabase database, AppScope scope)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    /// <summary>
    /// Pending to-dos with text or images (the filter of CountPendingTodos) and current memos with
    /// text or images, newest first. Current memos carry an empty TodoId; an entry whose scope key
    /// names no binding has an empty ObjectName and IsBound false.
    /// </summary>
    public IReadOnlyList<CurrentMemoOverviewItem> LoadAllActiveMemos()
    {
        return _database.Query("""
            SELECT t.id, t.scope_key, b.display_name, t.content, t.attachments_json, t.updated_at
              FROM memo_todos t
              LEFT JOIN session_bindings b ON b.id = t.scope_key
             WHERE t.app_id = $app AND t.account_scope = $account
               AND t.completed_at IS NULL
               AND (trim(t.content) <> '' OR t.attachments_json <> '[]')
            UNION ALL
            SELECT '', m.scope_key, b.display_name, m.content, m.attachments_json, m.updated_at
              FROM current_memos m
              LEFT JOIN session_bindings b ON b.id = m.scope_key
             WHERE m.app_id = $app AND m.account_scope = $account
               AND (trim(m.content) <> '' OR m.attachments_json <> '[]')
             ORDER BY 6 DESC
            """,
            reader =>
            {
                var name = SqliteDatabase.ReadNullableString(reader, 2);
                return new CurrentMemoOverviewItem(
                    reader.GetString(0),
                    reader.GetString(1),
                    name ?? string.Empty,
                    name is not null,
                    reader.GetString(3),
                    AttachmentJson.Deserialize(reader.GetString(4)),
                    SqliteDatabase.ParseTimestamp(reader.GetString(5)));
            },
            ("$app", _scope.AppId), ("$account", _scope.AccountScope));
    }
}
