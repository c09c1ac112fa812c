/*
 * Decides whether a recognized conversation name may become a registered session. Static checks
 * reject blank, over-long, generic, numeric-only and window-class-like text. DecideAdmission then
 * sorts a valid name into immediate, recheck, strict or rejected admission, using its score, a
 * trusted flag and a member-count suffix. Observe, ObserveTolerant, Confirm and Reset share one
 * candidate name and one stable count, so one instance tracks one stream of observations.
 */
using System.Text.RegularExpressions;

namespace selvanex.App.Recognition;

/// <summary>
/// Ignored decisions carry a null Name and a StableCount of 0; Pending and Confirmed carry the
/// tracked name and its count.
/// </summary>
public sealed record RegistrationDecision(
    RegistrationState State,
    string? Name,
    int StableCount);

public sealed partial class AutomaticSessionRegistration
{
    /// <summary>
    /// Confirmed is reported once this many consecutive observations agree; Confirm jumps straight
    /// to this value.
    /// </summary>
    public const int RequiredStableCount = 2;
    public const int MaxNameLength = 40;

    /// <summary>即时新建会话阈值：有成员数后缀或 OCR 分数足够就直接新建。</summary>
    public const double ImmediateConfidence = 0.72;
    /// <summary>延迟复核阈值：处于即时与复核之间的分数进入一次 OCR 复核，低于它走严格双窗。</summary>
    public const double RecheckConfidence = 0.6;
    /// <summary>复核重拍延迟（毫秒），避开微信会话切换/滚动的瞬态。</summary>
    public const int RecheckDelayMs = 450;
    /// <summary>复核比对允许的最大归一化编辑距离（相同会话的 OCR 抖动通常≤1）。</summary>
    public const int MaxRecheckEditDistance = 1;
    /// <summary>未知源（无框信息）的保守占位分数，确保走延迟复核而不是直接新建。</summary>
    public const double UnknownConfidence = 0.65;

