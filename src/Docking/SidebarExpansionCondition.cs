/*
 * When the sidebar expands, saved to JSON by member name; AlwaysExpanded is the default.
 */
using System.Text.Json.Serialization;

namespace selvanex.App.Docking;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SidebarExpansionCondition
{
    AlwaysExpanded,
    AlwaysCollapsed,
    AutoWhenPendingTodos
}
