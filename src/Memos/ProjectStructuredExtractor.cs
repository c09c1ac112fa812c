/*
 * Turns a chat session name and a pasted memo block into a project draft: project name, issue
 * summary, owners, chips, solutions, forms, customer, senders, first date and session. Extract
 * normalises the session, runs ParseContent to strip sender headers from each line, then passes
 * the remaining body lines, and a session-plus-body text, to separate extractors. SplitSession
 * supplies the partner and the raw project part. The project part then goes through
 * ResolveProjectName against the caller's known projects. Shared state is limited to static
 * read-only word lists and generated regexes, so the helpers need no call order.
 */
using System.Text.RegularExpressions;

namespace selvanex.App.Memos;

public static partial class ProjectStructuredExtractor
{
    /// <summary>
    /// Final fallback of ResolveProjectName when neither a known project nor a parsed name is
    /// found.
    /// </summary>
    public const string DefaultProjectName = "未分类项目";
    /// <summary>
    /// Joins every multi-valued field of the draft, including the partner list built from the body.
    /// </summary>
    public const string ListSeparator = "、";

    /// <summary>
    /// 解析缓冲区内容 + 会话名，产出「项目结构化草稿」（纯函数、无副作用；
    /// 词库由调用方显式传入，默认使用 Default）。
    /// </summary>
    public static ProjectStructuredDraft Extract(
        string sessionName,
        string memoContent,
        IReadOnlyList<string>? knownProjects = null,
        ProjectDictionary? dictionary = null,
        int? fallbackYear = null)
    {
        var dict = dictionary ?? ProjectDictionary.Default;
        var session = MemoExportRenderer.SingleLine(sessionName);

        // Without a fallbackYear the current local year is used, so the result can depend on the
        // clock unless the caller pins it.
        var parsed = ParseContent(memoContent, fallbackYear ?? DateTime.Now.Year);
        var body = string.Join("\n", parsed.BodyLines);
        // Prefixing the session means chips, solutions and forms named only in the session name
        // are still found.
        var fullText = session + "\n" + body;

        var (sessionPartner, sessionProject) = SplitSession(session, dict);
        // A partner from the session name takes precedence; the body is searched for partners only
        // when the session yields none.
        var customer = sessionPartner.Length > 0 ? sessionPartner : ExtractContentPartners(body);

        return new ProjectStructuredDraft(
            ResolveProjectName(sessionProject, session, body, knownProjects),
            BuildIssue(parsed.BodyLines),
            string.Join(ListSeparator, ExtractOwners(parsed.Senders, body)),
            string.Join(ListSeparator, ExtractChips(fullText, dict)),
            string.Join(ListSeparator, ProjectDictionary.Match(dict.Solutions, fullText)),
            string.Join(ListSeparator, ProjectDictionary.Match(dict.Forms, fullText)),
            customer,
            string.Join(ListSeparator, parsed.Senders),
            parsed.FirstDate,
            session);
    }

    /// <summary>
    /// Only the first occurrence of any of these, half- or full-width, splits the session name.
    /// </summary>
    private static readonly char[] SessionSeparators = new[] { '-', '－', '—', '–', '_', '|', '｜', '/', '／', '·' };

    /// <summary>
    /// Checked as case-insensitive substrings to decide whether the left segment of a session name
    /// is a partner.
    /// </summary>
    private static readonly string[] PartnerHintWords =
    { "科技", "电子", "智能", "通信", "数码", "声学", "半导体", "集团", "公司", "客户", "ODM", "代理", "方案商", "Tech" };

