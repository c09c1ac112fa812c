/*
 * Persists session bindings and their OCR alias texts in SQLite. Listing, inserting and alias
 * queries are restricted to the app id and account scope given at construction, while binding
 * updates and deletes match on id alone. Reads go through LoadAll, which loads the alias map first
 * and attaches each binding's aliases; GetById and FindByName filter that full list in memory. The
 * current session id is kept in the database state under a scope-specific key, and Delete clears
 * it when it named the deleted binding.
 */
using Microsoft.Data.Sqlite;
using selvanex.App.Memos;

namespace selvanex.App.Sessions;

public sealed class SqliteSessionBindingStore : ISessionBindingStore
{
    /// <summary>
    /// The column order matches the ordinal reads in ReadBinding; changing one requires changing
    /// the other.
    /// </summary>
    private const string BindingColumns =
        "id, app_id, account_scope, display_name, visual_fingerprint, created_at, updated_at, fingerprint_updated_at";

    private readonly SqliteDatabase _database;
    private readonly AppScope _scope;

    public SqliteSessionBindingStore(SqliteDatabase database, AppScope scope)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    /// <summary>
    /// Results are ordered by display name, each carrying its aliases or an empty list.
    /// </summary>
    public IReadOnlyList<SessionBinding> LoadAll()
    {
        Dictionary<string, List<string>> aliases = LoadAliasMap();
        return _database.Query(
            $"SELECT {BindingColumns} FROM session_bindings WHERE app_id = $app AND account_scope = $account ORDER BY display_name",
            reader => ReadBinding(reader, aliases),
            ("$app", _scope.AppId), ("$account", _scope.AccountScope));
    }

