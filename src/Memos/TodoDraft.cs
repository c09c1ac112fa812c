using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace selvanex.App.Memos;

/// <summary>
/// 终稿感知 Todo 草稿的纯结构与工厂推导（无 IO/WPF）。
/// </summary>

public static class TodoDraftFactory
{
    /// <summary>
    /// 用 <see cref="MemoExportRenderer"/> 从正文推导预填字段；未给出年份时取当前年份。
    /// </summary>
    public static TodoMetadata Prefill(string content, int? fallbackYear = null)
    {
        // The year is passed on for dates in the text that omit one; with no fallbackYear it is
        // the local clock's current year, so the result can differ across a year boundary.
        return MemoExportRenderer.DeriveMetadata(content, null, fallbackYear ?? DateTime.Now.Year);
    }

    /// <summary>各来源正文去除首尾空白、跳过空项后以 \n 连接。</summary>
    public static string JoinContents(IEnumerable<TodoSource> sources)
    {
        // Null content counts as empty, so contents "  a ", "", null and "b" give "a\nb" with no
        // blank lines.
        return string.Join('\n', sources.Select(s => (s.Content ?? string.Empty).Trim()).Where(c => c.Length > 0));
    }

    /// <summary>
    /// Marks ids built from several sources, which sets them apart from single-source ids that
    /// StableId returns unchanged.
    /// </summary>
    public const string MergedIdPrefix = "merge:";

