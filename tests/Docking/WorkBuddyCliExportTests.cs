using System.Text.Json;
using selvanex.App.Docking;
using selvanex.App.Memos;
using selvanex.App.Sessions;

namespace selvanex.App.Tests.Docking;

public sealed class WorkBuddyCliExportTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary root, which Dispose removes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("wb-cli-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void ExportWritesBundleFromStoredDataAndAppendsEvent()
    {
        // The same start-up steps as main.cs RunWorkBuddyCliExport, on a temporary data root.
        var directories = new LocalDataDirectoryService(Path.Combine(_root, "data-root"));
        directories.EnsureCreated();
        var database = new SqliteDatabase(directories.DatabasePath);
        database.Initialize();
        AppScopeMigrator.Migrate(database);
        var sessions = new SqliteSessionBindingStore(database, AppScope.WeChatDefault);
        var memos = new SqliteCurrentMemoStore(database, AppScope.WeChatDefault);
        // The bundle flags the first name as naming-compliant and "群聊" as not. The memo text on
        // the second session does not change that.
        var good = sessions.Create("华强-门禁项目-ESP32-量产");
        var bad = sessions.Create("群聊");
        memos.SaveMemo(bad.Id, "华强的门禁项目用 ESP32，讨论量产排期", []);
        memos.AddTodo(good.Id, "确认样品");
        new MemoFileExportService(directories, new LocalAttachmentStore(directories)).AddItemsToFinalTodoList(
            [new FinalTodoDraft("门禁群", "todo-1", "周五前回复报价", [], new TodoMetadata("P0"))],
            TodoExportFormat.Markdown, new ConsoleTodoSyncOptions(AutoSync: false));
        var settings = new SqliteUiSettingsStore(database).Load();
        var target = Path.Combine(_root, "out");

        // The folder may arrive wrapped in quotes. The bundle still lands in the unquoted path.
        Assert.True(WorkBuddyCliExport.TryParse(["--export-workbuddy", $"\"{target}\""], out var request, out _));
        var result = WorkBuddyCliExport.Run(request, settings, directories, database, DateTimeOffset.Now, "1.2.3");

        Assert.Equal(WorkBuddyCliExport.ExitOk, result.ExitCode);
        Assert.Contains("会话 2、待办 1、项目记录 0", result.Message);
        using var bundle = JsonDocument.Parse(File.ReadAllText(Path.Combine(target, WorkBuddyIntegrationService.BundleFileName)));
        var exported = bundle.RootElement.GetProperty("sessions").EnumerateArray()
            .ToDictionary(s => s.GetProperty("bindingId").GetString()!, s => s.GetProperty("namingCompliant").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { [good.Id] = true, [bad.Id] = false }, exported);
        Assert.Equal("周五前回复报价", bundle.RootElement.GetProperty("todos")[0].GetProperty("content").GetString());
        // Each export appends one line to the events file, so a fresh folder holds exactly one
        // bundle.exported event.
        var line = Assert.Single(File.ReadAllLines(Path.Combine(target, WorkBuddyIntegrationService.EventsFileName)));
        Assert.Contains("\"bundle.exported\"", line);
    }

    [Fact]
    public void RelativeFolderIsRejectedAndUnwritableFolderFails()
    {
        // A relative folder is refused at parse time with an error, and nothing is created under
        // the root.
        Assert.False(WorkBuddyCliExport.TryParse(["--export-workbuddy", "out\\wb"], out _, out var error));
        Assert.NotEmpty(error);
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root));

        var directories = new LocalDataDirectoryService(_root);
        directories.EnsureCreated();
        var database = new SqliteDatabase(directories.DatabasePath);
        database.Initialize();
        // A plain file standing where the parent folder should be makes the target impossible to
        // create. Run reports ExitFailed rather than throwing.
        var blocker = Path.Combine(_root, "file");
        File.WriteAllText(blocker, "");
        var result = WorkBuddyCliExport.Run(new WorkBuddyCliRequest(Path.Combine(blocker, "wb")),
            UiSettings.Default, directories, database, DateTimeOffset.Now, "1.2.3");

        Assert.Equal(WorkBuddyCliExport.ExitFailed, result.ExitCode);
    }
}
