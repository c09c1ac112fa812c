/*
 * Problems found in a group name; it is not a flags enum, so each value holds one problem.
 */
namespace selvanex.App.Memos;

public enum GroupNamingIssue
{
    GenericName,
    MemberListName,
    SegmentCountMismatch,
    MissingPartner,
    MissingProject,
    MissingChip,
    MissingTopic
}
