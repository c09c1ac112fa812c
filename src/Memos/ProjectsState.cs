/*
 * Holds the persisted project-tree state: a format version and the structured records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using selvanex.App.Infrastructure;

namespace selvanex.App.Memos;

/// <summary>项目树的全部状态。</summary>
internal sealed class ProjectsState
{
    public int Version { get; set; } = 1;

    public List<ProjectStructuredRecord> Records { get; set; } = new();

    /// <summary>字段消歧缓存（stem → 选定取值）。</summary>
    [JsonIgnore]
    public Dictionary<string, string> Stems { get; set; } = new();
}
