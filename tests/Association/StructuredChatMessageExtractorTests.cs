using selvanex.App.Association;

namespace selvanex.App.Tests.Association;

public sealed class StructuredChatMessageExtractorTests
{
    [Fact]
    public void CopiedMessageWithSenderAndTimeBecomesMemoLine()
    {
        var now = new DateTime(2026, 3, 5, 10, 0, 0);
        var messages = StructuredChatMessageExtractor.ParseClipboardText("张三 09:15\n明天下午三点开会", "项目群", now: now);

        var message = Assert.Single(messages);
        var line = StructuredChatMessageExtractor.ComposeMemoLine(message.Sender, message.Timestamp, message.Content, now, "项目群");
        Assert.Contains("明天下午三点开会", line);
    }
}
