using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using selvanex.App.Infrastructure;

namespace selvanex.App.Memos;

/// <summary>
/// 备忘导出落盘：汇总待办以 todo.json 为权威清单，todo-list.md/.txt/.html、复制的图片与控制台待办为衍生视图；
/// 另有单条导出、HTML 过滤看板与按会话导出（含会话索引）。
/// </summary>
public sealed class MemoFileExportService
{
    /// <summary>汇总待办的权威清单文件名。</summary>
    public const string ManifestFileName = "todo.json";
    /// <summary>汇总待办清单 .md/.txt/.html 的主文件名。</summary>
    public const string ListBaseName = "todo-list";
    /// <summary>默认控制台待办文件名。</summary>
    public const string ConsoleTodoFileName = "console_todo.md";
    /// <summary>待办图片复制到的子目录名。</summary>
    public const string ImagesFolderName = "todo-images";
    /// <summary>按会话导出的索引文件名（导出根目录下）。</summary>
    public const string SessionIndexFileName = "sessions-index.json";
    /// <summary>会话索引的 HTML 页面文件名（导出根目录下）。</summary>
    public const string SessionIndexHtmlName = "index.html";

    /// <summary>
    /// Used as the session label when a name is blank and as the file-stem fallback.
    /// </summary>
    private const string UnnamedSession = "未命名会话";
    /// <summary>
    /// Seeds a console file that does not exist yet. An existing file keeps its own header.
    /// </summary>
    private const string ConsoleHeader = "# 汇总待办\n\n";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Every export is written as UTF-8 without a byte order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>Board filter chips: kind (row attribute data-kind), label and the row's value.</summary>
    private static readonly (string Kind, string Label, Func<BoardRow, string> Value)[] BoardFilters =
    [
        ("session", "💬 会话", r => r.Session),
        ("sender", "👤 发送人", r => r.Sender),
        ("priority", "⚑ 优先级", r => r.Priority),
        ("state", "状态", r => r.State),
    ];

    private readonly ILocalDataDirectoryService _directories;
    private readonly IAttachmentStore _attachments;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();

