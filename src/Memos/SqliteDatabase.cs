using System.Globalization;
using Microsoft.Data.Sqlite;

namespace selvanex.App.Memos;

/// <summary>
/// Thin layer over Microsoft.Data.Sqlite: one database file, a new connection per call, values
/// always bound as parameters.
/// </summary>
public sealed class SqliteDatabase
{
    private readonly string _connectionString;

    /// <summary>Works on the database file at <paramref name="databasePath"/>.</summary>
    public SqliteDatabase(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            DefaultTimeout = 30,
        }.ToString();
    }

    /// <summary>
    /// Creates every table the stores use. Safe to run again, and on an older database whose
    /// scoped tables still lack app_id/account_scope (AppScopeMigrator adds them afterwards).
    /// </summary>
    public void Initialize()
    {
        using var connection = Open();
        Execute(connection, null, "PRAGMA journal_mode=WAL");
        Execute(connection, null, """
            CREATE TABLE IF NOT EXISTS app_state(
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS current_memos(
                scope_key TEXT PRIMARY KEY,
                app_id TEXT NOT NULL DEFAULT 'wechat',
                account_scope TEXT NOT NULL DEFAULT 'default',
                content TEXT NOT NULL,
                attachments_json TEXT NOT NULL DEFAULT '[]',
                updated_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS memo_todos(
                id TEXT PRIMARY KEY,
                app_id TEXT NOT NULL DEFAULT 'wechat',
                account_scope TEXT NOT NULL DEFAULT 'default',
                scope_key TEXT NOT NULL,
                content TEXT NOT NULL,
                sort_order INTEGER NOT NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                completed_at TEXT NULL,
                attachments_json TEXT NOT NULL DEFAULT '[]');
            CREATE INDEX IF NOT EXISTS ix_memo_todos_scope ON memo_todos(scope_key, completed_at, sort_order);
            CREATE TABLE IF NOT EXISTS archived_memos(
                id TEXT PRIMARY KEY,
                app_id TEXT NOT NULL DEFAULT 'wechat',
                account_scope TEXT NOT NULL DEFAULT 'default',
                scope_key TEXT NOT NULL,
                content TEXT NOT NULL,
                attachments_json TEXT NOT NULL DEFAULT '[]',
                archived_at TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_archived_memos_scope ON archived_memos(scope_key);
            CREATE TABLE IF NOT EXISTS session_bindings(
                id TEXT PRIMARY KEY,
                app_id TEXT NOT NULL DEFAULT 'wechat',
                account_scope TEXT NOT NULL DEFAULT 'default',
                display_name TEXT NOT NULL,
                visual_fingerprint TEXT NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                fingerprint_updated_at TEXT NULL);
            CREATE TABLE IF NOT EXISTS session_binding_ocr_aliases(
                app_id TEXT NOT NULL DEFAULT 'wechat',
                account_scope TEXT NOT NULL DEFAULT 'default',
                alias_text TEXT NOT NULL,
                binding_id TEXT NOT NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                PRIMARY KEY(app_id, account_scope, alias_text));
            CREATE TABLE IF NOT EXISTS capture_regions(
                app_id TEXT NOT NULL,
                profile_key TEXT NOT NULL,
                region_kind TEXT NOT NULL,
                left_ratio REAL NOT NULL,
                top_ratio REAL NOT NULL,
                width_ratio REAL NOT NULL,
                height_ratio REAL NOT NULL,
                PRIMARY KEY(app_id, profile_key, region_kind));
            """);
    }

    /// <summary>
    /// A new, opened connection that the caller owns.
    /// </summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Runs a statement on its own connection and returns the affected row count.
    /// </summary>
    public int Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = Open();
        return Execute(connection, null, sql, parameters);
    }

    /// <summary>
    /// Runs a statement on the given connection and transaction (which may be null).
    /// </summary>
    public static int Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = CreateCommand(connection, transaction, sql, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every row through <paramref name="map"/>.
    /// </summary>
    public IReadOnlyList<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] parameters)
    {
        using var connection = Open();
        using var command = CreateCommand(connection, null, sql, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
        {
            rows.Add(map(reader));
        }

        return rows;
    }

    /// <summary>
    /// The first column of the first row converted to <typeparamref name="T"/>; NULL or no row
    /// gives the default.
    /// </summary>
    public T Scalar<T>(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = Open();
        using var command = CreateCommand(connection, null, sql, parameters);
        var value = command.ExecuteScalar();
        if (value is null or DBNull)
        {
            return default!;
        }

        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>The app_state value under <paramref name="key"/>; null when missing.</summary>
    public string? GetState(string key) =>
        Scalar<string?>("SELECT value FROM app_state WHERE key = $key", ("$key", key));

    /// <summary>Inserts or replaces the app_state value under <paramref name="key"/>.</summary>
    public void SetState(string key, string value) =>
        Execute(
            "INSERT INTO app_state(key, value) VALUES($key, $value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$key", key),
            ("$value", value));

    /// <summary>Removes the app_state value under <paramref name="key"/>.</summary>
    public void DeleteState(string key) =>
        Execute("DELETE FROM app_state WHERE key = $key", ("$key", key));

    /// <summary>
    /// Round-trip text of <paramref name="value"/> (now when null); fixed width, so it sorts as
    /// text.
    /// </summary>
    public static string Timestamp(DateTimeOffset? value = null) =>
        (value ?? DateTimeOffset.Now).ToString("O", CultureInfo.InvariantCulture);

    /// <summary>Reads a text written by <see cref="Timestamp"/>.</summary>
    public static DateTimeOffset ParseTimestamp(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>The column as text, or null when it is NULL.</summary>
    public static string? ReadNullableString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    private static SqliteCommand CreateCommand(SqliteConnection connection, SqliteTransaction? transaction, string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }
}
