/*
 * Checks candidate manifest URLs for a newer version, downloads and verifies the package, and
 * hands installation to a detached batch script before asking the app to exit. CheckAndApplyAsync
 * drives the main path. FetchLatestManifestAsync walks LoadCandidateUrls in order until one
 * returns a manifest with a version. DownloadAndApplyUpdateAsync then tries a package already on
 * disk, then the built-in downloader, and finally opens the link externally while polling download
 * folders. Every install route ends in ApplyFromZipAsync, which extracts to a staging folder,
 * starts the script and posts the exit request to the dispatcher; LastStatus, _checking and
 * _watchCts carry state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace selvanex.App.Infrastructure;

/// <summary>云端自动更新：拉取清单、下载并校验安装包、自升级重启。</summary>
public sealed class AutoUpdateService : IDisposable
{
    public const string DefaultCloudflarePagesUrl = "https://memo-updates.example";
    public const string DefaultGitHubRepo = "example-owner/selvanex";
    public const string DefaultGitHubBranch = "main";

    /// <summary>
    /// Computed once from the default constants. LoadCandidateUrls inserts these around the
    /// config-file URLs, and EnsureDefaultConfigFile writes them as manifestUrls into a freshly
    /// created config.
    /// </summary>
    private static readonly string[] BuiltInManifestUrls =
        BuildUrls(DefaultCloudflarePagesUrl, DefaultGitHubRepo, DefaultGitHubBranch);

    /// <summary>
    /// Used as the HttpClient timeout for every request made through _http. A slow candidate
    /// therefore ends in TaskCanceledException after 15 seconds, and the manifest loop moves on to
    /// the next URL.
    /// </summary>
    internal static readonly TimeSpan VersionCheckTimeout = TimeSpan.FromSeconds(15);

    private readonly string _dataRoot;
    private readonly Dispatcher _dispatcher;
    private readonly Action<string> _notify;
    private readonly Action _requestExit;
    private readonly HttpClient _http;
    /// <summary>
    /// True for the whole of CheckAndApplyAsync, so a second call made meanwhile returns the
    /// "checking" result instead of starting another fetch.
    /// </summary>
    private bool _checking;
    private bool _disposed;
    /// <summary>
    /// Cancels the background download-folder watcher. It is replaced on each
    /// OpenWithExternalDownloader call and cancelled by Dispose.
    /// </summary>
    private CancellationTokenSource? _watchCts;

    public string LastStatus { get; private set; } = $"当前版本 {AppVersionInfo.DisplayVersion}（手动点击更新）";

    public AutoUpdateService(string dataRoot, Dispatcher dispatcher, Action<string> notify, Action requestExit)
        : this(dataRoot, notify, requestExit)
    {
        // Only this constructor assigns _dispatcher, which the clipboard, install and exit steps
        // all post through.
        _dispatcher = dispatcher;
    }

    // 不带 Dispatcher：测试只走清单拉取与下载，不碰剪贴板 / 安装 / 退出（不赋值，免得加载 WPF 类型）。
#pragma warning disable CS8618
    internal AutoUpdateService(string dataRoot, Action<string> notify, Action requestExit)
#pragma warning restore CS8618
    {
        _dataRoot = dataRoot;
        _notify = notify;
        _requestExit = requestExit;
        _http = new HttpClient { Timeout = VersionCheckTimeout };
        // The user agent carries the running version, the same one sent by the package downloader.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"selvanex-updater/{AppVersionInfo.Current}");
    }

    /// <summary>生成候选清单地址（Cloudflare 优先，其次 GitHub Pages / Releases / jsDelivr / raw）。</summary>
    public static string[] BuildUrls(string? cloudflareBaseUrl, string? githubRepo, string? branch = DefaultGitHubBranch)
    {
        // The list always starts with the default base's latest.json plus a fixed mirror, whatever
        // cloudflareBaseUrl holds; that argument only appends a further entry.
        var urls = new List<string>
        {
            $"{DefaultCloudflarePagesUrl.TrimEnd('/')}/latest.json",
            "https://update-mirror.example/latest.json"
        };

        // A null or blank branch falls back to the default branch.
        var gitBranch = string.IsNullOrWhiteSpace(branch) ? DefaultGitHubBranch : branch.Trim();
        if (!string.IsNullOrWhiteSpace(cloudflareBaseUrl))
        {
            var cf = cloudflareBaseUrl.Trim().TrimEnd('/');
            // A base ending in .json is taken as the full manifest URL; otherwise "/latest.json"
            // is appended after trailing slashes are removed, so ".../path/" becomes
            // ".../path/latest.json".
            urls.Add(cf.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? cf : $"{cf}/latest.json");
        }

        // A repo value without a slash adds no GitHub-based URLs. For "owner/repo", owner feeds
        // the Pages host and the full repo string feeds the Releases, jsDelivr and raw URLs.
        if (!string.IsNullOrWhiteSpace(githubRepo) && githubRepo.Contains('/'))
        {
            var repo = githubRepo.Trim().Trim('/');
            var segments = repo.Split('/', 2);
            var owner = segments[0];
            var name = segments[1];
            urls.Add($"https://{owner}.github.io/{name}/latest.json");
            urls.Add($"https://github.com/{repo}/releases/latest/download/latest.json");
            urls.Add($"https://cdn.jsdelivr.net/gh/{repo}@{gitBranch}/latest.json");
            urls.Add($"https://raw.githubusercontent.com/{repo}/{gitBranch}/latest.json");
            urls.Add($"https://cdn.jsdelivr.net/gh/{repo}@{gitBranch}/dist/update/latest.json");
            urls.Add($"https://raw.githubusercontent.com/{repo}/{gitBranch}/dist/update/latest.json");
        }

        // Case-insensitive de-duplication keeps the first occurrence, so priority order is
        // preserved.
        return urls.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Only makes sure the config file exists and publishes the current status; no network request
    /// is made here.
    /// </summary>
    public void Start()
    {
        EnsureDefaultConfigFile();
        // 进入界面后不自动联网更新，仅保留手动更新按钮。
        WindowDiagnosticLogger.Instance.SetStatus("update", LastStatus);
    }

    /// <summary>
    /// Idempotent. The watcher is cancelled before the client is disposed so the polling loop
    /// stops.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _watchCts?.Cancel();
        _http.Dispose();
    }

    /// <summary>手动检查更新。</summary>
    public async Task<UpdateCheckResult> CheckAndApplyAsync(bool manual)
    {
        // The result reports no successful check and carries no manifest version or source.
        if (_checking || _disposed)
            return new UpdateCheckResult(false, false, AppVersionInfo.Current,
                null, "正在检查云端更新中...", null);
        _checking = true;
        try
        {
            // Error holds the message from the last candidate that failed, or the "no address"
            // text when the list was empty.
            var (manifest, sourceUrl, error) = await FetchLatestManifestAsync();
            if (manifest is null || sourceUrl is null)
            {
                var offline = $"当前 {AppVersionInfo.DisplayVersion}（云端更新源暂未就绪：{error}）";
                LastStatus = offline;
                WindowDiagnosticLogger.Instance.SetStatus("update", offline);
                if (manual)
                    _notify(offline);
                return new UpdateCheckResult(false, false, AppVersionInfo.Current,
                    null, offline, null);
            }

            // A non-positive comparison means the cloud version is not newer, so nothing is
            // downloaded.
            if (AppVersionInfo.Compare(manifest.Version, AppVersionInfo.Current) <= 0)
            {
                // Only the host is shown; when the source is not an absolute URI, the raw string
                // is used.
                var host = Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) ? uri.Host : sourceUrl;
                var msg = $"已是最新版本 {AppVersionInfo.DisplayVersion}（云端源：{host}）";
                LastStatus = msg;
                WindowDiagnosticLogger.Instance.SetStatus("update", msg);
                if (manual)
                    _notify(msg);
                return new UpdateCheckResult(true, false, AppVersionInfo.Current,
                    manifest.Version, msg, sourceUrl);
            }

            var announce = $"发现云端新版本 v{manifest.Version}，正在安全拉取并校验升级...";
            LastStatus = announce;
            WindowDiagnosticLogger.Instance.Info(announce);
            WindowDiagnosticLogger.Instance.SetStatus("update", announce);
            // Unlike the other outcomes, this notice is shown even for non-manual checks.
            _notify(announce);
            // A relative package URL resolves against the manifest's own source URL.
            var packageUri = ResolvePackageUri(sourceUrl, manifest.PackageUrl);
            var applyError = await DownloadAndApplyUpdateAsync(manifest, packageUri);
            if (applyError is not null)
            {
                var failMsg = $"自动升级 v{manifest.Version} 失败：{applyError}";
                LastStatus = failMsg;
                WindowDiagnosticLogger.Instance.Warn(failMsg);
                WindowDiagnosticLogger.Instance.SetStatus("update", failMsg);
                if (manual)
                    _notify(failMsg);
                return new UpdateCheckResult(true, true, AppVersionInfo.Current,
                    manifest.Version, failMsg, sourceUrl);
            }

            // Reaching here means the update script is running and exit has already been posted to
            // the dispatcher.
            return new UpdateCheckResult(true, true, AppVersionInfo.Current,
                manifest.Version, $"校验通过，正在重启完成 v{manifest.Version} 升级...", sourceUrl);
        }
        finally
        {
            // Runs even when an exception escapes, so a failed check never blocks later ones.
            _checking = false;
        }
    }

    /// <summary>
    /// Returns the first candidate that answers with success and a non-blank version. Candidates
    /// failing with HTTP, timeout, JSON or URI errors are skipped; other exception types propagate
    /// to the caller.
    /// </summary>
    internal async Task<(UpdateManifest? Manifest, string? SourceUrl, string Error)> FetchLatestManifestAsync()
    {
        var error = "无可用云端更新地址";
        foreach (var candidate in LoadCandidateUrls())
        {
            try
            {
                // A Unix-seconds query value makes each request URL distinct, so caches in front
                // of the manifest are bypassed; "&" is used when the candidate already has a
                // query.
                var url = candidate.Contains('?')
                    ? $"{candidate}&t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"
                    : $"{candidate}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                using var response = await _http.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    // Records host and status code, for example "host: HTTP 404", and tries the
                    // next candidate.
                    error = $"{new Uri(candidate).Host}: HTTP {(int)response.StatusCode}";
                    continue;
                }

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var version = ReadStr(root, "version");
                // Falls back from packageUrl to url and then to a fixed file name, which
                // ResolvePackageUri treats as relative to the manifest.
                var packageUrl = ReadStr(root, "packageUrl") ?? ReadStr(root, "url")
                    ?? "selvanex-win-x64-latest.zip";
                if (string.IsNullOrWhiteSpace(version))
                {
                    error = "清单缺少 version 字段";
                    continue;
                }

                var manifest = new UpdateManifest(
                    version,
                    ReadStr(root, "buildId") ?? string.Empty,
                    packageUrl,
                    ReadStr(root, "sha256") ?? string.Empty,
                    ReadStr(root, "publishedAt") ?? string.Empty,
                    ReadStr(root, "notes") ?? string.Empty,
                    root.TryGetProperty("size", out var sizeElem) && sizeElem.ValueKind == JsonValueKind.Number && sizeElem.TryGetInt64(out var size) && size > 0 ? size : null);
                // The candidate without the timestamp parameter is returned, so relative package
                // paths resolve against the clean URL.
                return (manifest, candidate, string.Empty);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
            {
                // GetBaseException surfaces the innermost message, such as the socket error inside
                // an HttpRequestException.
                error = ex.GetBaseException().Message;
            }
        }

        return (null, null, error);
    }

    /// <summary>
    /// 拉取 zip → SHA-256 校验 → 子进程脚本升级并重启 exe；
    /// 内置下载失败或校验不一致时，改用浏览器 / 下载工具下载。
    /// </summary>
    private async Task<string?> DownloadAndApplyUpdateAsync(UpdateManifest manifest, Uri packageUri)
    {
        // Every later install step compares hashes against this value, so a manifest without it is
        // refused outright.
        if (string.IsNullOrWhiteSpace(manifest.Sha256))
            return "云端清单缺少 SHA256 签名，出于安全策略已拒绝升级";

        var updatesDir = Path.Combine(_dataRoot, "updates");
        Directory.CreateDirectory(updatesDir);
        // The file name depends only on the version, so a verified earlier download at this path
        // is reused by FindLocalPackage.
        var zipPath = Path.Combine(updatesDir, $"selvanex_{manifest.Version}.zip");

        // 0) 先看下载目录 / 浏览器下载目录里是否已经有匹配的安装包（避免重复下载）
        var local = FindLocalPackage(manifest, zipPath);
        if (local is not null)
        {
            WindowDiagnosticLogger.Instance.Info($"检测到已下载的安装包：{local}");
            _notify($"检测到已下载好的 v{manifest.Version} 安装包，校验通过，正在安装...");
            return await ApplyFromZipAsync(manifest, local);
        }

        // 1) 内置下载器优先
        string? downloadError;
        try
        {
            using var downloader = new UpdatePackageDownloader(userAgent: $"selvanex-updater/{AppVersionInfo.Current}");
            // Captured by the progress callback so that each milestone is announced at most once.
            var lastMilestone = -1;
            var progress = new Progress<DownloadProgress>(p =>
            {
                var text = $"正在下载 v{manifest.Version}：{p.Describe()}";
                LastStatus = text;
                WindowDiagnosticLogger.Instance.SetStatus("update", text);
                // 仅关键进度节点通过通知提示，避免刷屏
                var milestone = p.Percent is { } pct ? (int)(pct / 25.0) : -1; // 0/25/50/75/100
                if (milestone > lastMilestone && milestone > 0 && milestone < 4)
                {
                    lastMilestone = milestone;
                    _notify(text);
                }
            });
            await downloader.DownloadAsync(packageUri, zipPath, progress);
            downloadError = null;
            WindowDiagnosticLogger.Instance.Info($"内置下载完成（{downloader.LastSegmentCount} 段并行）");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            downloadError = ex.GetBaseException().Message;
        }

        if (downloadError is null)
        {
            // The built-in download is trusted only after its SHA-256 matches the manifest.
            if (LocalUpdatePackageFinder.Matches(zipPath, manifest.Sha256))
                return await ApplyFromZipAsync(manifest, zipPath);
            // A mismatching file is removed so FindLocalPackage won't look at it on a later run.
            TryDelete(zipPath);
            downloadError = "下载完成但 SHA256 校验不一致";
        }

        WindowDiagnosticLogger.Instance.Warn($"内置下载失败：{downloadError}，改用浏览器 / 下载工具");

        // 2) 用浏览器 / 下载工具打开；监听下载目录自动安装
        OpenWithExternalDownloader(manifest, packageUri);
        // Returned as an error even though the external download and watcher are now active, so
        // the caller reports this text as the failure message.
        return $"内置下载失败（{downloadError}）。已在浏览器打开下载链接（Neat Download Manager 等下载工具会自动接管），链接也已复制到剪贴板；下载到“下载”文件夹后会自动检测并安装。";
    }

    /// <summary>
    /// 手动「浏览器/下载工具」下载：只打开链接（Cloudflare 验证等），
    /// 不启动安装；下载完成后由 <see cref="OpenWithExternalDownloader"/> 的监听自动安装。
    /// 返回给用户的一句话状态。
    /// </summary>
    public async Task<string> DownloadWithExternalToolAsync()
    {
        // Same manifest and version gate as CheckAndApplyAsync, but it skips both the
        // local-package lookup and the built-in downloader.
        var (manifest, sourceUrl, error) = await FetchLatestManifestAsync();
        if (manifest is null || sourceUrl is null)
            return $"云端更新源暂未就绪：{error}";

        if (AppVersionInfo.Compare(manifest.Version, AppVersionInfo.Current) <= 0)
            return $"已是最新版本 {AppVersionInfo.DisplayVersion}";

        OpenWithExternalDownloader(manifest, ResolvePackageUri(sourceUrl, manifest.PackageUrl));
        return $"已在浏览器打开 v{manifest.Version} 下载链接（下载工具会自动接管），链接已复制到剪贴板；下载到“下载”文件夹后会自动检测并安装。";
    }

    /// <summary>
    /// 「选择下载文件安装」：用户选中已下载的安装包，
    /// 用 SHA-256 校验 → 静默安装 → 重启。
    /// </summary>
    public async Task<string> InstallFromFileAsync(string path)
    {
        // The manifest is fetched only for its hash; the chosen file's name plays no part, and a
        // missing hash counts as a mismatch.
        var (manifest, _, error) = await FetchLatestManifestAsync();
        if (manifest is null)
            return $"无法获取云端清单校验安装包（{error}），请联网后重试";
        if (string.IsNullOrWhiteSpace(manifest.Sha256)
            || !LocalUpdatePackageFinder.Matches(path, manifest.Sha256))
            return $"所选文件与云端 v{manifest.Version} 安装包的 SHA256 不一致，已拒绝安装";

        var err = await ApplyFromZipAsync(manifest, path);
        return err is null
            ? $"校验通过，正在重启完成 v{manifest.Version} 升级..."
            : $"安装失败：{err}";
    }

    /// <summary>在下载目录 / 浏览器下载目录里找匹配清单的安装包（大小 + SHA-256 校验）。</summary>
    private string? FindLocalPackage(UpdateManifest manifest, string zipPath)
    {
        // The app's own download path is checked first. The default folders are then searched by
        // hash, size and current time.
        if (File.Exists(zipPath) && LocalUpdatePackageFinder.Matches(zipPath, manifest.Sha256))
            return zipPath;
        return LocalUpdatePackageFinder.Find(
            LocalUpdatePackageFinder.DefaultDirectories(), manifest.Sha256, manifest.Size, DateTimeOffset.UtcNow);
    }

    /// <summary>用浏览器 / 下载工具打开下载链接，并后台监听下载目录安装。</summary>
    private void OpenWithExternalDownloader(UpdateManifest manifest, Uri packageUri)
    {
        var url = packageUri.ToString();
        // 1) 链接复制到剪贴板（Neat Download Manager 等下载工具会自动接管）
        _dispatcher.BeginInvoke(() =>
        {
            try { Clipboard.SetText(url); } catch (ExternalException) { /* 剪贴板被占用 */ }
        });

        // 2) 用默认浏览器打开（人机验证等交互在浏览器里完成）
        try
        {
            // With shell execute, the URL opens in the system's default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            WindowDiagnosticLogger.Instance.Warn($"打开浏览器失败：{ex.Message}");
        }

        // 3) 监听下载目录：检测到匹配安装包后自动校验 + 安装 + 重启
        _watchCts?.Cancel();
        _watchCts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        var token = _watchCts.Token;
        LastStatus = $"等待浏览器 / 下载工具下载 v{manifest.Version}（下载完成后自动安装）";
        WindowDiagnosticLogger.Instance.SetStatus("update", LastStatus);
        // Fire-and-forget loop that scans the default folders every 3 seconds, about 600 scans
        // over 30 minutes, until a matching package appears or the token is cancelled.
        _ = Task.Run(async () =>
        {
            var dirs = LocalUpdatePackageFinder.DefaultDirectories();
            while (!token.IsCancellationRequested)
            {
                try { await Task.Delay(3000, token); }
                catch (OperationCanceledException) { break; }

                var found = LocalUpdatePackageFinder.Find(
                    dirs, manifest.Sha256, manifest.Size, DateTimeOffset.UtcNow);
                if (found is null)
                    continue;

                // Cancels the watcher so no further scan starts.
                _watchCts?.Cancel();
                WindowDiagnosticLogger.Instance.Info($"下载工具已完成下载：{found}");
                // InvokeAsync on an async lambda returns an operation wrapping a Task; Unwrap
                // waits for the install itself, and ConfigureAwait(true) keeps its continuation on
                // the UI thread.
                await _dispatcher.InvokeAsync(async () =>
                {
                    _notify($"检测到下载完成的 v{manifest.Version} 安装包，校验通过，正在安装...");
                    var err = await ApplyFromZipAsync(manifest, found).ConfigureAwait(true);
                    if (err is not null)
                        _notify($"安装失败：{err}");
                }).Task.Unwrap();
                break;
            }
        }, token);
    }

    /// <summary>
    /// Swallows IO and access errors, so the caller continues whether or not the file is gone.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns null once the script is started and exit is posted; any exception becomes its
    /// message instead.
    /// </summary>
    private async Task<string?> ApplyFromZipAsync(UpdateManifest manifest, string zipPath)
    {
        try
        {
            var updatesDir = Path.Combine(_dataRoot, "updates");
            Directory.CreateDirectory(updatesDir);
            // The Unix-seconds suffix gives each attempt its own folder, and the Exists check
            // clears a same-second collision before extraction.
            var staging = Path.Combine(updatesDir, $"staging_{manifest.Version}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
            ZipFile.ExtractToDirectory(zipPath, staging, overwriteFiles: true);

            // 优先升级当前进程实际所在目录。
            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var installExe = Path.Combine(appDir, "selvanex.exe");
            // When the package carries selvanex.exe, the target is that file in the app folder;
            // otherwise the running process's path is used, or the app-folder path if that is
            // null.
            var exePath = File.Exists(Path.Combine(staging, "selvanex.exe"))
                ? installExe
                : Environment.ProcessPath ?? installExe;

            // Passed to the script builder with the staging, app, exe and updates paths.
            var pid = Environment.ProcessId;
            var scriptPath = Path.Combine(updatesDir, "apply-update.cmd");
            var script = BuildUpdateBatchScript(pid, staging, appDir, exePath, updatesDir);
            // Written with the encoding chosen by UpdateScriptBuilder.
            await File.WriteAllTextAsync(scriptPath, script, UpdateScriptBuilder.ScriptEncoding);

            // 外部子进程执行，UI 立即退出
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                // 传给 cmd /c 的命令行应使用外层双引号包裹完整路径，避免路径含空格时
                // 出现 "系统找不到指定的路径"。
                Arguments = "/c \"\"" + scriptPath + "\"\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = updatesDir
            });
            WindowDiagnosticLogger.Instance.Info($"SHA256 校验通过，已启动自升级脚本，退出旧进程 PID={pid} 升级至 v{manifest.Version}");
            // Exit is posted only after the script has started, so the update keeps running once
            // this process ends.
            _dispatcher.BeginInvoke(_requestExit);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    // 独立子进程自升级脚本由 UpdateScriptBuilder 生成。
    internal static string BuildUpdateBatchScript(int pid, string stagingDir, string appDir, string exePath, string updatesDir)
        => UpdateScriptBuilder.Build(pid, stagingDir, appDir, exePath, updatesDir);

    /// <summary>
    /// Order sets priority: environment variable, built-in URLs, the bundled config, then the user
    /// config, followed by another built-in pass and a case-insensitive de-duplication.
    /// </summary>
    private List<string> LoadCandidateUrls()
    {
        var list = new List<string>();

        // 1) 环境变量
        var env = Environment.GetEnvironmentVariable("SELVANEX_UPDATE_URL")
            ?? Environment.GetEnvironmentVariable("WEIBIANJI_UPDATE_URL");
        if (!string.IsNullOrWhiteSpace(env))
            list.Add(env.Trim());

        // 2) 内置默认地址放最前：防止旧配置文件覆盖时丢失新源
        foreach (var url in BuiltInManifestUrls)
        {
            if (!list.Contains(url, StringComparer.OrdinalIgnoreCase))
                list.Add(url);
        }

        // 3) 用户可编辑的配置文件补充
        foreach (var path in GetConfigPaths())
        {
            if (!File.Exists(path))
                continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                var cf = ReadStr(root, "cloudflarePagesUrl");
                var github = ReadStr(root, "githubRepo");
                var branch = ReadStr(root, "githubBranch") ?? DefaultGitHubBranch;
                // BuildUrls is called only when a base URL or repo is given; the default entries
                // it always prepends are already present and drop out in the final Distinct.
                if (!string.IsNullOrWhiteSpace(cf) || !string.IsNullOrWhiteSpace(github))
                    list.AddRange(BuildUrls(cf, github, branch));

                var manifest = ReadStr(root, "manifestUrl");
                if (!string.IsNullOrWhiteSpace(manifest))
                    list.Add(manifest.Trim());

                if (root.TryGetProperty("manifestUrls", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in arr.EnumerateArray())
                    {
                        if (el.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(el.GetString()))
                            list.Add(el.GetString()!.Trim());
                    }
                }
            }
            catch { }
        }

        // 再次穿插内置，避免旧 update-config 仅含单一源导致永久失败
        foreach (var url in BuiltInManifestUrls)
        {
            if (!list.Contains(url, StringComparer.OrdinalIgnoreCase))
                list.Add(url);
        }

        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// A bundled config overwrites the user copy on every Start. Without one, a default user config
    /// is written only if none exists, and failures are ignored.
    /// </summary>
    private void EnsureDefaultConfigFile()
    {
        try
        {
            var userPath = Path.Combine(_dataRoot, "update-config.json");
            var bundledPath = Path.Combine(AppContext.BaseDirectory, "update-config.json");
            // 若安装目录内置了配置文件，优先吃进来（无论用户文件是否存在）
            if (File.Exists(bundledPath))
            {
                File.Copy(bundledPath, userPath, overwrite: true);
                return;
            }

            if (File.Exists(userPath))
                return;
            var json = JsonSerializer.Serialize(new
            {
                enabled = true,
                cloudflarePagesUrl = DefaultCloudflarePagesUrl,
                githubRepo = DefaultGitHubRepo,
                githubBranch = DefaultGitHubBranch,
                manifestUrls = BuiltInManifestUrls
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(userPath, json, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Bundled path first, then user path; after EnsureDefaultConfigFile both may hold the same
    /// content, and the duplicate URLs are removed later.
    /// </summary>
    private IEnumerable<string> GetConfigPaths()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "update-config.json");
        yield return Path.Combine(_dataRoot, "update-config.json");
    }

    /// <summary>
    /// An absolute package URL is used as is. A relative one resolves against the manifest URL, so
    /// manifest ".../a/latest.json" with package "pkg.zip" gives ".../a/pkg.zip".
    /// </summary>
    internal static Uri ResolvePackageUri(string manifestUrl, string packageUrl)
    {
        if (Uri.TryCreate(packageUrl, UriKind.Absolute, out var abs))
            return abs;
        return new Uri(new Uri(manifestUrl), packageUrl);
    }

    /// <summary>
    /// Yields null both for a missing property and for a non-string value, so callers can treat
    /// either as absent.
    /// </summary>
    private static string? ReadStr(JsonElement element, string prop) =>
        element.TryGetProperty(prop, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
