namespace selvanex.App.Memos;

/// <summary>群命名表格的一行（不可变契约）：当前名、评估、建议名与抽出的槽位值。</summary>
public sealed record GroupNamingRow(
    string BindingId,
    string AppId,
    string CurrentName,
    GroupNamingAssessment Assessment,
    string SuggestedName,
    GroupNamingFields Fields,
    GroupNameSuggestionSource Source,
    string Note)
{
    /// <summary>当前名不合规，需要改名。</summary>
    public bool NeedsNaming => !Assessment.IsCompliant;

    /// <summary>抽到的槽位值，如 "客户/方案商：X · 芯片：Y"。</summary>
    public string KeywordSummary => string.Join(" · ", Enum.GetValues<GroupNamingSlot>()
        .Where(slot => Fields.Get(slot).Length > 0)
        .Select(slot => GroupNamingTemplate.SlotLabel(slot) + "：" + Fields.Get(slot)));

    /// <summary>由命名输入与规则建议组成一行。</summary>
    public static GroupNamingRow From(GroupNamingInput input, GroupNameSuggestion suggestion)
    {
        // Both arguments are required; a null throws before any row is built.
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(suggestion);
        // CurrentName keeps the raw display name. The assessment, fields and source all come from
        // the suggestion.
        return new GroupNamingRow(
            input.BindingId,
            input.AppId,
            input.DisplayName,
            suggestion.Assessment,
            suggestion.SuggestedName,
            suggestion.Fields,
            suggestion.Source,
            suggestion.Note);
    }

    /// <summary>换一个建议名（原样保存），评估仍是当前名的。</summary>
    public GroupNamingRow WithSuggestion(string suggestedName, GroupNameSuggestionSource source, string note)
        => this with { SuggestedName = suggestedName, Source = source, Note = note };
}
