using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

public sealed class MemoExportRendererTests
{
    /// <summary>
    /// The year argument (2024) is used only for month/day dates. Seconds are dropped and a
    /// single-digit hour is padded.
    /// </summary>
    [Theory]
    [InlineData("[张三 2025-06-10 09:05] 明天开会", "张三", "2025-06-10", "09:05", "明天开会")]
    [InlineData("[2025-06-10 9:05:33] 收到", "", "2025-06-10", "09:05", "收到")]
    [InlineData("[10:21] 好的", "", "", "10:21", "好的")]
    [InlineData("[李四 10:21] 好的", "李四", "", "10:21", "好的")]
    [InlineData("[王五 5月1日 08:00] 放假", "王五", "2024-05-01", "08:00", "放假")]
    [InlineData("[项目群] 只有名字", "项目群", "", "", "只有名字")]
    public void ParsesEachHeaderForm(string line, string sender, string date, string time, string rest)
    {
        Assert.True(MemoExportRenderer.TryParseStructuredMemoHeader(line, out var s, out var d, out var t, out var r, 2024));
        Assert.Equal((sender, date, time, rest), (s, d, t, r));
    }

    [Fact]
    public void LineWithoutHeaderIsNotParsed() =>
        Assert.False(MemoExportRenderer.TryParseStructuredMemoHeader("普通正文 [附注]", out _, out _, out _, out _, 2024));

    [Fact]
    public void DeriveMetadataFillsOnlyBlankFieldsFromFirstHeaders()
    {
        // The first header has no sender or date, so both come from the second. The preset
        // Assignee is kept, and "p0" is upper-cased to "P0".
        var meta = MemoExportRenderer.DeriveMetadata("[10:00] 早\n[张三 2025-06-10 09:05] 开会", new TodoMetadata("p0", Assignee: "我"), 2025);

        Assert.Equal(new TodoMetadata("P0", "张三", "2025-06-10 09:05", "我"), meta);
    }

    /// <summary>
    /// The second case trims to nothing and gets the fallback. The third joins the lines with one
    /// space, then cuts to 6 characters.
    /// </summary>
    [Theory]
    [InlineData("a<b>:c\"d/e\\f|g?h*i", 60, "a_b__c_d_e_f_g_h_i")]
    [InlineData("  \t ..", 60, "fallback")]
    [InlineData("名字\n 很长很长很长", 6, "名字 很长很")]
    public void SafeFileNameReplacesInvalidCharactersAndCaps(string name, int maxLength, string expected) =>
        Assert.Equal(expected, MemoExportRenderer.SafeFileName(name, "fallback", maxLength));

    [Fact]
    public void AnchorIdRoundTripsThroughConsolePattern()
    {
        // "--" cannot appear inside an HTML comment, so the id must never contain it or the anchor
        // would break.
        var id = MemoExportRenderer.SafeAnchorId("merge:a b--c>");
        var match = MemoExportRenderer.ConsoleAnchorPattern().Match("- [ ] x <!-- smtd:id=" + id + " -->");

        Assert.Equal(id, match.Groups["id"].Value);
        Assert.DoesNotContain("--", id);
    }
}
