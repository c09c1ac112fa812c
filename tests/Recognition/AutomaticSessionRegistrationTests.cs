using selvanex.App.Recognition;

namespace selvanex.App.Tests.Recognition;

public sealed class AutomaticSessionRegistrationTests
{
    /// <summary>
    /// A trusted or count-suffixed name is admitted at any confidence. Otherwise 0.72 and above is
    /// immediate, 0.60 to 0.71 and an unknown -1 are delayed, and lower values are strictly
    /// observed. Generic and window-class names are rejected even when trusted.
    /// </summary>
    [Theory]
    [InlineData("项目周会群", 0.1, true, NewSessionAdmission.Immediate)]
    [InlineData("项目周会群（27）", 0.1, false, NewSessionAdmission.Immediate)]
    [InlineData("项目周会群", 0.72, false, NewSessionAdmission.Immediate)]
    [InlineData("项目周会群", 0.71, false, NewSessionAdmission.DelayedRecheck)]
    [InlineData("项目周会群", 0.6, false, NewSessionAdmission.DelayedRecheck)]
    [InlineData("项目周会群", -1, false, NewSessionAdmission.DelayedRecheck)]
    [InlineData("项目周会群", 0.59, false, NewSessionAdmission.StrictObserve)]
    [InlineData("微信", 0.99, true, NewSessionAdmission.Reject)]
    [InlineData(" 群 ", 0.99, true, NewSessionAdmission.Reject)]
    [InlineData("MMUIRenderSubWindowHW", 0.99, true, NewSessionAdmission.Reject)]
    public void DecideAdmission(string name, double confidence, bool trusted, NewSessionAdmission expected)
        => Assert.Equal(expected, AutomaticSessionRegistration.DecideAdmission(name, confidence, trusted));

    /// <summary>
    /// In tolerant mode, a second reading close to the first confirms it, while an unrelated
    /// reading starts a new pending name.
    /// </summary>
    [Theory]
    [InlineData("项目周会", "项目周会群", RegistrationState.Confirmed, "项目周会群")]
    [InlineData("项目周会群", "项目周合群", RegistrationState.Confirmed, "项目周会群")]
    [InlineData("项目周会群", "市场周报群", RegistrationState.Pending, "市场周报群")]
    public void ObserveTolerantConfirmsANearMissSecondReading(string first, string second, RegistrationState state, string name)
    {
        var registration = new AutomaticSessionRegistration();
        registration.ObserveTolerant(first);

        var decision = registration.ObserveTolerant(second);

        Assert.Equal(state, decision.State);
        Assert.Equal(name, decision.Name);
    }

    /// <summary>
    /// Observe ignores case but otherwise needs the exact same text.
    /// </summary>
    [Theory]
    [InlineData("Team Alpha", RegistrationState.Confirmed)]
    [InlineData("Team Alpho", RegistrationState.Pending)]
    public void ObserveNeedsAnExactRepeat(string second, RegistrationState expected)
    {
        var registration = new AutomaticSessionRegistration();
        registration.Observe("team alpha");

        Assert.Equal(expected, registration.Observe(second).State);
    }

    [Fact]
    public void AnInvalidReadingBetweenRestartsTheCount()
    {
        var registration = new AutomaticSessionRegistration();
        registration.ObserveTolerant("项目周会群");

        // An invalid reading is ignored and resets the count, so the next valid reading is pending
        // again.
        Assert.Equal(RegistrationState.Ignored, registration.ObserveTolerant("微信").State);
        Assert.Equal(RegistrationState.Pending, registration.ObserveTolerant("项目周会群").State);
    }
}
