using selvanex.App.Memos;
using selvanex.App.Sessions;
using selvanex.App.Tests.Memos;

namespace selvanex.App.Tests.Sessions;

public sealed class SqliteSessionBindingStoreTests
{
    [Fact]
    public void BindingsKeepOcrAliasesPerScope()
    {
        using var temp = new TempDatabase();
        var store = new SqliteSessionBindingStore(temp.Database, AppScope.WeChatDefault);
        var first = store.Create("项目群", "fp1");
        var second = store.Create("客户群");
        // Creating a name that already exists returns the existing binding.
        Assert.Equal(first.Id, store.Create("项目群").Id);

        store.AddOcrAlias(first.Id, "项目 群");
        store.AddOcrAlias(first.Id, "項目群");
        // Aliases belong to each binding: removing the alias from the first binding leaves the
        // second's copy.
        store.AddOcrAlias(second.Id, "項目群");
        store.RemoveOcrAlias(first.Id, "項目群");

        var all = store.LoadAll();
        Assert.Equal(["项目 群"], all.Single(b => b.Id == first.Id).OcrAliases);
        Assert.Equal(["項目群"], all.Single(b => b.Id == second.Id).OcrAliases);
        Assert.Equal("fp1", store.FindByName("项目群")!.VisualFingerprint);
        // Another scope in the same database sees none of these bindings.
        Assert.Empty(new SqliteSessionBindingStore(temp.Database, AppScope.WeWorkDefault).LoadAll());

        store.SetCurrentSessionId(first.Id);
        Assert.Equal(first.Id, store.GetCurrentSessionId());
        // Deleting the current session also clears the current session id.
        store.Delete(first.Id);
        Assert.Null(store.GetCurrentSessionId());
        Assert.Null(store.GetById(first.Id));
    }
}
