/*
 * Kinds of dock entry, split by binding and to-dos; Bound is the default value.
 */
namespace selvanex.App.Docking;

public enum DockEntryKind
{
    Bound,
    BoundWithTodos,
    Unbound,
    Association
}