    /// <summary>
    /// Only whole names match, compared after trimming and ignoring case, so a longer name that
    /// merely contains one of these words can still pass.
    /// </summary>
    private static readonly HashSet<string> GenericTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "微信",
        "WeChat",
        "Weixin",
        "企业微信",
        "WeCom",
        "WXWork",
        "无边记",
        "SideMemo",
        "SMTD",
        "SM·TD",
        "搜索",
        "聊天",
        "通讯录",
        "收藏",
        "朋友圈",
        "未绑定",
        "当前对话未绑定",
        "最小化",
        "最大化",
        "关闭",
        "设置",
        "更多",
        "MMUIRenderSubWindowHW",
        "MMUIRender",
        "WeChatMainWndForPC",
        "Chrome_RenderWidgetHostHWND",
        "Chrome_WidgetWin_0",
        "Chrome_WidgetWin_1",
        "Intermediate D3D Window",
        "QWindowIcon",
        "Qt51514QWindowIcon",
        "WeChatAppEx"
    };

    /// <summary>Win32窗口标题/类名的技术片段：子串命中即视为技术标识，永不注册为会话。</summary>
    private static readonly string[] TechnicalFragments =
    [
        "MMUI",
        "RenderSubWindow",
        "SubWindowHW",
        "RenderWidget",
        "WindowHW",
        "WidgetWin",
        "HWND",
        "QWindow",
        "WndForPC",
        "Intermediate D3D"
    ];

    /// <summary>ASCII Win32类名特征：无空白的 ASCII 字母数字下划线长串（如 MMUIRenderSubWindowHW）。</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_]{12,}$")]
    private static partial Regex AsciiClassNameShape();

    /// <summary>判定给定文本是否为Win32窗口标题/类名（技术标识），而非微信群/个人会话名。</summary>
    public static bool IsTechnicalWindowIdentifier(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();

        // 子串命中技术片段（大小写不敏感）。
        if (TechnicalFragments.Any(f => trimmed.Contains(f, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // ASCII 长串 + 技术特征词（区分大小写）。
        return AsciiClassNameShape().IsMatch(trimmed)
               && TechnicalClassTokens.Any(t => trimmed.Contains(t, StringComparison.Ordinal));
    }

    /// <summary>
    /// These tokens are matched case-sensitively and only after the shape test. For example,
    /// "ProjectAlphaView" counts as technical, while "ProjectAlpha" (no token) and "Project View"
    /// (has a space) do not.
    /// </summary>
    private static readonly string[] TechnicalClassTokens = ["MMUI", "HW", "Wnd", "Ctrl", "View", "Host", "Render"];

    /// <summary>
    /// Both fields are cleared together by Reset and rewritten together by each observation.
    /// </summary>
    private string? _candidate;
    private int _stableCount;

    public static bool IsValidName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var trimmed = name.Trim();
        // A name is rejected if any test fails. For example, "12:30" and "(027)" match the
        // numeric-only pattern, and punctuation-only text fails the letter-or-digit test.
        return trimmed.Length <= MaxNameLength
               && !GenericTitles.Contains(trimmed)
               && !NumericOnly().IsMatch(trimmed)
               && !IsTechnicalWindowIdentifier(trimmed)
               && trimmed.Any(char.IsLetterOrDigit);
    }

    [GeneratedRegex(@"^[\d\s:/\-\.\(\)\（\）\+]+$")]
    private static partial Regex NumericOnly();

    /// <summary>末尾带 (27)/（27）这类成员数后缀——微信/企业微信会话的典型特征，OCR 一次即可高度可信。</summary>
    [GeneratedRegex(@"[\(（]\s*\d{1,4}\s*[\)）]\s*$")]
    private static partial Regex MemberCountSuffix();

    /// <summary>
    /// The pattern is anchored at the end and allows one to four digits. So "Team (27)" and
    /// "Team（27）" match, but "Team (12345)" and "(27) Team" do not.
    /// </summary>
    public static bool HasMemberCountSuffix(string? name)
        => !string.IsNullOrWhiteSpace(name) && MemberCountSuffix().IsMatch(name.Trim());

    /// <summary>
    /// OCR 容错容器准入的核心：独立于单帧分数。
    /// Immediate=有成员数后缀、可信来源或分数≥0.72，可即时新建；
    /// DelayedRecheck=分数 0.6–0.72 且不带成员数，由引擎安排一次重拍比对；
    /// StrictObserve=分数<0.6，走严格双窗（连续两窗一致才注册）；
    /// Reject=名称无效或过短。
    /// </summary>
    public static NewSessionAdmission DecideAdmission(string? cleanedName, double confidence, bool trustedSource)
    {
        // One-character names are rejected here even though IsValidName accepts them.
        if (!IsValidName(cleanedName) || cleanedName!.Trim().Length < 2)
        {
            return NewSessionAdmission.Reject;
        }

        // A negative confidence becomes 0.65, which lies between the two thresholds. Without a
        // trusted source or suffix it yields DelayedRecheck, while 0.5 yields StrictObserve and
        // 0.72 yields Immediate.
        var score = confidence < 0 ? UnknownConfidence : confidence;
        if (trustedSource || HasMemberCountSuffix(cleanedName) || score >= ImmediateConfidence)
        {
            return NewSessionAdmission.Immediate;
        }

        return score >= RecheckConfidence
            ? NewSessionAdmission.DelayedRecheck
            : NewSessionAdmission.StrictObserve;
    }

    /// <summary>
    /// OCR 容错观测：复核窗口在容忍 OCR 近似（忽略大小写的编辑距离≤1）下观察同一候选。
    /// 用于 DelayedRecheck：第一窗捕获候选，短延迟后的第二窗比对近似即确认，比对不上则重新开始计数。
    /// 注意：会话名识别是观测信息，不是可信指令，OCR 伪影绝不能触发任何自动化动作。
    /// </summary>
    public RegistrationDecision ObserveTolerant(string? cleanedName)
    {
        if (!IsValidName(cleanedName))
        {
            Reset();
            return new RegistrationDecision(RegistrationState.Ignored, null, 0);
        }

        var name = cleanedName!.Trim();
        // Both names are lower-cased first, and the result of
        // OcrDisplayNameMatcher.LevenshteinDistance must not exceed MaxRecheckEditDistance.
        var isFuzzyMatch = _candidate is not null
                           && OcrDisplayNameMatcher.LevenshteinDistance(
                               _candidate.ToLowerInvariant(), name.ToLowerInvariant()) <= MaxRecheckEditDistance;
        if (isFuzzyMatch)
        {
            _stableCount++;
            // The longer reading is kept and returned, so "Team A" then "Team AB" gives count 2,
            // Confirmed, and name "Team AB". This can differ from the name just passed in.
            if (name.Length > _candidate!.Length)
            {
                _candidate = name;
            }
        }
        else
        {
            _candidate = name;
            _stableCount = 1;
        }

        return _stableCount >= RequiredStableCount
            ? new RegistrationDecision(RegistrationState.Confirmed, _candidate, _stableCount)
            : new RegistrationDecision(RegistrationState.Pending, _candidate, _stableCount);
    }

    public RegistrationDecision Observe(string? cleanedName)
    {
        if (!IsValidName(cleanedName))
        {
            Reset();
            return new RegistrationDecision(RegistrationState.Ignored, null, 0);
        }

        var name = cleanedName!.Trim();
        // Any other valid name restarts the count at 1 rather than resetting, so alternating names
        // never confirm.
        if (string.Equals(_candidate, name, StringComparison.OrdinalIgnoreCase))
        {
            _stableCount++;
        }
        else
        {
            _candidate = name;
            _stableCount = 1;
        }

        return _stableCount >= RequiredStableCount
            ? new RegistrationDecision(RegistrationState.Confirmed, name, _stableCount)
            : new RegistrationDecision(RegistrationState.Pending, name, _stableCount);
    }

    /// <summary>
    /// 直接确认候选名（跳过双窗冷却）：用于用户手动录入或已匹配到本地映射的场景，
    /// 这类名字不是从一次 OCR 中"噪声碰出来"的，无需等审阅式校验。仍会做禁止名单/长度校验。
    /// </summary>
    public RegistrationDecision Confirm(string? cleanedName)
    {
        if (!IsValidName(cleanedName))
        {
            Reset();
            return new RegistrationDecision(RegistrationState.Ignored, null, 0);
        }

        var name = cleanedName!.Trim();
        _candidate = name;
        // A later matching Observe or ObserveTolerant therefore stays Confirmed, with count 3.
        _stableCount = RequiredStableCount;
        return new RegistrationDecision(RegistrationState.Confirmed, name, _stableCount);
    }

    public void Reset()
    {
        _candidate = null;
        _stableCount = 0;
    }
}
