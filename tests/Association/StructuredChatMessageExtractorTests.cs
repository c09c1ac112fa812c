using selvanex.App.Association;

namespace selvanex.App.Tests.Association;

public sealed class StructuredChatMessageExtractorTests
{
    private static readonly DateTime Now = new(2026, 3, 5, 10, 0, 0);

    [Fact]
    public void CopiedMessagesWithSenderAndTimeBecomeMemoLines()
    {
        // Each "sender date time" line opens a message and the line below it is the content, so
        // four lines give two messages.
        var messages = StructuredChatMessageExtractor.ParseClipboardText(
            "张三 2026-03-05 09:15\n明天下午三点开会\n李四 2026-03-05 09:20\n收到",
            currentDisplayName: "项目群",
            now: Now);

        Assert.Equal(2, messages.Count);
        var lines = messages
            .Select(m => StructuredChatMessageExtractor.ComposeMemoLine(m.Sender, m.Timestamp, m.Content, Now, "项目群"))
            .ToList();
        Assert.Equal(["[张三 2026-03-05 09:15] 明天下午三点开会", "[李四 2026-03-05 09:20] 收到"], lines);
    }

    [Fact]
    public void LoneTimeEndingLineStaysText()
    {
        // A line that ends in a time but has no date is not a header, so it stays content with an
        // empty sender.
        var message = Assert.Single(StructuredChatMessageExtractor.ParseClipboardText("会议改到 09:15", null, now: Now));

        Assert.Equal(string.Empty, message.Sender);
        Assert.Equal("会议改到 09:15", message.Content);
    }

    [Theory]
    [InlineData("项目群", null, "[2026-03-05 09:15] 好的")]
    [InlineData("对方", null, "[2026-03-05 09:15] 好的")]
    [InlineData("王五", null, "[王五 2026-03-05 09:15] 好的")]
    [InlineData("王五", "[08:00] 已有", "[08:00] 已有")]
    public void MemoLineDropsTheBoundPartyAndKeepsAnExistingHeader(string sender, string? content, string expected)
    {
        // A sender equal to the bound display name, or "对方", is left out of the header. Content
        // that already starts with a bracketed header is returned unchanged.
        var line = StructuredChatMessageExtractor.ComposeMemoLine(sender, "2026-03-05 09:15", content ?? "好的", Now, "项目群");

        Assert.Equal(expected, line);
    }

    [Fact]
    public void PollutedHeaderIsRebuiltWithTheSenderAboveIt()
    {
        // The sender standing alone above a header replaces the header's date label, and its own
        // line is removed.
        var cleaned = StructuredChatMessageExtractor.CleanPollutedMemoContent(
            "前文\n张三\n[3月5日 2026-03-05 15:50] 报价已发",
            "项目群");

        Assert.Equal("前文\n[张三 2026-03-05 15:50] 报价已发", cleaned);
    }
}
