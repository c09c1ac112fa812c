using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using selvanex.App.Infrastructure;

namespace selvanex.App.Memos;

/// <summary>
/// WorkBuddy 交接：交换目录里的同步包/事件流/入站文件，以及 Webhook 推送。
/// 推送从不抛出，失败都化为 Warnings。
/// </summary>
public sealed class WorkBuddyIntegrationService
{
    /// <summary>交换目录里的同步包文件名。</summary>
    public const string BundleFileName = "workbuddy_sync_bundle.json";
    /// <summary>交换目录里的事件流文件名（每行一个 JSON 事件）。</summary>
    public const string EventsFileName = "workbuddy_events.jsonl";
    /// <summary>交换目录里由 WorkBuddy 写入的入站文件名。</summary>
    public const string InboundFileName = "workbuddy_inbound.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Same settings without indentation, so each event fits on a single line of the .jsonl file.
    /// </summary>
    private static readonly JsonSerializerOptions LineJsonOptions = new(JsonOptions) { WriteIndented = false };

    /// <summary>
    /// Inbound names match in any casing, and no naming policy is set.
    /// </summary>
    private static readonly JsonSerializerOptions InboundJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    /// <summary>
    /// One client is shared by all publishes. When the 15 s timeout expires, PostAsync throws an
    /// OperationCanceledException, which PublishAsync turns into a warning.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<string>? _log;

    /// <param name="clock">事件时间；默认当前时间。</param>
    /// <param name="log">成功写入/推送的诊断信息。</param>
    public WorkBuddyIntegrationService(Func<DateTimeOffset>? clock = null, Action<string>? log = null)
    {
        _clock = clock ?? (() => DateTimeOffset.Now);
        _log = log;
    }

    /// <summary>交换目录：留空用 <paramref name="fallbackDirectory"/>；否则必须是绝对路径。</summary>
    /// <exception cref="ArgumentException">目录不是绝对路径。</exception>
    public static string ResolveExchangeDir(WorkBuddyOptions options, string fallbackDirectory)
    {
        ArgumentNullException.ThrowIfNull(options);
        var directory = (options.ExchangeDir ?? string.Empty).Trim();
        if (directory.Length == 0)
        {
            return fallbackDirectory;
        }

        // Relative paths are refused, since they would resolve against the process's current
        // directory.
        if (!Path.IsPathRooted(directory))
        {
            throw new ArgumentException("WorkBuddy 交换目录必须是绝对路径：" + directory, nameof(options));
        }

        return Path.GetFullPath(directory);
    }

