using System.Text.Json;
using System.Text.Json.Serialization;

namespace selvanex.App.Memos;

/// <summary>
/// <c>project-dictionary.json</c> 里的扩展段。
/// 字段全部可选，缺失时保持为空集合。
/// </summary>
public sealed record ProjectDictionaryExtras
{
    /// <summary>
    /// Missing sections keep their empty initialisers; a section set to null in the file is null
    /// here, and <see cref="ProjectDictionary.WithExtras"/> treats it as empty.
    /// </summary>
    [JsonPropertyName("chips")]
    public List<string> Chips { get; init; } = new();

    [JsonPropertyName("solutions")]
    public Dictionary<string, List<string>> Solutions { get; init; } = new();

    [JsonPropertyName("forms")]
    public Dictionary<string, List<string>> Forms { get; init; } = new();
}
