/*
 * Immutable window snapshot with handle, title, class, owning process, bounds and state flags;
 * topmost defaults to false.
 */
using System.Drawing;

namespace selvanex.App.Docking;

public sealed record RawWindowInfo(
    nint Handle,
    string Title,
    string ClassName,
    uint ProcessId,
    string ProcessName,
    Rectangle Bounds,
    bool IsVisible,
    bool IsMinimized,
    bool IsToolWindow,
    bool IsTopmost = false);
