/*
 * Picks this host's main window from the top-level window list by scoring each candidate and
 * keeping the highest score that reaches MinAcceptedScore. ScoreCandidate returns -1 for windows
 * that are hidden, tool windows, render surfaces, too small unless minimized, from another
 * process, or hit by the auxiliary-keyword or standalone rules. The remaining windows earn points
 * for process name, title, class, size and aspect ratio. IsAuxiliaryWindow reuses the same
 * classification to find visible host windows, other than the main one, that count as pop-ups over
 * it.
 */
using System.Linq;

namespace selvanex.App.Docking;

/// <summary>微信窗口探测与候选打分。</summary>
public sealed class WeChatWindowService
{
    public const int MinWidth = 520;
    public const int MinHeight = 420;
    public const int MinAcceptedScore = 300;

    /// <summary>辅助窗口与弹窗关键字。</summary>
    public static readonly IReadOnlyList<string> ExcludedKeywords =
    [
        "save", "open", "dialog", "image", "picture", "preview", "gallery", "viewer",
        "setting", "preference", "help", "about", "update", "feedback",
        "保存", "另存为", "打开", "打开文件", "选择文件", "另存", "图片", "大图",
        "预览", "查看", "相册", "设置", "更多", "关于", "更新", "反馈"
    ];

    /// <summary>
    /// These are matched as whole class names, not substrings; #32770 is the standard Win32 dialog
    /// class.
    /// </summary>
    private static readonly string[] ExcludedClassNames = ["#32770", "QWindowToolSaveBits"];

    /// <summary>
    /// These are matched as case-insensitive substrings of the class name, so a short fragment also
    /// hits any longer class that contains it.
    /// </summary>
    private static readonly string[] StandaloneClassFragments =
    [
        "ChatWnd", "StandaloneChatWnd", "SearchWnd", "FTS", "MiniProgram", "SnsWnd",
        "FavRecordWnd", "FileListMgrWnd", "Voip", "AudioWnd", "VideoWnd", "CefWebViewWnd",
        "ContactManagerWindow", "SettingWnd", "MsgFile", "SubWindow"
    ];

    /// <summary>
    /// These title substrings are consulted only after the auxiliary-keyword check has failed.
    /// </summary>
    private static readonly string[] StandaloneTitleKeywords =
    [
        "搜索", "查找", "查找聊天记录", "聊天记录", "小程序", "朋友圈", "收藏",
        "通讯录管理", "聊天文件", "文件", "语音通话", "视频通话", "笔记",
        "看一看", "搜一搜", "视频号"
    ];

    /// <summary>
    /// These are exact titles, compared after trimming, that keep a window from counting as
    /// standalone.
    /// </summary>
    private static readonly string[] MainWindowTitles = ["微信", "WeChat", "Weixin"];

    private static readonly string[] RenderSurfaceMarkers =
    [
        "MMUIRender", "SubWindowHW", "RenderWidgetHost", "Intermediate D3D"
    ];

    /// <summary>
    /// A null class name or title counts as no match instead of throwing.
    /// </summary>
    public static bool IsRenderSurface(string className, string title) =>
        RenderSurfaceMarkers.Any(m =>
            (className?.Contains(m, StringComparison.OrdinalIgnoreCase) ?? false)
            || (title?.Contains(m, StringComparison.OrdinalIgnoreCase) ?? false));