    /// <summary>来源 ID 排序去重后的 SHA256，取前 16 hex + <c>merge:</c>；单来源回退 ID 本身。</summary>
    public static string StableId(IEnumerable<string> sourceIds)
    {
        // Blank ids are dropped, then an ordinal dedupe and sort make the result independent of
        // input order and repeats: ["b","a","a"] and ["a","b"] both hash "a\nb".
        var distinct = sourceIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
        if (distinct.Count == 0)
        {
            throw new ArgumentException("至少需要一个来源备忘标识。", nameof(sourceIds));
        }
        // 单备忘保持原 ID；只有合并才计算 merge:SHA256。
        if (distinct.Count == 1)
        {
            return distinct[0];
        }
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join('\n', distinct)));
        // Only the first 8 of the 32 hash bytes are used, giving 16 lowercase hex characters after
        // the prefix, 22 characters in all.
        return MergedIdPrefix + Convert.ToHexString(hash, offset: 0, length: 8).ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>合并草稿：正文取编辑后的合并文本，会话名优先取覆盖值否则取主导会话，附件按 Id 去重并集。</summary>
    public static FinalTodoDraft BuildMerged(
        IReadOnlyList<TodoSource> sources,
        string editedContent,
        TodoMetadata meta,
        string? overrideSessionName = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(meta);
        if (sources.Count == 0)
        {
            throw new ArgumentException("没有可合并的备忘。", nameof(sources));
        }
        // DistinctBy keeps the first attachment seen for each Id, in source order.
        var attachments = sources.SelectMany(s => s.Attachments).DistinctBy(a => a.Id).ToList();
        var session = MemoExportRenderer.SingleLine(overrideSessionName);
        if (session.Length == 0)
        {
            // An empty or whitespace override falls back to the most frequent session name among
            // the sources.
            session = DominantSession(sources);
        }
        // The Id comes from StableId over all source ids, which throws if every one is blank even
        // though sources is non-empty.
        return new FinalTodoDraft(
            session,
            StableId(sources.Select(s => s.Id)),
            (editedContent ?? string.Empty).Trim(),
            attachments,
            meta.Normalized());
    }

    /// <summary>
    /// 逐条写会：每个备忘独立一条 Todo（独立 TodoId / 正文 / 会话名 / meta）。
    /// 正文为空且无附件的来源直接跳过。<paramref name="editedContents"/> 与 <paramref name="sources"/> 一一对应。
    /// 各条共用同一 <paramref name="sharedMeta"/>。
    /// </summary>
    public static IReadOnlyList<FinalTodoDraft> BuildBatch(
        IReadOnlyList<TodoSource> sources,
        IReadOnlyList<string> editedContents,
        TodoMetadata sharedMeta)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(editedContents);
        ArgumentNullException.ThrowIfNull(sharedMeta);
        if (sources.Count != editedContents.Count)
        {
            throw new ArgumentException("正文数量与来源数量不一致。", nameof(editedContents));
        }
        // 各条共用 sharedMeta；会话名为 null 时取各自备忘自身会话。
        var inputs = editedContents.Select(c => new TodoBatchItemInput(c, null, sharedMeta)).ToList();
        // Each input already carries sharedMeta, which was checked for null, so the fallback
        // passed here is not reached for these items.
        return BuildBatchDetailed(sources, inputs, sharedMeta);
    }

    /// <summary>
    /// 详细逐条构建：每个备忘可以有独立的会话名和 meta。
    /// 空正文且无附件的来源跳过。
    /// </summary>
    public static IReadOnlyList<FinalTodoDraft> BuildBatchDetailed(
        IReadOnlyList<TodoSource> sources,
        IReadOnlyList<TodoBatchItemInput> items,
        TodoMetadata fallbackMeta)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(fallbackMeta);
        if (sources.Count != items.Count)
        {
            throw new ArgumentException("正文数量与来源数量不一致。", nameof(items));
        }
        var drafts = new List<FinalTodoDraft>(sources.Count);
        // Skipped sources produce no draft, so drafts are not index-aligned with sources: with
        // three sources where the second is empty and has no attachments, the two drafts come from
        // the first and third.
        for (var i = 0; i < sources.Count; i++)
        {
            var content = (items[i].Content ?? string.Empty).Trim();
            // A source with attachments still yields a draft when its text is empty, so its files
            // are kept.
            if (content.Length == 0 && sources[i].Attachments.Count == 0)
            {
                continue;  // 空正文无附件跳过
            }
            // Session name precedence is the item override, then the source's own name, then the
            // placeholder "未命名会话".
            var session = MemoExportRenderer.SingleLine(items[i].SessionName);
            if (session.Length == 0)
            {
                session = MemoExportRenderer.SingleLine(sources[i].SessionName);
            }
            if (session.Length == 0)
            {
                session = "未命名会话";
            }
            // Normalized per item, so each draft's priority is one of P0, P1 or P2 and its text
            // fields are passed through SingleLine.
            var meta = (items[i].Meta ?? fallbackMeta).Normalized();
            drafts.Add(new FinalTodoDraft(session, sources[i].Id, content, sources[i].Attachments, meta));
        }
        return drafts;
    }

    /// <summary>
    /// 源备忘更新集合。逐条回写时按条目更新会话名与正文（空正文且无附件时保留原正文）；
    /// 非逐条时所有来源改用合并后的会话名，仅单来源时正文回写合并文本。
    /// </summary>
    public static IReadOnlyList<TodoSourceUpdate> BuildSourceUpdates(
        IReadOnlyList<TodoSource> sources,
        bool isBatchMode,
        string? mergedSessionName,
        string mergedContent,
        IReadOnlyList<TodoBatchItemInput>? batchInputs = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        var updates = new List<TodoSourceUpdate>(sources.Count);
        // When batchInputs is missing or its count differs from sources, this takes the merged
        // path rather than throwing as the draft builders do.
        if (!isBatchMode || batchInputs == null || batchInputs.Count != sources.Count)
        {
            // 合并汇总或长度不一致：所有来源共用同一会话名；仅单来源时正文取合并文本。
            var session = MemoExportRenderer.SingleLine(mergedSessionName);
            if (session.Length == 0)
            {
                session = DominantSession(sources);
            }
            for (var i = 0; i < sources.Count; i++)
            {
                var src = sources[i];
                // With several sources each keeps its own text; only a single source receives the
                // edited merged text, trimmed.
                var newContent = sources.Count == 1 ? (mergedContent ?? string.Empty).Trim() : src.Content;
                updates.Add(new TodoSourceUpdate(src.Id, src.ScopeKey, src.SessionName, session, newContent, src.Attachments));
            }
            return updates;
        }
        for (var i = 0; i < sources.Count; i++)
        {
            var src = sources[i];
            var input = batchInputs[i];
            var session = MemoExportRenderer.SingleLine(input.SessionName);
            if (session.Length == 0)
            {
                session = MemoExportRenderer.SingleLine(src.SessionName);
            }
            var newContent = (input.Content ?? string.Empty).Trim();
            // Matches the skip rule in BuildBatchDetailed: a source that produced no draft keeps
            // its original text instead of being cleared.
            if (newContent.Length == 0 && src.Attachments.Count == 0)
            {
                newContent = src.Content;  // 空正文且无附件时保留原正文
            }
            updates.Add(new TodoSourceUpdate(src.Id, src.ScopeKey, src.SessionName, session, newContent, src.Attachments));
        }
        return updates;
    }

    /// <summary>出现次数最多的会话名；没有可用会话名时为“未命名会话”。</summary>
    public static string DominantSession(IReadOnlyList<TodoSource> sources)
    {
        // GroupBy keeps groups in first-seen order and OrderByDescending is stable, so ties go to
        // the name seen first: "x","y","y","x" gives "x".
        return sources
            .Select(s => MemoExportRenderer.SingleLine(s.SessionName))
            .Where(n => n.Length > 0)
            .GroupBy(n => n)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault() ?? "未命名会话";
    }
}

