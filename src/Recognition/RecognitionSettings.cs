namespace selvanex.App.Recognition;

/// <summary>
/// 每个应用的识别调优设置：<see cref="OcrDisplayNameMatcher.Match"/> 的两个阈值。
/// 以 JSON 存在 <see cref="SqliteRecognitionSettingsStore"/> 中，读出后经 <see cref="Normalize"/> 收口。
/// </summary>
public sealed record RecognitionSettings
{
    /// <summary>默认值（设计取值：0.8 的相似度容差，0.08 的歧义分差与 StrongBindingEvidencePolicy 的歧义判定一致）。</summary>
    public static RecognitionSettings Default { get; } = new();

    /// <summary>OCR 名称的最佳得分至少要达到的相似度（0.3~0.99）。</summary>
    public double Tolerance { get; init; } = 0.8;

    /// <summary>最佳与次佳得分之间至少要有的分差（0~1）。</summary>
    public double SeparationThreshold { get; init; } = 0.08;

    /// <summary>返回修正后的副本：容差夹到允许范围，分差夹到 0~1，NaN/无穷的分差回到默认值。</summary>
    public RecognitionSettings Normalize() => this with
    {
        Tolerance = CaptureRegionLimits.ClampTolerance(Tolerance),
        SeparationThreshold = double.IsFinite(SeparationThreshold)
            ? Math.Clamp(SeparationThreshold, 0, 1)
            : Default.SeparationThreshold,
    };
}
