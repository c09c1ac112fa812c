/*
 * Four state and action enums; ZOrderAction is internal and the other three are public. The first
 * member of each is its default value.
 */
using System.Windows;

namespace selvanex.App.Docking;

public enum ForegroundState
{
    TargetActive,
    OwnWindowActive,
    AuxiliaryActive,
    GracePeriod,
    Background,
    TargetMinimized,
    TargetClosed
}

public enum ReserveAction
{
    Keep,
    Reserve,
    Release
}

public enum WindowSizeObservation
{
    Stable,
    Resizing,
    Settled
}

internal enum ZOrderAction
{
    Keep,
    Topmost,
    AboveReference,
    RaiseOnce
}
