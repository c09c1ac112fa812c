/*
 * Produces a suggested group name by normalizing the current name, evaluating it with the rule
 * engine, filling the template slots and joining them with the template separator under fixed
 * length limits. A compliant name is returned as it is. Otherwise the customer, form, chip and
 * topic slots come from the structured extractor, run over the name and the memo corpus and
 * matched against the engine's dictionary. The topic slot tries four sources in order: a suffixed
 * phrase in the name, a solution dictionary match, the phrase that appears most often in the
 * corpus, and finally the extractor's solution scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace selvanex.App.Memos;

/// <summary>
/// 给出"应该叫什么名字"的实际建议。
///
/// <see cref="GroupNamingRuleEngine" /> 只回答"合不合规"。本类在它之上把缺失的槽位用 <see cref="ProjectStructuredExtractor" />
/// 从备忘语料里抽出来拼成一个建议。
///
/// 这里只用 <see cref="ProjectDictionary" /> 的类目内容（芯片型号、产品形态、方案、客户字典）来匹配；
/// 抽不到的槽位就空着，宁可诚实地报"不全"，也不编一个词进名字。</summary>
public sealed partial class GroupNameSynthesizer
{
    /// <summary>至少要有这么多项上下文信息才合成建议。</summary>
    public const int MinFilledSlots = 2;

    /// <summary>合成建议名的长度上限。</summary>
    public const int MaxNameLength = 40;

    /// <summary>任一槽位的长度上限。</summary>
    public const int MaxSegmentLength = 16;

    /// <summary>
    /// When no engine is passed, a default one is built; its Template and Dictionary drive every
    /// later step.
    /// </summary>
    public GroupNameSynthesizer(GroupNamingRuleEngine? engine = null)
    {
        Engine = engine ?? new GroupNamingRuleEngine();
    }

    public GroupNamingRuleEngine Engine { get; }

    /// <summary>对一个群给出命名建议；<paramref name="currentName" /> 是群名或 <see cref="GroupNamingInput.DisplayName" />。</summary>
    public GroupNameSuggestion Suggest(string currentName, string? corpus)
    {
        var current = currentName ?? string.Empty;
        var name = GroupNamingRuleEngine.NormalizeName(current);
        // The assessment is computed once and handed to the private ExtractFields as known, so the
        // name is not evaluated a second time.
        var assessment = Engine.Evaluate(name);
        var fields = ExtractFields(name, corpus, assessment);
        var template = Engine.Template;
        // Missing slots are those whose extracted value is empty. This list is reported only for
        // non-compliant names; the compliant branch always returns an empty one.
        var missing = template.Slots.Where(s => fields.Get(s).Length == 0).ToList();

        // 合规就直接采纳规范化后的原名。
        if (assessment.IsCompliant)
        {
            return new(current, name, assessment, fields, Array.Empty<GroupNamingSlot>(), GroupNameSuggestionSource.OfflineRules, "已符合命名规范");
        }
        if (fields.FilledCount(template) < MinFilledSlots)
        {
            return new(current, string.Empty, assessment, fields, missing, GroupNameSuggestionSource.None,
                $"上下文信息不足（至少需要 {MinFilledSlots} 项）：请先在该群备忘里记录客户/芯片/产品形态等，或手动填写");
        }

        // A blank note means every slot was filled. Otherwise it names each missing slot, using
        // the separator between labels.
        var note = missing.Count == 0
            ? string.Empty
            : "信息不全，缺少：" + string.Join("、", missing.Select(GroupNamingTemplate.SlotLabel));

        return new(current, Compose(fields), assessment, fields, missing, GroupNameSuggestionSource.OfflineRules, note);
    }

    /// <summary>从备忘语料里把各槽位的值抽出来。名字已经合规时按模板槽位原样赋值——只能补缺，不能改写；
    /// 不合规时交给 <see cref="ProjectStructuredExtractor" /> 全文抽取。</summary>
    public GroupNamingFields ExtractFields(string? currentName, string? corpus)
        => ExtractFields(GroupNamingRuleEngine.NormalizeName(currentName), corpus, known: null);

    private GroupNamingFields ExtractFields(string name, string? corpus, GroupNamingAssessment? known)
    {
        var assessment = known ?? Engine.Evaluate(name);
        var template = Engine.Template;
        if (assessment.IsCompliant)
        {
            // A compliant name is split into its parts, and each part is assigned to the slot at
            // the same index. Parts beyond the slot count are ignored. Slots beyond the part count
            // keep their value from Empty.
            var segments = Engine.SplitParts(name);
            var fields = GroupNamingFields.Empty;
            for (var i = 0; i < template.Slots.Count && i < segments.Count; i++)
            {
                fields = fields.With(template.Slots[i], segments[i]);
            }
            return fields;
        }

        var dict = Engine.Dictionary;
        var draft = ProjectStructuredExtractor.Extract(name, memoContent: corpus, knownProjects: null, dict);
        // GenericName / MemberListName 不从群名推产品形态。
        var skipForm = assessment.Issues.Contains(GroupNamingIssue.GenericName)
            || assessment.Issues.Contains(GroupNamingIssue.MemberListName);
        var customer = First(draft.PartnerOrCustomer);
        // The chip model keeps the casing it has in the group name, so the suggestion does not
        // change how the model is written there.
        var chip = PreferNameCasing(First(draft.ChipModel), name);
        var form = First(draft.ProductForm);
        if (form.Length == 0 && !skipForm)
        {
            form = FormFromProjectName(draft.ProjectName, dict);
        }

        // 先在群名里找主题短语（见 TopicPhrasePattern）。
        var topic = FindTopicPhrase(name, dict);

        // 其次按方案字典找。
        if (topic.Length == 0)
        {
            topic = ProjectDictionary.Match(dict.Solutions, name).FirstOrDefault() ?? string.Empty;
        }

        // 仍然没有，就用语料里出现最多的候选。
        if (topic.Length == 0)
        {
            topic = MostFrequentTopicPhrase(corpus, dict);
        }

        // 都没有再用 extractor 的弱信号兜底。
        if (topic.Length == 0)
        {
            topic = First(draft.SolutionScheme);
        }

        return new GroupNamingFields(customer, form, chip, topic);
    }

    /// <summary>把各槽位值按模板分隔符拼起来，超长从最长的段收一个字。</summary>
    public string Compose(GroupNamingFields fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var template = Engine.Template;
        var segments = template.Slots
            .Select(slot => CleanSegment(fields.Get(slot), template))
            .Where(s => s.Length > 0)
            .ToList();
        // Each pass drops the last character of the first longest segment, because the sort is
        // stable and ties keep their order. Example with a one-character separator and four
        // 16-character segments (total 67): the four are cut in turn to 10 each (total 43), then
        // three more cuts leave 9, 9, 9, 10, which reaches exactly 40.
        while (string.Join(template.Separator, segments).Length > MaxNameLength)
        {
            var longest = segments.IndexOf(segments.OrderByDescending(s => s.Length).First());
            if (segments[longest].Length <= 2)
            {
                break;
            }
            segments[longest] = segments[longest][..^1];
        }

        var name = string.Join(template.Separator, segments);
        // This hard cut covers the case where the loop stopped because the longest segment was
        // down to two characters.
        return name.Length <= MaxNameLength ? name : name[..MaxNameLength];
    }

    /// <summary>在任意一段文字里找出值得当项目主题的短语——带专项/攻关/调试/导入/优化/联调 这类后缀的短语。</summary>
    internal static string FindTopicPhrase(string? text, ProjectDictionary dict)
        => FindTopicPhrases(text, dict).FirstOrDefault() ?? string.Empty;

    /// <summary>在任意一段文字里找出所有主题短语候选。
    /// 先剥掉已识别的芯片型号和形态词，再按分隔符切段后逐段提取。</summary>
    internal static IReadOnlyList<string> FindTopicPhrases(string? text, ProjectDictionary dict)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        // 先剥掉已识别的芯片型号/形态词，免得它们粘进短语里。
        var extracted = ProjectStructuredExtractor.Extract(text, memoContent: null, knownProjects: null, dict);
        // Matches are replaced with a space rather than removed. SegmentSplitPattern splits on
        // whitespace, so the removed word becomes a boundary and the text on each side cannot
        // merge into one phrase.
        foreach (var chip in extracted.ChipModel.Split(ProjectStructuredExtractor.ListSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            text = Regex.Replace(text, Regex.Escape(chip), " ", RegexOptions.IgnoreCase);
        }
        // Form keywords and labels are replaced longest first. This lets a long keyword be removed
        // whole before a shorter keyword inside it breaks it apart.
        foreach (var key in dict.Forms.SelectMany(f => f.Keywords.Append(f.Label)).Distinct().OrderByDescending(k => k.Length))
        {
            text = Regex.Replace(text, Regex.Escape(key), " ", RegexOptions.IgnoreCase);
        }

        var results = new List<string>();
        foreach (var segment in SegmentSplitPattern().Split(text))
        {
            foreach (Match match in TopicPhrasePattern().Matches(segment))
            {
                // 剥掉开头的命令词/口水词，剥完后整个短语仍完整匹配才采纳。
                var stripped = LeadingFillerPattern().Replace(match.Value, string.Empty);
                var strippedMatch = TopicPhrasePattern().Match(stripped);
                if (strippedMatch.Success && strippedMatch.Value == stripped)
                {
                    results.Add(stripped);
                }
            }
        }
        return results;
    }

    /// <summary>语料里出现最多的候选短语；频次持平时靠 <see cref="FindTopicPhrases" /> 按出现位置给出的顺序
    /// 决胜（<see cref="Enumerable.GroupBy{TSource,TKey}" /> 保留分组的首次出现顺序，<see cref="Enumerable.OrderByDescending{TSource,TKey}" />
    /// 是稳定排序）。</summary>
    internal static string MostFrequentTopicPhrase(string? corpus, ProjectDictionary dict)
        => FindTopicPhrases(corpus, dict)
            .GroupBy(p => p)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault() ?? string.Empty;

    /// <summary>把抽取出的项目名当形态用：过长、为空、未分类，或其中含芯片型号、主题短语、方案时不用。</summary>
    private static string FormFromProjectName(string projectName, ProjectDictionary dict)
    {
        var name = projectName.Trim();
        // A project name is rejected when it is empty, longer than MaxSegmentLength, or equal to
        // the extractor's default name.
        if (name.Length is > MaxSegmentLength or 0 || name == ProjectStructuredExtractor.DefaultProjectName)
        {
            return string.Empty;
        }

        // The name is extracted again on its own. If it holds a chip model, a topic phrase or a
        // solution, it would repeat another slot, so it is not used as a form.
        var nameDraft = ProjectStructuredExtractor.Extract(name, memoContent: null, knownProjects: null, dict);
        if (nameDraft.ChipModel.Length > 0
            || FindTopicPhrase(name, dict).Length > 0
            || ProjectDictionary.Match(dict.Solutions, name).Count > 0)
        {
            return string.Empty;
        }

        return name;
    }
    /// <summary>型号取群名里的大小写形式。</summary>
    private static string PreferNameCasing(string chip, string name)
    {
        if (chip.Length == 0)
        {
            return chip;
        }
        // The match ignores case but keeps the name's own characters. For example, chip "ab12"
        // found in "X-AB12" gives "AB12". If the chip is not in the name, it is returned
        // unchanged.
        var index = name.IndexOf(chip, StringComparison.OrdinalIgnoreCase);
        return index >= 0 ? name.Substring(index, chip.Length) : chip;
    }
    /// <summary>
    /// The extractor joins multiple values with ListSeparator; this takes the first non-empty
    /// trimmed entry, or empty when there is none.
    /// </summary>
    private static string First(string joined)
        => joined.Split(ProjectStructuredExtractor.ListSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? string.Empty;

    /// <summary>槽位内容的清洗：压成单行、去掉模板分隔符，截断到合理长度。</summary>
    private static string CleanSegment(string value, GroupNamingTemplate template)
    {
        var cleaned = MemoExportRenderer.SingleLine(value);
        // Separator characters are removed from each value, so one slot value cannot later split
        // into several parts.
        foreach (var separator in template.SeparatorChars)
        {
            cleaned = cleaned.Replace(separator.ToString(), string.Empty, StringComparison.Ordinal);
        }
        cleaned = cleaned.Trim();
        // Values longer than MaxSegmentLength are cut to their first 16 characters.
        return cleaned.Length <= MaxSegmentLength ? cleaned : cleaned[..MaxSegmentLength];
    }

    /// <summary>
    /// Splits on runs of whitespace, hyphens and dashes (ASCII and full-width), underscores,
    /// slashes, vertical bars and the middle dot.
    /// </summary>
    [GeneratedRegex("[\\s\\-－—–_/／|｜·]+")]
    private static partial Regex SegmentSplitPattern();

    /// <summary>主题短语模式：2–4 个中文或英文字母，后缀带 专项/攻关/调试/导入/优化/联调。</summary>
    [GeneratedRegex("[\\u4e00-\\u9fa5A-Za-z]{2,4}(?:专项|攻关|调试|导入|优化|联调)")]
    private static partial Regex TopicPhrasePattern();

    /// <summary>主题短语开头的命令词/口水词，只剥开头。</summary>
    [GeneratedRegex("^(?:请|麻烦|帮忙|需要|继续|一起|可以|再|先|去|来|要|能)+")]
    private static partial Regex LeadingFillerPattern();
}
