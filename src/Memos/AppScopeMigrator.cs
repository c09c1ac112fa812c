using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using selvanex.App.Infrastructure;

namespace selvanex.App.Memos;

/// <summary>
/// Additive schema migration: adds app_id/account_scope columns, defaulting to
/// WeChat/default, to scoped tables that still lack them.
/// </summary>
public static class AppScopeMigrator
{
    private static readonly string[] ScopedTables =
    [
        "current_memos",
        "archived_memos",
        "memo_todos",
        "session_bindings",
        "session_binding_ocr_aliases",
    ];

    /// <summary>Adds missing app_id / account_scope columns; returns how many columns were added.</summary>
    public static int Migrate(SqliteDatabase database)
    {
        // Returns 0 when every table already has both columns, so running it again is harmless.
        ArgumentNullException.ThrowIfNull(database);
        var altered = 0;
        using var connection = database.Open();
        // Table names are fixed in ScopedTables, which is why they can be placed straight into the
        // SQL text.
        foreach (var table in ScopedTables)
        {
            var columns = ReadColumns(connection, table);
            if (columns.Count == 0) continue; // optional table not present yet

            if (!columns.Contains("app_id"))
            {
                // SQLite only permits adding a NOT NULL column with a non-null default; existing
                // rows take 'wechat'.
                SqliteDatabase.Execute(connection, null, $"ALTER TABLE {table} ADD COLUMN app_id TEXT NOT NULL DEFAULT '{AppScope.WeChatDefault.AppId}'");
                altered++;
            }

            if (!columns.Contains("account_scope"))
            {
                SqliteDatabase.Execute(connection, null, $"ALTER TABLE {table} ADD COLUMN account_scope TEXT NOT NULL DEFAULT '{AppScope.DefaultAccountScope}'");
                altered++;
            }

            // The alias upsert conflicts on this key, which an older alias table lacks.
            if (table == "session_binding_ocr_aliases")
            {
                SqliteDatabase.Execute(connection, null, "CREATE UNIQUE INDEX IF NOT EXISTS ux_session_binding_ocr_aliases_scope ON session_binding_ocr_aliases(app_id, account_scope, alias_text)");
            }
        }
        return altered;
    }

    private static HashSet<string> ReadColumns(SqliteConnection connection, string table)
    {
        // Case-insensitive because SQLite column names are case-insensitive.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(" + table + ")";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // PRAGMA table_info: cid, name, type, notnull, dflt_value, pk
            columns.Add(reader.GetString(1));
        }
        return columns;
    }
}
