using selvanex.App.Memos;
using selvanex.App.Sessions;

namespace selvanex.App.Tests.Memos;

public sealed class AppScopeMigratorTests
{
    [Fact]
    public void OldUnscopedDatabaseStartsAndOldRowsGetDefaultScope()
    {
        // The database is left uninitialised so the pre-scope tables can be created by hand before
        // Initialize sees them.
        using var temp = new TempDatabase(initialize: false);
        var at = SqliteDatabase.Timestamp();
        temp.Database.Execute("""
            CREATE TABLE current_memos(scope_key TEXT PRIMARY KEY, content TEXT NOT NULL, attachments_json TEXT NOT NULL DEFAULT '[]', updated_at TEXT NOT NULL);
            CREATE TABLE memo_todos(id TEXT PRIMARY KEY, scope_key TEXT NOT NULL, content TEXT NOT NULL, sort_order INTEGER NOT NULL,
                created_at TEXT NOT NULL, updated_at TEXT NOT NULL, completed_at TEXT NULL, attachments_json TEXT NOT NULL DEFAULT '[]');
            CREATE TABLE archived_memos(id TEXT PRIMARY KEY, scope_key TEXT NOT NULL, content TEXT NOT NULL, attachments_json TEXT NOT NULL, archived_at TEXT NOT NULL);
            CREATE TABLE session_bindings(id TEXT PRIMARY KEY, display_name TEXT NOT NULL, visual_fingerprint TEXT NULL,
                created_at TEXT NOT NULL, updated_at TEXT NOT NULL, fingerprint_updated_at TEXT NULL);
            CREATE TABLE session_binding_ocr_aliases(alias_text TEXT PRIMARY KEY, binding_id TEXT NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
            INSERT INTO memo_todos VALUES('t1', 'b1', 'old todo', 0, $at, $at, NULL, '[]');
            INSERT INTO current_memos VALUES('b1', 'old memo', '[]', $at);
            INSERT INTO session_bindings VALUES('b1', '老群', NULL, $at, $at, NULL);
            """, ("$at", at));

        // Initialize must run against the old unscoped schema without failing, before any
        // migration has happened.
        temp.Database.Initialize();
        // The second run must find nothing left to migrate, so migrating twice changes nothing.
        Assert.Equal(10, AppScopeMigrator.Migrate(temp.Database));
        Assert.Equal(0, AppScopeMigrator.Migrate(temp.Database));

        var store = new SqliteCurrentMemoStore(temp.Database, AppScope.WeChatDefault);
        Assert.Equal("old todo", Assert.Single(store.LoadTodos("b1")).Content);
        var sessions = new SqliteSessionBindingStore(temp.Database, AppScope.WeChatDefault);
        sessions.AddOcrAlias("b1", "老群l");
        // Adding the same alias twice must not throw.
        sessions.AddOcrAlias("b1", "老群l");
        Assert.Equal("老群", Assert.Single(sessions.LoadAll()).DisplayName);
        Assert.Equal(2, store.CountAllActive());
        Assert.Equal(0, new SqliteCurrentMemoStore(temp.Database, AppScope.WeWorkDefault).CountAllActive());
    }
}