    /// <summary>
    /// Case-insensitive; rejects owner candidates and body partner names that are generic words
    /// rather than names.
    /// </summary>
    private static readonly HashSet<string> NameStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "尽快", "大家", "各位", "麻烦", "协助", "帮忙", "排查", "确认", "一下", "同事", "相关", "对应",
        "负责人", "所有人", "all", "反馈", "需求", "要求", "问题", "那边", "这边", "现场", "投诉", "说明", "发现", "测试"
    };

    /// <summary>
    /// Header senders in this set are skipped, so they reach neither Senders nor the owner list.
    /// </summary>
    private static readonly HashSet<string> NonPersonSenders = new(StringComparer.Ordinal) { "我", "对方" };

    /// <summary>
    /// When the joined issue is long, the first sentence containing any of these,
    /// case-insensitively, becomes the issue.
    /// </summary>
    private static readonly string[] IssueKeywords =
        { "问题", "异常", "失败", "报错", "无法", "不能", "卡", "死机", "崩溃", "偶发", "故障", "没声音", "请排查", "请确认", "需要", "bug" };

    private const int ShortIssueLength = 120;
    private const int MaxIssueLength = 200;
    private const int MaxNameLength = 12;

    /// <summary>
    /// Matches ATS plus four digits or AC/AB plus four or five digits, an optional suffix of up to
    /// four letters and an optional -V/_V version; the lookarounds stop matches inside longer
    /// alphanumeric runs, e.g. "ab1234x-v2" becomes "AB1234X-V2" after upper-casing.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])(?:ATS\d{4}|(?:AC|AB)\d{4,5})[A-Za-z]{0,4}(?:[-_]V\d{1,3})?(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase)]
    private static partial Regex ChipPattern();

    /// <summary>
    /// Takes up to ten characters after @, stopping at whitespace, another @ or punctuation.
    /// </summary>
    [GeneratedRegex(@"@(?<n>[^\s@,，。:：;；、!！?？]{1,10})")]
    private static partial Regex MentionPattern();

    /// <summary>
    /// The captured text may hold several names; ExtractOwners splits it with NameSplitPattern.
    /// </summary>
    [GeneratedRegex(@"(?:责任人|负责人|跟进人|执行人|Owner)\s*[:：]\s*(?<n>[^\s。;；]{1,30})",
        RegexOptions.IgnoreCase)]
    private static partial Regex ResponsiblePattern();

    /// <summary>
    /// The lazy quantifier takes the shortest two-to-four Han run that is directly followed by one
    /// of the request verbs.
    /// </summary>
    [GeneratedRegex(@"请(?<n>[\u4e00-\u9fa5]{2,4}?)(?:确认|跟进|处理|协助|帮忙|看一下|看下|检查|评估)")]
    private static partial Regex RequestPattern();

    [GeneratedRegex(@"[、,，/和及]+")]
    private static partial Regex NameSplitPattern();

    [GeneratedRegex(@"^[【\[](?<p>[^】\]]{1,20})[】\]]\s*(?<rest>.+)$")]
    private static partial Regex BracketPrefixPattern();

    /// <summary>
    /// Removes a trailing member count such as "(35)" or its full-width form.
    /// </summary>
    [GeneratedRegex(@"[\(（]\d{1,5}[\)）]\s*$")]
    private static partial Regex MemberCountSuffixPattern();

    /// <summary>
    /// A Han name only counts when a marker word follows it, while an ASCII code of up to ten
    /// characters needs no marker.
    /// </summary>
    [GeneratedRegex(@"(?:终端客户|客户|ODM|代理商|代理|方案商)[\s_-]?(?<n>[A-Za-z0-9][A-Za-z0-9_-]{0,9}|[\u4e00-\u9fa5]{2,4}(?=的|项目|方案|那边|这边|处))")]
    private static partial Regex ContentPartnerPattern();

    [GeneratedRegex(@"^(?:@\S+\s+)+")]
    private static partial Regex LeadingMentionsPattern();

    [GeneratedRegex(@"^\s*(?:大家好|各位好|你好|您好|(?:hi|hello)(?![A-Za-z])|早上好|下午好|晚上好|打扰一下|打扰了|请问一下)[\s,，!！:：]*",
        RegexOptions.IgnoreCase)]
    private static partial Regex GreetingPattern();

    [GeneratedRegex(@"[\s,，。!！~]*(?:谢谢|多谢|感谢|辛苦了|thx|thanks)[\s!！。~]*$",
        RegexOptions.IgnoreCase)]
    private static partial Regex TrailingThanksPattern();

    [GeneratedRegex(@"^(?:好的?|收到|ok|嗯+|哦+|谢谢|多谢|[👍🙏😊]+)[\s!！。~]*$", RegexOptions.IgnoreCase)]
    private static partial Regex PleasantryPattern();

    /// <summary>
    /// Zero-width lookbehind, so splitting keeps each sentence's closing punctuation.
    /// </summary>
    [GeneratedRegex(@"(?<=[。！？!?；;])")]
    private static partial Regex SentenceBoundaryPattern();

    /// <summary>记录块解析结果：发送人（有序去重）、首条时间戳日期、正文行。</summary>
    private sealed record ParsedContent(
        IReadOnlyList<string> Senders,
        string FirstDate,
        IReadOnlyList<string> BodyLines);

    private static ParsedContent ParseContent(string content, int fallbackYear)
    {
        var senders = new List<string>();
        var lines = new List<string>();
        var firstDate = string.Empty;

        // CRLF and lone CR are both normalised to LF before splitting, and a null content is
        // treated as empty.
        foreach (var raw in (content ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // For header lines only the remainder after the header is kept as body, so a
            // header-only line adds nothing.
            if (MemoExportRenderer.TryParseStructuredMemoHeader(line, out var sender, out var date, out var time, out var rest, fallbackYear))
            {
                // Senders are deduplicated ordinally in first-seen order.
                if (sender.Length > 0 && !NonPersonSenders.Contains(sender) && !senders.Contains(sender))
                {
                    senders.Add(sender);
                }

                // Only the first header carrying a date sets FirstDate, as "date time".
                if (firstDate.Length == 0 && date.Length > 0)
                {
                    firstDate = date + " " + time;
                }

                line = rest;
            }

            if (line.Length > 0)
            {
                lines.Add(line);
            }
        }

        return new ParsedContent(senders, firstDate, lines);
    }

    /// <summary>
    /// Collects regex matches and dictionary extras with their positions, then sorts by position so
    /// the output follows text order.
    /// </summary>
    private static List<string> ExtractChips(string text, ProjectDictionary dict)
    {
        var pairs = new List<(int Index, string Value)>();
        foreach (Match match in ChipPattern().Matches(text))
        {
            pairs.Add((match.Index, match.Value.ToUpperInvariant()));
        }

        foreach (var extra in dict.ExtraChips)
        {
            var idx = text.IndexOf(extra, StringComparison.OrdinalIgnoreCase);
            // IndexOf only supplies the sort position; ContainsKeyword decides whether the extra
            // counts.
            if (idx >= 0 && ProjectDictionary.ContainsKeyword(text, extra))
            {
                pairs.Add((idx, extra.ToUpperInvariant()));
            }
        }

        // Values are upper-cased before Distinct, so "ac1234" and "AC1234" collapse to the first
        // occurrence.
        return pairs.OrderBy(p => p.Index).Select(p => p.Value).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>是否含芯片编号（标准编号或词库补充项）。拆分会话名时用它判定左右段。</summary>
    private static bool ContainsChip(string text, ProjectDictionary dict)
    {
        return ExtractChips(text, dict).Count > 0;
    }

    /// <summary>
    /// 会话名拆分：先去掉成员数后缀；【合作方】项目 形式优先；
    /// 否则按第一个分隔符拆分，左段不含芯片且像合作方、或右段含芯片编号时拆出合作方。
    /// </summary>
    private static (string Partner, string ProjectRest) SplitSession(string session, ProjectDictionary dict)
    {
        // The count suffix is removed first so it never ends up in the project part.
        var text = MemberCountSuffixPattern().Replace(session, string.Empty).Trim();
        if (text.Length == 0)
        {
            return (string.Empty, string.Empty);
        }

        var bracket = BracketPrefixPattern().Match(text);
        if (bracket.Success)
        {
            // The bracket form wins outright; no chip or hint-word checks apply to it.
            return (bracket.Groups["p"].Value.Trim(), StripGroupSuffix(bracket.Groups["rest"].Value.Trim()));
        }

        var index = text.IndexOfAny(SessionSeparators);
        // A separator at the first or last position does not split.
        if (index > 0 && index < text.Length - 1)
        {
            var left = text[..index].Trim();
            var right = text[(index + 1)..].Trim();
            // Example "Foo科技-AC12345 方案群": the left segment has a hint word and no chip, giving
            // partner "Foo科技" and project "AC12345 方案".
            if (left.Length >= 2 && right.Length > 0 && !ContainsChip(left, dict) && (LooksLikePartner(left) || ContainsChip(right, dict)))
            {
                return (left, StripGroupSuffix(right));
            }
        }

        return (string.Empty, StripGroupSuffix(text));
    }

    /// <summary>左段是否像合作方（公司/客户/代理 类词）。</summary>
    private static bool LooksLikePartner(string text)
    {
        return PartnerHintWords.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>去掉群名后缀：「XX客户服务群」→「XX客户服务」（长度>2 才生效）。</summary>
    private static string StripGroupSuffix(string name)
    {
        // The length check keeps a two-character name like "X群" whole; spaces, dashes and
        // underscores left before the removed character are trimmed.
        return name.Length > 2 && name.EndsWith('群')
            ? name[..^1].TrimEnd(' ', '-', '_')
            : name;
    }

    /// <summary>从正文提取合作方候选名（ODM/客户/代理）并去重拼接。</summary>
    private static string ExtractContentPartners(string body)
    {
        var partners = new List<string>();
        foreach (Match match in ContentPartnerPattern().Matches(body))
        {
            // Only spaces are removed and the keyword is kept, so "客户 ABC" becomes "客户ABC".
            var full = match.Value.Replace(" ", string.Empty);
            if (!NameStopWords.Contains(match.Groups["n"].Value) &&
                !partners.Contains(full, StringComparer.OrdinalIgnoreCase))
            {
                partners.Add(full);
            }
        }

        return string.Join(ListSeparator, partners);
    }

    /// <summary>项目名回退链：与解析出的项目名相同的已知项目 → 会话名或正文中出现的最长已知项目 → 解析出的项目名 → 「未分类项目」。</summary>
    private static string ResolveProjectName(string parsedProject, string session, string body, IReadOnlyList<string>? knownProjects)
    {
        // Known projects are trimmed, blanks are dropped and case-insensitive duplicates are
        // collapsed to their first spelling.
        var known = (knownProjects ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A case-insensitive exact match returns the known spelling rather than the parsed one.
        var directMatch = known.FirstOrDefault(k => string.Equals(k, parsedProject, StringComparison.OrdinalIgnoreCase));
        if (directMatch is not null)
        {
            return directMatch;
        }

        // Session hits need at least two characters and body hits at least three; the longest
        // wins, and ties keep list order because the sort is stable.
        var matched = known
            .Where(k => (k.Length >= 2 && session.Contains(k, StringComparison.OrdinalIgnoreCase)) ||
                        (k.Length >= 3 && body.Contains(k, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(k => k.Length)
            .FirstOrDefault();
        if (matched is not null)
        {
            return matched;
        }

        return parsedProject.Length > 0 ? parsedProject : DefaultProjectName;
    }

    private static List<string> ExtractOwners(IReadOnlyList<string> senders, string body)
    {
        var owners = new List<string>();
        void AddOwner(string name)
        {
            // Trims whitespace, then @ and colons, and rejects empty names, names over
            // MaxNameLength characters and stop words.
            var clean = (name ?? string.Empty).Trim().Trim('@', ':', '：');
            if (clean.Length is 0 or > MaxNameLength ||
                NameStopWords.Contains(clean) ||
                owners.Contains(clean, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            owners.Add(clean);
        }

        senders.ToList().ForEach(AddOwner);
        foreach (Match m in MentionPattern().Matches(body))
        {
            AddOwner(m.Groups["n"].Value);
        }

        foreach (Match m in ResponsiblePattern().Matches(body))
        {
            // Example "A、B和C" yields A, B and C as separate candidates.
            foreach (var part in NameSplitPattern().Split(m.Groups["n"].Value))
            {
                AddOwner(part);
            }
        }

        foreach (Match m in RequestPattern().Matches(body))
        {
            AddOwner(m.Groups["n"].Value);
        }

        return owners;
    }

    private static string BuildIssue(IReadOnlyList<string> bodyLines)
    {
        var cleaned = new List<string>();
        foreach (var raw in bodyLines)
        {
            // The greeting is stripped both before and after leading mentions, so both "你好 @A …"
            // and "@A 你好 …" lose it.
            var line = GreetingPattern().Replace(raw, string.Empty);
            line = LeadingMentionsPattern().Replace(line, string.Empty);
            line = GreetingPattern().Replace(line, string.Empty);
            line = TrailingThanksPattern().Replace(line, string.Empty).Trim();
            // Lines left empty or made only of a pleasantry are dropped.
            if (line.Length > 0 && !PleasantryPattern().IsMatch(line))
            {
                cleaned.Add(line);
            }
        }

        var issue = string.Join(" ", cleaned);
        // Beyond ShortIssueLength, the first keyword sentence is preferred, then the first
        // sentence, then the whole text.
        if (issue.Length > ShortIssueLength)
        {
            var sentences = SentenceBoundaryPattern().Split(issue)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
            issue = sentences.FirstOrDefault(s => IssueKeywords.Any(k => s.Contains(k, StringComparison.OrdinalIgnoreCase)))
                    ?? sentences.FirstOrDefault()
                    ?? issue;
        }

        if (issue.Length <= MaxIssueLength)
        {
            return issue;
        }

        // Steps back one character rather than split a surrogate pair; with the ellipsis the
        // result is at most MaxIssueLength + 1 characters.
        var cut = char.IsHighSurrogate(issue[MaxIssueLength - 1]) ? MaxIssueLength - 1 : MaxIssueLength;
        return issue[..cut].TrimEnd() + "…";
    }
}