    /// <summary>判断是否为微信独立窗体（单聊独立窗/搜索/收藏/小程序等）。</summary>
    public static bool IsStandaloneOrDialogWindow(RawWindowInfo window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Class fragments are checked before the auxiliary keywords, so a standalone class wins
        // even when its title contains an excluded keyword.
        if (StandaloneClassFragments.Any(f => window.ClassName.Contains(f, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // 辅助窗口类名/标题优先判定：图片预览、保存/打开对话框 即便类名像微信主窗体，
        // 停靠主体也不能落到它们上。
        if (IsAuxiliaryByKeyword(window))
        {
            return false;
        }
        if (StandaloneTitleKeywords.Any(k => window.Title.Contains(k, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // Any other non-empty title counts as standalone. For example, "Project group" returns
        // true, while " 微信 " returns false after trimming; an empty or whitespace title also
        // returns false.
        var title = window.Title.Trim();
        return title.Length > 0
            && !MainWindowTitles.Any(t => string.Equals(title, t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>辅助窗口关键字判定：类名完全命中或标题包含关键字即视为辅助窗口。</summary>
    private static bool IsAuxiliaryByKeyword(RawWindowInfo window) =>
        ExcludedClassNames.Any(c => string.Equals(window.ClassName, c, StringComparison.OrdinalIgnoreCase))
        || ExcludedKeywords.Any(k => window.Title.Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 判断是否为辅助窗口（预览/打开/保存/弹层），供停靠宿主失效判定使用（与 ScoreCandidate 分离）。
    /// </summary>
    public static bool IsAuxiliaryWindow(RawWindowInfo window, nint? mainWindowHandle)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Dialogs and previews, for which IsStandaloneOrDialogWindow returns false, count as
        // auxiliary, and so do untitled windows. Separate standalone windows do not.
        return IsWeChatProcess(window.ProcessName) && window.IsVisible && window.Handle != mainWindowHandle
            && !IsStandaloneOrDialogWindow(window);
    }

    public static bool IsWeChatProcess(string processName) =>
        string.Equals(processName, "Weixin", StringComparison.OrdinalIgnoreCase)
        || string.Equals(processName, "WeChat", StringComparison.OrdinalIgnoreCase)
        || string.Equals(processName, "WeChatAppEx", StringComparison.OrdinalIgnoreCase);

    public static int ScoreCandidate(RawWindowInfo window)
    {
        // -1 marks rejection, and FindBest's threshold of 300 ignores every negative score.
        if (!window.IsVisible || window.IsToolWindow || IsRenderSurface(window.ClassName, window.Title))
        {
            return -1;
        }

        // 窗口尺寸设下限。最小化窗口的位置/尺寸仍是正常尺寸，
        // 放行它才能在清单里显示"已最小化"而非直接消失。
        if (!window.IsMinimized && (window.Bounds.Width < MinWidth || window.Bounds.Height < MinHeight))
        {
            return -1;
        }

        var score = 0;
        // The process name dominates the score. A Weixin window starts at 600, already above
        // MinAcceptedScore, while WeChat (350) and WeChatAppEx (150) need title, class or size
        // points to reach 300.
        if (string.Equals(window.ProcessName, "Weixin", StringComparison.OrdinalIgnoreCase))
        {
            score += 600;
        }
        else if (string.Equals(window.ProcessName, "WeChat", StringComparison.OrdinalIgnoreCase))
        {
            score += 350;
        }
        else if (string.Equals(window.ProcessName, "WeChatAppEx", StringComparison.OrdinalIgnoreCase))
        {
            score += 150;
        }
        else
        {
            // 只接受微信进程
            return -1;
        }

        // Auxiliary keywords are tested here as well because IsStandaloneOrDialogWindow returns
        // false for them, and that result alone would not reject the window.
        if (IsAuxiliaryByKeyword(window) || IsStandaloneOrDialogWindow(window))
        {
            return -1;
        }

        // An exact title gives 80 and an empty title 40. Other surviving titles, such as "Weixin"
        // or a padded main title, add nothing here.
        score += window.Title is "微信" or "WeChat" ? 80
            : string.IsNullOrEmpty(window.Title) ? 40 : 0;
        // These are substring matches, so any class containing "Qt" gets the same 180 as the main
        // class; the points are added once even if several match.
        if (window.ClassName.Contains("WeChatMainWndForPC", StringComparison.OrdinalIgnoreCase)
            || window.ClassName.Contains("Qt", StringComparison.OrdinalIgnoreCase)
            || window.ClassName.Contains("QWindowIcon", StringComparison.OrdinalIgnoreCase))
        {
            score += 180;
        }

        // The second tier needs a height of 520, so a 700×560 window gets 80 while a
        // 700×500 one gets 0.
        if (window.Bounds.Width >= 820 && window.Bounds.Height >= 620)
        {
            score += 140;
        }
        else if (window.Bounds.Width >= 680 && window.Bounds.Height >= 520)
        {
            score += 80;
        }

        // This check guards the division. For example, 1000×800 gives 1.25, which is in range and
        // adds 40, while 1600×900 gives about 1.78 and adds nothing.
        if (window.Bounds.Height > 0)
        {
            var aspect = window.Bounds.Width / (double)window.Bounds.Height;
            if (aspect is >= 0.85 and <= 1.45) score += 40;
        }

        // Example: a Weixin window titled "微信" with a Qt class at 1000×800 scores
        // 600+80+180+140+40 = 1040.
        return score;
    }

    public static ConversationWindowSnapshot? FindBest(IEnumerable<RawWindowInfo> windows)
    {
        RawWindowInfo? best = null;
        var bestScore = -1;
        foreach (var window in windows)
        {
            var score = ScoreCandidate(window);
            // The strict > keeps the first of equally scored windows in enumeration order.
            if (score >= MinAcceptedScore && score > bestScore)
            {
                best = window;
                bestScore = score;
            }
        }

        // The snapshot carries the winning score alongside the window's own fields.
        return best is null
            ? null
            : new ConversationWindowSnapshot(best.Handle, best.Bounds, best.IsMinimized, best.ProcessName, best.Title, best.ClassName, bestScore);
    }

    public ConversationWindowSnapshot? FindMainWindow() => FindBest(NativeWindowEnumeration.EnumerateTopLevelWindows());

    public bool TryActivateWindow(nint handle) => NativeWindowEnumeration.ActivateWindow(handle);
}
