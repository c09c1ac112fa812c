using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using selvanex.App.Infrastructure;

namespace selvanex.App.Memos;

/// <summary>「导出到 Agent」的收件结果。</summary>
public sealed record AgentWorkspaceExportResult(
    IReadOnlyList<string> Paths,
    int SessionCount,
    int TodoCount,
    int RecordCount);

/// <summary>
/// 把 SideMemo 里的备忘/待办/项目七维记录导出为 agent 可读的工作区文件。
///
/// 契约与约束（落实师傅"不强加任何结构，用 agent 自己的 skill 去整理"这句话）：
///
/// - 只认工作区里的**结构**（inbox/  todo/），不认内容格式；导出包在
///   &lt;!-- SIDEMEMO:BEGIN --&gt; / END 两个标记之间，标记外是用户与 agent 自己写的内容，
///   导出永不触碰标记外的任何字节；左右标记都在才做替换，只有一个就拒绝写入要求人工
///   修复；已写入 inbox 的 .md 文件原地不动；
/// - 两份文件保持最小格式约定、其余细节交给 agent 自己理解：
///     - todo/todo.txt：markdown 的 task list（- [ ]），整个 SideMemo 块按优先级
///       从高到低排序，行注释 &lt;!-- smtd:id=... --&gt; 标识条目；
///       **只写未完成项**——完成从不回写（出版方向单向原则，完成的事项在 SideMemo
///       本地保留）；块外的任何条目属于用户自己，原样保留；
///     - inbox/*.md：每次导出另存一份带时间戳的新文件，固定文件名后缀
///       "SideMemo备忘与项目七维导出"，agent 据此识别；
/// - 喂出去的内容是用户本机 SideMemo 中自己保存的备忘，来源是手动触发的导出，不是自动抓取。
/// </summary>
public sealed class AgentWorkspaceExportService
{
    /// <summary>agent 这一侧的模块标识。</summary>
    public const string ScopeAppId = "agent";

    /// <summary>
    /// Folder and file names are resolved under the workspace root, and Export creates both folders
    /// if they are absent.
    /// </summary>
    public const string InboxDirectoryName = "inbox";
    public const string TodoDirectoryName = "todo";
    public const string TodoFileName = "todo.txt";

    /// <summary>
    /// ComposeTodoFile finds these markers by ordinal match, so changing their text would stop
    /// existing blocks from being found and a second block would be appended instead.
    /// </summary>
    public const string BeginMarker = "<!-- SIDEMEMO:BEGIN -->";
    public const string EndMarker = "<!-- SIDEMEMO:END -->";

    /// <summary>inbox 文件名后缀；agent 据此识别这是 SideMemo 导出的记录。</summary>
    public const string InboxFileSuffix = "SideMemo备忘与项目七维导出.md";

    private readonly Func<DateTimeOffset> _clock;

