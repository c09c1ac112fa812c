using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

public sealed class LocalAttachmentStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, so runs never share attachment files.
    /// </summary>
    private readonly LocalDataDirectoryService _directories =
        new(Path.Combine(Path.GetTempPath(), "sidememo-tests-" + Guid.NewGuid().ToString("N")));

    public void Dispose()
    {
        if (Directory.Exists(_directories.RootDirectory))
        {
            Directory.Delete(_directories.RootDirectory, recursive: true);
        }
    }

    [Fact]
    public void SavedImageResolvesInsideTheFolderAndDeletes()
    {
        var store = new LocalAttachmentStore(_directories);

        var attachment = store.Save([1, 2, 3], "jpg");
        var path = store.ResolvePath(attachment);

        Assert.Equal(Path.GetFullPath(_directories.AttachmentsDirectory), Path.GetDirectoryName(path));
        Assert.EndsWith(".jpg", path);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(path));
        // Two saves never reuse an id.
        Assert.NotEqual(attachment.Id, store.Save([1]).Id);
        store.Delete(attachment);
        Assert.False(File.Exists(path));
        // Deleting an attachment whose file is already gone must not throw.
        store.Delete(attachment);
    }

    /// <summary>
    /// A parent-relative path, an absolute path and an empty path are refused by both ResolvePath
    /// and Delete.
    /// </summary>
    [Theory]
    [InlineData("../outside.png")]
    [InlineData("/tmp/outside.png")]
    [InlineData("")]
    public void PathEscapingTheFolderIsRefused(string relativePath)
    {
        var store = new LocalAttachmentStore(_directories);
        var attachment = new MemoAttachment("x", "outside.png", relativePath, DateTimeOffset.Now);

        Assert.Throws<ArgumentException>(() => store.ResolvePath(attachment));
        Assert.Throws<ArgumentException>(() => store.Delete(attachment));
    }
}
