using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

public sealed class ProjectHubExportServiceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sidememo-hub-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void EmptyHubGetsIndexAndUpsertedRecordIsListed()
    {
        var dirs = new LocalDataDirectoryService(_root);
        var hub = new ProjectHubExportService(dirs, new LocalAttachmentStore(dirs));

        // The index is written even when there are no records.
        hub.EnsureHubIndex();
        Assert.Contains("暂无项目", File.ReadAllText(hub.IndexHtmlPath));

        hub.UpsertProjectRecord(new ProjectStructuredRecord("r1", "星火<项目>", "板卡点不亮", "张三", "RK3588", "", "", "",
            "客户群", "", "", "", [], DateTimeOffset.Now));
        // Record fields are HTML-escaped in both the index and the matrix.
        Assert.Contains("星火&lt;项目&gt;", File.ReadAllText(hub.IndexHtmlPath));
        Assert.Contains("板卡点不亮", File.ReadAllText(hub.MatrixHtmlPath));
    }

    /// <summary>
    /// In each case a null section keeps its defaults. The other section adds exactly one entry: a
    /// form merged into the defaults, or an extra chip.
    /// </summary>
    [Theory]
    [InlineData("""{"chips":null,"forms":{"耳夹耳机":["耳夹"]}}""")]
    [InlineData("""{"chips":["ATS9999"],"solutions":null}""")]
    public void DictionaryFileWithNullSectionKeepsTheOtherSections(string json)
    {
        Directory.CreateDirectory(_root);
        File.WriteAllText(Path.Combine(_root, ProjectDictionary.FileName), json);

        var dictionary = ProjectDictionary.Load(_root);

        Assert.Equal(ProjectDictionary.Default.Forms.Count + 1, dictionary.Forms.Count + dictionary.ExtraChips.Count);
    }
}
