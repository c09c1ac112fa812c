using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using Rectangle = System.Drawing.Rectangle;
using WinFormsScreen = System.Windows.Forms.Screen;
using selvanex.App.Association;
using selvanex.App.Infrastructure;
using selvanex.App.Memos;
using selvanex.App.Sessions;
using selvanex.App.Windows;

namespace selvanex.App.Docking;

public sealed partial class DockController : IDisposable
{
    public async Task<ExportActionResult> AddDraftsToFinalTodoAsync(
        IReadOnlyList<FinalTodoDraft> drafts,
        TodoExportFormat format,
        string? scopeKey = null)
    {
        try
        {
            QueueSessionExport(scopeKey);
            // Options are read here on the calling thread; the lambda below only uses the captured
            // copy.
            var sync = ConsoleSyncOptions;
            var result = await Task.Run(() => Exporter.AddItemsToFinalTodoList(drafts, format, sync));
            var verb = result.IsNew ? "已加入汇总待办" : "已更新汇总待办";
            var text = $"{verb}（共 {result.TotalCount} 项）：{DescribePaths(result.Paths)}";
            // The console sync paths are listed only when at least one file was written there.
            if (result.SyncedPaths is { Count: > 0 } syncedPaths)
            {
                text += "\n已同步控制台待办：" + DescribePaths(syncedPaths);
            }
            if (result.SyncWarning is not null)
            {
                text += "\n⚠ " + result.SyncWarning;
            }
            // The event carries the draft count, not result.TotalCount, so the receiver sees how
            // many items this call touched.
            PublishWorkBuddyEvent(
                WorkBuddyEventTypes.TodoAdded,
                $"汇总待办新增 / 更新 {drafts.Count} 条",
                new Dictionary<string, string>
                {
                    ["count"] = drafts.Count.ToString(CultureInfo.InvariantCulture),
                    ["todoIds"] = string.Join(",", drafts.Select(static d => d.TodoId))
                });
            return new ExportActionResult(true, text);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or JsonException)
        {
            WindowDiagnosticLogger.Instance.Error("加入汇总待办失败", exception);
            return new ExportActionResult(false, "加入汇总待办失败：" + exception.Message);
        }
    }

    public async Task<ExportActionResult> ExportSingleAsync(
        string sessionName,
        string itemId,
        string content,
        IReadOnlyList<MemoAttachment> attachments,
        TodoExportFormat format)
    {
        try
        {
            var paths = await Task.Run(() => Exporter.ExportSingleItem(
                sessionName, itemId, content, attachments, format));
            return new ExportActionResult(true, "已导出：" + DescribePaths(paths));
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Error("导出单条备忘失败", exception);
            return new ExportActionResult(false, "导出失败：" + exception.Message);
        }
    }

    public async Task<ExportActionResult> ExportSingleAndOpenHtmlAsync(
        string sessionName,
        string itemId,
        string content,
        IReadOnlyList<MemoAttachment> attachments)
    {
        try
        {
            var (path, error) = await Task.Run(() => Exporter.OpenSingleItemHtml(
                sessionName, itemId, content, attachments));
            // A null error means the file was written and opened; a non-null one still reports the
            // written path but marks the action failed.
            return error is null
                ? new ExportActionResult(true, "已导出并打开 HTML：" + path)
                : new ExportActionResult(false, $"已导出 HTML：{path}（自动打开失败：{error}）");
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Error("导出单条 HTML 失败", exception);
            return new ExportActionResult(false, "导出 HTML 失败：" + exception.Message);
        }
    }

    public async Task<ExportActionResult> ExportAndOpenMemosHtmlAsync(
        IReadOnlyList<ExportItem> items,
        string title = "所有备忘（HTML 过滤看板）",
        string? fileName = null)
    {
        try
        {
            var (path, error) = await Task.Run(() => Exporter.OpenMemosHtml(items, title, fileName));
            return error is null
                ? new ExportActionResult(true, $"已导出并打开 HTML（共 {items.Count} 条）：{path}")
                : new ExportActionResult(false, $"已导出 HTML：{path}（自动打开失败：{error}）");
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Error("导出备忘 HTML 看板失败", exception);
            return new ExportActionResult(false, "导出 HTML 失败：" + exception.Message);
        }
    }

    public async Task<ExportActionResult> OpenFinalTodoAsync(TodoExportFormat format)
    {
        var error = await Task.Run(() => Exporter.OpenFinalTodo(format));
        return error is null
            ? new ExportActionResult(true, "已打开汇总待办。")
            : new ExportActionResult(false, "打开汇总待办失败：" + error);
    }

