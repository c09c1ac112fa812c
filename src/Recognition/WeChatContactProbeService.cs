/*
 * Reads the current contact name from a client window through UI Automation, on a background task
 * capped at 1.6 seconds. It walks the accessibility tree depth-first, sharing one visit counter
 * across the whole walk and stopping at 220 nodes or depth 6. Each named node that passes filters
 * for technical names, large containers and client labels is scored. The score rises with overlap
 * with the title rectangle, a wider header band or the window's upper quarter, with text-like
 * control types, shallow depth and short names. The highest score wins if it reaches 30. Timeouts,
 * faults and UIA errors all yield null.
 */
using System.ComponentModel;
using System.Windows.Automation;
using selvanex.App.Infrastructure;
using selvanex.App.Sessions;
using Rectangle = System.Drawing.Rectangle;

namespace selvanex.App.Recognition;

/// <summary>
/// 用 UI Automation 读取客户端窗口标题区附近暴露的「当前联系人」可访问性名字，返回其中得分最高的一个；
/// 读不到就返回 null。失败、超时或没有足够可信的节点都按 null 处理。
/// </summary>
public sealed class WeChatContactProbeService
{
    /// <summary>读取时的硬上限——UIA 调用可能因客户端无响应而长时间挂起。</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(1600);

    /// <summary>最多检查的 UIA 节点数（给足余量但避免挂死）。</summary>
    private const int MaxElements = 220;
    /// <summary>
    /// The root is depth 0; nodes at depth 6 are scored but their children are not listed.
    /// </summary>
    private const int MaxDepth = 6;

