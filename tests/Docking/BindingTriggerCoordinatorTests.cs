using System.Drawing;
using selvanex.App.Docking;

namespace selvanex.App.Tests.Docking;

public sealed class BindingTriggerCoordinatorTests
{
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 9, 0, 0, TimeSpan.Zero);

    private static DateTimeOffset At(int ms) => T0 + TimeSpan.FromMilliseconds(ms);

    [Fact]
    public void SizeSettlesOnceAfterStayingUnchangedForTheSettleDelay()
    {
        var triggers = new BindingTriggerCoordinator();
        Size small = new(800, 600), large = new(1000, 700), larger = new(1100, 700);

        Assert.Equal(WindowSizeObservation.Stable, triggers.ObserveWindowSize(small, At(0)));
        // Any size change reports Resizing and restarts the settle wait.
        Assert.Equal(WindowSizeObservation.Resizing, triggers.ObserveWindowSize(large, At(160)));
        // A further change restarts the wait.
        Assert.Equal(WindowSizeObservation.Resizing, triggers.ObserveWindowSize(larger, At(320)));
        Assert.Equal(WindowSizeObservation.Resizing, triggers.ObserveWindowSize(larger, At(739)));
        // Settled comes 420 ms after the last change at 320, not after the first one. 739 is one
        // millisecond short.
        Assert.Equal(WindowSizeObservation.Settled, triggers.ObserveWindowSize(larger, At(740)));
        // Settled is reported only once, so the same size afterwards is Stable again.
        Assert.Equal(WindowSizeObservation.Stable, triggers.ObserveWindowSize(larger, At(900)));
    }

    [Fact]
    public void ClickTriggerIsDueAfterTheDelayOfTheLastClickAndConsumedOnce()
    {
        var triggers = new BindingTriggerCoordinator();
        triggers.RegisterSessionListClick(At(0));
        triggers.RegisterSessionListClick(At(100));

        // The delay counts from the last click at 100, so the trigger is due at 420 (320 ms
        // later). After it is consumed it is not due again.
        Assert.False(triggers.TryConsumeClickTrigger(At(419)));
        Assert.True(triggers.TryConsumeClickTrigger(At(420)));
        Assert.False(triggers.TryConsumeClickTrigger(At(600)));
    }

    // A 1000×800 window at (0,0): the fallback list spans x 54..270, y 60..780.
    [Theory]
    [InlineData(null, 1.0, 100, 100, true)]
    [InlineData(null, 1.0, 40, 100, false)]
    [InlineData(null, 1.0, 300, 100, false)]
    [InlineData(400, 1.0, 300, 100, true)]
    [InlineData(null, 1.0, 100, 50, false)]
    [InlineData(null, 1.0, 100, 790, false)]
    [InlineData(null, 2.0, 100, 100, false)]
    public void SessionListAreaExcludesRailAndInsets(int? dividerX, double scale, int x, int y, bool expected)
        => Assert.Equal(expected, BindingTriggerCoordinator.IsInSessionListArea(
            new Rectangle(0, 0, 1000, 800), dividerX, scale, x, y));
}
