using selvanex.App.Memos;

namespace selvanex.App.Docking;

/// <summary>
/// 一个可贴边宿主（微信、企业微信、Outlook、QQ、飞书、钉钉或自定义应用）的描述：
/// 进程名决定归属，窗口按可见、尺寸与面积打分（这些宿主的标题通常读不到）。
/// </summary>
public sealed record ConversationHostDescriptor(
    ConversationHostKind Kind,
    string AppId,
    string DisplayName,
    IReadOnlyList<string> ProcessNames,
    DockPlacementProfile Placement,
    bool ReadsConversationContent = false,
    bool SupportsDocking = true)
{
    /// <summary>主窗口的最小尺寸；最小化的窗口不受此限。</summary>
    public const int MinWidth = 400;
    /// <summary>主窗口的最小高度；最小化的窗口不受此限。</summary>
    public const int MinHeight = 300;

    /// <summary>该宿主备忘所在的应用/账号范围。</summary>
    public AppScope Scope => MultiAppAdapterRegistry.ScopeFor(this);

    /// <summary>进程名是否属于该宿主（忽略大小写与 ".exe" 后缀）。</summary>
    public bool OwnsProcess(string? processName)
    {
        // A null name becomes empty and never matches, since an empty name is rejected below.
        var name = (processName ?? string.Empty).Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // Only one trailing ".exe" is removed, e.g. " App.EXE " becomes "App".
            name = name[..^4];
        }

        return name.Length > 0 && ProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 与 <see cref="WeWorkWindowService.FindBest"/> 同样的打分：可见、非工具窗、属于本宿主、
    /// 未最小化时不小于最小尺寸；面积越大分越高，同分取先出现者。不依赖标题。
    /// </summary>
    public ConversationWindowSnapshot? FindBest(IReadOnlyList<RawWindowInfo> windows)
    {
        ArgumentNullException.ThrowIfNull(windows);
        RawWindowInfo? best = null;
        // Starting below the lowest possible score of 500 lets any qualifying window win.
        var bestScore = -1;
        foreach (var window in windows)
        {
            if (!window.IsVisible || window.IsToolWindow || !OwnsProcess(window.ProcessName)
                || (!window.IsMinimized && (window.Bounds.Width < MinWidth || window.Bounds.Height < MinHeight)))
            {
                continue;
            }

            // Area adds one point per 10,000 pixels, capped at 200: 1200×800 gives 500 + 96 = 596,
            // and any window of 2,000,000 pixels or more scores 700.
            var score = 500 + Math.Min(200, window.Bounds.Width * window.Bounds.Height / 10000);
            // Strictly greater keeps the earlier window on a tie.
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
}
