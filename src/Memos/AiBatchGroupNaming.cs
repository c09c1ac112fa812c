/*
 * Prepares batch renames for group-naming rows and has no network code of its own. BuildRows turns
 * inputs into rows with rule-engine suggestions. BuildAiRequest picks up to thirty rows and
 * numbers them by their 1-based position in the list, and ApplyAiAsync sends that request through
 * the optional client and writes the returned names back by the same numbers, so both calls must
 * receive the same rows in the same order. MergeExternalSuggestions applies WorkBuddy suggestions
 * by BindingId or by a uniquely matching current name, working on a copy of the incoming list.
 */
namespace selvanex.App.Memos;

/// <summary>批量 AI 改名一次的结果：刷新后的表格行 + 本次真正写入建议的条数 + 提示/报错。</summary>
public sealed record AiBatchResult(
    IReadOnlyList<GroupNamingRow> Rows,
    int Applied,
    IReadOnlyList<string> Warnings,
    string? Error);

/// <summary>
/// 批量 AI 改名的纯逻辑：把待改名的会话交给 AI 客户端，
/// 把回复的名字写回表格里的建议列。发请求本身只在客户端层，
/// 这一层只负责"挑什么发、怎么写回、怎么处理 WorkBuddy 建议的配对失败"，
/// 所以可以在不发起任何网络请求的情况下直接单测。
/// </summary>
public sealed class AiBatchGroupNamingService
{
    /// <summary>"一次最多几条"：30 行一批，再多就分批，实际分批由调用方决定。</summary>
    public const int MaxAiBatchSize = 30;

    private readonly GroupNameSynthesizer _synthesizer;
    /// <summary>
    /// May be null, in which case ApplyAiAsync reports an error instead of sending anything.
    /// </summary>
    private readonly IAiNamingClient? _client;

    public AiBatchGroupNamingService(GroupNameSynthesizer? synthesizer = null, IAiNamingClient? client = null)
    {
        _synthesizer = synthesizer ?? new GroupNameSynthesizer();
        _client = client;
    }

    public GroupNamingRuleEngine Engine => _synthesizer.Engine;

    /// <summary>列表构建：每行跑一遍规则引擎建议 + 语料评估，"需要改名"由评估给出。</summary>
    public IReadOnlyList<GroupNamingRow> BuildRows(IReadOnlyList<GroupNamingInput> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return inputs
            .Select(input => GroupNamingRow.From(input, _synthesizer.Suggest(input.DisplayName, input.Corpus)))
            .ToList();
    }

