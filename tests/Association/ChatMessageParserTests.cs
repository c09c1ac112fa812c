using System.Drawing;
using selvanex.App.Association;
using selvanex.App.Recognition;

namespace selvanex.App.Tests.Association;

public sealed class ChatMessageParserTests
{
    [Fact]
    public void WrappedLinesJoinAndNoiseAndDistantLinesStayApart()
    {
        var lines = new List<OcrLine>
        {
            new("请把报价单", 0.9, new Rectangle(20, 100, 200, 20)),
            new("9:05", 0.9, new Rectangle(150, 60, 40, 16)),
            new("https://example.invalid/x", 0.9, new Rectangle(20, 300, 200, 20)),
            new("发给我", 0.9, new Rectangle(22, 124, 80, 20)),
            new("另一条消息", 0.9, new Rectangle(20, 220, 150, 20)),
        };

        var messages = ChatMessageParser.Parse(lines);

        Assert.Equal(["请把报价单发给我", "另一条消息"], messages.Select(m => m.Text));
        Assert.Equal(new Rectangle(20, 100, 200, 44), messages[0].Box);
    }

    [Theory]
    [InlineData("2024-1-5", true)]
    [InlineData("www.example.invalid", true)]
    [InlineData("24:00", false)]
    [InlineData("看 https://x.invalid", false)]
    public void NoiseIsOnlyWholeTimestampsAndLeadingLinks(string text, bool noise)
    {
        Assert.Equal(noise, ChatMessageParser.IsNoise(text));
    }
}