    public ConsoleTodoSyncOptions ConsoleSyncOptions => new(
        _settings.AutoSyncTodoToConsole,
        _settings.ConsoleTodoSyncPath);

    public (string? Path, string? Error) TryGetConsoleTodoPath(ConsoleTodoSyncOptions? options = null)
    {
        try
        {
            // Resolving the console path can throw ArgumentException for an unusable configured
            // path; the message is returned instead.
            return (Exporter.ConsoleTodoPath(options ?? ConsoleSyncOptions), null);
        }
        catch (ArgumentException exception)
        {
            return (null, exception.Message);
        }
    }

    public async Task<ExportActionResult> OpenConsoleTodoAsync(ConsoleTodoSyncOptions? options = null)
    {
        var sync = options ?? ConsoleSyncOptions;
        var error = await Task.Run(() => Exporter.OpenConsoleTodo(sync));
        return error is null
            ? new ExportActionResult(true, "已同步并打开控制台待办文件。")
            : new ExportActionResult(false, "打开控制台待办失败：" + error);
    }

    public ExportActionResult OpenExportsDirectory()
    {
        var error = _directories.OpenExportsDirectory();
        return error is null
            ? new ExportActionResult(true, "已打开导出目录。")
            : new ExportActionResult(false, "打开导出目录失败：" + error);
    }

    /// <summary>
    /// Example: three paths give "first 等 3 个文件（目录 dir-of-first）", naming only the first file and
    /// its folder.
    /// </summary>
    private static string DescribePaths(IReadOnlyList<string> paths) => paths.Count switch
    {
        0 => "（无文件）",
        1 => paths[0],
        _ => $"{paths[0]} 等 {paths.Count} 个文件（目录 {Path.GetDirectoryName(paths[0])}）"
    };

    private bool CurrentHostReadsContent => Current.Adapter.SupportsConversationRecognition;

    private string NoContentReadingNotice()
    {
        return $"暂不支持读取{AppDisplayName}的消息内容，仅提供贴边备忘。";
    }

    public IReadOnlyList<string> EnabledHostNames =>
        _runtimes.Values.Select(static r => r.Adapter.DisplayName).ToList();

    public GroupNamingTemplate NamingTemplate => _settings.ResolveGroupNamingTemplate();

    public string DefaultWorkBuddyDirectory => Path.Combine(_directories.ExportsDirectory, WorkBuddyDirectoryName);

    public string WorkBuddyExchangeDirectory =>
        WorkBuddyIntegrationService.ResolveExchangeDir(_settings.ToWorkBuddyOptions(), DefaultWorkBuddyDirectory);

    private IntegrationDataSource CreateIntegrationData()
    {
        return new IntegrationDataSource(
            _runtimes.Values.Select(static r => new GroupNamingSource(r.Scope, r.Sessions, r.Memos)).ToList(),
            Exporter, ProjectHub, NamingTemplate);
    }

    /// <summary>
    /// The secret store is created on first use and then reused for the controller's lifetime.
    /// </summary>
    private AiSecretStore AiSecrets => _aiSecrets ??= new AiSecretStore(_database, new DpapiSecretProtector());

    public IReadOnlyList<GroupNamingRow> BuildGroupNamingRows()
    {
        try
        {
            return CreateIntegrationData().BuildNamingRows();
        }
        catch (Exception exception) when (exception is InvalidOperationException or SqliteException or IOException)
        {
            WindowDiagnosticLogger.Instance.Error("读取群命名数据失败", exception);
            RaiseNotice("读取会话列表失败：" + exception.Message);
            return [];
        }
    }

    public bool CanUseAiNaming(out string reason)
    {
        if (!_settings.AiNamingEnabled)
        {
            reason = "AI 辅助命名默认关闭：请先在“集成设置”里填写接口地址并手动开启。";
            return false;
        }

        if (!HttpEndpointValidator.TryNormalize(_settings.AiNamingEndpoint, out _, out var error))
        {
            reason = "AI 接口地址不可用：" + error;
            return false;
        }

        reason = string.Empty;
        return true;
    }

