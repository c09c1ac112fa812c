using System.Text.RegularExpressions;

namespace selvanex.App.Memos;

/// <summary>只回答群名"合不合规"：按命名模板逐段检查，不给建议。</summary>
public sealed partial class GroupNamingRuleEngine
{
    /// <summary>微信/企业微信的默认群名或通用称呼。</summary>
    private static readonly HashSet<string> GenericNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "群", "群聊", "新群聊", "群组", "讨论组", "工作群", "项目群", "微信群", "未命名", "未命名群聊", "未命名会话",
    };

    /// <summary>未给模板时用默认模板。</summary>
    public GroupNamingRuleEngine(GroupNamingTemplate? template = null)
    {
        // ParseOrDefault(null) always yields the built-in four-slot template with "-" as
        // separator.
        Template = template ?? GroupNamingTemplate.ParseOrDefault(null);
    }

    /// <summary>检查所依据的命名模板。</summary>
    public GroupNamingTemplate Template { get; }

    /// <summary>抽取槽位值时用的词库。</summary>
    public ProjectDictionary Dictionary { get; } = ProjectDictionary.Default;

    /// <summary>压成单行、合并空白、去掉末尾的成员数后缀（如 "(27)"）；从不返回 null。</summary>
    public static string NormalizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }
        // Tabs and newlines collapse to single spaces before the suffix check.
        var flat = WhitespacePattern().Replace(name, " ").Trim();
        // For example, "项目群 (27)" becomes "项目群" and then counts as a generic name. Only one
        // trailing suffix is removed.
        return MemberCountSuffixPattern().Replace(flat, string.Empty).TrimEnd();
    }

    /// <summary>评估群名；输入会先经 <see cref="NormalizeName" />。</summary>
    public GroupNamingAssessment Evaluate(string? name)
    {
        var normalized = NormalizeName(name);
        var issues = new List<GroupNamingIssue>();
        // The member-list check runs only for non-generic names, and is skipped when the
        // template's own separator uses '、'.
        if (normalized.Length == 0 || GenericNames.Contains(normalized))
        {
            issues.Add(GroupNamingIssue.GenericName);
        }
        else if (normalized.Contains('、') && !Template.Separator.Contains('、'))
        {
            issues.Add(GroupNamingIssue.MemberListName);
        }

        // The segment check also runs for generic names. An empty name under the default template
        // yields GenericName, SegmentCountMismatch and a missing first slot.
        var parts = SplitParts(normalized);
        if (parts.Count != Template.Slots.Count)
        {
            issues.Add(GroupNamingIssue.SegmentCountMismatch);
        }
        // Only positions present in both the name and the template are checked.
        for (var i = 0; i < parts.Count && i < Template.Slots.Count; i++)
        {
            if (parts[i].Length == 0)
            {
                // This encodes the slot as an offset from MissingPartner. Message() subtracts it
                // back, so the two enums must keep the same order.
                issues.Add(GroupNamingIssue.MissingPartner + (int)Template.Slots[i]);
            }
        }
        return new GroupNamingAssessment(issues);
    }

    /// <summary>按模板分隔符切段并去掉各段首尾空白；空段保留。</summary>
    public IReadOnlyList<string> SplitParts(string? name)
        => NormalizeName(name).Split(Template.Separator, StringSplitOptions.TrimEntries);

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespacePattern();

    /// <summary>
    /// Matches 1 to 5 digits in half- or full-width parentheses, only at the very end.
    /// </summary>
    [GeneratedRegex(@"\s*[\(（]\s*\d{1,5}\s*[\)）]$")]
    private static partial Regex MemberCountSuffixPattern();
}

/// <summary>一次群名评估的结果；没有问题即合规。</summary>
public sealed record GroupNamingAssessment(IReadOnlyList<GroupNamingIssue> Issues)
{
    /// <summary>没有任何问题。</summary>
    public bool IsCompliant => Issues.Count == 0;

    /// <summary>每个问题一条中文说明。</summary>
    public IReadOnlyList<string> IssueMessages => Issues.Select(Message).ToList();

    /// <summary>状态列文字："合规" 或 "不合规：…"。</summary>
    public string Summary => IsCompliant ? "合规" : "不合规：" + string.Join("；", IssueMessages);

    private static string Message(GroupNamingIssue issue) => issue switch
    {
        GroupNamingIssue.GenericName => "群名是默认或通用名称",
        GroupNamingIssue.MemberListName => "群名是成员名单",
        GroupNamingIssue.SegmentCountMismatch => "段数与命名模板不符",
        _ => "缺少" + GroupNamingTemplate.SlotLabel((GroupNamingSlot)(issue - GroupNamingIssue.MissingPartner)),
    };
}