    public AgentWorkspaceExportService(Func<DateTimeOffset>? clock = null)
    {
        // Defaults to local time, so file names and stamps follow the machine's time zone.
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// 收集全部会话的备忘：会话自己的备忘在前，其下挂的待办（未完成）紧跟其后——
    /// 备忘本是用户写给"以后的自己"，一起给 agent 才
    /// 完整。只读取，且单个会话读取失败不影响其他会话。
    /// </summary>
    public static IReadOnlyList<AgentSessionMemos> CollectMemos(IEnumerable<GroupNamingSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        var result = new List<AgentSessionMemos>();
        foreach (var source in sources)
        {
            // LoadAll sits outside the try, so a failure while listing a source's sessions
            // propagates instead of being skipped.
            foreach (var session in source.Sessions.LoadAll())
            {
                try
                {
                    var notes = new List<string> { source.Memos.LoadMemo(session.Id).Content };
                    notes.AddRange(
                        source.Memos
                            .LoadTodos(session.Id)
                            .Where(t => !t.IsCompleted)
                            .Select(t => t.Content));
                    var trimmed = notes
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Select(n => n.Trim())
                        .ToList();
                    if (trimmed.Count > 0)
                    {
                        result.Add(new AgentSessionMemos(session.DisplayName, session.AppId, trimmed));
                    }
                }
                catch (Exception exception) when (
                    exception is InvalidOperationException
                    or SqliteException
                    or IOException)
                {
                    // Only the three exception types above are caught, and the log records just
                    // the type name; any other exception ends the whole collection.
                    WindowDiagnosticLogger.Instance.Warn(
                        "读取会话备忘失败，已跳过：" + exception.GetType().Name);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// 把备忘/待办/项目七维记录写进工作区：todo.txt 用幂等区块替换，其余内容一律以
    /// 追加（另存新文件）方式进入 inbox，绝不修改既有记录。
    /// </summary>
    public AgentWorkspaceExportResult Export(
        string workspaceDirectory,
        IReadOnlyList<AgentSessionMemos> sessions,
        IReadOnlyList<FinalTodoSnapshot> todos,
        IReadOnlyList<ProjectStructuredRecord> records)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(todos);
        ArgumentNullException.ThrowIfNull(records);

        var root = ValidateWorkspace(workspaceDirectory);
        var now = _clock();

        var inbox = Path.Combine(root, InboxDirectoryName);
        var todoDir = Path.Combine(root, TodoDirectoryName);
        var todoFile = Path.Combine(todoDir, TodoFileName);

        // 导出按 SideMemo 的 id 幂等写入同一份 todo.txt。
        // 只写未完成项（用户决策：完成的永远只在 SideMemo 本地，一旦标完成就从出版材料
        // 上一并清掉，不回写、不保留）。区块整块由 SideMemo 重渲染（只剩未完成项）；
        // 块外用户/agent 自己维护，导出不碰。
        var pending = todos.Where(t => !t.Completed).ToList();

        // This is computed before any directory or file is touched, so a marker error thrown by
        // ComposeTodoFile aborts the export with the workspace unchanged.
        var todoContent = ComposeTodoFile(
            File.Exists(todoFile) ? File.ReadAllText(todoFile, Encoding.UTF8) : null,
            pending,
            now);

        Directory.CreateDirectory(inbox);
        Directory.CreateDirectory(todoDir);

        // 同秒二次导出会覆盖首份 <yyyyMMddHHmmss> 文件——这是命名规则本身，不另加后缀。
        string target = Path.Combine(inbox, $"{now:yyyyMMddHHmmss}_{InboxFileSuffix}");
        MemoFileExportService.WriteAtomic(target, RenderInbox(sessions, pending, records, now), Utf8NoBom);
        MemoFileExportService.WriteAtomic(todoFile, todoContent, Utf8NoBom);
        return new AgentWorkspaceExportResult([target, todoFile], sessions.Count, pending.Count, records.Count);
    }

    private static string ValidateWorkspace(string workspaceDirectory)
    {
        // Strips surrounding whitespace and double quotes, so a pasted quoted path loses its
        // quotes; null becomes empty and is rejected below.
        var raw = workspaceDirectory?.Trim().Trim('"') ?? string.Empty;
        if (raw.Length == 0)
        {
            throw new ArgumentException("请先填写 Agent 工作区目录。", nameof(workspaceDirectory));
        }
        if (!Path.IsPathRooted(raw))
        {
            throw new ArgumentException("Agent 工作区目录必须是绝对路径。", nameof(workspaceDirectory));
        }
        // GetFullPath normalises segments such as .. in the path, which has already been checked
        // to be rooted.
        var root = Path.GetFullPath(raw);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("Agent 工作区目录不存在：" + root);
        }
        return root;
    }

    /// <summary>
    /// 计算落盘后的 todo.txt 全文。块存在则原地整块替换；块不存在则追加为独立段落；
    /// 标记不成对或重复时拒绝写入（未成功操作前绝不改写文件）。
    /// pending 已由调用方转为只含未完成项（完成从不回写）。
    /// </summary>
    public static string ComposeTodoFile(string? existing, IReadOnlyList<FinalTodoSnapshot> pending, DateTimeOffset now)
    {
        // Keeps the file's existing line ending: any CRLF in the file makes the whole block use
        // CRLF, otherwise LF is used; a new file gets LF.
        var newline = existing is not null && existing.Contains("\r\n", StringComparison.Ordinal)
            ? "\r\n"
            : "\n";
        var block = RenderTodoBlock(pending, now, newline);

        // Null or empty existing text yields just the block plus one trailing newline.
        if (string.IsNullOrEmpty(existing))
        {
            return block + newline;
        }

        var begin = existing.IndexOf(BeginMarker, StringComparison.Ordinal);
        var end = existing.IndexOf(EndMarker, StringComparison.Ordinal);
        if (begin < 0 && end < 0)
        {
            // With no markers, trailing line breaks are trimmed and exactly one blank line
            // separates the user's text from the appended block; for example "notes\n\n" becomes
            // "notes\n\n" + block + "\n".
            return existing.TrimEnd('\r', '\n') + newline + newline + block + newline;
        }
        // Rejected cases are an END marker with no BEGIN, END before the first BEGIN, or a second
        // BEGIN after the first. A BEGIN with no END also lands here, because end is -1.
        if (begin < 0 || end < begin
            || existing.IndexOf(BeginMarker, begin + 1, StringComparison.Ordinal) >= 0)
        {
            throw new InvalidDataException(
                "todo.txt 中的 SideMemo 区块标记不完整或重复，为避免覆盖你的内容已停止，请先手动修复。");
        }
        // Replaces the text from the first BEGIN through the end of the first END and keeps every
        // byte before and after. No newline is added, because the surrounding text already carries
        // its own.
        return existing[..begin] + block + existing[(end + EndMarker.Length)..];
    }

    private static string RenderTodoBlock(IReadOnlyList<FinalTodoSnapshot> pending, DateTimeOffset now, string newline)
    {
        var builder = new StringBuilder();
        builder.Append(BeginMarker).Append(newline);
        builder.Append("<!-- 由 SideMemo 于 ")
            .Append(now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
            .Append(" 自动同步；本区块会在下次导出时整体替换，请把自己的待办写在区块之外。 -->")
            .Append(newline);

        foreach (var todo in pending.OrderBy(t => TodoMetadata.PriorityRank(t.Priority)))
        {
            builder.Append(RenderTodoLine(todo)).Append(newline);
        }

        builder.Append(EndMarker);
        return builder.ToString();
    }

    private static string RenderTodoLine(FinalTodoSnapshot todo)
    {
        // Each line is a Markdown unchecked task. The optional date and sender tags are omitted
        // when blank, and every text field passes through SingleLine so the entry stays on one
        // line.
        var line = new StringBuilder("- [ ] ");
        line.Append('[').Append(TodoMetadata.NormalizePriority(todo.Priority)).Append("] ");
        if (!string.IsNullOrWhiteSpace(todo.MessageDate))
        {
            line.Append('[').Append(MemoExportRenderer.SingleLine(todo.MessageDate)).Append("] ");
        }
        line.Append("[会话:").Append(MemoExportRenderer.SingleLine(todo.SessionName)).Append("] ");
        if (!string.IsNullOrWhiteSpace(todo.Sender))
        {
            line.Append("[发送人:").Append(MemoExportRenderer.SingleLine(todo.Sender)).Append("] ");
        }
        line.Append(MemoExportRenderer.SingleLine(todo.Content));
        // Collapses each "--" pair in the id so that sequence does not appear inside the HTML
        // comment that carries it.
        line.Append(" <!-- smtd:id=")
            .Append(todo.TodoId.Replace("--", "-", StringComparison.Ordinal))
            .Append(" -->");
        return line.ToString();
    }

    private static string RenderInbox(
        IReadOnlyList<AgentSessionMemos> sessions,
        IReadOnlyList<FinalTodoSnapshot> pending,
        IReadOnlyList<ProjectStructuredRecord> records,
        DateTimeOffset now)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# SideMemo 备忘与项目七维导出");
        builder.AppendLine();
        builder.AppendLine($"- 导出时间：{now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)}");
        builder.AppendLine($"- 会话 {sessions.Count} 个 · 未完成待办 {pending.Count} 条 · 项目记录 {records.Count} 条");
        builder.AppendLine("- 来源：用户本机 SideMemo 中自己保存的备忘（导出由用户手动触发）");
        builder.AppendLine();

        builder.AppendLine("## 会话备忘");
        builder.AppendLine();
        if (sessions.Count == 0)
        {
            builder.AppendLine("（暂无）");
            builder.AppendLine();
        }
        foreach (var session in sessions)
        {
            builder.AppendLine($"### {MemoExportRenderer.SingleLine(session.SessionName)}（{session.AppId}）");
            builder.AppendLine();
            foreach (var note in session.Notes)
            {
                // Normalises CRLF to LF and indents continuation lines by two spaces so a
                // multi-line note stays inside one list item; for example "a\r\nb" becomes "- a\n
                // b".
                builder.AppendLine("- " + note.Trim().Replace("\r\n", "\n").Replace("\n", "\n  "));
            }
            builder.AppendLine();
        }

        builder.AppendLine("## 项目七维记录");
        builder.AppendLine();
        if (records.Count == 0)
        {
            builder.AppendLine("（暂无）");
        }
        foreach (var record in records)
        {
            builder.AppendLine($"### {MemoExportRenderer.SingleLine(record.ProjectName)}");
            builder.AppendLine();
            AppendField(builder, "问题/任务", record.IssueOrTask);
            AppendField(builder, "执行人/相关人", record.OwnerOrStakeholders);
            AppendField(builder, "芯片", record.ChipModel);
            AppendField(builder, "方案", record.SolutionScheme);
            AppendField(builder, "产品形态", record.ProductForm);
            AppendField(builder, "方案/ODM/代理/客户", record.PartnerOrCustomer);
            AppendField(builder, "来源会话", record.SourceSessionName);
            AppendField(builder, "日期", record.MessageDate);
            builder.AppendLine();
        }

        return builder.ToString();
    }

    private static void AppendField(StringBuilder builder, string label, string value)
    {
        // Blank values show as an em dash, so every record lists all eight labels.
        builder.AppendLine($"- {label}：{(string.IsNullOrWhiteSpace(value) ? "—" : MemoExportRenderer.SingleLine(value))}");
    }

    private static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
}
