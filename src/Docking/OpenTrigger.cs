/*
 * What opens the sidebar, saved to JSON by name; Hover comes first, so it is the default.
 */
using System.Text.Json.Serialization;

namespace selvanex.App.Docking;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OpenTrigger
{
    Hover,
    Click,
    DoubleClick
}