/// <summary>
/// As a positional record, equality compares all six values; the defaults describe a P1,
/// uncompleted item with empty text fields.
/// </summary>
public sealed record TodoMetadata(
    string Priority = TodoMetadata.DefaultPriority,
    string Sender = "",
    string MessageDate = "",
    string Assignee = "",
    string CategoryTag = "",
    bool Completed = false)
{
    public const string DefaultPriority = "P1";

    /// <summary>
    /// List order defines PriorityRank: P0 is 0, P1 is 1, P2 is 2.
    /// </summary>
    public static readonly IReadOnlyList<string> Priorities = ["P0", "P1", "P2"];
    public static readonly IReadOnlyList<string> CategorySuggestions = ["待办", "跟进", "问题"];

    public static TodoMetadata Default { get; } = new();

    public static string NormalizePriority(string? priority)
    {
        // Trimmed and upper-cased, so " p0 " becomes "P0"; null or any value outside the list,
        // such as "P9", becomes P1.
        var normalized = priority?.Trim().ToUpperInvariant();
        return normalized != null && Priorities.Contains(normalized) ? normalized : DefaultPriority;
    }

    public static int PriorityRank(string? priority)
    {
        // Goes through NormalizePriority, so unknown values rank like P1: "P9" gives 1.
        var index = Priorities.ToList().IndexOf(NormalizePriority(priority));
        return index >= 0 ? index : Priorities.Count;
    }

    public TodoMetadata Normalized()
    {
        // The with expression copies the record and leaves Completed unchanged.
        return this with
        {
            Priority = NormalizePriority(Priority),
            Sender = MemoExportRenderer.SingleLine(Sender),
            MessageDate = MemoExportRenderer.SingleLine(MessageDate),
            Assignee = MemoExportRenderer.SingleLine(Assignee),
            CategoryTag = MemoExportRenderer.SingleLine(CategoryTag)
        };
    }

    /// <summary>
    /// Compared after normalization by record value equality, so a priority of " p1 " is treated
    /// like "P1".
    /// </summary>
    public bool IsDefault => Normalized() == Default;

    /// <summary>
    /// Uses invariant culture and a 24-hour clock in the value's own offset; the offset itself is
    /// not written, so a time of 14:05 prints as "14:05" after the date.
    /// </summary>
    public static string FormatDate(DateTimeOffset value) => value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}

/// <summary>
/// Meta is nullable, but BuildMerged and BuildBatchDetailed set it to normalized metadata.
/// </summary>
public sealed record FinalTodoDraft(
    string SessionName,
    string TodoId,
    string Content,
    IReadOnlyList<MemoAttachment> Attachments,
    TodoMetadata? Meta = null);

public sealed record ConsoleTodoSyncOptions(bool AutoSync = true, string? CustomPath = null)
{
    public static ConsoleTodoSyncOptions Default { get; } = new();

    /// <summary>
    /// A whitespace-only CustomPath counts as no custom path.
    /// </summary>
    public bool HasCustomPath => !string.IsNullOrWhiteSpace(CustomPath);
}

public static class ConsoleTodoCommand
{
    public static string Build(string path)
    {
        // Throws on null, empty or whitespace paths.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("待办文件路径不能为空。", nameof(path));
        }
        // The trimmed path goes inside a PowerShell single-quoted string, where ASCII ' and the
        // curly single quotes U+2018 to U+201B all act as quote marks, so each is doubled to stay
        // literal: a'b becomes 'a''b'. -LiteralPath keeps characters such as [ and * from being
        // read as wildcards.
        return "Get-Content -Encoding utf8 -LiteralPath '" + path.Trim().Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019").Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";
    }
}

/// <summary>
/// One memo, to-do or archive that a to-do draft is built from. Id is a to-do id,
/// <c>memo:{scopeKey}</c> or <c>archive:{id}</c>.
/// </summary>
public sealed record TodoSource(
    string Id,
    string Content,
    IReadOnlyList<MemoAttachment> Attachments,
    string? SessionName,
    string? ScopeKey);

/// <summary>
/// The edited text and conversation to write back to the source a draft came from.
/// </summary>
public sealed record TodoSourceUpdate(
    string SourceId,
    string? OriginalScopeKey,
    string? OriginalSessionName,
    string NewSessionName,
    string NewContent,
    IReadOnlyList<MemoAttachment> Attachments);

/// <summary>
/// One item of a batch of to-dos; a null Meta takes the batch's shared metadata.
/// </summary>
public sealed record TodoBatchItemInput(string Content, string? SessionName, TodoMetadata? Meta);