    public AiNamingRequest? BuildAiNamingRequest(IReadOnlyList<GroupNamingRow> rows, out string error)
    {
        error = string.Empty;
        // error is reset to empty first so callers never see a stale value when the request is
        // built successfully.
        if (!CanUseAiNaming(out error))
        {
            return null;
        }

        var request = CreateIntegrationData().CreateNamingService().BuildAiRequest(rows, _settings.AiNamingModel);
        // A null request means no row qualified for AI naming, which is reported as an error, not
        // silently ignored.
        if (request is null)
        {
            error = "没有可发送的群：AI 只处理“待规范命名”且至少提取到一个关键词的群。";
        }
        return request;
    }

    public async Task<AiBatchResult> RunAiNamingAsync(
        IReadOnlyList<GroupNamingRow> rows,
        AiNamingRequest request,
        CancellationToken cancellationToken = default)
    {
        // The check is repeated here because settings can change between building the request and
        // running it.
        if (!CanUseAiNaming(out var reason))
        {
            return new AiBatchResult(rows, 0, [], reason);
        }

        try
        {
            // The HTTP client is disposed when this method returns, after the batch has finished
            // or failed.
            using var client = new HttpAiNamingClient();
            return await CreateIntegrationData().CreateNamingService(client).ApplyAiAsync(
                rows, request, _settings.AiNamingEndpoint, AiSecrets.Load(), cancellationToken);
        }
        catch (Exception exception) when (exception is InvalidOperationException or SqliteException
            or HttpRequestException or TaskCanceledException)
        {
            WindowDiagnosticLogger.Instance.Error("AI 批量命名失败", exception);
            return new AiBatchResult(rows, 0, [], "AI 命名失败：" + exception.Message);
        }
    }

    public bool HasAiKey
    {
        get
        {
            try
            {
                return AiSecrets.HasKey();
            }
            catch (Exception exception) when (exception is InvalidOperationException or SqliteException)
            {
                // Only the exception type is logged here, not its message.
                WindowDiagnosticLogger.Instance.Warn("读取 AI 密钥状态失败：" + exception.GetType().Name);
                return false;
            }
        }
    }

    public string? SaveAiKey(string? apiKey)
    {
        try
        {
            AiSecrets.Save(apiKey);
            return null;
        }
        catch (Exception exception) when (exception is CryptographicException or InvalidOperationException or SqliteException)
        {
            WindowDiagnosticLogger.Instance.Error("保存 AI 密钥失败", exception);
            return "保存密钥失败：" + exception.Message;
        }
    }

    public SessionRenameOutcome RenameBindingKeepingAlias(
        string appId,
        string bindingId,
        string newName,
        bool publishToWorkBuddy = true)
    {
        if (!_runtimes.TryGetValue(appId, out var runtime))
        {
            return SessionRenameOutcome.Failed($"找不到应用“{appId}”的会话库。");
        }

        var outcome = SessionBindingRenamer.RenameSessionKeepingOriginalAsAlias(runtime.Sessions, bindingId, newName);
        // A rename that did not happen, or produced no binding, is returned as-is with no export,
        // refresh or event.
        if (!outcome.Renamed || outcome.Binding is null)
        {
            return outcome;
        }

        try
        {
            // A failed export after renaming only logs a warning; the rename itself has already
            // been stored and is still reported.
            EnqueueExports(new[] { BuildSnapshot(runtime, outcome.Binding.Id, outcome.Binding.DisplayName) });
        }
        catch (Exception exception) when (exception is InvalidOperationException or SqliteException or IOException)
        {
            WindowDiagnosticLogger.Instance.Warn("改名后同步导出失败：" + exception.Message);
        }

        NotifyMemosChanged();
        RaiseStateChanged();

        if (publishToWorkBuddy)
        {
            PublishWorkBuddyEvent(
                WorkBuddyEventTypes.GroupNamingApplied,
                "群改名：" + newName,
                new Dictionary<string, string>
                {
                    ["bindingId"] = bindingId,
                    ["appId"] = appId,
                    ["newName"] = newName
                });
        }

        return outcome;
    }

    public void NotifyGroupNamingApplied(int count)
    {
        // A zero or negative count publishes nothing.
        if (count > 0)
        {
            PublishWorkBuddyEvent(
                WorkBuddyEventTypes.GroupNamingApplied,
                $"批量群改名：{count} 个",
                new Dictionary<string, string> { ["count"] = count.ToString(CultureInfo.InvariantCulture) });
        }
    }

