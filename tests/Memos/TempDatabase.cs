using Microsoft.Data.Sqlite;
using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

/// <summary>A database file in a fresh temporary folder, deleted on dispose.</summary>
internal sealed class TempDatabase : IDisposable
{
    public TempDatabase(bool initialize = true)
    {
        Folder = Path.Combine(Path.GetTempPath(), "sidememo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Database = new SqliteDatabase(Path.Combine(Folder, "test.sqlite"));
        if (initialize)
        {
            Database.Initialize();
        }
    }

    public string Folder { get; }

    public SqliteDatabase Database { get; }

    public void Dispose()
    {
        // Pooled connections keep the file open.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
