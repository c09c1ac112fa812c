using System.Drawing;
using selvanex.App.Association;
using selvanex.App.Memos;

namespace selvanex.App.Tests.Association;

public sealed class MemoAssociationMatcherTests
{
    private static CurrentMemoOverviewItem Memo(string scope, string content) =>
        new("t-" + scope, scope, scope, true, content, [], DateTimeOffset.MinValue);

    private static ObservedChatMessage[] Lines(params string[] texts) =>
        texts.Select(t => new ObservedChatMessage(t, Rectangle.Empty)).ToArray();

    [Fact]
    public void NewChatLinesMatchMemosOfOtherScopesOnly()
    {
        var memos = new[] { Memo("current", "报价单XR2048周五确认"), Memo("other", "报价单XR2048周五确认") };

        var hits = new MemoAssociationMatcher().Match(Lines("今天天气不错", "XR2048 的报价单周五确认吗"), memos, "current");

        var hit = Assert.Single(hits);
        Assert.Equal("other", hit.Memo.ScopeKey);
        Assert.Equal("XR2048 的报价单周五确认吗", hit.MatchedMessage);
        Assert.Equal(AssociationLevel.Strong, hit.Level);
    }

    [Fact]
    public void BlacklistedWordDoesNotScore()
    {
        // Longer than the message, so only the phrase feature can score.
        var memos = new[] { Memo("other", "季度复盘会议，采购清单") };
        var lines = Lines("明天季度复盘会议");

        Assert.NotEmpty(new MemoAssociationMatcher().Match(lines, memos, "current"));
        Assert.Empty(new MemoAssociationMatcher(new AssociationBlacklist(["季度复盘会议"])).Match(lines, memos, "current"));
    }
}