    /// <summary>原子写入 workbuddy_sync_bundle.json，返回交换目录的完整路径。</summary>
    public string WriteBundle(WorkBuddyBundle bundle, string exchangeDirectory)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var directory = Path.GetFullPath(exchangeDirectory);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, BundleFileName);
        MemoFileExportService.WriteAtomic(path, JsonSerializer.Serialize(bundle, JsonOptions), Utf8NoBom);
        _log?.Invoke("WorkBuddy 同步包已写入：" + path);
        return directory;
    }

    /// <summary>把事件作为一行 JSON 追加到 workbuddy_events.jsonl，返回该文件路径。</summary>
    public string AppendEvent(WorkBuddyEvent evt, string exchangeDirectory)
    {
        ArgumentNullException.ThrowIfNull(evt);
        var directory = Path.GetFullPath(exchangeDirectory);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, EventsFileName);
        // A literal \n keeps line endings the same on every platform. The file is created on the
        // first append and is never truncated here.
        File.AppendAllText(path, JsonSerializer.Serialize(evt, LineJsonOptions) + "\n", Utf8NoBom);
        return path;
    }

    /// <summary>新建事件：随机 Id、时钟给出的时间，<paramref name="data"/> 为 null 时为空字典。</summary>
    public WorkBuddyEvent CreateEvent(string type, string summary, IReadOnlyDictionary<string, string>? data) =>
        new(Guid.NewGuid().ToString("N"), type, _clock(), summary, data ?? new Dictionary<string, string>());

    /// <summary>Webhook 预览用的示例事件；真正推送时换成实际事件。</summary>
    public WorkBuddyEvent CreateSampleEvent() => CreateEvent("sample", "示例事件", null);

    /// <summary>Webhook 载荷：<c>{ "event": …, "bundle": … }</c>，bundle 与导出的同步包相同。</summary>
    public static string BuildWebhookPayload(WorkBuddyEvent evt, WorkBuddyBundle bundle) =>
        JsonSerializer.Serialize(new { @event = evt, bundle }, JsonOptions);

    /// <summary>
    /// 按设置写交换目录（同步包 + 事件）并/或推送 Webhook。从不抛出：IO、网络、参数等失败都进 Warnings。
    /// </summary>
    public async Task<WorkBuddyPublishResult> PublishAsync(
        WorkBuddyEvent evt,
        Func<WorkBuddyBundle> bundleFactory,
        WorkBuddyOptions options,
        string defaultExchangeDirectory,
        CancellationToken ct)
    {
        var paths = new List<string>();
        var warnings = new List<string>();
        var webhookSent = false;
        WorkBuddyBundle? bundle = null;
        try
        {
            if (options.ExchangeEnabled)
            {
                try
                {
                    // The bundle is built at most once and only when a target needs it, and the
                    // webhook reuses it. If the factory throws here, bundle stays null and the
                    // webhook calls the factory again.
                    bundle ??= bundleFactory();
                    var directory = WriteBundle(bundle, ResolveExchangeDir(options, defaultExchangeDirectory));
                    // The bundle path is added before the append, so a failed append leaves only
                    // that path alongside a warning.
                    paths.Add(Path.Combine(directory, BundleFileName));
                    paths.Add(AppendEvent(evt, directory));
                }
                catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException
                    or NotSupportedException or JsonException or InvalidOperationException)
                {
                    warnings.Add("写入交换目录失败：" + ex.Message);
                }
            }

            if (options.WebhookEnabled)
            {
                // An invalid address only adds a warning, and no bundle is built for it.
                if (!HttpEndpointValidator.TryNormalize(options.WebhookUrl, out var url, out var error))
                {
                    warnings.Add("Webhook 地址无效：" + error);
                }
                else
                {
                    try
                    {
                        bundle ??= bundleFactory();
                        using var content = new StringContent(BuildWebhookPayload(evt, bundle), Utf8NoBom, "application/json");
                        // Cancellation through ct is caught below like any other failure, so a
                        // cancelled call still returns a result rather than throwing.
                        using var response = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            webhookSent = true;
                            _log?.Invoke("WorkBuddy Webhook 已推送：HTTP " + (int)response.StatusCode);
                        }
                        else
                        {
                            // A non-success status throws nothing, and webhookSent stays false.
                            warnings.Add($"Webhook 返回 HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                        }
                    }
                    catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                        or InvalidOperationException or JsonException)
                    {
                        warnings.Add("Webhook 推送失败：" + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // 调用方即发即弃，不能让任何异常逃出。
            warnings.Add("WorkBuddy 同步失败：" + ex.Message);
        }

        return new WorkBuddyPublishResult(paths, webhookSent, warnings);
    }

    /// <summary>
    /// 读取交换目录里的 workbuddy_inbound.json；文件不存在得 Empty，读/解析失败得 Failure，
    /// 缺字段的条目跳过并给出提示。
    /// </summary>
    /// <exception cref="ArgumentException">目录为空。</exception>
    public WorkBuddyInboundResult ReadInbound(string exchangeDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exchangeDirectory);
        var path = Path.Combine(exchangeDirectory, InboundFileName);
        // A missing file is not an error. File.Exists also returns false when the path cannot be
        // checked, so that case reads as Empty too.
        if (!File.Exists(path))
        {
            return WorkBuddyInboundResult.Empty;
        }

        InboundFile? inbound;
        try
        {
            // The file is read as UTF-8, and a leading byte order mark is still detected and
            // dropped.
            inbound = JsonSerializer.Deserialize<InboundFile>(File.ReadAllText(path, Encoding.UTF8), InboundJsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return WorkBuddyInboundResult.Failure(ex.Message);
        }

        if (inbound is null)
        {
            return WorkBuddyInboundResult.Failure("入站文件内容为空。");
        }

        var warnings = new List<string>();
        var groupNames = new List<WorkBuddyGroupNameSuggestion>();
        // index counts from 0 but the messages count from 1, so the third entry reads 第 3 条. A
        // null entry fails the first check and is skipped.
        foreach (var (item, index) in (inbound.GroupNames ?? []).Select((item, index) => (item, index)))
        {
            // Without a bindingId the entry is matched by its originalName.
            if (string.IsNullOrWhiteSpace(item?.SuggestedName)
                || (string.IsNullOrWhiteSpace(item.BindingId) && string.IsNullOrWhiteSpace(item.OriginalName)))
            {
                warnings.Add($"groupNames 第 {index + 1} 条缺少 bindingId/originalName 或 suggestedName，已跳过。");
                continue;
            }

            // A missing bindingId or originalName becomes an empty string, never null.
            groupNames.Add(new WorkBuddyGroupNameSuggestion(
                item.BindingId?.Trim() ?? string.Empty, item.OriginalName?.Trim() ?? string.Empty, item.SuggestedName.Trim()));
        }

        var todos = new List<WorkBuddyInboundTodo>();
        foreach (var (item, index) in (inbound.Todos ?? []).Select((item, index) => (item, index)))
        {
            // sessionName, priority and category are optional and default to empty strings.
            if (string.IsNullOrWhiteSpace(item?.TodoId) || string.IsNullOrWhiteSpace(item.Content))
            {
                warnings.Add($"todos 第 {index + 1} 条缺少 todoId 或 content，已跳过。");
                continue;
            }

            todos.Add(new WorkBuddyInboundTodo(
                item.TodoId.Trim(),
                item.SessionName?.Trim() ?? string.Empty,
                item.Content.Trim(),
                item.Priority?.Trim() ?? string.Empty,
                item.Category?.Trim() ?? string.Empty));
        }

        // A null error marks the read as successful even when entries were skipped.
        return new WorkBuddyInboundResult(groupNames, todos, warnings, null);
    }

    private sealed record InboundFile(List<InboundGroupName?>? GroupNames, List<InboundTodo?>? Todos);

    private sealed record InboundGroupName(string? BindingId, string? OriginalName, string? SuggestedName);

    private sealed record InboundTodo(string? TodoId, string? SessionName, string? Content, string? Priority, string? Category);
}