    /// <summary>
    /// Ids are compared with dashes removed and case ignored, so a dashed Guid matches an id stored
    /// in "N" form. A blank id returns null.
    /// </summary>
    public SessionBinding? GetById(string id)
    {
        return string.IsNullOrWhiteSpace(id)
            ? null
            : LoadAll().FirstOrDefault(b => Normalize(b.Id).Equals(Normalize(id), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The name is trimmed and compared ignoring case; a null or blank name returns null.
    /// </summary>
    public SessionBinding? FindByName(string displayName)
    {
        string? name = displayName?.Trim();
        return string.IsNullOrEmpty(name) ? null : LoadAll().FirstOrDefault(b => b.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A name that already exists returns the existing binding rather than a duplicate, refreshing
    /// its fingerprint only when a non-blank one is given. The binding is re-read so the result
    /// reflects that update.
    /// </summary>
    public SessionBinding Create(string displayName, string? visualFingerprint = null)
    {
        string name = RequireName(displayName);
        SessionBinding? existing = FindByName(name);
        if (existing is not null)
        {
            if (!string.IsNullOrWhiteSpace(visualFingerprint))
            {
                UpdateFingerprint(existing.Id, visualFingerprint);
            }

            return GetById(existing.Id) ?? existing;
        }

        // The "N" format gives 32 hex digits without dashes.
        string id = Guid.NewGuid().ToString("N");
        DateTimeOffset now = DateTimeOffset.Now;
        // fingerprint_updated_at stays NULL when no fingerprint is given.
        bool hasFingerprint = !string.IsNullOrWhiteSpace(visualFingerprint);
        _database.Execute(
            """
            INSERT INTO session_bindings(id, app_id, account_scope, display_name, visual_fingerprint, created_at, updated_at, fingerprint_updated_at)
            VALUES($id, $app, $account, $name, $fingerprint, $now, $now, $fingerprintAt)
            """,
            ("$id", id), ("$app", _scope.AppId), ("$account", _scope.AccountScope), ("$name", name),
            ("$fingerprint", hasFingerprint ? visualFingerprint : null),
            ("$now", SqliteDatabase.Timestamp(now)),
            ("$fingerprintAt", hasFingerprint ? SqliteDatabase.Timestamp(now) : null));
        // The result is built locally with no aliases instead of being re-read.
        return new SessionBinding(id, _scope.AppId, _scope.AccountScope, name, visualFingerprint, now, now, hasFingerprint ? now : null, Array.Empty<string>());
    }

    public SessionBinding Rename(string id, string newDisplayName)
    {
        string name = RequireName(newDisplayName);
        // A dashed Guid finds the binding as GetById does, and the stored id is used from here on.
        id = GetById(id)?.Id ?? id;
        // Renaming a binding to its own name, or a case variant of it, is allowed because a
        // conflict with the same id is ignored.
        SessionBinding? conflict = FindByName(name);
        if (conflict is not null && !string.Equals(conflict.Id, id, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"已存在名为“{name}”的绑定。");
        }

        _database.Execute(
            "UPDATE session_bindings SET display_name = $name, updated_at = $now WHERE id = $id",
            ("$name", name), ("$now", SqliteDatabase.Timestamp()), ("$id", id));
        // Throws when no row has this id after the update.
        return GetById(id) ?? throw new InvalidOperationException("绑定不存在。");
    }

    /// <summary>
    /// A blank fingerprint is stored as NULL; updated_at is refreshed too.
    /// </summary>
    public void UpdateFingerprint(string id, string? visualFingerprint)
    {
        string now = SqliteDatabase.Timestamp();
        _database.Execute(
            """
            UPDATE session_bindings
            SET visual_fingerprint = $fingerprint, fingerprint_updated_at = $now, updated_at = $now
            WHERE id = $id
            """,
            ("$fingerprint", string.IsNullOrWhiteSpace(visualFingerprint) ? null : visualFingerprint),
            ("$now", now), ("$id", id));
    }

    /// <summary>
    /// The alias is trimmed, and blank input is ignored. The upsert on (app, account, alias) keeps
    /// each alias attached to one binding per scope, so re-adding it moves it to the new id.
    /// </summary>
    public void AddOcrAlias(string id, string aliasText)
    {
        string? text = aliasText?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        string now = SqliteDatabase.Timestamp();
        _database.Execute(
            """
            INSERT INTO session_binding_ocr_aliases(app_id, account_scope, alias_text, binding_id, created_at, updated_at)
            VALUES($app, $account, $alias, $binding, $now, $now)
            ON CONFLICT(app_id, account_scope, alias_text) DO UPDATE SET
                binding_id = excluded.binding_id, updated_at = excluded.updated_at
            """,
            ("$app", _scope.AppId), ("$account", _scope.AccountScope), ("$alias", text), ("$binding", id), ("$now", now));
    }

    /// <summary>
    /// Rows are deleted only while the alias still belongs to this binding; the text is matched
    /// exactly as given.
    /// </summary>
    public void RemoveOcrAlias(string id, string aliasText)
    {
        _database.Execute(
            """
            DELETE FROM session_binding_ocr_aliases
            WHERE app_id = $app AND account_scope = $account AND binding_id = $binding AND alias_text = $alias
            """,
            ("$app", _scope.AppId), ("$account", _scope.AccountScope), ("$binding", id), ("$alias", aliasText));
    }

    public void Delete(string id)
    {
        _database.Execute("DELETE FROM session_bindings WHERE id = $id", ("$id", id));
        // The comparison ignores case.
        if (string.Equals(GetCurrentSessionId(), id, StringComparison.OrdinalIgnoreCase))
        {
            SetCurrentSessionId(null);
        }
    }

    public string? GetCurrentSessionId() => _database.GetState(_scope.CurrentSessionStateKey);

    public void SetCurrentSessionId(string? id)
    {
        // A blank id removes the key rather than storing an empty value.
        if (string.IsNullOrWhiteSpace(id))
        {
            _database.DeleteState(_scope.CurrentSessionStateKey);
        }
        else
        {
            _database.SetState(_scope.CurrentSessionStateKey, id);
        }
    }

    private Dictionary<string, List<string>> LoadAliasMap()
    {
        // The map is keyed by binding id, ignoring case.
        Dictionary<string, List<string>> map = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string bindingId, string alias) in _database.Query(
            "SELECT binding_id, alias_text FROM session_binding_ocr_aliases WHERE app_id = $app AND account_scope = $account",
            reader => (reader.GetString(0), reader.GetString(1)),
            ("$app", _scope.AppId), ("$account", _scope.AccountScope)))
        {
            if (!map.TryGetValue(bindingId, out List<string>? list))
            {
                list = new List<string>();
                map[bindingId] = list;
            }

            list.Add(alias);
        }

        return map;
    }

    /// <summary>
    /// Column indexes follow BindingColumns. A NULL fingerprint time becomes null, and bindings
    /// without aliases get an empty array.
    /// </summary>
    private static SessionBinding ReadBinding(SqliteDataReader reader, Dictionary<string, List<string>> aliases)
    {
        string id = reader.GetString(0);
        return new SessionBinding(
            id,
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            SqliteDatabase.ReadNullableString(reader, 4),
            SqliteDatabase.ParseTimestamp(reader.GetString(5)),
            SqliteDatabase.ParseTimestamp(reader.GetString(6)),
            reader.IsDBNull(7) ? null : SqliteDatabase.ParseTimestamp(reader.GetString(7)),
            aliases.TryGetValue(id, out List<string>? list) ? list : Array.Empty<string>());
    }

    private static string Normalize(string id) => id.Replace("-", string.Empty);

    /// <summary>
    /// The name is trimmed; null or blank input throws ArgumentException.
    /// </summary>
    private static string RequireName(string displayName)
    {
        string? name = displayName?.Trim();
        return string.IsNullOrEmpty(name) ? throw new ArgumentException("会话名称不能为空。", nameof(displayName)) : name;
    }
}
