/*
 * Handles a headless export run. IsRequested detects the switch, and TryParse turns the arguments
 * into a request with an optional absolute directory. Run resolves the enabled hosts' scopes from
 * settings and builds the sync bundle from the database, stamped with the given time and version.
 * It writes the bundle to the requested or configured exchange directory and appends an export
 * event there. Listed I/O, JSON and database errors are logged and returned as exit code 1.
 */
using selvanex.App.Infrastructure;
using selvanex.App.Memos;

namespace selvanex.App.Docking;

/// <summary>WorkBuddy 同步包的无窗口命令行导出请求。<c>Directory = null</c> 表示沿用设置中的交接目录。</summary>
public sealed record WorkBuddyCliRequest(string? Directory);

/// <summary>命令行导出结果；<paramref name="ExitCode"/> 0=成功 1=导出失败 2=参数错误。</summary>
public sealed record WorkBuddyCliResult(int ExitCode, string Message);

/// <summary>
/// 无窗口导出：<c>--export-workbuddy [绝对路径]</c>，供无人值守环境导出 WorkBuddy 同步包。
/// 参数解析与执行留作纯逻辑便于测试。
/// </summary>
public static class WorkBuddyCliExport
{
    /// <summary>
    /// The switch is matched case-insensitively wherever it appears among the arguments.
    /// </summary>
    public const string Switch = "--export-workbuddy";

    public const int ExitOk = 0;
    public const int ExitFailed = 1;
    public const int ExitBadArguments = 2;

    /// <summary>标识参数是否请求 WorkBuddy 导出。</summary>
    public static bool IsRequested(IReadOnlyList<string> args)
        => args.Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase));

    public static bool TryParse(IReadOnlyList<string> args, out WorkBuddyCliRequest request, out string error)
    {
        request = new WorkBuddyCliRequest(null);
        error = string.Empty;
        // FindIndex returns the first occurrence, so with a repeated switch only the argument
        // after the first one is considered.
        var index = args.ToList().FindIndex(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            error = "缺少 " + Switch + " 参数。";
            return false;
        }

        string? directory = null;
        // The next argument is taken as the directory only if it exists and does not start with
        // "--". For example, ["--export-workbuddy", "--verbose"] yields a request with no
        // directory.
        if (index + 1 < args.Count && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            // Surrounding whitespace and quotes are stripped, and a value that becomes empty, such
            // as a lone pair of quotes, means no directory rather than an error.
            directory = args[index + 1].Trim().Trim('"');
            // Relative paths such as "exports" are rejected. A rooted path without a drive, such
            // as "\dir", is not fully qualified and fails as well.
            if (!string.IsNullOrEmpty(directory) && !Path.IsPathFullyQualified(directory))
            {
                error = "导出目录必须是绝对路径：" + directory;
                return false;
            }
        }

        // GetFullPath normalises segments such as ".." in the absolute path, and null tells Run to
        // use the configured directory.
        request = new WorkBuddyCliRequest(string.IsNullOrEmpty(directory) ? null : Path.GetFullPath(directory));
        return true;
    }

    /// <summary>按设置中启用的宿主导出同步包；不触碰任何窗体，失败返回 ExitFailed 而非抛出。</summary>
    public static WorkBuddyCliResult Run(
        WorkBuddyCliRequest request,
        UiSettings settings,
        ILocalDataDirectoryService directories,
        SqliteDatabase database,
        DateTimeOffset now,
        string appVersion)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(directories);
        ArgumentNullException.ThrowIfNull(database);

        // Only the listed exception types become ExitFailed. The null checks above throw before
        // this try, and any other exception type propagates.
        try
        {
            // Only the scopes of hosts enabled in settings, including custom process names, are
            // read from the database.
            var scopes = MultiAppAdapterRegistry
                .ResolveEnabledHosts(settings.EnabledHostAppIds, settings.CustomHostProcessNames)
                .Select(h => h.Scope)
                .ToList();
            var data = IntegrationDataSource.FromDatabase(
                directories, database, scopes, settings.ResolveGroupNamingTemplate());
            var bundle = data.BuildBundle(now, appVersion);
            // This path is passed as the fallback when no directory was given on the command line.
            var fallback = Path.Combine(directories.ExportsDirectory, "workbuddy");
            var exchangeDir = request.Directory ?? WorkBuddyIntegrationService.ResolveExchangeDir(
                settings.ToWorkBuddyOptions(), fallback);
            // The service's clock returns the same fixed now that stamped the bundle.
            var service = new WorkBuddyIntegrationService(() => now, log: null);
            var targetDir = service.WriteBundle(bundle, exchangeDir);
            // The event goes to the exchange directory itself, not to the targetDir returned by
            // WriteBundle.
            service.AppendEvent(service.CreateEvent(WorkBuddyEventTypes.BundleExported, "命令行导出同步包", null), exchangeDir);
            return new WorkBuddyCliResult(
                ExitOk,
                $"已导出 WorkBuddy 同步包：{targetDir}（会话 {bundle.Sessions.Count}、待办 {bundle.Todos.Count}、项目记录 {bundle.ProjectRecords.Count}）");
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException
            or System.Text.Json.JsonException or Microsoft.Data.Sqlite.SqliteException)
        {
            WindowDiagnosticLogger.Instance.Error("命令行导出 WorkBuddy 同步包失败", ex);
            return new WorkBuddyCliResult(ExitFailed, "导出失败：" + ex.Message);
        }
    }
}
