/*
 * Classifies windows as screenshot or pinning overlays. A keyword match on process name, class or
 * a short title marks a capture tool. IsFullscreenOverlay combines that test with visibility, a
 * shell-window exclusion, a full-screen geometry test against the given screen rectangles and the
 * caller's conversation-app flag.
 */
using System.Drawing;

namespace selvanex.App.Docking;

/// 识别截图/贴图类工具（Snipaste、PixPin、微信截图、Win+Shift+S 等）。
public static class ScreenCaptureDetector
{
    // ScreenClippingHost 是系统后台截图主机。
    static readonly string[] Keywords =
    [
        "ScreenClippingHost", "SnippingTool", "Snipaste", "PixPin", "PicPick", "ShareX",
        "FastStone", "Flameshot", "SnapshotWnd", "ScreenShot", "Capture", "截屏", "截图"
    ];

    // 常规窗口的短名称不足以证明它在进行截图；超过该长度的会话标题保留给明确截图工具按关键词匹配。
    public const int MaxTitleKeywordLength = 24;

    // Windows 桌面与任务栏等系统宿主窗口。这些窗口本身就足以覆盖整个屏幕，
    // 但显然不是全屏截图，排除它们以免把侧边栏错误地判为退出。
    static readonly string[] ShellClassNames =
        ["Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Windows.UI.Core.CoreWindow"];

    public static bool IsCaptureTool(string? processName, string? className, string? title)
    {
        if (ContainsKeyword(processName) || ContainsKeyword(className)) return true;
        var normalizedTitle = title?.Trim() ?? string.Empty;
        // Example: the title "截图" (2 characters) matches, but a 30-character title containing
        // "Capture" is ignored. Process name and class have no length limit.
        return normalizedTitle.Length is > 0 and <= MaxTitleKeywordLength &&
               ContainsKeyword(normalizedTitle);
    }

    public static bool CoversAnyScreen(Rectangle bounds, IReadOnlyList<Rectangle> screens)
    {
        // Example: screen (0,0,1920,1080) is covered by bounds from (1,1) to (1919,1079), since
        // each edge is within 2 px. It is not covered when the left edge is at 3. An empty screens
        // list never matches.
        if (bounds.IsEmpty) return false;
        // 尺寸和位置各留 2 像素余量，以容纳显示器缩放带来的微小舍入误差。
        return screens.Any(s => !s.IsEmpty &&
            bounds.Left <= s.Left + 2 && bounds.Top <= s.Top + 2 &&
            bounds.Right >= s.Right - 2 && bounds.Bottom >= s.Bottom - 2);
    }

    /// 用于判断全屏截图/贴图窗是否遮罩了微信。若来自已知工具则视为截图覆盖层；否则只收集显示中、
    /// 未最小化、非桌面宿主且几何上覆盖整个屏幕的顶层窗口，以免干扰系统窗口的识别结果。
    public static bool IsFullscreenOverlay(
        RawWindowInfo window,
        IReadOnlyList<Rectangle> screens,
        bool belongsToConversationApp)
    {
        ArgumentNullException.ThrowIfNull(window);

        if (!window.IsVisible || window.IsMinimized || IsShellWindow(window.ClassName))
            return false;

        if (!CoversAnyScreen(window.Bounds, screens)) return false;

        var isUntitled = string.IsNullOrWhiteSpace(window.Title);
        // The window passes when it is a capture tool, or it belongs to the conversation app and
        // is untitled or topmost, or it is any window that is both topmost and untitled. All other
        // full-screen windows are rejected.
        if (!IsCaptureTool(window.ProcessName, window.ClassName, window.Title) &&
            (!belongsToConversationApp || (!isUntitled && !window.IsTopmost)) &&
            !(window.IsTopmost && isUntitled))
        {
            return false;
        }

        return true;
    }

    public static bool IsShellWindow(string? className)
    {
        // Compares the whole class name, ignoring case, unlike the substring search used for
        // capture keywords.
        return !string.IsNullOrEmpty(className) &&
               ShellClassNames.Any(c => string.Equals(c, className, StringComparison.OrdinalIgnoreCase));
    }

    static bool ContainsKeyword(string? text)
    {
        // The match is a case-insensitive substring test, so any name containing "Capture" in any
        // case counts as a capture tool.
        return !string.IsNullOrWhiteSpace(text) &&
               Keywords.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase));
    }
}
