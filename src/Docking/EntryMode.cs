/*
 * Entry mode saved to JSON by member name, not number; Bubble comes first, so it is the default.
 */
using System.Text.Json.Serialization;

namespace selvanex.App.Docking;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EntryMode
{
    Bubble,
    EdgeStrip
}
