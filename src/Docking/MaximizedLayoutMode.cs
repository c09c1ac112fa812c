/*
 * Maximized layout choice, saved to JSON by name; ReserveSpace comes first, so it is the default.
 */
using System.Text.Json.Serialization;

namespace selvanex.App.Docking;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MaximizedLayoutMode
{
    ReserveSpace,
    Overlay
}
