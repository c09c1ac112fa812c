namespace selvanex.App.Docking;

/// <summary>
/// The complete render state of the dock's message colour entry. Immutable,
/// so a window handler can keep a reference across event dispatches without
/// the visual changing underneath it.
/// </summary>
public sealed record DockEntryState(string ConversationName, int PendingCount, DockEntryKind Kind)
{
    /// <summary>
    /// The starting state before any conversation is bound: no name, nothing pending, Unbound kind,
    /// which maps to the fallback colour.
    /// </summary>
    public static DockEntryState Initial { get; } = new(string.Empty, 0, DockEntryKind.Unbound);
}
