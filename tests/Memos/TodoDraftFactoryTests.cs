using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

public sealed class TodoDraftFactoryTests
{
    private static readonly MemoAttachment Image = new("img-1", "a.png", "a.png", DateTimeOffset.MinValue);

    private static readonly TodoSource[] Sources =
    [
        new("t1", " 报价 ", [], "项目群", "b1"),
        new("memo:b2", "", [Image], "客户群", "b2"),
        new("archive:a3", "旧事", [], "项目群", null),
    ];

    [Fact]
    public void MergedDraftTakesTheDominantSessionAStableIdAndEachImageOnce()
    {
        // Source 1 appears twice, yet its image is kept only once. 项目群 wins as the session of two
        // sources, the text is trimmed and the priority is upper-cased.
        var merged = TodoDraftFactory.BuildMerged([.. Sources, Sources[1]], " 合并正文 ", TodoMetadata.Default with { Priority = "p0" });
        // The merged id must not depend on the order of the sources.
        var reordered = TodoDraftFactory.BuildMerged([Sources[2], Sources[0], Sources[1]], "x", TodoMetadata.Default);

        Assert.Equal("项目群", merged.SessionName);
        Assert.Equal("合并正文", merged.Content);
        Assert.StartsWith(TodoDraftFactory.MergedIdPrefix, merged.TodoId);
        Assert.Equal(merged.TodoId, reordered.TodoId);
        Assert.Equal("P0", merged.Meta!.Priority);
        Assert.Single(merged.Attachments);
    }

    [Fact]
    public void BatchSkipsEmptyTextWithoutImagesAndPerItemMetaWins()
    {
        var own = TodoMetadata.Default with { Assignee = "王五" };
        // Edits pair with sources by index. The third has no text and no images, so it is skipped,
        // while the image keeps the second. Per-item meta wins over the shared meta.
        var drafts = TodoDraftFactory.BuildBatchDetailed(
            Sources,
            [new("报价", "新群", own), new(" ", null, null), new("", null, null)],
            TodoMetadata.Default with { Priority = "P2" });

        Assert.Equal(["t1", "memo:b2"], drafts.Select(d => d.TodoId));
        Assert.Equal("新群", drafts[0].SessionName);
        Assert.Equal("王五", drafts[0].Meta!.Assignee);
        Assert.Equal("客户群", drafts[1].SessionName);
        Assert.Equal("P2", drafts[1].Meta!.Priority);
    }

    [Fact]
    public void SourceUpdatesKeepOriginalTextWhereTheEditIsEmpty()
    {
        // In batch mode an empty edit keeps the source's own text. In merged mode every source
        // keeps its text and only the session name changes.
        var batch = TodoDraftFactory.BuildSourceUpdates(Sources, true, null, "", [new("新", null, null), new("", null, null), new("", "项目群", null)]);
        var merged = TodoDraftFactory.BuildSourceUpdates(Sources, false, "合并群", "合并正文");

        Assert.Equal(["新", "", "旧事"], batch.Select(u => u.NewContent));
        Assert.All(merged, u => Assert.Equal("合并群", u.NewSessionName));
        Assert.Equal(Sources.Select(s => s.Content), merged.Select(u => u.NewContent));
    }
}