    public Task<ExportActionResult> AddGroupNamingTodosAsync(IReadOnlyList<GroupNamingRow> rows)
    {
        var drafts = GroupNamingTodoFactory.BuildDrafts(rows, NamingTemplate);
        if (drafts.Count == 0)
        {
            return Task.FromResult(new ExportActionResult(false, "选中的群都已符合命名规范，没有需要加入的待办。"));
        }
        return AddDraftsToFinalTodoAsync(drafts, TodoExportFormat.All);
    }

    public string BuildWorkBuddyWebhookPreview()
    {
        var bundle = CreateIntegrationData().BuildBundle(DateTimeOffset.Now, AppVersionInfo.Current);
        return WorkBuddyIntegrationService.BuildWebhookPayload(_workBuddy.CreateSampleEvent(), bundle);
    }

    private void PublishWorkBuddyEvent(string type, string summary, IReadOnlyDictionary<string, string>? data = null)
    {
        var options = _settings.ToWorkBuddyOptions();
        // No event is published after disposal or when both the exchange folder and the webhook
        // are off.
        if (_disposed || (!options.ExchangeEnabled && !options.WebhookEnabled))
        {
            return;
        }
        // Fire-and-forget: failures surface through the publish result's warnings and notices, not
        // through this caller.
        _ = PublishWorkBuddyAsync(type, summary, data, options, notifyOnSuccess: false);
    }

    public async Task<ExportActionResult> ExportWorkBuddyNowAsync()
    {
        var options = _settings.ToWorkBuddyOptions();
        if (!options.ExchangeEnabled && !options.WebhookEnabled)
        {
            return new ExportActionResult(false, "WorkBuddy 的交换目录与 Webhook 都已关闭。");
        }

        var result = await PublishWorkBuddyAsync(WorkBuddyEventTypes.BundleExported, "手动导出同步包", null, options, notifyOnSuccess: false);
        // A null result means the bundle could not be built, so nothing was written or sent.
        if (result is null)
        {
            return new ExportActionResult(false, "读取数据失败，未导出同步包（详情见日志）。");
        }

        var lines = new List<string>();
        if (result.Paths.Count > 0)
        {
            lines.Add("已写入：" + string.Join("、", result.Paths));
        }
        if (result.WebhookSent)
        {
            lines.Add("已推送 Webhook。");
        }
        lines.AddRange(result.Warnings.Select(static w => "⚠ " + w));
        // The action counts as successful only when publishing produced no warnings, even if some
        // files were written.
        return new ExportActionResult(result.Warnings.Count == 0, string.Join("\n", lines));
    }

    private async Task<WorkBuddyPublishResult?> PublishWorkBuddyAsync(
        string type,
        string summary,
        IReadOnlyDictionary<string, string>? data,
        WorkBuddyOptions options,
        bool notifyOnSuccess)
    {
        WorkBuddyBundle bundle;
        try
        {
            // The bundle is built on the calling thread before the background publish, so data
            // reads stay out of Task.Run.
            bundle = CreateIntegrationData().BuildBundle(DateTimeOffset.Now, AppVersionInfo.Current);
        }
        catch (Exception exception) when (exception is InvalidOperationException or SqliteException or IOException or JsonException)
        {
            WindowDiagnosticLogger.Instance.Error("WorkBuddy 同步：读取数据失败", exception);
            RaiseNotice("WorkBuddy 同步失败：" + exception.Message);
            return null;
        }

        var evt = _workBuddy.CreateEvent(type, summary, data);
        var result = await Task.Run(() => _workBuddy.PublishAsync(
            evt, () => bundle, options, DefaultWorkBuddyDirectory, CancellationToken.None));

        foreach (var warning in result.Warnings)
        {
            WindowDiagnosticLogger.Instance.Warn("WorkBuddy 同步：" + warning);
        }
        if (result.Warnings.Count > 0)
        {
            // Only the first warning is shown as a notice; all of them are in the log.
            RaiseNotice("WorkBuddy 同步提示：" + result.Warnings[0]);
        }
        else if (notifyOnSuccess)
        {
            RaiseNotice("已同步给 WorkBuddy。");
        }
        return result;
    }

    public WorkBuddyInboundResult ReadWorkBuddyInbound()
    {
        try
        {
            return _workBuddy.ReadInbound(WorkBuddyExchangeDirectory);
        }
        catch (ArgumentException exception)
        {
            return WorkBuddyInboundResult.Failure(exception.Message);
        }
    }

