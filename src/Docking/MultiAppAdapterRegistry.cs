using selvanex.App.Infrastructure;
using selvanex.App.Memos;

namespace selvanex.App.Docking;

/// <summary>自定义宿主的解析结果：能用的宿主与逐条的错误说明。</summary>
public sealed record CustomHostParseResult(
    IReadOnlyList<ConversationHostDescriptor> Hosts,
    IReadOnlyList<string> Errors);

/// <summary>
/// 可贴边宿主的登记表：微信与企业微信始终启用；Outlook、QQ、飞书、钉钉按设置开启；
/// 另可按进程名加自定义应用。可选与自定义宿主只贴边，不读取会话内容。
/// </summary>
public static class MultiAppAdapterRegistry
{
    /// <summary>自定义宿主 AppId 的前缀。</summary>
    public const string CustomAppIdPrefix = "custom:";

    private static readonly char[] ListSeparators = [';', ','];
    private static readonly char[] InvalidProcessNameChars = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>微信：始终启用，读取会话内容。</summary>
    public static ConversationHostDescriptor WeChat { get; } = new(
        ConversationHostKind.WeChat, AppScope.WeChatDefault.AppId, "微信",
        ["Weixin", "WeChat", "WeChatAppEx"], DockPlacementProfile.WeChat, ReadsConversationContent: true);

    /// <summary>企业微信：始终启用，读取会话内容。</summary>
    public static ConversationHostDescriptor WeWork { get; } = new(
        ConversationHostKind.WeWork, AppScope.WeWorkDefault.AppId, "企业微信",
        [WeWorkWindowService.ProcessName], DockPlacementProfile.WeWork, ReadsConversationContent: true);

    /// <summary>Outlook（含新版 olk）：可选，只贴边。</summary>
    public static ConversationHostDescriptor Outlook { get; } = new(
        ConversationHostKind.Outlook, "outlook", "Outlook", ["OUTLOOK", "olk"], DockPlacementProfile.WeChat);

    /// <summary>QQ：可选，只贴边。</summary>
    public static ConversationHostDescriptor Qq { get; } = new(
        ConversationHostKind.Qq, "qq", "QQ", ["QQ"], DockPlacementProfile.WeChat);

    /// <summary>飞书（含 Lark）：可选，只贴边。</summary>
    public static ConversationHostDescriptor Feishu { get; } = new(
        ConversationHostKind.Feishu, "feishu", "飞书", ["Feishu", "Lark"], DockPlacementProfile.WeChat);

    /// <summary>钉钉：可选，只贴边。</summary>
    public static ConversationHostDescriptor DingTalk { get; } = new(
        ConversationHostKind.DingTalk, "dingtalk", "钉钉", ["DingTalk"], DockPlacementProfile.WeChat);

    /// <summary>可在设置里勾选开启的宿主，按显示顺序。</summary>
    public static IReadOnlyList<ConversationHostDescriptor> Optional { get; } = [Outlook, Qq, Feishu, DingTalk];

    /// <summary>宿主的备忘范围；微信与企业微信得到共享的默认范围。</summary>
    public static AppScope ScopeFor(ConversationHostDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return AppScope.ForAppId(descriptor.AppId);
    }

    /// <summary>按 ";" 或 "," 拆分，去空白、去空项，忽略大小写去重。</summary>
    public static IReadOnlyList<string> SplitList(string? text) =>
        (text ?? string.Empty)
            .Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// 解析自定义进程名（不带路径，".exe" 可省）。带路径或非法字符的、与内置宿主重名的记为错误。
    /// </summary>
    public static CustomHostParseResult ParseCustomHosts(string? text)
    {
        var hosts = new List<ConversationHostDescriptor>();
        var errors = new List<string>();
        foreach (var entry in SplitList(text))
        {
            var name = entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? entry[..^4].TrimEnd() : entry;
            if (name.Length == 0 || name.IndexOfAny(InvalidProcessNameChars) >= 0 || name.Any(char.IsControl))
            {
                errors.Add($"自定义软件“{entry}”不是有效的进程名（只填进程名，不要带路径）。");
                continue;
            }

            var builtIn = Optional.Prepend(WeWork).Prepend(WeChat).FirstOrDefault(h => h.OwnsProcess(name));
            if (builtIn is not null)
            {
                errors.Add($"自定义软件“{entry}”是内置的{builtIn.DisplayName}，请直接使用它。");
                continue;
            }

            var appId = CustomAppIdPrefix + name.ToLowerInvariant();
            if (hosts.All(h => h.AppId != appId))
            {
                hosts.Add(new ConversationHostDescriptor(
                    ConversationHostKind.Custom, appId, name, [name], DockPlacementProfile.WeChat));
            }
        }

        return new CustomHostParseResult(hosts, errors);
    }

    /// <summary>
    /// 启用的宿主：微信、企业微信，再按 Optional 顺序加上列表里的可选宿主，最后是自定义宿主；
    /// 按 AppId 去重。自定义宿主的错误只记日志。
    /// </summary>
    public static IReadOnlyList<ConversationHostDescriptor> ResolveEnabledHosts(
        string? enabledHostAppIds,
        string? customHostProcessNames)
    {
        var ids = SplitList(enabledHostAppIds);
        var custom = ParseCustomHosts(customHostProcessNames);
        foreach (var error in custom.Errors)
        {
            WindowDiagnosticLogger.Instance.Warn(error);
        }

        return Optional
            .Where(h => ids.Contains(h.AppId, StringComparer.OrdinalIgnoreCase))
            .Prepend(WeWork)
            .Prepend(WeChat)
            .Concat(custom.Hosts)
            .DistinctBy(h => h.AppId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
