using selvanex.App.Sessions;

namespace selvanex.App.Recognition;

/// <summary>
/// <see cref="OcrDisplayNameMatcher.Match"/> 的结果：清理后的文字、最佳与次佳绑定及其得分；
/// IsReliable 表示最佳得分过了容差且与次佳拉开了足够差距。
/// </summary>
public sealed record OcrNameMatch(
    string CleanedText,
    SessionBinding? Best,
    double BestScore,
    SessionBinding? Runner,
    double RunnerScore,
    bool IsReliable)
{
    /// <summary>最佳领先次佳的分差。</summary>
    public double Gap => BestScore - RunnerScore;

    /// <summary>没有候选时的结果，仍带着清理后的文字。</summary>
    public static OcrNameMatch Empty(string cleanedText) => new(cleanedText, null, 0, null, 0, false);
}
