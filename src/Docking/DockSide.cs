/*
 * Dock side saved to JSON by member name, so renaming a member breaks stored text; Right is the
 * default.
 */
using System.Text.Json.Serialization;

namespace selvanex.App.Docking;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DockSide
{
    Right,
    Left
}
