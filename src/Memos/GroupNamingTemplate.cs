using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace selvanex.App.Memos;

/// <summary>
/// 群命名模板：2 个以上占位符（每个最多一次）与同一种分隔符组成，例如
/// <c>{PartnerOrCustomer}-{ProjectOrProduct}-{ChipModel}-{Topic}</c>。
/// </summary>
public sealed partial class GroupNamingTemplate
{
    private static readonly GroupNamingTemplate Default = new(
        [GroupNamingSlot.PartnerOrCustomer, GroupNamingSlot.ProjectOrProduct, GroupNamingSlot.ChipModel, GroupNamingSlot.Topic],
        "-");

    /// <summary>
    /// Names match case-insensitively, so "{chipmodel}" is accepted; Pattern then uses the
    /// canonical enum names.
    /// </summary>
    private static readonly Dictionary<string, GroupNamingSlot> SlotNames =
        Enum.GetValues<GroupNamingSlot>().ToDictionary(slot => slot.ToString(), StringComparer.OrdinalIgnoreCase);

    private GroupNamingTemplate(IReadOnlyList<GroupNamingSlot> slots, string separator)
    {
        Slots = slots;
        Separator = separator;
        // For example, a " - " separator gives ' ' and '-'.
        SeparatorChars = separator.Distinct().ToList();
        Pattern = string.Join(separator, slots.Select(slot => "{" + slot + "}"));
    }

    /// <summary>规范化后的模板文本。</summary>
    public string Pattern { get; }

    /// <summary>占位符之间的分隔符。</summary>
    public string Separator { get; }

    /// <summary>分隔符里出现的字符（去重）。</summary>
    public IReadOnlyList<char> SeparatorChars { get; }

    /// <summary>按模板顺序排列的槽位。</summary>
    public IReadOnlyList<GroupNamingSlot> Slots { get; }

    /// <summary>解析模板；不合法或为空时返回默认模板。</summary>
    public static GroupNamingTemplate ParseOrDefault(string? pattern)
        => TryParse(pattern, out var template, out _) ? template : Default;

    /// <summary>解析模板；失败时 <paramref name="error" /> 给出原因。</summary>
    public static bool TryParse(string? pattern, [NotNullWhen(true)] out GroupNamingTemplate? template, out string error)
    {
        template = null;
        // Trimming first means surrounding spaces never count as extra text.
        var text = (pattern ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            error = "模板为空。";
            return false;
        }

        var slots = new List<GroupNamingSlot>();
        string? separator = null;
        var position = 0;
        foreach (Match match in PlaceholderPattern().Matches(text))
        {
            // Gap is the text between the previous placeholder and this one; for the first match
            // it is any leading text.
            var gap = text[position..match.Index];
            position = match.Index + match.Length;
            if (!SlotNames.TryGetValue(match.Groups["name"].Value, out var slot))
            {
                error = $"未知的占位符 {match.Value}。";
                return false;
            }
            if (slots.Contains(slot))
            {
                error = $"占位符 {match.Value} 重复。";
                return false;
            }
            if (slots.Count == 0 && gap.Length > 0)
            {
                error = "模板开头有多余文字。";
                return false;
            }
            // CJK characters count as letters here, so "{A}和{B}" is rejected.
            if (slots.Count > 0 && (gap.Length == 0 || gap.Any(c => char.IsLetterOrDigit(c) || c is '{' or '}')))
            {
                error = "占位符之间需要分隔符，分隔符不能含文字或花括号。";
                return false;
            }
            // Every gap must equal the first one exactly; "{A}-{B}_{C}" fails.
            if (slots.Count > 0 && separator is not null && gap != separator)
            {
                error = "占位符之间必须使用同一种分隔符。";
                return false;
            }
            if (slots.Count > 0)
            {
                separator = gap;
            }
            slots.Add(slot);
        }

        // This also catches text with no placeholder at all, since position stays 0.
        if (position < text.Length)
        {
            error = "模板结尾有多余文字。";
            return false;
        }
        // Separator is null only with fewer than 2 slots; both are tested so the compiler knows it
        // is non-null below.
        if (slots.Count < 2 || separator is null)
        {
            error = "模板至少需要 2 个占位符。";
            return false;
        }

        template = new GroupNamingTemplate(slots, separator);
        error = string.Empty;
        return true;
    }

    /// <summary>槽位的中文名称。</summary>
    public static string SlotLabel(GroupNamingSlot slot) => slot switch
    {
        GroupNamingSlot.PartnerOrCustomer => "客户/方案商",
        GroupNamingSlot.ProjectOrProduct => "项目/产品",
        GroupNamingSlot.ChipModel => "芯片",
        _ => "主题",
    };

    /// <summary>
    /// "{}" matches with an empty name and is reported as an unknown placeholder.
    /// </summary>
    [GeneratedRegex(@"\{(?<name>[^{}]*)\}")]
    private static partial Regex PlaceholderPattern();
}
