using System.Text.RegularExpressions;
using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

public sealed class MemoFileExportServiceTests : IDisposable
{
    /// <summary>
    /// A fixed clock keeps the dates written into exports the same on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 12, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// With AutoSync off, no console file is written and SyncedPaths stays null.
    /// </summary>
    private static readonly ConsoleTodoSyncOptions NoSync = new(AutoSync: false);

    private readonly string _root = Path.Combine(Path.GetTempPath(), "sidememo-export-" + Guid.NewGuid().ToString("N"));
    private readonly LocalDataDirectoryService _dirs;
    private readonly LocalAttachmentStore _store;
    private readonly MemoFileExportService _exporter;

    public MemoFileExportServiceTests()
    {
        _dirs = new LocalDataDirectoryService(_root);
        _store = new LocalAttachmentStore(_dirs);
        _exporter = new MemoFileExportService(_dirs, _store, () => Now);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string TodoFile(string name) => Path.Combine(_dirs.TodoExportsDirectory, name);

    private static FinalTodoDraft Draft(string id, string content, params MemoAttachment[] images) => new("项目群", id, content, images);

    [Fact]
    public void FinalListUpsertsByTodoIdWritesRequestedFormatsAndCopiesImages()
    {
        var image = _store.Save([1, 2, 3]);
        // Formats are flags: Markdown plus Images writes the list and copies images, but no HTML
        // file.
        var first = _exporter.AddItemsToFinalTodoList(
            [Draft("t1", "[张三 2025-06-10 09:05] 周五交付"), Draft("t2", "报价", image)],
            TodoExportFormat.Markdown | TodoExportFormat.Images, NoSync);

        Assert.True(first.IsNew);
        Assert.Equal(2, first.TotalCount);
        Assert.Null(first.SyncedPaths);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(TodoFile("todo-images"), image.FileName)));
        // The image link is relative to the list file, so the export folder can be moved as a
        // whole.
        Assert.Contains($"](todo-images/{image.FileName})", File.ReadAllText(TodoFile("todo-list.md")));
        Assert.False(File.Exists(TodoFile("todo-list.html")));

        var again = _exporter.AddItemsToFinalTodoList([Draft("t1", "周五交付（改）")], TodoExportFormat.Text, NoSync);

        Assert.False(again.IsNew);
        Assert.Equal([TodoFile("todo-list.txt")], again.Paths);
        var todos = _exporter.LoadFinalTodos();
        Assert.Equal(2, todos.Count);
        var updated = todos.Single(t => t.TodoId == "t1");
        // A null Meta keeps the entry's sender and date read from the first version's header.
        Assert.Equal(("周五交付（改）", "张三", "2025-06-10 09:05"), (updated.Content, updated.Sender, updated.MessageDate));

