using System.Windows.Media;

namespace selvanex.App.Docking;

/// <summary>
/// The colour vocabulary of the dock's message colour entry. A pure mapping:
/// the same <see cref="DockEntryKind"/> is always the same colour, with no
/// hidden state.
/// </summary>
public static class DockEntryColors
{
    /// <summary>
    /// Any kind not listed here, including Unbound, falls through to the default colour, so adding
    /// a new kind without an arm still gives a valid colour.
    /// </summary>
    public static Color For(DockEntryKind kind)=>kind switch
    {
        DockEntryKind.Bound=>Color.FromRgb(22,163,74),
        DockEntryKind.BoundWithTodos=>Color.FromRgb(220,38,38),
        DockEntryKind.Association=>Color.FromRgb(37,99,235),
        _=>Color.FromRgb(212,160,23),
    };

    public static SolidColorBrush BrushFor(DockEntryKind kind)
    {
        SolidColorBrush brush=new(For(kind));
        // Freezing makes the brush immutable and usable from threads other than the one that
        // created it.
        brush.Freeze();
        return brush;
    }
}
