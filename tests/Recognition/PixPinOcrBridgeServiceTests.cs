using selvanex.App.Recognition;

namespace selvanex.App.Tests.Recognition;

public sealed class PixPinOcrBridgeServiceTests
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(5);

    [Fact]
    public async Task ReturnsTheFirstNonBlankTextAfterTheSequenceChanges()
    {
        uint sequence = 7;
        var reads = new Queue<string?>([null, "  ", "识别结果"]);

        var text = await PixPinOcrBridgeService.WaitForClipboardTextAsync(
            7, () => ++sequence > 9 ? sequence : 7, () => reads.Dequeue(), TimeSpan.FromSeconds(10), Poll, CancellationToken.None);

        Assert.Equal("识别结果", text);
    }

    [Fact]
    public async Task ReturnsNullOnTimeoutOrCancel()
    {
        // The sequence never changes, so the old clipboard text is never returned. One call times
        // out at 50 ms; the other is cancelled while its 30 s timeout is still running.
        var timedOut = await PixPinOcrBridgeService.WaitForClipboardTextAsync(
            1, () => 1, () => "old text", TimeSpan.FromMilliseconds(50), Poll, CancellationToken.None);
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(50));
        var cancelled = await PixPinOcrBridgeService.WaitForClipboardTextAsync(
            1, () => 1, () => "old text", TimeSpan.FromSeconds(30), Poll, cts.Token);

        Assert.Null(timedOut);
        Assert.Null(cancelled);
    }
}
