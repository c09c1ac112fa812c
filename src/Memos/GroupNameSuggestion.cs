using System;
using System.Collections.Generic;

namespace selvanex.App.Memos;

/// <summary>一个群的命名建议，由 <see cref="GroupNameSynthesizer" /> 给出。</summary>
public sealed record GroupNameSuggestion(
    string CurrentName,
    string SuggestedName,
    GroupNamingAssessment Assessment,
    GroupNamingFields Fields,
    IReadOnlyList<GroupNamingSlot> MissingSlots,
    GroupNameSuggestionSource Source,
    string Note)
{
    /// <summary>有没有给出了具体的名字建议。</summary>
    public bool HasSuggestion => SuggestedName.Length > 0;

    /// <summary>给出了建议但还缺槽位的半成品。</summary>
    public bool IsPartial => HasSuggestion && MissingSlots.Count > 0;

    /// <summary>建议是否与当前名称不同（忽略大小写）。</summary>
    public bool ChangesName => HasSuggestion && !string.Equals(
        SuggestedName, GroupNamingRuleEngine.NormalizeName(CurrentName), StringComparison.OrdinalIgnoreCase);
}
