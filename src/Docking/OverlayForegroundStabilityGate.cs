/*
 * Decides on each poll whether the overlay shows and which foreground state applies, keeping one
 * timestamp of when the target, an own window or an auxiliary window was last active. The checks
 * run in a fixed order: no target, minimized target, target in the foreground, own window,
 * auxiliary window, and finally a 250 ms grace period before Background. ShouldShow is false only
 * when there is no target and its process isn't running.
 */
namespace selvanex.App.Docking;

public sealed record ForegroundDecision(bool ShouldShow, ForegroundState State);

public sealed class OverlayForegroundStabilityGate
{
    public static readonly TimeSpan BackgroundHideGracePeriod = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// MinValue marks no recent activity, so GracePeriod can't apply until something active has
    /// been seen.
    /// </summary>
    private DateTimeOffset _lastActiveAt = DateTimeOffset.MinValue;

    public ForegroundDecision Evaluate(
        nint foregroundWindow,
        ConversationWindowSnapshot? target,
        ISet<nint> ownWindowHandles,
        bool auxiliaryWindowActive,
        bool targetProcessRunning,
        DateTimeOffset now)
    {
        if (target is null)
        {
            _lastActiveAt = DateTimeOffset.MinValue;
            return targetProcessRunning
                ? new ForegroundDecision(true, ForegroundState.TargetMinimized)
                : new ForegroundDecision(false, ForegroundState.TargetClosed);
        }

        if (target.IsEffectivelyMinimized)
        {
            // Closing, missing or minimizing the target clears the timestamp, so switching away
            // afterwards goes straight to Background without a grace period.
            _lastActiveAt = DateTimeOffset.MinValue;
            return new ForegroundDecision(true, ForegroundState.TargetMinimized);
        }

        if (foregroundWindow == target.Handle)
        {
            _lastActiveAt = now;
            return new ForegroundDecision(true, ForegroundState.TargetActive);
        }

        if (ownWindowHandles.Contains(foregroundWindow))
        {
            _lastActiveAt = now;
            return new ForegroundDecision(true, ForegroundState.OwnWindowActive);
        }

        if (auxiliaryWindowActive)
        {
            _lastActiveAt = now;
            return new ForegroundDecision(true, ForegroundState.AuxiliaryActive);
        }

        // Example: last active at t, a call at t+100 ms gives GracePeriod, and a call at t+250 ms
        // or later gives Background. After a reset the elapsed span is huge and always gives
        // Background.
        var elapsed = now - _lastActiveAt;
        return elapsed < BackgroundHideGracePeriod
            ? new ForegroundDecision(true, ForegroundState.GracePeriod)
            : new ForegroundDecision(true, ForegroundState.Background);
    }

    public void Reset() => _lastActiveAt = DateTimeOffset.MinValue;
}