    /// <summary>
    /// 本批要发的请求：只挑需要改名、而且语料里能抽出至少一个字段的行，最多
    /// MaxAiBatchSize 条。当前名是通用名或成员列表名时标记为需要深入分析，
    /// 交给 AI 拍板定调。没有可发的行时返回 null。
    /// </summary>
    public AiNamingRequest? BuildAiRequest(IReadOnlyList<GroupNamingRow> rows, string? model)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var items = new List<AiNamingItem>();
        // Stops after thirty items, so qualifying rows beyond the thirtieth are left for a later
        // batch.
        for (var index = 0; index < rows.Count && items.Count < MaxAiBatchSize; index++)
        {
            var row = rows[index];
            // Skips rows not flagged for naming and rows with no filled template field, since the
            // AI would have nothing to work from.
            if (!row.NeedsNaming || row.Fields.FilledCount(Engine.Template) <= 0)
            {
                continue;
            }
            var nameIsNoise = row.Assessment.Issues.Contains(GroupNamingIssue.GenericName)
                || row.Assessment.Issues.Contains(GroupNamingIssue.MemberListName);
            // The id is the row's list position plus one, so skipped rows leave gaps; for example,
            // qualifying rows 0 and 2 get ids 1 and 3.
            items.Add(new AiNamingItem(index + 1, row.CurrentName, row.Fields, nameIsNoise));
        }
        return items.Count == 0
            ? null
            : AiNamingRequestBuilder.Build(items, Engine.Template, model);
    }

    /// <summary>执行请求并回写建议；客户端为空 / 请求失败 / 回复解析失败都不改动表格。</summary>
    public async Task<AiBatchResult> ApplyAiAsync(
        IReadOnlyList<GroupNamingRow> rows,
        AiNamingRequest request,
        string? endpoint,
        string? apiKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(request);

        if (_client is null)
        {
            return new AiBatchResult(rows, 0, Array.Empty<string>(), "未配置 AI 客户端。");
        }

        var call = await _client.SuggestAsync(request, endpoint, apiKey, cancellationToken).ConfigureAwait(false);
        if (!call.Success)
        {
            return new AiBatchResult(rows, 0, Array.Empty<string>(), call.Error ?? "AI 请求失败。");
        }

        // Parse receives the request ids, and each id in parsed.Names maps back to a row by
        // subtracting one.
        var parsed = AiNamingResponseParser.Parse(call.ResponseBody, request.Ids);
        var updated = rows.ToList();
        foreach (var (id, name) in parsed.Names)
        {
            var rowIndex = id - 1;
            // Ids outside the row range are ignored rather than throwing.
            if (rowIndex >= 0 && rowIndex < updated.Count)
            {
                updated[rowIndex] = updated[rowIndex].WithSuggestion(
                    name,
                    GroupNameSuggestionSource.Ai,
                    "AI 建议");
            }
        }

        // An error is reported only when no names were parsed and at least one warning exists; the
        // error is the first warning.
        string? error = parsed.Names.Count == 0 && parsed.Warnings.Count > 0
            ? parsed.Warnings[0]
            : null;
        return new AiBatchResult(updated, parsed.Names.Count, parsed.Warnings, error);
    }

    /// <summary>
    /// WorkBuddy 候选名单的配对（宁可不配也不能张冠李戴）：优先按 BindingId
    /// 配对；没有或对不上时退到原群名，而且**必须唯一命中**一行才写入——原群名在表格里
    /// 能匹配到 0 行或 2 行以上（同名群）都跳过并写一条明细提示。
    /// </summary>
    public static AiBatchResult MergeExternalSuggestions(
        IReadOnlyList<GroupNamingRow> rows,
        IReadOnlyList<WorkBuddyGroupNameSuggestion> suggestions)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(suggestions);

        var updated = rows.ToList();
        var warnings = new List<string>();
        var applied = 0;
        foreach (var suggestion in suggestions)
        {
            var index = FindRowIndex(updated, suggestion, warnings);
            if (index < 0)
            {
                continue;
            }
            // A later suggestion that matches the same row replaces an earlier one, and both still
            // count in applied.
            updated[index] = updated[index].WithSuggestion(
                suggestion.SuggestedName,
                GroupNameSuggestionSource.Manual,
                "WorkBuddy 建议");
            applied++;
        }
        return new AiBatchResult(updated, applied, warnings, null);
    }

    private static int FindRowIndex(
        IReadOnlyList<GroupNamingRow> rows,
        WorkBuddyGroupNameSuggestion suggestion,
        List<string> warnings)
    {
        // BindingId is compared case-insensitively and the first matching row wins; an id with no
        // match falls through to the name lookup.
        if (suggestion.BindingId.Length > 0)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                if (string.Equals(rows[i].BindingId, suggestion.BindingId, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        // Both the suggestion's name and each row's name go through NormalizeName and are then
        // compared case-insensitively.
        var original = GroupNamingRuleEngine.NormalizeName(suggestion.OriginalName);
        if (original.Length == 0)
        {
            warnings.Add($"WorkBuddy 建议“{suggestion.SuggestedName}”找不到对应的会话（id 未匹配）。");
            return -1;
        }

        var exact = Enumerable.Range(0, rows.Count)
            .Where(i => string.Equals(
                GroupNamingRuleEngine.NormalizeName(rows[i].CurrentName),
                original,
                StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Exactly one match is required; zero or several matches add a warning and return -1, so
        // no row is touched.
        if (exact.Count == 1)
        {
            return exact[0];
        }
        warnings.Add(exact.Count == 0
            ? $"WorkBuddy 建议“{suggestion.SuggestedName}”找不到原群名为“{original}”的会话。"
            : $"原群名“{original}”对应 {exact.Count} 个会话，无法确定要改哪一个，已跳过。");
        return -1;
    }
}
