/*
 * Where a group name suggestion came from; None comes first, so it is the default.
 */
namespace selvanex.App.Memos;

public enum GroupNameSuggestionSource
{
    None,
    OfflineRules,
    Ai,
    Manual
}
