/*
 * Finds the main window of processes named WXWork by scoring every top-level window and keeping
 * the highest. ScoreCandidate returns -1 for windows that are hidden, tool windows, from another
 * process, too small while not minimized, or missing both the main class name and the name in the
 * title. FindBest sets no minimum beyond a non-negative score.
 */
using System.Linq;

namespace selvanex.App.Docking;

/// <summary>
/// 企业微信（WXWork）主窗口探测与候选打分。
/// 主窗主类名 "WeWorkWindow"；标题含"企业微信"也视为主窗候选；多开时仅取最高分候选。
/// </summary>
public sealed class WeWorkWindowService
{
    /// <summary>企业微信进程名。</summary>
    public const string ProcessName = "WXWork";

    /// <summary>企业微信主窗体类名。</summary>
    public const string MainClassName = "WeWorkWindow";

    /// <summary>最小可接受尺寸（与微信侧一致；同等窗口尺寸下限）。</summary>
    public const int MinWidth = 520;
    public const int MinHeight = 420;

    /// <summary>企业微信候选主窗口的判定（与微信侧<see cref="WeChatWindowService.IsWeChatProcess"/> 分离）。</summary>
    public static bool IsWeWorkProcess(string processName)
        => string.Equals(processName, ProcessName, StringComparison.OrdinalIgnoreCase);

    /// <summary>候选窗口打分。 负数表示不会作为候选；>=0 排序越高越优先。</summary>
    public static int ScoreCandidate(RawWindowInfo window)
    {
        if (!window.IsVisible || window.IsToolWindow || !IsWeWorkProcess(window.ProcessName))
        {
            return -1;
        }

        // 最小化窗体仍是"已打开"语义：位置/尺寸仍为正常尺寸，放行（供清单显示/恢复用）
        if (!window.IsMinimized && (window.Bounds.Width < MinWidth || window.Bounds.Height < MinHeight))
        {
            return -1;
        }

        // 企业微信特有的主窗体识别：类名 WeWorkWindow 或标题含"企业微信"
        var isMainClass = string.Equals(window.ClassName, MainClassName, StringComparison.OrdinalIgnoreCase);
        // This title match is ordinal and case-sensitive, unlike the case-insensitive class
        // comparison above.
        var titleHasName = window.Title.Contains("企业微信", StringComparison.Ordinal);
        if (!isMainClass && !titleHasName)
        {
            return -1;
        }

        // The score is a base of 500, plus 200 for the class, 60 for the title, and one point per
        // 10,000 square pixels capped at 200. Example: both matches at 1200×800 give
        // 960,000/10,000 = 96, for a total of 856. The cap is reached at 2,000,000 pixels, such as
        // 2000×1000.
        var score = 500;
        if (isMainClass) score += 200;
        if (titleHasName) score += 60;
        score += Math.Min(200, (window.Bounds.Width * window.Bounds.Height) / 10000);
        return score;
    }

    public static ConversationWindowSnapshot? FindBest(IEnumerable<RawWindowInfo> windows)
    {
        RawWindowInfo? best = null;
        var bestScore = -1;
        foreach (var window in windows)
        {
            var score = ScoreCandidate(window);
            // Because bestScore starts at -1 and rejections score -1, only non-negative candidates
            // can win, and ties keep the first window enumerated.
            if (score > bestScore)
            {
                best = window;
                bestScore = score;
            }
        }

        return best is null
            ? null
            : new ConversationWindowSnapshot(
                best.Handle, best.Bounds, best.IsMinimized,
                best.ProcessName, best.Title, best.ClassName, bestScore);
    }

    public ConversationWindowSnapshot? FindMainWindow() => FindBest(NativeWindowEnumeration.EnumerateTopLevelWindows());
}