        // OpenFinalTodo writes the asked list from todo.json first, so an item added as Text shows in the HTML list.
        _exporter.AddItemsToFinalTodoList([Draft("t3", "call back")], TodoExportFormat.Html, NoSync);
        _exporter.AddItemsToFinalTodoList([Draft("t4", "send invoice")], TodoExportFormat.Text, NoSync);
        _exporter.OpenFinalTodo(TodoExportFormat.Html);
        var html = File.ReadAllText(TodoFile("todo-list.html"));
        Assert.Contains("call back", html);
        Assert.Contains("send invoice", html);
    }

    [Fact]
    public void SingleItemAndBoardHtmlEscapeTextAndEmbedImagesWithDateChips()
    {
        // The HTML is expected to embed these four bytes base64-encoded as a PNG data URI.
        var image = _store.Save([137, 80, 78, 71]);
        // All formats give three paths, with the HTML file first.
        var paths = _exporter.ExportSingleItem("群<1>", "memo:x", "a <b> & c", [image], TodoExportFormat.All);
        var boardPath = _exporter.WriteMemosHtml(
            [new ExportItem("1", "[李四 2025-06-09 08:00] x<y", [image], Now, "客户群")], "看板", null);

        Assert.Equal(3, paths.Count);
        Assert.EndsWith(".html", paths[0]);
        var single = File.ReadAllText(paths[0]);
        var board = File.ReadAllText(boardPath);
        Assert.Contains("a &lt;b&gt; &amp; c", single);
        Assert.Contains("x&lt;y", board);
        // The sender is read from the header. With no priority given, P1 is written.
        Assert.Contains("data-sender=\"李四\" data-priority=\"P1\"", board);
        Assert.Contains("<tr data-date=\"2025-06-09\"", board);
        foreach (var html in new[] { single, board })
        {
            // Both pages carry the date-filter controls.
            Assert.Contains("data-period=\"last7\"", html);
            Assert.Contains("id=\"date-from\"", html);
            Assert.Contains("src=\"data:image/png;base64,iVBORw==\"", html);
        }
    }

    [Fact]
    public void ConsoleSyncReplacesAnchoredBlocksAndKeepsUserLines()
    {
        var custom = Path.Combine(_root, "mine", "todo.md");
        Directory.CreateDirectory(Path.GetDirectoryName(custom)!);
        File.WriteAllText(custom, "# 我的待办\n- [ ] 自己的事\n");
        var sync = new ConsoleTodoSyncOptions(true, custom);

        var result = _exporter.AddItemsToFinalTodoList([Draft("t1", "第一行\n第二行")], TodoExportFormat.Markdown, sync);
        // A line the user adds between syncs must survive the next sync.
        File.AppendAllText(custom, "- [ ] 用户新加\n");
        _exporter.AddItemsToFinalTodoList([Draft("t1", "改过")], TodoExportFormat.Markdown, sync);
        // A relative console path does not throw: the default console file is still written and a
        // warning is returned.
        var bad = _exporter.AddItemsToFinalTodoList([Draft("t2", "另一条")], TodoExportFormat.Markdown, new ConsoleTodoSyncOptions(true, "relative.md"));

        Assert.Equal([TodoFile("console_todo.md"), custom], result.SyncedPaths);
        Assert.Equal([TodoFile("console_todo.md")], bad.SyncedPaths);
        Assert.NotNull(bad.SyncWarning);
        var text = File.ReadAllText(custom);
        Assert.StartsWith("# 我的待办\n- [ ] 自己的事\n", text);
        Assert.Contains("用户新加", text);
        // Re-syncing t1 replaces its whole block, so one anchor remains and the old second line is
        // gone.
        Assert.Single(Regex.Matches(text, "smtd:id=t1 "));
        Assert.Contains("改过", text);
        Assert.DoesNotContain("第二行", text);

        // The write step of OpenConsoleTodo brings every entry into the file.
        Assert.Equal(custom, _exporter.SyncConsoleTodo(sync));
        Assert.Contains("smtd:id=t2 ", File.ReadAllText(custom));
        // A directory given as the console path is refused.
        Assert.Throws<ArgumentException>(() => _exporter.ConsoleTodoPath(new ConsoleTodoSyncOptions(true, _root)));
    }

    [Fact]
    public void SessionExportWritesFilesIndexAndMovesRenamedSessions()
    {
        var todo = new MemoTodo("1", "scope-a", "待办 <x>", 0, Now, Now, null, []);
        var first = _exporter.ExportSession("scope-a", "客户群", [todo], [new ArchivedMemo("2", "scope-a", "旧事", [], Now)]);
        // A second scope with the same display name must get its own files.
        var clash = _exporter.ExportSession("scope-b", "客户群", [], []);
        // Renaming scope-a moves its files, so the old Markdown path no longer exists.
        var renamed = _exporter.ExportSession("scope-a", "客户群2", [todo], []);

        Assert.NotEqual(first.HtmlPath, clash.HtmlPath);
        Assert.False(File.Exists(first.MarkdownPath));
        Assert.True(File.Exists(clash.MarkdownPath));
        Assert.Contains("- [ ] ", File.ReadAllText(renamed.MarkdownPath));
        Assert.Contains("data-state=\"待办\"", File.ReadAllText(renamed.HtmlPath));
        var index = File.ReadAllText(Path.Combine(_dirs.ExportsDirectory, "index.html"));
        Assert.Contains("客户群2", index);
        Assert.Contains("· 待办 &lt;x&gt;", index);
    }
}
