/*
 * Turns host descriptors into docking adapters. HostWindowConversationAdapter answers every
 * interface member from its descriptor and refuses descriptors without a dockable window. Sealed
 * subclasses bind the built-in registry descriptors, and the custom subclass accepts only
 * custom-kind descriptors. The factory resolves the enabled hosts from settings and picks one
 * adapter per host by Kind, with any unlisted kind falling back to the custom adapter.
 */
using selvanex.App.Localization;
using selvanex.App.Memos;
using selvanex.App.Recognition;

namespace selvanex.App.Docking;

/// <summary>
/// 由宿主描述驱动的已注册宿主（Outlook、QQ、飞书、钉钉及自定义应用）共用的
/// "贴边侧栏"适配器基类。
/// </summary>
public class HostWindowConversationAdapter : IConversationAppAdapter
{
    private readonly RunningProcessProbe _processProbe;

    protected HostWindowConversationAdapter(ConversationHostDescriptor descriptor)
    {
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        if (!descriptor.SupportsDocking)
        {
            throw new ArgumentException($"宿主“{descriptor.DisplayName}”没有可贴边的窗口。", nameof(descriptor));
        }
        // The process names are copied into an array once here, so the probe keeps that snapshot.
        _processProbe = new RunningProcessProbe(descriptor.ProcessNames.ToArray());
    }

    public AdaptiveRegionLocator RegionLocator { get; } = new AdaptiveRegionLocator();

    public ConversationHostDescriptor Descriptor { get; }

    public AppScope Scope => MultiAppAdapterRegistry.ScopeFor(Descriptor);

    public string DisplayName => Descriptor.DisplayName;

    public DockPlacementProfile Placement => Descriptor.Placement;

    public bool SupportsConversationRecognition => Descriptor.ReadsConversationContent;

    public ConversationWindowSnapshot? FindMainWindow() =>
        Descriptor.FindBest(NativeWindowEnumeration.EnumerateTopLevelWindows());

    public bool IsProcessRunning() => _processProbe.IsRunning();

    public bool OwnsProcess(string? processName) => Descriptor.OwnsProcess(processName);

    /// <summary>
    /// Counts any visible window of an owned process other than the main window; when no main
    /// window was found, every visible owned window qualifies.
    /// </summary>
    public bool IsAuxiliaryWindow(RawWindowInfo window, ConversationWindowSnapshot? mainWindow) =>
        OwnsProcess(window.ProcessName) && window.IsVisible &&
        (mainWindow is null || window.Handle != mainWindow.Handle);

    public string? TryActivate(ConversationWindowSnapshot window)
    {
        // The two failure messages separate a handle that is no longer a window from activation
        // that did not reach the foreground. A null return means success.
        if (!NativeWindowEnumeration.IsValidWindow(window.Handle))
        {
            return UiText.Format("ConversationActivationUnavailable", DisplayName);
        }

        return NativeWindowEnumeration.ActivateWindow(window.Handle)
            ? null
            : UiText.Format("ConversationActivationNotForeground", DisplayName);
    }
}

public sealed class OutlookConversationAdapter() : HostWindowConversationAdapter(MultiAppAdapterRegistry.Outlook);

public sealed class QqConversationAdapter() : HostWindowConversationAdapter(MultiAppAdapterRegistry.Qq);

public sealed class FeishuConversationAdapter() : HostWindowConversationAdapter(MultiAppAdapterRegistry.Feishu);

public sealed class DingTalkConversationAdapter() : HostWindowConversationAdapter(MultiAppAdapterRegistry.DingTalk);

public sealed class CustomAppConversationAdapter : HostWindowConversationAdapter
{
    public CustomAppConversationAdapter(ConversationHostDescriptor descriptor)
        : base(descriptor)
    {
        // The base constructor runs first, so a custom descriptor that cannot dock fails with the
        // docking error before this kind check.
        if (descriptor.Kind != ConversationHostKind.Custom)
        {
            throw new ArgumentException("自定义适配器只接受自定义宿主描述。", nameof(descriptor));
        }
    }
}

public static class ConversationAdapterFactory
{
    public static IReadOnlyList<IConversationAppAdapter> Create(UiSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var adapters = new List<IConversationAppAdapter>();
        var hosts = MultiAppAdapterRegistry.ResolveEnabledHosts(
            settings.EnabledHostAppIds, settings.CustomHostProcessNames);
        foreach (var host in hosts)
        {
            // WeChat and WeWork get their own adapter types, while the other listed kinds bind
            // registry descriptors and ignore the resolved host instance.
            IConversationAppAdapter adapter = host.Kind switch
            {
                ConversationHostKind.WeChat => new WeChatConversationAdapter(),
                ConversationHostKind.WeWork => new WeWorkConversationAdapter(),
                ConversationHostKind.Outlook => new OutlookConversationAdapter(),
                ConversationHostKind.Qq => new QqConversationAdapter(),
                ConversationHostKind.Feishu => new FeishuConversationAdapter(),
                ConversationHostKind.DingTalk => new DingTalkConversationAdapter(),
                _ => new CustomAppConversationAdapter(host),
            };
            adapters.Add(adapter);
        }

        return adapters;
    }
}
