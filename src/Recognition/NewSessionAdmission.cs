/*
 * Two enums for new sessions; Reject and Ignored come first, so they are the defaults.
 */
namespace selvanex.App.Recognition;

public enum NewSessionAdmission
{
    Reject,
    Immediate,
    DelayedRecheck,
    StrictObserve
}

public enum RegistrationState
{
    Ignored,
    Pending,
    Confirmed
}
