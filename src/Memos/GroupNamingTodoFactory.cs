namespace selvanex.App.Memos;

/// <summary>把仍需规范命名的群转成《群命名规范化待办清单》里的汇总待办。</summary>
public static class GroupNamingTodoFactory
{
    /// <summary>待办所在的会话名（清单名）。</summary>
    public const string SessionName = "群命名规范化待办清单";

    /// <summary>同一绑定的待办 Id 固定为此前缀 + BindingId，再次加入即更新。</summary>
    public const string TodoIdPrefix = "group-naming:";

    /// <summary>每个 <see cref="GroupNamingRow.NeedsNaming" /> 的行一条待办；都合规时返回空列表。</summary>
    public static IReadOnlyList<FinalTodoDraft> BuildDrafts(IReadOnlyList<GroupNamingRow> rows, GroupNamingTemplate template)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(template);
        var meta = new TodoMetadata(CategoryTag: "群命名");
        // Rows that are already compliant produce no draft.
        return rows
            .Where(row => row.NeedsNaming)
            .Select(row => new FinalTodoDraft(
                SessionName,
                TodoIdPrefix + row.BindingId,
                BuildContent(row, template),
                Array.Empty<MemoAttachment>(),
                meta))
            .ToList();
    }

    private static string BuildContent(GroupNamingRow row, GroupNamingTemplate template)
    {
        // Compared after normalizing and ignoring case. An empty suggestion, or one equal to the
        // current name, gives the generic "规范命名" wording.
        var current = GroupNamingRuleEngine.NormalizeName(row.CurrentName);
        var suggested = GroupNamingRuleEngine.NormalizeName(row.SuggestedName);
        var parts = new List<string>
        {
            suggested.Length > 0 && !string.Equals(suggested, current, StringComparison.OrdinalIgnoreCase)
                ? $"将群“{current}”改名为“{suggested}”"
                : $"为群“{current}”规范命名",
            $"命名模板：{template.Pattern}",
            row.Assessment.Summary,
        };
        // A note that is empty or only whitespace is left out.
        if (row.Note.Trim().Length > 0)
        {
            parts.Add(row.Note.Trim());
        }
        return string.Join("；", parts);
    }
}
