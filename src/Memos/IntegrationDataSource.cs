using selvanex.App.Sessions;

namespace selvanex.App.Memos;

/// <summary>
/// 集成（群命名、WorkBuddy、Agent 导出）共用的只读数据面：各宿主的会话与备忘、
/// 汇总待办与项目记录。
/// </summary>
public sealed class IntegrationDataSource
{
    private readonly MemoFileExportService _exporter;
    private readonly ProjectHubExportService _projectHub;
    private readonly GroupNamingTemplate _template;

    /// <summary>由各范围的会话/备忘存储、导出服务与群命名模板组成。</summary>
    public IntegrationDataSource(
        IReadOnlyList<GroupNamingSource> sources,
        MemoFileExportService exporter,
        ProjectHubExportService projectHub,
        GroupNamingTemplate template)
    {
        // Sources may be empty; then BuildNamingRows and BuildBundle have no sessions.
        ArgumentNullException.ThrowIfNull(sources);
        Sources = sources;
        _exporter = exporter ?? throw new ArgumentNullException(nameof(exporter));
        _projectHub = projectHub ?? throw new ArgumentNullException(nameof(projectHub));
        _template = template ?? throw new ArgumentNullException(nameof(template));
    }

    /// <summary>无窗口场景（命令行导出）：每个范围一组数据库里的真实存储。</summary>
    public static IntegrationDataSource FromDatabase(
        ILocalDataDirectoryService directories,
        SqliteDatabase database,
        IReadOnlyList<AppScope> scopes,
        GroupNamingTemplate template)
    {
        ArgumentNullException.ThrowIfNull(directories);
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(scopes);
        // One logger is shared by the memo stores of every scope.
        var logger = new MemoOperationLogger(directories.LogsDirectory);
        // Every scope's stores use the same database object; only the scope differs.
        var sources = scopes
            .Select(scope => new GroupNamingSource(
                scope,
                new SqliteSessionBindingStore(database, scope),
                new SqliteCurrentMemoStore(database, scope, logger)))
            .ToList();
        // Both export services share one attachment store.
        var attachments = new LocalAttachmentStore(directories);
        return new IntegrationDataSource(
            sources,
            new MemoFileExportService(directories, attachments),
            new ProjectHubExportService(directories, attachments),
            template);
    }

    /// <summary>每个应用/账号范围一组会话与备忘存储。</summary>
    public IReadOnlyList<GroupNamingSource> Sources { get; }

    /// <summary>按群命名模板新建批量命名服务；不给 <paramref name="client"/> 时 AI 命名报告未配置。</summary>
    public AiBatchGroupNamingService CreateNamingService(IAiNamingClient? client = null) =>
        new(new GroupNameSynthesizer(new GroupNamingRuleEngine(_template)), client);

    /// <summary>每个绑定会话一行；建议名的语料是用户为该会话保存的备忘与待办。</summary>
    public IReadOnlyList<GroupNamingRow> BuildNamingRows()
    {
        var inputs = new List<GroupNamingInput>();
        foreach (var source in Sources)
        {
            // The memo store is keyed by binding Id, the same key used to save memos for that
            // session.
            foreach (var binding in source.Sessions.LoadAll())
            {
                // The memo comes first, then to-dos in stored order. An empty memo still adds a
                // blank first line, so to-dos "a" and "b" give "\na\nb".
                var corpus = source.Memos.LoadTodos(binding.Id)
                    .Select(t => t.Content)
                    .Prepend(source.Memos.LoadMemo(binding.Id).Content);
                inputs.Add(new GroupNamingInput(binding.Id, binding.AppId, binding.DisplayName, string.Join("\n", corpus)));
            }
        }

        // The naming service is built without an AI client, so these rows use only rule-based
        // suggestions.
        return CreateNamingService().BuildRows(inputs);
    }

    /// <summary>汇总待办清单的快照。</summary>
    public IReadOnlyList<FinalTodoSnapshot> LoadTodos() => _exporter.LoadFinalTodos();

    /// <summary>全部项目结构化记录。</summary>
    public IReadOnlyList<ProjectStructuredRecord> LoadProjectRecords() => _projectHub.LoadAllRecords();

    /// <summary>WorkBuddy 同步包：全部会话（含命名评估）、汇总待办与项目记录。</summary>
    public WorkBuddyBundle BuildBundle(DateTimeOffset generatedAt, string appVersion) =>
        WorkBuddyBundleBuilder.Build(
            Sources.SelectMany(s => s.Sessions.LoadAll()).ToList(),
            BuildNamingRows(),
            LoadTodos(),
            LoadProjectRecords(),
            generatedAt,
            appVersion);
}
