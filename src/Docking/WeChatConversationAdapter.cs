/*
 * Adapts this host's window logic to IConversationAppAdapter. Main-window discovery and activation
 * go through a WeChatWindowService instance, and process ownership and auxiliary-window checks go
 * through its static members. A process probe answers whether the host is running even when no
 * window exists. Activation validates the handle first and reports failures as localized text
 * rather than exceptions.
 */
using selvanex.App.Infrastructure;
using selvanex.App.Localization;
using selvanex.App.Memos;
using selvanex.App.Recognition;

namespace selvanex.App.Docking;

/// <summary>
/// 微信会话宿主适配器：包装 <see cref="WeChatWindowService"/> 现有探测/辅助窗口/激活逻辑。
/// </summary>
public sealed class WeChatConversationAdapter : IConversationAppAdapter
{
    private readonly WeChatWindowService _service = new();
    public AdaptiveRegionLocator RegionLocator { get; } = new AdaptiveRegionLocator();

    /// <summary>检查进程是否存在（无窗口期停靠的验证抽象）。</summary>
    private readonly RunningProcessProbe _processProbe = new(["Weixin", "WeChat"]);

    public AppScope Scope => AppScope.WeChatDefault;

    public string DisplayName => "微信";

    public DockPlacementProfile Placement => DockPlacementProfile.WeChat;

    public ConversationWindowSnapshot? FindMainWindow() => _service.FindMainWindow();

    public bool IsProcessRunning() => _processProbe.IsRunning();

    public bool OwnsProcess(string processName) => WeChatWindowService.IsWeChatProcess(processName);

    /// <summary>
    /// When no main window is known, the null-conditional passes a null handle, so the service's
    /// handle comparison treats every window as not the main one.
    /// </summary>
    public bool IsAuxiliaryWindow(RawWindowInfo window, ConversationWindowSnapshot? mainWindow)
        => WeChatWindowService.IsAuxiliaryWindow(window, mainWindow?.Handle);

    /// <summary>
    /// Returns null on success and a localized message on either failure.
    /// </summary>
    public string? TryActivate(ConversationWindowSnapshot window)
    {
        if (!NativeWindowEnumeration.IsValidWindow(window.Handle))
        {
            return UiText.Format("ConversationActivationUnavailable", DisplayName);
        }

        // Read before activation, so the log line below reflects the snapshot's state regardless
        // of what activation changes.
        var wasMinimized = window.IsMinimized;
        if (!_service.TryActivateWindow(window.Handle))
        {
            return UiText.Format("ConversationActivationNotForeground", DisplayName);
        }

        if (wasMinimized)
        {
            WindowDiagnosticLogger.Instance.Info(UiText.Format("ConversationRestored", DisplayName));
        }

        return null;
    }
}