    public Task<ExportActionResult> ImportWorkBuddyTodosAsync(IReadOnlyList<WorkBuddyInboundTodo> todos)
    {
        if (todos.Count == 0)
        {
            return Task.FromResult(new ExportActionResult(true, "入站文件里没有待办。"));
        }
        var drafts = todos
            .Select(t => new FinalTodoDraft(t.SessionName, t.TodoId, t.Content, Array.Empty<MemoAttachment>(),
                new TodoMetadata(t.Priority, string.Empty, string.Empty, string.Empty,
                    t.Category.Length > 0 ? t.Category : "WorkBuddy")))
            .ToList();
        return AddDraftsToFinalTodoAsync(drafts, TodoExportFormat.All);
    }

    public async Task<ExportActionResult> ExportAgentWorkspaceAsync()
    {
        var workspace = _settings.AgentWorkspaceDir;
        // An empty or whitespace workspace setting stops the export before any data is read.
        if (string.IsNullOrWhiteSpace(workspace))
        {
            return new ExportActionResult(false, "请先在“集成设置”里填写 Agent 工作区目录。");
        }
        try
        {
            var data = CreateIntegrationData();
            var sessions = AgentWorkspaceExportService.CollectMemos(data.Sources);
            var todos = data.LoadTodos();
            var records = data.LoadProjectRecords();
            var result = await Task.Run(() => new AgentWorkspaceExportService().Export(
                workspace, sessions, todos, records));
            return new ExportActionResult(true,
                $"已导出到 Agent 工作区：{result.SessionCount} 个会话、{result.TodoCount} 条待办、{result.RecordCount} 条项目记录\n" +
                string.Join("\n", result.Paths));
        }
        catch (Exception exception) when (exception is ArgumentException or IOException
            or UnauthorizedAccessException or InvalidDataException or InvalidOperationException
            or SqliteException or JsonException)
        {
            WindowDiagnosticLogger.Instance.Error("导出 Agent 工作区失败", exception);
            return new ExportActionResult(false, "导出 Agent 工作区失败：" + exception.Message);
        }
    }

    public void OpenGroupNamingWindow(IReadOnlyList<WorkBuddyGroupNameSuggestion>? inbound = null)
    {
        // One naming window is reused; clearing the field on Closed lets the next call create a
        // fresh one.
        if (_namingWindow is null)
        {
            _namingWindow = new GroupBatchNamingWindow(this);
            _namingWindow.Closed += (_, _) => _namingWindow = null;
        }
        // An open window is reloaded with the new inbound suggestions instead of opening a second
        // copy.
        _namingWindow.Reload(inbound);
        ShowWindow(_namingWindow);
    }

    public void OpenIntegrationSettingsWindow()
    {
        if (_integrationWindow is null)
        {
            _integrationWindow = new IntegrationSettingsWindow(this);
            _integrationWindow.Closed += (_, _) => _integrationWindow = null;
        }
        _integrationWindow.Refresh();
        ShowWindow(_integrationWindow);
    }