    /// <summary><paramref name="clock"/> 给出导出时间，默认当前时间。</summary>
    public MemoFileExportService(
        ILocalDataDirectoryService directories,
        IAttachmentStore attachments,
        Func<DateTimeOffset>? clock = null)
    {
        _directories = directories ?? throw new ArgumentNullException(nameof(directories));
        _attachments = attachments ?? throw new ArgumentNullException(nameof(attachments));
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    private string TodoDirectory => _directories.TodoExportsDirectory;
    private string ManifestPath => Path.Combine(TodoDirectory, ManifestFileName);
    private string ImagesDirectory => Path.Combine(TodoDirectory, ImagesFolderName);
    private string DefaultConsolePath => Path.Combine(TodoDirectory, ConsoleTodoFileName);
    private string SessionIndexPath => Path.Combine(_directories.ExportsDirectory, SessionIndexFileName);

    // ------------------------------------------------------------------ 静态工具

    /// <summary>先写同目录临时文件再整体替换目标，读者看不到写了一半的文件。</summary>
    public static void WriteAtomic(string path, string text, Encoding encoding)
    {
        // GetFullPath comes first, so a bare file name still yields a directory for the temp file.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The temp file sits in the target's folder, so the Move is a rename on one volume. The
        // GUID keeps concurrent writers to the same target apart.
        var temp = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temp, text, encoding);
            // overwrite: true replaces the previous version in one step.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // The temp file is only still there when the write or the move failed.
            TryDelete(temp);
        }
    }

    /// <summary>读取 JSON；文件不存在为 null，内容损坏时抛 JsonException。</summary>
    public static T? LoadJson<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) : null;

    /// <summary>存在则删除，IO/权限错误只记日志。</summary>
    public static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Warn($"删除文件失败：{path}：{ex.Message}");
        }
    }

    /// <summary>用系统默认程序打开文件；成功为 null，否则为错误信息。</summary>
    internal static string? OpenWithShell(string path)
    {
        try
        {
            // UseShellExecute lets the system pick the associated program. Start may return null
            // when no new process is started, hence the ?.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            return null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    // ------------------------------------------------------------------ 汇总待办

    /// <summary>
    /// 按 TodoId 新增或更新汇总待办，按格式重写 todo-list.md/.txt/.html（只勾图片时写 .md），
    /// Images 时把图片复制到 todo-images 并在清单中链接；AutoSync 时按锚点同步 console_todo.md 与自定义文件。
    /// </summary>
    public FinalTodoExportResult AddItemsToFinalTodoList(IReadOnlyList<FinalTodoDraft> drafts, TodoExportFormat format, ConsoleTodoSyncOptions sync)
    {
        ArgumentNullException.ThrowIfNull(drafts);
        ArgumentNullException.ThrowIfNull(sync);
        lock (_gate)
        {
            // One timestamp serves every draft in the call.
            var now = _clock();
            var items = LoadManifest();
            var isNew = false;
            var touched = new List<TodoManifestEntry>();
            foreach (var draft in drafts)
            {
                if (string.IsNullOrWhiteSpace(draft.TodoId))
                    throw new ArgumentException("待办标识不能为空。", nameof(drafts));
                // Ids match ordinally. When two drafts share an id, the later one replaces the
                // earlier entry, and both stay in touched.
                var index = items.FindIndex(e => string.Equals(e.TodoId, draft.TodoId, StringComparison.Ordinal));
                var existing = index < 0 ? null : items[index];
                var content = (draft.Content ?? string.Empty).Trim();
                // Callers pass a null Meta (DockController.AddToFinalTodoAsync); the entry's own
                // metadata then stays and only its blank sender/date are read from the text.
                var meta = draft.Meta?.Normalized() ?? MemoExportRenderer.DeriveMetadata(content, existing?.ToMetadata(), now.Year);
                var session = MemoExportRenderer.SingleLine(draft.SessionName);
                // AddedAt survives updates while UpdatedAt moves to now. Attachments are replaced
                // wholesale, not merged.
                var entry = new TodoManifestEntry(
                    draft.TodoId, session.Length == 0 ? UnnamedSession : session, content,
                    (draft.Attachments ?? []).ToList(), existing?.AddedAt ?? now, now).WithMetadata(meta);
                if (index < 0)
                {
                    items.Add(entry);
                    // isNew is true if any draft added an entry.
                    isNew = true;
                }
                else
                {
                    items[index] = entry;
                }
                touched.Add(entry);
            }
            WriteAtomic(ManifestPath, JsonSerializer.Serialize(new TodoManifest { Items = items }, JsonOptions), Utf8NoBom);

            // Images are copied before the lists are rendered, so the lists link the copies.
            var copied = format.HasFlag(TodoExportFormat.Images) ? CopyImages(touched) : [];
            // Only list flags survive the mask. Example: Images alone renders the Markdown list
            // plus the copied images.
            var listFormat = format & TodoExportFormat.All;
            var paths = WriteFinalLists(items, listFormat == TodoExportFormat.None ? TodoExportFormat.Markdown : listFormat);
            paths.AddRange(copied);

            if (!sync.AutoSync)
                return new FinalTodoExportResult(paths, isNew, items.Count);
            // Only the entries of this call are synced, unlike SyncConsoleTodo, which merges the
            // whole manifest.
            var (synced, warning) = SyncConsoleFiles(sync, touched);
            return new FinalTodoExportResult(paths, isNew, items.Count, synced, warning);
        }
    }

    /// <summary>汇总待办清单的快照（未完成在前、按优先级、再按加入时间），供 WorkBuddy/集成读取。</summary>
    public IReadOnlyList<FinalTodoSnapshot> LoadFinalTodos()
    {
        lock (_gate)
        {
            return Ordered(LoadManifest())
                .Select(e => new FinalTodoSnapshot(e.TodoId, e.SessionName, e.Content, e.Priority, e.Sender,
                    e.MessageDate, e.Assignee, e.CategoryTag, e.Completed, e.UpdatedAt))
                .ToList();
        }
    }

    /// <summary>打开某一格式的汇总待办（先按 todo.json 重写该格式）；多种格式或图片时打开待办导出目录。返回 null 或错误信息。</summary>
    public string? OpenFinalTodo(TodoExportFormat format)
    {
        // Combined flags, and Images alone, open the folder instead of one file.
        if (format is not (TodoExportFormat.Markdown or TodoExportFormat.Text or TodoExportFormat.Html))
            return _directories.OpenTodoExportsDirectory();
        var path = ListPath(format);
        try
        {
            lock (_gate)
            {
                // Only the requested format is rewritten. The shell open happens outside the lock.
                WriteFinalLists(LoadManifest(), format);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return ex.Message;
        }
        return OpenWithShell(path);
    }

    /// <summary>控制台待办文件：填写了自定义路径时为其完整路径（须为绝对文件路径，否则抛 ArgumentException），否则为默认 console_todo.md。</summary>
    public string ConsoleTodoPath(ConsoleTodoSyncOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!options.HasCustomPath)
            return DefaultConsolePath;
        // Surrounding quotes are removed so that a quoted path is accepted.
        var custom = options.CustomPath!.Trim().Trim('"');
        if (!Path.IsPathFullyQualified(custom))
            throw new ArgumentException("控制台待办文件须填写绝对路径：" + custom, nameof(options));
        // Normalizes segments such as "..".
        var full = Path.GetFullPath(custom);
        // A file that does not exist yet is allowed. Only an existing folder is refused.
        if (Directory.Exists(full))
            throw new ArgumentException("控制台待办路径是一个文件夹，请填写文件路径：" + full, nameof(options));
        return full;
    }

    /// <summary>把全部汇总待办完整同步到控制台待办文件并用默认程序打开；返回 null 或错误信息。</summary>
    public string? OpenConsoleTodo(ConsoleTodoSyncOptions options)
    {
        string path;
        try
        {
            path = SyncConsoleTodo(options);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or JsonException)
        {
            return ex.Message;
        }
        return OpenWithShell(path);
    }

    /// <summary>The write step of <see cref="OpenConsoleTodo"/>: merges every entry by anchor, returns the path.</summary>
    internal string SyncConsoleTodo(ConsoleTodoSyncOptions options)
    {
        lock (_gate)
        {
            var path = ConsoleTodoPath(options);
            MergeConsoleFile(path, Ordered(LoadManifest()));
            return path;
        }
    }

    private List<TodoManifestEntry> LoadManifest() =>
        LoadJson<TodoManifest>(ManifestPath)?.Items ?? new List<TodoManifestEntry>();

    /// <summary>
    /// Open items come first (false sorts before true), then items by priority rank, then the
    /// oldest AddedAt.
    /// </summary>
    private static IEnumerable<TodoManifestEntry> Ordered(IEnumerable<TodoManifestEntry> items) =>
        items.OrderBy(e => e.Completed).ThenBy(e => TodoMetadata.PriorityRank(e.Priority)).ThenBy(e => e.AddedAt);

    /// <summary>
    /// Any format other than Text or Html, including combined flags, maps to .md.
    /// </summary>
    private string ListPath(TodoExportFormat format) => Path.Combine(TodoDirectory, ListBaseName + format switch
    {
        TodoExportFormat.Text => ".txt",
        TodoExportFormat.Html => ".html",
        _ => ".md"
    });

    private List<string> WriteFinalLists(IReadOnlyList<TodoManifestEntry> items, TodoExportFormat format)
    {
        var ordered = Ordered(items).ToList();
        var now = _clock();
        var written = new List<string>();
        if (format.HasFlag(TodoExportFormat.Markdown))
        {
            var sb = new StringBuilder("# 汇总待办\n\n");
            sb.Append("共 ").Append(ordered.Count).Append(" 项 · 更新于 ").Append(Stamp(now)).Append("\n\n");
            foreach (var entry in ordered)
                AppendMarkdownItem(sb, (entry.Completed ? "[x] " : "[ ] ") + EntrySummary(entry), entry.Content, entry.Attachments.Select(FinalListImage).ToList(), TodoDirectory);
            written.Add(WriteText(ListPath(TodoExportFormat.Markdown), sb.ToString()));
        }
        if (format.HasFlag(TodoExportFormat.Text))
        {
            var sb = new StringBuilder("汇总待办（共 ").Append(ordered.Count).Append(" 项，更新于 ").Append(Stamp(now)).Append("）\n\n");
            foreach (var entry in ordered)
            {
                sb.Append(entry.Completed ? "[x] " : "[ ] ").Append(EntrySummary(entry)).Append('\n');
                foreach (var line in SplitLines(entry.Content))
                    sb.Append("    ").Append(line).Append('\n');
                var images = entry.Attachments.Select(FinalListImage).ToList();
                // Images are numbered from 1. An unresolved attachment is listed as unavailable.
                for (var i = 0; i < images.Count; i++)
                    sb.Append("    图片").Append(i + 1).Append('：').Append(images[i] is { } p ? Path.GetRelativePath(TodoDirectory, p) : "（不可用）").Append('\n');
                sb.Append('\n');
            }
            written.Add(WriteText(ListPath(TodoExportFormat.Text), sb.ToString()));
        }
        if (format.HasFlag(TodoExportFormat.Html))
        {
            // The row date is the message date when that starts with a valid date, otherwise the
            // added time.
            var rows = ordered.Select(e => new BoardRow(
                StampOr(e.MessageDate, e.AddedAt), e.SessionName, e.Sender, e.Priority, e.Completed ? "已完成" : "待办",
                NoteOf(e), e.Content, e.Attachments.Select(FinalListImage).Select(HtmlImageSource).ToList())).ToList();
            written.Add(WriteText(ListPath(TodoExportFormat.Html), RenderBoard("汇总待办（HTML 过滤看板）", rows, now)));
        }
        return written;
    }

    private static string EntrySummary(TodoManifestEntry e)
    {
        var parts = new List<string> { e.Priority, "会话：" + e.SessionName };
        if (e.Sender.Length > 0) parts.Add("发送人：" + e.Sender);
        if (e.MessageDate.Length > 0) parts.Add("日期：" + e.MessageDate);
        var note = NoteOf(e);
        if (note.Length > 0) parts.Add(note);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Empty parts are dropped, so an entry with neither tag nor assignee has an empty note.
    /// </summary>
    private static string NoteOf(TodoManifestEntry e) =>
        string.Join(" · ", new[] { e.CategoryTag.Length > 0 ? "分类：" + e.CategoryTag : "", e.Assignee.Length > 0 ? "跟进：" + e.Assignee : "" }.Where(s => s.Length > 0));

    /// <summary>Copies each attachment into todo-images beside the lists; a missing source is skipped.</summary>
    private List<string> CopyImages(IEnumerable<TodoManifestEntry> entries)
    {
        var copied = new List<string>();
        foreach (var attachment in entries.SelectMany(e => e.Attachments))
        {
            var source = SafeResolve(attachment);
            if (source is null || !File.Exists(source))
            {
                WindowDiagnosticLogger.Instance.Warn($"汇总待办图片不存在，未复制：{attachment.FileName}");
                continue;
            }
            Directory.CreateDirectory(ImagesDirectory);
            // Copies are named by file name alone, so a later attachment with the same name
            // replaces an earlier copy.
            var target = Path.Combine(ImagesDirectory, Path.GetFileName(source));
            File.Copy(source, target, overwrite: true);
            copied.Add(target);
        }
        return copied;
    }

    /// <summary>An attachment as shown in the final lists: its copy in todo-images when there is one, else the stored file.</summary>
    private string? FinalListImage(MemoAttachment attachment)
    {
        var source = SafeResolve(attachment);
        if (source is null)
            return null;
        // Uses the same naming as CopyImages, so a copy left by an earlier run is used even when
        // this run did not ask for Images.
        var copy = Path.Combine(ImagesDirectory, Path.GetFileName(source));
        return File.Exists(copy) ? copy : source;
    }

    /// <summary>Copies beside the list are linked; other images are embedded as data URIs.</summary>
    private string? HtmlImageSource(string? path) =>
        path is not null && string.Equals(Path.GetDirectoryName(path), ImagesDirectory, StringComparison.OrdinalIgnoreCase)
            ? MemoExportRenderer.EscapeRelativeUrl(Path.GetRelativePath(TodoDirectory, path))
            : MemoExportRenderer.ToDataUri(path);

    private (List<string> Synced, string? Warning) SyncConsoleFiles(ConsoleTodoSyncOptions sync, IReadOnlyList<TodoManifestEntry> entries)
    {
        var synced = new List<string>();
        var warnings = new List<string>();
        // The default file is always synced first. The custom file is tried on its own, so its
        // failure does not undo the default.
        foreach (var custom in sync.HasCustomPath ? new[] { false, true } : new[] { false })
        {
            try
            {
                // ConsoleTodoPath throws ArgumentException for a bad custom path. It is caught
                // here and becomes part of the warning.
                var path = custom ? ConsoleTodoPath(sync) : DefaultConsolePath;
                MergeConsoleFile(path, entries);
                synced.Add(path);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                WindowDiagnosticLogger.Instance.Warn($"同步控制台待办失败：{ex.Message}");
                warnings.Add("同步控制台待办失败：" + ex.Message);
            }
        }
        return (synced, warnings.Count == 0 ? null : string.Join("；", warnings));
    }

    /// <summary>Replaces or appends each entry's anchored block; the user's other lines stay.</summary>
    private static void MergeConsoleFile(string path, IEnumerable<TodoManifestEntry> entries)
    {
        var existing = File.Exists(path) ? File.ReadAllText(path) : ConsoleHeader;
        WriteAtomic(path, ConsoleTodoFileSync.Merge(existing, entries.Select(ConsoleBlock).ToList()), Utf8NoBom);
    }

    /// <summary>One anchored line per entry; further content lines follow indented by two spaces.</summary>
    private static ConsoleTodoBlock ConsoleBlock(TodoManifestEntry e)
    {
        var lines = SplitLines(e.Content);
        var head = new StringBuilder(e.Completed ? "- [x] " : "- [ ] ").Append('[').Append(e.Priority).Append("] ");
        if (e.MessageDate.Length > 0) head.Append('[').Append(e.MessageDate).Append("] ");
        head.Append("[会话:").Append(e.SessionName).Append("] ");
        if (e.Sender.Length > 0) head.Append("[发送人:").Append(e.Sender).Append("] ");
        if (e.Assignee.Length > 0) head.Append("[跟进:").Append(e.Assignee).Append("] ");
        // An entry without content still gets a visible line naming its image count.
        head.Append(lines.Count > 0 ? lines[0] : $"（图片 {e.Attachments.Count} 张）");
        // SafeAnchorId keeps the id inside one HTML comment that ConsoleAnchorPattern can read
        // back.
        head.Append(" <!-- smtd:id=").Append(MemoExportRenderer.SafeAnchorId(e.TodoId)).Append(" -->");
        return new ConsoleTodoBlock(e.TodoId, [head.ToString(), .. lines.Skip(1).Select(l => "  " + l)]);
    }

    // ------------------------------------------------------------------ 单条与看板

    /// <summary>按格式写出一条备忘（html/md/txt），返回路径；要了 Html 时第一个路径是 html。</summary>
    public IReadOnlyList<string> ExportSingleItem(string sessionName, string itemId, string content, IReadOnlyList<MemoAttachment> attachments, TodoExportFormat format)
    {
        var now = _clock();
        // Example: session "项目 A/B" and id "memo:12" give the stem "项目 A_B_memo_12".
        var session = MemoExportRenderer.SafeFileName(sessionName, UnnamedSession, 40);
        var stem = session + "_" + MemoExportRenderer.SafeFileName(itemId, "item", 60);
        var paths = new List<string>();
        var images = (attachments ?? []).Select(SafeResolve).ToList();
        if (format.HasFlag(TodoExportFormat.Html))
        {
            // Html is written first so its path is paths[0], which OpenSingleItemHtml relies on.
            var item = new ExportItem(itemId, content ?? string.Empty, attachments ?? [], now, sessionName);
            var path = Path.Combine(_directories.HtmlExportsDirectory, stem + ".html");
            paths.Add(WriteText(path, RenderBoard(MemoExportRenderer.SingleLine(sessionName) + " · 备忘", [ToBoardRow(item)], now)));
        }
        if (format.HasFlag(TodoExportFormat.Markdown))
        {
            var sb = new StringBuilder("# ").Append(MemoExportRenderer.SingleLine(sessionName)).Append("\n\n");
            AppendMarkdownItem(sb, Stamp(now), content ?? string.Empty, images, _directories.MarkdownExportsDirectory);
            paths.Add(WriteText(Path.Combine(_directories.MarkdownExportsDirectory, stem + ".md"), sb.ToString()));
        }
        if (format.HasFlag(TodoExportFormat.Text))
        {
            var text = MemoExportRenderer.SingleLine(sessionName) + "（" + Stamp(now) + "）\n\n" + (content ?? string.Empty).Trim() + "\n";
            // The text file goes to the markdown folder, since there is no separate text folder.
            paths.Add(WriteText(Path.Combine(_directories.MarkdownExportsDirectory, stem + ".txt"), text));
        }
        return paths;
    }

    /// <summary>导出单条 HTML 并打开；Error 为 null 表示已打开。</summary>
    public (string Path, string? Error) OpenSingleItemHtml(string sessionName, string itemId, string content, IReadOnlyList<MemoAttachment> attachments)
    {
        var path = ExportSingleItem(sessionName, itemId, content, attachments, TodoExportFormat.Html)[0];
        return (path, OpenWithShell(path));
    }

    /// <summary>把备忘写成带日期周期与多选过滤的 HTML 看板并打开；Error 为 null 表示已打开。</summary>
    public (string Path, string? Error) OpenMemosHtml(IReadOnlyList<ExportItem> items, string title, string? fileName = null)
    {
        var path = WriteMemosHtml(items, title, fileName);
        return (path, OpenWithShell(path));
    }

    /// <summary>The write step of <see cref="OpenMemosHtml"/>.</summary>
    internal string WriteMemosHtml(IReadOnlyList<ExportItem> items, string title, string? fileName)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Any extension in fileName is dropped and the output is always .html. Without a fileName,
        // the title becomes the stem.
        var stem = MemoExportRenderer.SafeFileName(fileName is null ? title : Path.GetFileNameWithoutExtension(fileName), "memos-board", 80);
        var path = Path.Combine(_directories.HtmlExportsDirectory, stem + ".html");
        return WriteText(path, RenderBoard(title, items.Select(ToBoardRow).ToList(), _clock()));
    }

    private BoardRow ToBoardRow(ExportItem item)
    {
        // A header date without a year takes the item's own year.
        var meta = item.Meta?.Normalized() ?? MemoExportRenderer.DeriveMetadata(item.Content, null, item.Time.Year);
        return new BoardRow(StampOr(meta.MessageDate, item.Time), MemoExportRenderer.SingleLine(item.SessionName), meta.Sender,
            meta.Priority, meta.Completed ? "已完成" : "待办", string.Empty, item.Content,
            (item.Attachments ?? []).Select(a => MemoExportRenderer.ToDataUri(SafeResolve(a))).ToList());
    }

    // ------------------------------------------------------------------ 按会话导出

    /// <summary>
    /// 把一个会话的待办与存档写成 markdown 目录下的 .md 与 html 目录下的 .html（同名会话追加哈希），
    /// 并更新导出目录下的 sessions-index.json 与 index.html。会话改名时删除旧主干的文件。
    /// </summary>
    public SessionExportResult ExportSession(string scopeKey, string sessionName, IReadOnlyList<MemoTodo> todos, IReadOnlyList<ArchivedMemo> archives)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeKey);
        ArgumentNullException.ThrowIfNull(todos);
        ArgumentNullException.ThrowIfNull(archives);
        lock (_gate)
        {
            var now = _clock();
            var name = MemoExportRenderer.SingleLine(sessionName);
            if (name.Length == 0)
                name = UnnamedSession;
            // A missing index starts empty. A corrupt one throws JsonException out of the lock.
            var index = LoadJson<List<SessionIndexEntry>>(SessionIndexPath) ?? new List<SessionIndexEntry>();
            var previous = index.FirstOrDefault(e => e.ScopeKey == scopeKey);
            var stem = MemoExportRenderer.SafeFileName(name, UnnamedSession, 60);
            // Another scope already owns this stem, compared case-insensitively as Windows file
            // names are. The stem therefore gets 8 hex characters from the SHA-256 of scopeKey,
            // which stay the same for that scope on every run.
            if (index.Any(e => e.ScopeKey != scopeKey && string.Equals(e.FileStem, stem, StringComparison.OrdinalIgnoreCase)))
                stem += "_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scopeKey)), 0, 4).ToLowerInvariant();

            var markdownPath = Path.Combine(_directories.MarkdownExportsDirectory, stem + ".md");
            var htmlPath = Path.Combine(_directories.HtmlExportsDirectory, stem + ".html");
            var sb = new StringBuilder("# ").Append(name).Append("\n\n");
            sb.Append("待办 ").Append(todos.Count).Append(" 项 · 存档 ").Append(archives.Count).Append(" 条 · 更新于 ").Append(Stamp(now)).Append("\n\n## 待办\n\n");
            foreach (var todo in todos.OrderBy(t => t.SortOrder))
                AppendMarkdownItem(sb, (todo.IsCompleted ? "[x] " : "[ ] ") + Stamp(todo.UpdatedAt), todo.Content, todo.Attachments.Select(SafeResolve).ToList(), _directories.MarkdownExportsDirectory);
            sb.Append("\n## 存档\n\n");
            foreach (var archive in archives.OrderByDescending(a => a.ArchivedAt))
                AppendMarkdownItem(sb, Stamp(archive.ArchivedAt), archive.Content, archive.Attachments.Select(SafeResolve).ToList(), _directories.MarkdownExportsDirectory);
            WriteText(markdownPath, sb.ToString());

            var rows = todos.OrderBy(t => t.SortOrder)
                .Select(t => SessionRow(name, t.Content, t.UpdatedAt, t.IsCompleted ? "已完成" : "待办", t.Attachments))
                .Concat(archives.OrderByDescending(a => a.ArchivedAt).Select(a => SessionRow(name, a.Content, a.ArchivedAt, "存档", a.Attachments)))
                .ToList();
            WriteText(htmlPath, RenderBoard(name + " · 备忘", rows, now));

            // Old files are removed only after the new ones are written, so a failed write leaves
            // the previous export in place.
            if (previous is not null && !string.Equals(previous.FileStem, stem, StringComparison.Ordinal))
            {
                TryDelete(Path.Combine(_directories.MarkdownExportsDirectory, previous.MarkdownFileName));
                TryDelete(Path.Combine(_directories.HtmlExportsDirectory, previous.HtmlFileName));
            }
            var previews = todos.Where(t => !t.IsCompleted).OrderBy(t => t.SortOrder)
                .Select(t => Preview(t.Content)).Where(p => p.Length > 0).Take(3).ToList();
            // One index entry per scopeKey: the old entry is removed before the fresh one is
            // added.
            index.RemoveAll(e => e.ScopeKey == scopeKey);
            index.Add(new SessionIndexEntry(scopeKey, name, stem, stem + ".md", stem + ".html", todos.Count, archives.Count, previews, now));
            WriteAtomic(SessionIndexPath, JsonSerializer.Serialize(index, JsonOptions), Utf8NoBom);
            // The HTML index is rebuilt from the whole index on every export.
            WriteText(Path.Combine(_directories.ExportsDirectory, SessionIndexHtmlName), RenderSessionIndex(index, now));
            return new SessionExportResult(markdownPath, htmlPath);
        }
    }

    private BoardRow SessionRow(string session, string content, DateTimeOffset time, string state, IReadOnlyList<MemoAttachment> attachments)
    {
        // Sender, date and priority are read from the text each time, since nothing is stored for
        // session rows.
        var meta = MemoExportRenderer.DeriveMetadata(content, null, time.Year);
        return new BoardRow(StampOr(meta.MessageDate, time), session, meta.Sender, meta.Priority, state, string.Empty, content,
            attachments.Select(a => MemoExportRenderer.ToDataUri(SafeResolve(a))).ToList());
    }

    private static string Preview(string? content)
    {
        var line = MemoExportRenderer.SingleLine(content);
        // Example: a 61-character line becomes its first 60 characters plus "…".
        return line.Length > 60 ? line[..60] + "…" : line;
    }

    private string RenderSessionIndex(IEnumerable<SessionIndexEntry> index, DateTimeOffset now)
    {
        var entries = index.OrderByDescending(e => e.UpdatedAt).ToList();
        // Links are relative to the exports folder, where index.html is written.
        var htmlFolder = Path.GetRelativePath(_directories.ExportsDirectory, _directories.HtmlExportsDirectory);
        var markdownFolder = Path.GetRelativePath(_directories.ExportsDirectory, _directories.MarkdownExportsDirectory);
        var sb = new StringBuilder();
        ProjectHubRenderer.AppendHtmlHead(sb, "会话备忘导出");
        sb.Append("<header><h1>会话备忘导出</h1><p class=\"meta\">共 ").Append(entries.Count).Append(" 个会话 · 更新于 ")
            .Append(Html(Stamp(now))).AppendLine("</p></header>");
        foreach (var entry in entries)
        {
            sb.Append("<article class=\"card\"><h2><a href=\"").Append(Html(Url(Path.Combine(htmlFolder, entry.HtmlFileName)))).Append("\">")
                .Append(Html(entry.SessionName)).Append("</a> <small>待办 ").Append(entry.TodoCount).Append(" · 存档 ")
                .Append(entry.ArchiveCount).Append(" · <a href=\"").Append(Html(Url(Path.Combine(markdownFolder, entry.MarkdownFileName))))
                .AppendLine("\">Markdown</a></small></h2>");
            foreach (var preview in entry.TodoPreviews)
                sb.Append("<div>· ").Append(Html(preview)).AppendLine("</div>");
            sb.Append("<div class=\"time\">更新于 ").Append(Html(Stamp(entry.UpdatedAt))).AppendLine("</div></article>");
        }
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    // ------------------------------------------------------------------ 渲染公用

    /// <summary>One filterable board row; Stamp is "yyyy-MM-dd[ HH:mm]" and Images holds img sources (null = unavailable).</summary>
    private sealed record BoardRow(string Stamp, string Session, string Sender, string Priority, string State, string Note, string Content, IReadOnlyList<string?> Images);

    /// <summary>HTML 过滤看板：关键字、日期周期、按日期/会话/发送人/优先级/状态多选，脚本与项目矩阵共用。</summary>
    private static string RenderBoard(string title, IReadOnlyList<BoardRow> rows, DateTimeOffset generated)
    {
        var sb = new StringBuilder();
        ProjectHubRenderer.AppendHtmlHead(sb, title);
        sb.Append("<header class=\"wide\"><h1>").Append(Html(title)).AppendLine("</h1>");
        sb.Append("<p class=\"meta\">共 ").Append(rows.Count).Append(" 条 · 更新于 ").Append(Html(Stamp(generated)))
            .Append(" · 当前显示 <b id=\"cnt\">").Append(rows.Count).AppendLine("</b> 条</p></header>");
        sb.AppendLine("<section class=\"filters wide\" id=\"filters\">");
        sb.AppendLine("<input id=\"q\" type=\"search\" placeholder=\"搜索正文、会话、发送人……\" aria-label=\"搜索关键字\">");
        MemoExportRenderer.AppendDatePeriodGroup(sb);
        // Date chips run newest first in ordinal order. The other groups sort in the current
        // culture.
        ProjectHubRenderer.AppendChipGroup(sb, "date", "📅 按日期", ChipValues(rows.Select(r => DateOf(r.Stamp))).OrderByDescending(v => v.Value, StringComparer.Ordinal).ToList());
        foreach (var (kind, label, value) in BoardFilters)
            ProjectHubRenderer.AppendChipGroup(sb, kind, label, ChipValues(rows.Select(value)).OrderBy(v => v.Value, StringComparer.CurrentCulture).ToList());
        sb.AppendLine("<div class=\"grp\"><button type=\"button\" class=\"chip\" id=\"reset\">清除筛选</button><span id=\"shown\"></span></div></section>");
        sb.AppendLine("<div class=\"scroll wide\"><table><thead><tr><th>日期</th><th>会话</th><th>发送人</th><th>优先级</th><th>状态</th><th>内容</th></tr></thead><tbody>");
        foreach (var row in rows)
        {
            // The data-* attribute names must match the chip kinds, since the filter script pairs
            // them.
            sb.Append("<tr data-date=\"").Append(Html(DateOf(row.Stamp))).Append('"');
            foreach (var (kind, _, value) in BoardFilters)
                sb.Append(" data-").Append(kind).Append("=\"").Append(Html(value(row))).Append('"');
            sb.Append("><td>").Append(Html(row.Stamp)).Append("</td><td>").Append(Html(row.Session)).Append("</td><td>")
                .Append(Html(row.Sender)).Append("</td><td>").Append(Html(row.Priority)).Append("</td><td>").Append(Html(row.State))
                .Append("</td><td>").Append(MemoExportRenderer.HtmlBody(row.Content?.Trim()));
            if (row.Note.Length > 0)
                sb.Append("<div class=\"meta\">").Append(Html(row.Note)).Append("</div>");
            for (var i = 0; i < row.Images.Count; i++)
            {
                // The source is escaped because it can be a relative path with special characters
                // or a data URI.
                sb.Append(row.Images[i] is { } source
                    ? $"<img src=\"{Html(source)}\" alt=\"图片 {i + 1}\" style=\"display:block;max-width:360px;max-height:240px;margin:6px 0\">"
                    : $"<div class=\"missing\">（图片 {i + 1} 不可用）</div>");
            }
            sb.AppendLine("</td></tr>");
        }
        sb.AppendLine("</tbody></table></div>");
        sb.AppendLine(ProjectHubRenderer.MatrixFilterScript);
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Blank values get no chip. Each chip carries the number of rows that share its value.
    /// </summary>
    private static IEnumerable<(string Value, int Count)> ChipValues(IEnumerable<string> values) =>
        values.Where(v => v.Length > 0).GroupBy(v => v, StringComparer.Ordinal).Select(g => (g.Key, g.Count()));

    /// <summary>A list item: the head line, the content indented under it, then its images linked relative to the output folder.</summary>
    private static void AppendMarkdownItem(StringBuilder sb, string head, string content, IReadOnlyList<string?> images, string outputDirectory)
    {
        sb.Append("- ").Append(head).Append('\n');
        foreach (var line in SplitLines(content))
            sb.Append("  ").Append(line).Append('\n');
        for (var i = 0; i < images.Count; i++)
        {
            // Links are relative to the folder the markdown file is written to, so the file and
            // its images can move together.
            sb.Append(images[i] is { } path
                ? $"  ![图片{i + 1}]({Url(Path.GetRelativePath(outputDirectory, path))})\n"
                : $"  - （图片 {i + 1} 不可用）\n");
        }
    }

    private string? SafeResolve(MemoAttachment attachment)
    {
        try
        {
            // Any resolve failure becomes null, so one bad attachment shows as unavailable instead
            // of failing the export.
            return _attachments.ResolvePath(attachment);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    private static string WriteText(string path, string text)
    {
        WriteAtomic(path, text, Utf8NoBom);
        return path;
    }

    /// <summary>
    /// Trailing whitespace is trimmed on each line and blank lines at both ends are dropped, while
    /// inner blank lines stay. Example: "\n a \n\nb\n" gives " a", "", "b".
    /// </summary>
    private static List<string> SplitLines(string? text) =>
        (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(l => l.TrimEnd()).SkipWhile(l => l.Length == 0).Reverse().SkipWhile(l => l.Length == 0).Reverse().ToList();

    /// <summary>The message date when it starts with yyyy-MM-dd, else the given time.</summary>
    private static string StampOr(string messageDate, DateTimeOffset fallback) =>
        DateOf(messageDate).Length > 0 ? messageDate : Stamp(fallback);

    /// <summary>
    /// Example: "2024-05-01 08:05" gives "2024-05-01", and "5月1日" gives an empty string.
    /// </summary>
    private static string DateOf(string stamp) =>
        stamp.Length >= 10 && DateTime.TryParseExact(stamp[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            ? stamp[..10]
            : string.Empty;

    /// <summary>
    /// Converted to local time first, so every stamp reads in the machine's time zone.
    /// </summary>
    private static string Stamp(DateTimeOffset value) => TodoMetadata.FormatDate(value.ToLocalTime());

    private static string Html(string? text) => MemoExportRenderer.HtmlEscape(text);

    private static string Url(string relativePath) => MemoExportRenderer.EscapeRelativeUrl(relativePath);

    /// <summary>todo.json：V2 清单。</summary>
    private sealed class TodoManifest
    {
        /// <summary>
        /// Written with every save. LoadManifest does not check it.
        /// </summary>
        public int Version { get; set; } = 2;

        public List<TodoManifestEntry> Items { get; set; } = new();
    }
}
