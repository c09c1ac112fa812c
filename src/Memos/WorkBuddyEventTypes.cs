/*
 * Dotted lowercase event type strings; changing a value changes the string every caller uses.
 */
namespace selvanex.App.Memos;

public static class WorkBuddyEventTypes
{
    public const string TodoAdded = "todo.added";
    public const string ProjectRecordUpserted = "project.record.upserted";
    public const string GroupNamingApplied = "group.naming.applied";
    public const string BundleExported = "bundle.exported";
}