    private static void ShowWindow(Window window)
    {
        if (!window.IsVisible) window.Show();
        // A minimized window is restored first, since Activate alone does not un-minimize it.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void CloseIntegrationWindows()
    {
        _namingWindow?.Close();
        _integrationWindow?.Close();
    }

    private Rectangle? UpdateMaximizedReserve(
        ConversationWindowSnapshot target,
        MonitorArea monitor,
        bool sidebarVisible,
        double scale)
    {
        // A null monitor means the target's screen is unknown, so any reserve held so far is
        // dropped rather than kept against a stale work area.
        if (monitor is null)
        {
            ReleaseMaximizedReserve();
            return null;
        }

        var now = DateTimeOffset.Now;
        var maximizedLike = MaximizedReserveDecider.IsMaximizedLike(
            NativeWindowEnumeration.IsMaximized(target.Handle), target.Bounds, monitor.Work);
        var wantsReserve = MaximizedReserveDecider.WantsReserve(
            _settings.MaximizedLayoutMode, maximizedLike, sidebarVisible);
        // The reserve tracker decides transitions over time; Release here undoes both the tracker
        // state and the AppBar registration together.
        var action = _reserve.Update(wantsReserve, now);
        if (action == ReserveAction.Release)
        {
            ReleaseMaximizedReserve();
            return null;
        }
        // Neither reserving nor holding: nothing is registered and the sidebar docks normally, so
        // no reserved area is returned.
        if (!_reserve.IsReserved)
        {
            return null;
        }

        // Exit hooks go in before the first AppBar registration, so a workspace shrunk by this
        // process is released even on crash or logoff.
        InstallAppBarExitHooks();
        EnsureSidebar();
        var widthPx = DockLayoutCalculator.SidebarWidthPx(_settings, scale);
        var area = _appBar.Apply(EnsureHandle(_sidebar!), monitor.Bounds, widthPx, _settings.DockSide);
        // An empty area means the AppBar could not be applied; the tracker is forced back to
        // released so it does not believe space is held.
        if (area.IsEmpty)
        {
            _reserve.ForceReleased();
            return null;
        }

        // On a fresh reserve the fit check is re-armed and timed from now; later updates run it
        // once, only after MaximizedFitCheckDelay has passed.
        if (action == ReserveAction.Reserve)
        {
            _reserveEnteredAt = now;
            _maximizedFitChecked = false;
        }
        else if (!_maximizedFitChecked && now - _reserveEnteredAt >= MaximizedFitCheckDelay)
        {
            _maximizedFitChecked = true;
            EnsureTargetYieldsReservedArea(target, area);
        }
        return area;
    }

    /// <summary>
    /// 微信最大化时可能不会随新工作区自己让出空间。预留进入一段时间后，
    /// 它若仍与保留区横向重叠，就用 `FitToWorkArea` 把它放进新的工作区，只对齐一次。
    /// </summary>
    private void EnsureTargetYieldsReservedArea(ConversationWindowSnapshot target, Rectangle reserved)
    {
        var bounds = NativeWindowEnumeration.TryGetWindowBounds(target.Handle) ?? target.Bounds;
        // Overlap within MaximizedFitTolerancePx counts as already yielded, so small rounding
        // differences never trigger a move.
        if (AppBarGeometry.HorizontalOverlap(bounds, reserved) <= MaximizedFitTolerancePx)
        {
            return;
        }
        // The monitor is read again from the window itself, because the work area has changed
        // since the reserve was applied.
        var monitor = NativeWindowEnumeration.GetMonitorArea(target.Handle);
        if (monitor is null)
        {
            return;
        }
        WindowDiagnosticLogger.Instance.Info(
            $"微信未随工作区变化自动让出空间（重叠 {AppBarGeometry.HorizontalOverlap(bounds, reserved)}px），对齐到新工作区一次");
        NativeWindowEnumeration.FitToWorkArea(target.Handle, monitor.Work);
    }

    private void ReleaseMaximizedReserve()
    {
        // Nothing to undo when neither the tracker nor the AppBar holds a reservation; this keeps
        // repeated calls cheap.
        if (!_reserve.IsReserved && !_appBar.IsRegistered)
        {
            return;
        }
        _reserve.ForceReleased();
        _appBar.Unregister();
        if (_sidebar is not null)
        {
            // The cached sidebar placement was computed against the reserved layout, so it is
            // dropped to force a fresh placement.
            _placements.Remove(_sidebar);
        }
    }

    /// <summary>
    /// AppBar 的预留若在进程意外退出时未注销，工作区会一直被缩着。
    /// 因此再补一层 ProcessExit / UnhandledException / SessionEnding 全局钩子兜底。
    /// </summary>
    private void InstallAppBarExitHooks()
    {
        // Handlers are attached to process-wide events and never removed, so they must be added at
        // most once per controller.
        if (_appBarExitHooksInstalled)
        {
            return;
        }
        _appBarExitHooksInstalled = true;
        // These events may fire off the UI thread, hence the thread-agnostic release.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _appBar.ReleaseFromAnyThread();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => _appBar.ReleaseFromAnyThread();
        Microsoft.Win32.SystemEvents.SessionEnding += (_, _) => _appBar.ReleaseFromAnyThread();
    }

    /// <summary>
    /// 把一段已识别出的聊天文本，作为一条独立备忘记录直接记入备忘系统，
    /// 连同发送人、时间与会话名一起组成备忘行。
    /// </summary>
    public void AppendCapturedMessageToMemo(string text, string? sender = null, DateTime? timestamp = null)
    {
        var trimmed = text?.Trim();
        // Null, empty or whitespace-only text records nothing.
        if (string.IsNullOrEmpty(trimmed))
        {
            return;
        }

        var line = StructuredChatMessageExtractor.ComposeMemoLine(
            sender, timestamp?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), trimmed,
            boundSessionName: CaptureSessionName);
        Current.Memos.AddTodo(CaptureScopeKey(), line);
        AfterMemoSaved(SavedMessageNotice);
    }
}
