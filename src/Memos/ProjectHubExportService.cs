/*
 * Keeps a JSON state file of structured project records as the single source of truth and
 * regenerates per-project and global export files from it. UpsertProjectRecord normalizes a
 * record, inserts or replaces it by RecordId, writes the state, finds projects whose file stems
 * changed, deletes files left under old stems, then rewrites each affected project's Markdown, CSV
 * and optional HTML, followed by the global matrix and hub index. Stems are recomputed from the
 * record list on every load rather than read back, so file paths depend only on the set of project
 * names. Every public read and write of the state runs under one lock object, so calls on a single
 * instance never interleave.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace selvanex.App.Memos;

/// <summary>
/// 有效结束的项目会话全局持久化：projects-state.json 作为权威存储，
/// 全局矩阵/索引与每个项目一份的报告、记录 CSV 作为衍生视图。
/// 保存一次有效结束的会话等价于对应项目的一次 upsert
/// （同一 RecordId 再次 upsert 视同更正）。
/// </summary>
public sealed class ProjectHubExportService
{
    /// <summary>
    /// All three global outputs sit in the projects directory next to the per-project files, which
    /// is why their stems are reserved for project files.
    /// </summary>
    public const string StateFileName = "projects-state.json";
    public const string MatrixBaseName = "project-matrix";
    public const string IndexFileName = "project-hub-index.html";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// CSV files are written with a byte order mark; the JSON state, Markdown and HTML are written
    /// without one.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    private static readonly UTF8Encoding Utf8WithBom = new(true);

    /// <summary>与全局产物同目录、被工具占用的主干，项目主干撞名时追加哈希。</summary>
    private static readonly HashSet<string> ReservedStems = new(StringComparer.OrdinalIgnoreCase)
    {
        MatrixBaseName, "project-hub-index", "projects-state"
    };

    private readonly ILocalDataDirectoryService _directories;
    private readonly IAttachmentStore _attachments;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Serializes every state load and every file write made by this instance, so an upsert and a
    /// read never overlap here.
    /// </summary>
    private readonly object _gate = new();

    public ProjectHubExportService(
        ILocalDataDirectoryService directories,
        IAttachmentStore attachments,
        Func<DateTimeOffset>? clock = null)
    {
        _directories = directories ?? throw new ArgumentNullException(nameof(directories));
        _attachments = attachments ?? throw new ArgumentNullException(nameof(attachments));
        // Defaults to local time; records store it converted to UTC, while the generated
        // timestamps handed to the renderers keep the clock's offset.
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    public string ProjectsDirectory => _directories.ExportsProjectsDirectory;
    public string StatePath => Path.Combine(ProjectsDirectory, StateFileName);
    public string MatrixHtmlPath => Path.Combine(ProjectsDirectory, MatrixBaseName + ".html");
    public string MatrixMarkdownPath => Path.Combine(ProjectsDirectory, MatrixBaseName + ".md");
    public string MatrixCsvPath => Path.Combine(ProjectsDirectory, MatrixBaseName + ".csv");
    public string IndexHtmlPath => Path.Combine(ProjectsDirectory, IndexFileName);

    /// <summary>
    /// 保存一次有效结束的会话：按 RecordId 新增或覆盖其记录，再重新渲染
    /// 全局矩阵/索引与所有受影响项目（新归属项目与旧归属项目）
    /// 的 .md、按需的 .html 与 _records.csv。HTML 在 forceHtml、项目含附件
    /// 或该项目 HTML 已存在三者之一成立时生成。
    /// 附件不复制，链接在渲染期由附件存储解析。
    /// </summary>
    public ProjectUpsertResult UpsertProjectRecord(
        ProjectStructuredRecord record,
        ProjectExportFormatOptions? options = null)
    {
        // Validation runs before the lock is taken, so an invalid record throws without touching
        // any file.
        var normalized = Normalize(record);
        var forceHtml = (options ?? ProjectExportFormatOptions.Default).ForceHtml;

        lock (_gate)
        {
            Directory.CreateDirectory(ProjectsDirectory);
            var state = LoadState();
            // Snapshot of the stems before this record is applied; it is compared with the
            // recomputed stems to find new, renamed and vanished projects.
            var oldStems = new Dictionary<string, string>(state.Stems);

            // 权威存储：新增或覆盖（即视同续记/更正）
            var existingIndex = state.Records.FindIndex(r => string.Equals(r.RecordId, normalized.RecordId, StringComparison.Ordinal));
            // Remembering the previous project lets a record moved to another project also refresh
            // the project it left.
            var oldProjectName = existingIndex < 0 ? null : state.Records[existingIndex].ProjectName;
            if (existingIndex < 0) state.Records.Add(normalized);
            else state.Records[existingIndex] = normalized;

            state.Stems = ComputeStems(state.Records);
            // The state is persisted before any derived file is written, and every derived file is
            // rendered from this state.
            WriteAtomic(StatePath, JsonSerializer.Serialize(state, JsonOptions), Utf8NoBom);

            // 受影响项目：旧归属项目与新归属项目必须同步重渲染，全局矩阵始终重建
            var affected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { normalized.ProjectName };
            if (oldProjectName is not null) affected.Add(oldProjectName);

            // 项目主干变化则涉及两个主干的文件
            foreach (var pair in state.Stems)
            {
                // A new project (no old stem) or one whose stem changed is re-rendered. Example:
                // if an existing project's safe name is "x" and a newly added project also maps to
                // "x", both become "x_" plus 8 hex characters, so the existing one must be
                // rewritten as well.
                if (!oldStems.TryGetValue(pair.Key, out var oldStem) || !string.Equals(oldStem, pair.Value, StringComparison.Ordinal))
                    affected.Add(DisplayNameFor(state, pair.Key) ?? pair.Key);
            }

            // Deletion runs before rendering, so a project whose stem changed does not keep files
            // under both its old and new stems. Projects that no longer have records only have
            // their files removed. A project that had HTML gets it again under its new stem.
            var hadHtml = oldStems.Where(p => state.Stems.GetValueOrDefault(p.Key) != p.Value && File.Exists(ProjectFile(p.Value, ".html")))
                .Select(p => p.Key).ToHashSet();
            // hadHtml holds the lowercase keys of projects whose old stem is gone or changed and
            // whose old HTML file existed; it is captured first because this deletion removes that
            // file.
            DeleteStaleProjectFiles(oldStems, state.Stems);

            var written = new List<string> { StatePath };
            string? htmlPath = null;
            foreach (var project in affected)
            {
                // && binds tighter than ||: HTML is forced for the upserted project only when
                // ForceHtml is set, and for any project that had HTML under a replaced stem.
                // hadHtml uses the default comparer, hence the lowercase lookup.
                var forceProjectHtml = forceHtml && NameEquals(project, normalized.ProjectName) || hadHtml.Contains(project.ToLowerInvariant());
                var projectFiles = WriteProject(state, project, forceProjectHtml);
                written.AddRange(projectFiles);
                // Only the upserted project's HTML path is reported; it stays null when that
                // project gets no HTML.
                if (NameEquals(project, normalized.ProjectName))
                    htmlPath = projectFiles.FirstOrDefault(p => p.EndsWith(".html", StringComparison.OrdinalIgnoreCase));
            }

            // Global files are written after the project files because their links check which
            // project HTML files exist on disk.
            written.AddRange(WriteGlobalFiles(state));

            var projectRecordCount = state.Records.Count(r => NameEquals(r.ProjectName, normalized.ProjectName));
            // The second value is true when the RecordId was new and false when an existing record
            // was replaced.
            return new ProjectUpsertResult(DisplayNameFor(state, normalized.ProjectName) ?? normalized.ProjectName, existingIndex < 0, projectRecordCount, state.Records.Count, written, htmlPath);
        }
    }

    /// <summary>校验并规整记录：字段压为单行，空项目名归入默认项目，并刷新更新时间。</summary>
    private ProjectStructuredRecord Normalize(ProjectStructuredRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (string.IsNullOrWhiteSpace(record.RecordId))
            throw new ArgumentException("记录标识不能为空。", nameof(record));

        var attachments = record.Attachments ?? Array.Empty<MemoAttachment>();
        var notes = (record.RawOrEditedNotes ?? string.Empty).Trim();
        var issue = MemoExportRenderer.SingleLine(record.IssueOrTask);
        // A record needs at least one of issue text, trimmed notes or an attachment; owner, chip
        // and the other fields alone do not count.
        if (issue.Length == 0 && notes.Length == 0 && attachments.Count == 0)
            throw new ArgumentException("记录内容为空，无法归入项目。", nameof(record));

        var projectName = MemoExportRenderer.SingleLine(record.ProjectName);

        // UpdatedAtUtc is restamped on every upsert, so re-saving a record moves its project to
        // the front of the summaries and of LastUsedProjectName. A blank project name falls into
        // the default project.
        return record with
        {
            RecordId = record.RecordId.Trim(),
            ProjectName = projectName.Length == 0 ? ProjectStructuredExtractor.DefaultProjectName : projectName,
            IssueOrTask = issue,
            OwnerOrStakeholders = MemoExportRenderer.SingleLine(record.OwnerOrStakeholders),
            ChipModel = MemoExportRenderer.SingleLine(record.ChipModel),
            SolutionScheme = MemoExportRenderer.SingleLine(record.SolutionScheme),
            ProductForm = MemoExportRenderer.SingleLine(record.ProductForm),
            PartnerOrCustomer = MemoExportRenderer.SingleLine(record.PartnerOrCustomer),
            SourceSessionName = MemoExportRenderer.SingleLine(record.SourceSessionName),
            Sender = MemoExportRenderer.SingleLine(record.Sender),
            MessageDate = MemoExportRenderer.SingleLine(record.MessageDate),
            RawOrEditedNotes = notes,
            Attachments = attachments.ToList(),
            UpdatedAtUtc = _clock().ToUniversalTime()
        };
    }

    /// <summary>
    /// 打开项目汇总看板（project-hub-index.html，它链接七维矩阵）；缺失时先生成全局视图（无项目时也写出空看板）。
    /// 成功为 null，否则为错误信息。
    /// </summary>
    public string? OpenHub()
    {
        try
        {
            EnsureHubIndex();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // File, permission and JSON errors while preparing the index become the returned
            // message; any other exception propagates to the caller.
            return ex.Message;
        }
        return MemoFileExportService.OpenWithShell(IndexHtmlPath);
    }

    /// <summary>The write step of <see cref="OpenHub"/>: writes the global views when the index page is missing.</summary>
    internal void EnsureHubIndex()
    {
        lock (_gate)
        {
            // An existing index is opened as is, not refreshed; with no records the state loads
            // empty and an empty hub is written.
            if (!File.Exists(IndexHtmlPath))
                WriteGlobalFiles(LoadState());
        }
    }

    /// <summary>合计：全部会话唯一来源 projects-state.json（按 RecordId 去重覆盖后）。</summary>
    public IReadOnlyList<ProjectSummary> LoadAllProjects()
    {
        lock (_gate) return SummarizeProjects(LoadState().Records);
    }

    public IReadOnlyList<ProjectStructuredRecord> LoadAllRecords()
    {
        // Returns a copy, so callers cannot change the list held by the loaded state.
        lock (_gate) return LoadState().Records.ToList();
    }

    public IReadOnlyList<ProjectStructuredRecord> LoadRecordsByProject(string projectName)
    {
        // Project names are matched case-insensitively, as everywhere in this class.
        lock (_gate) return LoadState().Records.Where(r => NameEquals(r.ProjectName, projectName)).ToList();
    }

    /// <summary>最近使用：最近一次 upsert 时间最新的项目名。</summary>
    public string? LastUsedProjectName() => LoadAllProjects().FirstOrDefault()?.Name;

    /// <summary>
    /// Groups case-insensitively; each summary takes its name and time from the most recently
    /// updated record, counts records and total attachments, and orders newest first with ties
    /// broken by name.
    /// </summary>
    private static List<ProjectSummary> SummarizeProjects(IReadOnlyList<ProjectStructuredRecord> records) =>
        records
            .GroupBy(r => r.ProjectName, StringComparer.OrdinalIgnoreCase)
            .Select(g => { var latest = g.OrderBy(r => r.UpdatedAtUtc).Last(); return new ProjectSummary(latest.ProjectName, g.Count(), g.Sum(r => r.Attachments.Count), latest.UpdatedAtUtc); })
            .OrderByDescending(p => p.UpdatedAtUtc)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    private ProjectsState LoadState()
    {
        // When LoadJson returns null an empty state is used, and a null record list is replaced
        // with an empty one.
        var state = MemoFileExportService.LoadJson<ProjectsState>(StatePath) ?? new ProjectsState();
        state.Records ??= new List<ProjectStructuredRecord>();
        // Stems stored in the file are ignored and recomputed, so they cannot drift from the
        // records.
        state.Stems = ComputeStems(state.Records);
        return state;
    }

    /// <summary>
    /// 项目主干：键为小写项目名，值为安全名；大小写不敏感碰撞或撞上全局/状态保留主干时追加
    /// 项目名小写 UTF-8 的 SHA256 前 8 位。重算是确定的，因此无持久化账本
    /// 仍可稳定维持路径。
    /// </summary>
    private static Dictionary<string, string> ComputeStems(IEnumerable<ProjectStructuredRecord> records)
    {
        // Keys are lowercase project names; values are safe file names of at most 60 characters.
        var bases = records.Select(r => r.ProjectName).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToDictionary(n => n.ToLowerInvariant(), n => MemoExportRenderer.SafeFileName(n, ProjectStructuredExtractor.DefaultProjectName, 60));

        // Counts each safe name case-insensitively to detect distinct project names that map to
        // the same file name.
        var counts = bases.Values.GroupBy(b => b, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Example: a project literally named project-matrix would clash with the matrix files, so
        // its stem becomes project-matrix_ followed by 8 hex characters.
        return bases.ToDictionary(
            pair => pair.Key,
            pair => counts[pair.Value] > 1 || ReservedStems.Contains(pair.Value) ? $"{pair.Value}_{NameHash(pair.Key)}" : pair.Value);
    }

    /// <summary>
    /// First 4 bytes of the SHA-256 of the lowercase name as 8 lowercase hex characters;
    /// deterministic, so the same name keeps the same suffix across runs.
    /// </summary>
    private static string NameHash(string loweredName) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(loweredName)), 0, 4).ToLowerInvariant();

    private static bool NameEquals(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a lowercase key back to the spelling of the most recently updated record; null when no
    /// record carries that name.
    /// </summary>
    private static string? DisplayNameFor(ProjectsState state, string nameOrKey) =>
        SummarizeProjects(state.Records).FirstOrDefault(p => NameEquals(p.Name, nameOrKey))?.Name;

    private string ProjectFile(string stem, string suffix) => Path.Combine(ProjectsDirectory, stem + suffix);

    /// <summary>主干已变或已消失的项目，删除其旧主干下的项目文件。</summary>
    private void DeleteStaleProjectFiles(IReadOnlyDictionary<string, string> oldStems, IReadOnlyDictionary<string, string> newStems)
    {
        foreach (var pair in oldStems)
        {
            // Files are kept only when the project still exists with the identical stem; otherwise
            // .md, .html and _records.csv under the old stem are removed.
            if (newStems.TryGetValue(pair.Key, out var newStem) && string.Equals(newStem, pair.Value, StringComparison.Ordinal))
                continue;
            foreach (var suffix in new[] { ".md", ".html", "_records.csv" })
                MemoFileExportService.TryDelete(ProjectFile(pair.Value, suffix));
        }
    }

    /// <summary>写出单个项目的 .md、_records.csv 与按需的 .html。</summary>
    private List<string> WriteProject(ProjectsState state, string projectName, bool forceHtml)
    {
        var matching = state.Records.Where(r => NameEquals(r.ProjectName, projectName)).ToList();
        // A project with no remaining records, such as the one a record was moved out of, writes
        // nothing; its files were already removed when its stem disappeared.
        if (matching.Count == 0 || !state.Stems.TryGetValue(projectName.ToLowerInvariant(), out var stem))
            return new List<string>();
        // Titles use the spelling from the most recently updated record.
        var canonicalName = matching.OrderBy(r => r.UpdatedAtUtc).Last().ProjectName;

        var generated = _clock();
        var htmlPath = ProjectFile(stem, ".html");
        // Once a project has an HTML file it keeps being regenerated, because the file's existence
        // alone keeps it enabled.
        var shouldKeepHtml = forceHtml || matching.Any(r => r.Attachments.Count > 0) || File.Exists(htmlPath);
        var written = new List<string>();

        var mdPath = ProjectFile(stem, ".md");
        // The Markdown links to the HTML page only when that page is written in this same call.
        WriteAtomic(mdPath, ProjectHubRenderer.ProjectMarkdown(canonicalName, matching, generated,
            shouldKeepHtml ? stem + ".html" : null, SafeResolve, ProjectsDirectory), Utf8NoBom);
        written.Add(mdPath);

        var csvPath = ProjectFile(stem, "_records.csv");
        WriteAtomic(csvPath, ProjectHubRenderer.MatrixCsv(matching), Utf8WithBom);
        written.Add(csvPath);

        if (shouldKeepHtml)
        {
            WriteAtomic(htmlPath, ProjectHubRenderer.ProjectHtml(canonicalName, matching, generated, SafeResolve), Utf8NoBom);
            written.Add(htmlPath);
        }
        return written;
    }

    private List<string> WriteGlobalFiles(ProjectsState state)
    {
        var generated = _clock();
        // Records are sorted by project name, culture-aware and case-insensitive, for all matrix
        // views.
        var ordered = state.Records.OrderBy(r => r.ProjectName, StringComparer.CurrentCultureIgnoreCase).ToList();
        Func<string, string> stemFor = projectName =>
            state.Stems.TryGetValue(projectName.ToLowerInvariant(), out var s) ? s : MemoExportRenderer.SafeFileName(projectName, "未命名会话", 80);

        WriteAtomic(MatrixMarkdownPath, ProjectHubRenderer.MatrixMarkdown(ordered, generated, name =>
        {
            var href = stemFor(name) + ".html";
            // Links point to the project HTML when it exists on disk, otherwise to its Markdown.
            return File.Exists(ProjectFile(stemFor(name), ".html"))
                ? href
                : stemFor(name) + ".md";
        }), Utf8NoBom);
        WriteAtomic(MatrixCsvPath, ProjectHubRenderer.MatrixCsv(ordered), Utf8WithBom);
        WriteAtomic(MatrixHtmlPath, ProjectHubRenderer.MatrixHtml(ordered, generated, name =>
        {
            var href = stemFor(name) + ".html";
            return File.Exists(ProjectFile(stemFor(name), ".html"))
                ? href
                : stemFor(name) + ".md";
        }), Utf8NoBom);
        // The hub index receives the summaries, all records, the same link rule and the matrix
        // HTML file name to link to.
        WriteAtomic(IndexHtmlPath, ProjectHubRenderer.HubIndexHtml(SummarizeProjects(state.Records), state.Records, generated, name =>
        {
            var href = stemFor(name) + ".html";
            return File.Exists(ProjectFile(stemFor(name), ".html"))
                ? href
                : stemFor(name) + ".md";
        }, Path.GetFileName(MatrixHtmlPath)), Utf8NoBom);
        // Paths are returned in write order and appended to the caller's list of written files.
        return new () { MatrixMarkdownPath, MatrixCsvPath, MatrixHtmlPath, IndexHtmlPath };
    }

    private string? SafeResolve(MemoAttachment attachment)
    {
        // These failure kinds yield null, so one unresolvable attachment does not stop rendering;
        // other exception types propagate.
        try { return _attachments.ResolvePath(attachment); }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException) { return null; }
    }

    private static void WriteAtomic(string path, string text, Encoding encoding) =>
        MemoFileExportService.WriteAtomic(path, text, encoding);
}
