using selvanex.App.Memos;
using selvanex.App.Sessions;

namespace selvanex.App.Tests.Memos;

public sealed class SqliteCurrentMemoStoreTests
{
    private static readonly MemoAttachment Image = new("img", "img.png", "img.png", DateTimeOffset.Now);

    [Fact]
    public void MemoJobKeepsMemoTodosArchivesAndOrder()
    {
        using var temp = new TempDatabase();
        // The logger writes into the logs folder checked at the end of the test.
        var store = new SqliteCurrentMemoStore(temp.Database, AppScope.WeChatDefault, new MemoOperationLogger(Path.Combine(temp.Folder, "logs")));

        store.SaveMemo("s1", "memo one", [Image]);
        var a = store.AddTodo("s1", "a");
        var b = store.AddTodo("s1", "b");
        var c = store.AddTodo("s1", "c");
        store.AddTodo("s1");
        store.ReorderTodos("s1", [c.Id, a.Id, b.Id]);
        Assert.Equal(["c", "a", "b", ""], store.LoadTodos("s1").Select(t => t.Content));
        Assert.Equal(3, store.CountPendingTodos("s1"));

        var archive = store.CompleteAndArchiveTodo(a.Id);
        Assert.NotNull(archive);
        Assert.Null(store.CompleteAndArchiveTodo(a.Id));
        Assert.Equal(["c", "b", ""], store.LoadTodos("s1").Select(t => t.Content));
        Assert.Equal("a", Assert.Single(store.LoadArchives("s1")).Content);

        var restored = store.RestoreArchive(archive.Id);
        Assert.Equal("a", store.LoadTodos("s1")[^1].Content);
        Assert.Equal(restored!.Id, store.LoadTodos("s1")[^1].Id);
        Assert.Empty(store.LoadArchives("s1"));

        store.SaveMemo("s2", "memo two", []);
        store.MoveScope("s1", "s2");
        Assert.Empty(store.LoadTodos("s1"));
        Assert.Equal(4, store.LoadTodos("s2").Count);
        var merged = store.LoadMemo("s2");
        Assert.Equal("memo two" + Environment.NewLine + "memo one", merged.Content);
        Assert.Equal("img", Assert.Single(merged.Attachments).Id);
        Assert.True(store.LoadMemo("s1").IsEmpty);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(temp.Folder, "logs"), "memo-operations-*.log"));
    }

    [Theory]
    [InlineData(ArchiveContentKind.TextOnly, "", 1, true)]
    [InlineData(ArchiveContentKind.ImagesOnly, "text", 0, true)]
    [InlineData(ArchiveContentKind.All, "", 0, false)]
    public void PartialArchiveLeavesTheRestOnTheTodo(ArchiveContentKind kind, string remainingText, int remainingImages, bool stillPending)
    {
        using var temp = new TempDatabase();
        var store = new SqliteCurrentMemoStore(temp.Database, AppScope.WeChatDefault);
        var todo = store.AddTodo("s1");
        store.UpdateTodo(todo.Id, "text", [Image]);

        store.ArchiveTodo(todo.Id, kind);

        var left = store.LoadTodos("s1").SingleOrDefault();
        Assert.Equal(stillPending, left is not null);
        if (left is not null)
        {
            Assert.Equal(remainingText, left.Content);
            Assert.Equal(remainingImages, left.Attachments.Count);
        }
    }

    [Fact]
    public void OverviewListsActiveMemosOfTheScopeWithBoundName()
    {
        using var temp = new TempDatabase();
        var scope = AppScope.WeChatDefault;
        var store = new SqliteCurrentMemoStore(temp.Database, scope);
        var binding = new SqliteSessionBindingStore(temp.Database, scope).Create("项目群");
        store.AddTodo(binding.Id, "bound todo");
        store.AddTodo(binding.Id);
        store.CompleteAndArchiveTodo(store.AddTodo(binding.Id, "done").Id);
        store.SaveMemo(binding.Id, "bound memo", []);
        // A whitespace-only memo does not count as active.
        store.SaveMemo("empty", " ", []);
        store.AddTodo(scope.UnboundScopeKey, "loose");
        // A row from another app scope must not appear in this scope's overview.
        new SqliteCurrentMemoStore(temp.Database, AppScope.WeWorkDefault).AddTodo("other", "other app");

        var items = new SqliteCurrentMemoOverviewStore(temp.Database, scope).LoadAllActiveMemos();

        Assert.Equal(["bound memo", "bound todo", "loose"], items.Select(i => i.Content).Order());
        var memo = items.Single(i => i.Content == "bound memo");
        Assert.True(memo.IsBound && memo.ObjectName == "项目群" && memo.TodoId == "");
        var loose = items.Single(i => i.Content == "loose");
        Assert.False(loose.IsBound);
        Assert.Equal("", loose.ObjectName);
        Assert.True(items.Single(i => i.Content == "bound todo").IsTodo);
        Assert.Equal(3, store.CountAllActive());
    }
}
