/*
 * Connects this host to IConversationAppAdapter by forwarding main-window discovery to
 * WeWorkWindowService and running checks to a probe on its single process name. Any visible window
 * of that process other than the docked main window counts as auxiliary, with no title or class
 * inspection. Activation reports failure as localized text instead of throwing.
 */
using selvanex.App.Localization;
using selvanex.App.Memos;
using selvanex.App.Recognition;

namespace selvanex.App.Docking;

/// <summary>
/// 企业微信会话宿主适配器（天然隔离：AppScope.WeWorkDefault）。
/// IsAuxiliaryWindow 为保守实现：可见且非当前停靠主窗 ⇒ 视为辅助窗。
/// </summary>
public sealed class WeWorkConversationAdapter : IConversationAppAdapter
{
    private readonly WeWorkWindowService _service = new();

    /// <summary>检查进程是否存在（无窗口期停靠的验证抽象）。</summary>
    private readonly RunningProcessProbe _processProbe = new([WeWorkWindowService.ProcessName]);

    /// <summary>
    /// A WeWorkRegionLocator, exposed through the base AdaptiveRegionLocator type.
    /// </summary>
    public AdaptiveRegionLocator RegionLocator { get; } = new WeWorkRegionLocator();

    public AppScope Scope => AppScope.WeWorkDefault;

    public string DisplayName => "企业微信";

    public DockPlacementProfile Placement => DockPlacementProfile.WeWork;

    public ConversationWindowSnapshot? FindMainWindow() => _service.FindMainWindow();

    public bool IsProcessRunning() => _processProbe.IsRunning();

    public bool OwnsProcess(string processName) => WeWorkWindowService.IsWeWorkProcess(processName);

    public bool IsAuxiliaryWindow(RawWindowInfo window, ConversationWindowSnapshot? mainWindow)
        => OwnsProcess(window.ProcessName) && window.IsVisible && (mainWindow is null || window.Handle != mainWindow.Handle);

    public string? TryActivate(ConversationWindowSnapshot window)
    {
        if (!NativeWindowEnumeration.IsValidWindow(window.Handle))
        {
            return UiText.Format("ConversationActivationUnavailable", DisplayName);
        }

        // Null means activated. The two failure messages tell a dead handle apart from a window
        // that could not be brought to the foreground.
        return NativeWindowEnumeration.ActivateWindow(window.Handle)
            ? null
            : UiText.Format("ConversationActivationNotForeground", DisplayName);
    }
}
