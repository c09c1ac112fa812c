using System.Drawing;
using selvanex.App.Docking;

namespace selvanex.App.Tests.Docking;

public sealed class OverlayForegroundStabilityGateTests
{
    private const int Target = 100, Own = 200, Other = 300;
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 9, 0, 0, TimeSpan.Zero);
    private static readonly HashSet<nint> OwnWindows = [Own];

    /// <summary>
    /// Snapshot of the Target handle; x and minimized vary only its placement.
    /// </summary>
    private static ConversationWindowSnapshot Window(int x = 0, bool minimized = false) =>
        new(Target, new Rectangle(x, 0, 900, 700), minimized, "chat", "chat", "Main", 1);

    private static ForegroundDecision Evaluate(
        OverlayForegroundStabilityGate gate, nint foreground, ConversationWindowSnapshot? target, int ms,
        bool auxiliary = false, bool processRunning = true)
        => gate.Evaluate(foreground, target, OwnWindows, auxiliary, processRunning, T0 + TimeSpan.FromMilliseconds(ms));

    [Theory]
    [InlineData(Target, false, ForegroundState.TargetActive)]
    [InlineData(Own, false, ForegroundState.OwnWindowActive)]
    [InlineData(Other, true, ForegroundState.AuxiliaryActive)]
    public void ActiveWindowsShowAndStartTheGracePeriod(int foreground, bool auxiliary, ForegroundState expected)
    {
        var gate = new OverlayForegroundStabilityGate();

        // Every active state shows the overlay and starts a 250 ms grace period. At 249 ms another
        // foreground window still reads GracePeriod; at 250 it reads Background and stays shown.
        Assert.Equal(new ForegroundDecision(true, expected), Evaluate(gate, foreground, Window(), 0, auxiliary));
        Assert.Equal(new ForegroundDecision(true, ForegroundState.GracePeriod), Evaluate(gate, Other, Window(), 249));
        Assert.Equal(new ForegroundDecision(true, ForegroundState.Background), Evaluate(gate, Other, Window(), 250));
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(-32000, false)]
    public void MinimizedOrParkedTargetShowsMinimizedAndEndsTheGracePeriod(int x, bool minimized)
    {
        var gate = new OverlayForegroundStabilityGate();
        // Makes the target active first so that a grace period is running.
        Evaluate(gate, Target, Window(), 0);

        // The parked x of −32000 counts as minimized even when the minimized flag is false.
        Assert.Equal(new ForegroundDecision(true, ForegroundState.TargetMinimized), Evaluate(gate, Target, Window(x, minimized), 50));
        // Minimizing ended the grace period, so only 50 ms later another window already reads
        // Background.
        Assert.Equal(ForegroundState.Background, Evaluate(gate, Other, Window(), 100).State);
    }

    /// <summary>
    /// A missing snapshot hides the overlay only when the process has exited. While the process
    /// runs, it reads as minimized and stays shown.
    /// </summary>
    [Theory]
    [InlineData(true, true, ForegroundState.TargetMinimized)]
    [InlineData(false, false, ForegroundState.TargetClosed)]
    public void MissingTargetHidesOnlyWhenTheProcessIsGone(bool processRunning, bool shown, ForegroundState expected)
        => Assert.Equal(new ForegroundDecision(shown, expected),
            Evaluate(new OverlayForegroundStabilityGate(), Other, null, 0, processRunning: processRunning));
}
