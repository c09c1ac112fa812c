using selvanex.App.Capture;

namespace selvanex.App.Tests.Capture;

public sealed class CaptureTextDeduperTests
{
    [Fact]
    public void SameTextIsRefusedWithinTheWindowAndAcceptedAfterIt()
    {
        var deduper = new CaptureTextDeduper();
        var start = new DateTimeOffset(2026, 3, 5, 10, 0, 0, TimeSpan.Zero);

        Assert.True(deduper.TryAccept("明天 开会", start));
        // Spacing and line breaks are ignored when comparing, so this is still a repeat of the
        // first text.
        Assert.False(deduper.TryAccept("  明天\n开会 ", start.AddSeconds(1)));
        Assert.True(deduper.TryAccept("后天开会", start.AddSeconds(1)));
        Assert.True(deduper.TryAccept("明天 开会", start.AddSeconds(10)));
    }
}