    /// <summary>客户端自身控件的标签，命中则当作「未知」处理。</summary>
    private static readonly HashSet<string> ChromeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "微信", "WeChat", "Weixin", "企业微信", "WeCom", "WXWork",
        "无边记", "SideMemo", "SMTD", "SM·TD",
        "最小化", "最大化", "还原", "关闭", "置顶", "取消置顶",
        "搜索", "聊天", "通讯录", "收藏", "文件传输", "朋友圈", "视频号", "看一看", "搜一搜",
        "小程序", "手机", "帮助", "上下文帮助", "Context Help", "Help", "菜单", "Menu", "按钮", "Button",
        "设置", "设置及其他", "更多",
        "聊天信息", "发起群聊", "添加朋友"
    };

    /// <summary>
    /// A zero handle returns null at once; when the wait times out the task is not cancelled and
    /// may keep running on its own.
    /// </summary>
    public string? TryReadTitle(nint windowHandle, Rectangle titleScreenRect, Rectangle? windowBounds = null)
    {
        if (windowHandle == nint.Zero) { return null; }
        var work = Task.Run(() => ReadTitleCore(windowHandle, titleScreenRect, windowBounds));
        // Wait throws AggregateException if the task faulted, which covers exceptions that
        // ReadTitleCore's filter does not catch.
        try { return work.Wait(Timeout) ? work.Result : null; }
        catch (AggregateException ex)
        {
            WindowDiagnosticLogger.Instance.Warn($"UIA 读取标题失败：{ex.GetBaseException().Message}");
            return null;
        }
    }

    private static string? ReadTitleCore(nint windowHandle, Rectangle titleScreenRect, Rectangle? fallbackWindowBounds)
    {
        try
        {
            var root = AutomationElement.FromHandle(windowHandle);
            if (root is null) { return null; }
            // If UIA reports no usable bounds, the bounds passed by the caller are used, or else
            // the title rectangle itself.
            var windowBounds = ToRectangle(root.Current.BoundingRectangle);
            if (windowBounds.Width <= 0 || windowBounds.Height <= 0)
            {
                windowBounds = fallbackWindowBounds ?? titleScreenRect;
            }

            var titleRect = titleScreenRect;
            if (titleRect.Width <= 0 || titleRect.Height <= 0)
            {
                // Estimates a title area when none was given; a 1000×700 window at the origin
                // gives left 280, top 18, width 440 and height 84.
                titleRect = new Rectangle(
                    windowBounds.Left + (int)Math.Round(windowBounds.Width * 0.28),
                    windowBounds.Top + 18,
                    Math.Max(140, (int)Math.Round(windowBounds.Width * 0.44)),
                    Math.Max(42, (int)Math.Round(windowBounds.Height * 0.12)));
            }
            // Wider band around the title that reaches near the window's right edge; with the
            // 1000×700 example it is left 256, top 8, width 704 and height 116.
            var headerBand = new Rectangle(
                Math.Max(windowBounds.Left + (int)Math.Round(windowBounds.Width * 0.24), titleRect.Left - 24),
                Math.Max(windowBounds.Top + 8, titleRect.Top - 16),
                Math.Max(160, windowBounds.Right - Math.Max(windowBounds.Left + (int)Math.Round(windowBounds.Width * 0.24), titleRect.Left - 24) - 40),
                Math.Max(64, titleRect.Height + 32));
            var candidates = new List<(string Name, int Score, Rectangle Bounds)>();
            var visited = 0;
            WalkElement(root, windowBounds, titleRect, headerBand, 0, ref visited, candidates);
            if (candidates.Count == 0) { return null; }

            // Ties on score go to the topmost candidate, then the leftmost.
            var best = candidates
                .OrderByDescending(c => c.Score)
                .ThenBy(c => c.Bounds.Top)
                .ThenBy(c => c.Bounds.Left)
                .First();
            // A Button in the header band only at depth 3 with a short name scores 42 − 24 + 6 + 8
            // = 32 and passes; a Button that is only in the upper quarter cannot exceed 20.
            return best.Score >= 30 ? best.Name : null;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException
                                       or Win32Exception or ArgumentException)
        {
            return null;
        }
    }

    private static void WalkElement(AutomationElement element, Rectangle windowBounds, Rectangle titleRect,
                                    Rectangle headerBand, int depth, ref int visited,
                                    List<(string Name, int Score, Rectangle Bounds)> candidates)
    {
        // Because visited is passed by ref, the 220-node cap covers the whole tree, not each
        // branch.
        if (visited >= MaxElements || depth > MaxDepth) { return; }
        visited++;

        TryCollectCandidate(element, windowBounds, titleRect, headerBand, depth, candidates);
        // Stopping here skips FindAll on the deepest level, which saves UIA calls that would be
        // thrown away.
        if (depth == MaxDepth) { return; }

        AutomationElementCollection children;
        try { children = element.FindAll(TreeScope.Children, Condition.TrueCondition); }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException)
        { return; }

        // Sibling iteration also stops as soon as the shared cap is reached.
        for (var i = 0; i < children.Count && visited < MaxElements; i++)
        {
            try
            {
                var child = children[i];
                if (child is null) { continue; }
                WalkElement(child, windowBounds, titleRect, headerBand, depth + 1, ref visited, candidates);
            }
            catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException)
            { }
        }
    }

    private static void TryCollectCandidate(AutomationElement element, Rectangle windowBounds, Rectangle titleRect,
                                            Rectangle headerBand, int depth,
                                            List<(string Name, int Score, Rectangle Bounds)> candidates)
    {
        string? rawName;
        string? className;
        ControlType? type;
        Rectangle bounds;
        // Reading Current properties can throw if the element vanished after it was enumerated.
        try
        {
            rawName = element.Current.Name;
            className = element.Current.ClassName;
            type = element.Current.ControlType;
            bounds = ToRectangle(element.Current.BoundingRectangle);
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException)
        { return; }

        // Nodes whose name is technical, or that cover much of the window, are dropped before any
        // scoring.
        if (IsTechnicalNode(rawName, className) || IsLargeContainer(bounds, windowBounds)) { return; }

        var name = OcrDisplayNameMatcher.Clean(rawName);
        if (!IsPlausibleTitle(name)) { return; }

        // Nodes with Rectangle.Empty bounds, as produced by ToRectangle for missing or infinite
        // bounds, count as being in no zone.
        var inTitle = !bounds.IsEmpty && bounds.IntersectsWith(titleRect);
        var nearTitle = !bounds.IsEmpty && bounds.IntersectsWith(headerBand);
        // Upper-quarter test: the node must lie wholly in the top 25% of the window and start
        // right of its left 22%.
        var inHeader = !bounds.IsEmpty && windowBounds.Height > 0 &&
                       bounds.Top >= windowBounds.Top &&
                       bounds.Bottom <= windowBounds.Top + (int)Math.Round(windowBounds.Height * 0.25) &&
                       bounds.Left >= windowBounds.Left + (int)Math.Round(windowBounds.Width * 0.22);
        if (!inTitle && !nearTitle && !inHeader) { return; }

        // Position gives 60 in the title or else 42 near it, plus 24 in the header; type adds 18
        // or subtracts 24; depth adds 12 at the root, down to 0 at depth 6; names of 32 characters
        // or fewer add 8.
        var score = 0;
        if (inTitle) { score += 60; }
        else if (nearTitle) { score += 42; }
        if (inHeader) { score += 24; }
        if (IsTextLike(type)) { score += 18; }
        else if (IsChromeControl(type)) { score -= 24; }
        score += Math.Max(0, 12 - depth * 2);
        if (name.Length <= 32) { score += 8; }
        candidates.Add((name, score, bounds));
    }

    /// <summary>
    /// Blank names return false here and are rejected later by IsPlausibleTitle.
    /// </summary>
    internal static bool IsTechnicalNode(string? rawName, string? className)
    {
        if (string.IsNullOrWhiteSpace(rawName)) { return false; }
        var name = rawName.Trim();
        // A node is technical when its trimmed name equals its class name, ignoring case, or when
        // AutomaticSessionRegistration flags the name.
        return (!string.IsNullOrWhiteSpace(className) &&
                string.Equals(name, className.Trim(), StringComparison.OrdinalIgnoreCase)) ||
               AutomaticSessionRegistration.IsTechnicalWindowIdentifier(name);
    }

    /// <summary>
    /// With a 1000×700 window, nodes taller than 98 pixels or wider than 720 pixels count as
    /// containers; the height limit never drops below 72.
    /// </summary>
    internal static bool IsLargeContainer(Rectangle bounds, Rectangle windowBounds)
    {
        if (bounds.IsEmpty || windowBounds.Width <= 0 || windowBounds.Height <= 0) { return false; }
        return bounds.Height > Math.Max(72d, windowBounds.Height * 0.14) ||
               bounds.Width > windowBounds.Width * 0.72;
    }

    /// <summary>看起来像「当前联系人名」的短文本：非空、不超过 48 字、不是客户端自身控件名。</summary>
    private static bool IsPlausibleTitle(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 48) { return false; }
        // The set uses a case-insensitive comparer, so "wechat" is rejected as well.
        if (ChromeNames.Contains(text)) { return false; }
        return AutomaticSessionRegistration.IsValidName(text);
    }

    private static bool IsTextLike(ControlType? type)
        => Equals(type, ControlType.Text) || Equals(type, ControlType.Edit) ||
           Equals(type, ControlType.Document) || Equals(type, ControlType.Header) ||
           Equals(type, ControlType.TitleBar);

    private static bool IsChromeControl(ControlType? type)
        => Equals(type, ControlType.Button) || Equals(type, ControlType.MenuItem) ||
           Equals(type, ControlType.ToolBar);

    /// <summary>
    /// Missing or infinite UIA bounds become Rectangle.Empty; negative sizes are clamped to 0.
    /// </summary>
    private static Rectangle ToRectangle(System.Windows.Rect rect)
    {
        if (rect.IsEmpty || double.IsInfinity(rect.Width) || double.IsInfinity(rect.Height))
        { return Rectangle.Empty; }
        return new Rectangle(
            (int)Math.Round(rect.Left),
            (int)Math.Round(rect.Top),
            Math.Max(0, (int)Math.Round(rect.Width)),
            Math.Max(0, (int)Math.Round(rect.Height)));
    }
}
