/*
 * Combines a title-fingerprint match and an OCR name match into one BindingEvidence that carries a
 * binding, a strength flag and a reason. Evaluate checks the cases in a fixed order and returns on
 * the first that applies. First, both reliable and agreeing. Then both reliable with OCR
 * overriding, or a conflict. Then only one side reliable. Then both unreliable but agreeing with
 * enough score. Then an ambiguous OCR reading. Otherwise it returns no evidence.
 */
using System;
using selvanex.App.Localization;

namespace selvanex.App.Recognition;

/// <summary>
/// 强绑定证据：指纹与 OCR 必须指向同一角色，或 OCR 证据显著占优。
/// </summary>
public sealed record BindingEvidence(Sessions.SessionBinding? Binding, bool IsStrong, string Reason)
{
    public static BindingEvidence None(string reason) => new(null, false, reason);
}

/// <summary>
/// 指纹与 OCR 的组合证据策略。
/// </summary>
public static class StrongBindingEvidencePolicy
{
    /// <summary>
    /// 当 OCR 比最佳指纹高这个分数时，OCR 名称可以覆盖较模糊的不同指纹结果。
    /// </summary>
    public const double TextOverridesFingerprintScore = 0.88d;

    public static BindingEvidence Evaluate(FingerprintMatch? fingerprint, OcrNameMatch? ocr)
    {
        // A side counts as reliable only when it is flagged reliable and also has a Best
        // candidate. This is what lets the later null-forgiving dereferences go through.
        var fingerprintReliable = fingerprint is { IsReliable: true, Best: not null };
        var ocrReliable = ocr is { IsReliable: true, Best: not null };

        if (fingerprintReliable && ocrReliable)
        {
            // Role ids are compared case-insensitively.
            if (string.Equals(fingerprint!.Best!.Id, ocr!.Best!.Id, StringComparison.OrdinalIgnoreCase))
            {
                return new BindingEvidence(fingerprint.Best, true, UiText.Format("CsFmt_0692b933d59d", "指纹 + OCR"));
            }

            // The override depends only on the OCR BestScore reaching 0.88. For example, 0.90
            // binds to the OCR role, while 0.85 falls through to the conflict result.
            if (ocr!.BestScore >= TextOverridesFingerprintScore)
            {
                return new BindingEvidence(
                    ocr.Best,
                    true,
                    UiText.Format("CsFmt_0692b933d59d", $"OCR 名称（覆盖冲突指纹 {fingerprint!.Best!.DisplayName}）"));
            }

            return BindingEvidence.None($"指纹（{fingerprint!.Best!.DisplayName}）与 OCR（{ocr!.Best!.DisplayName}）结论冲突");
        }

        if (fingerprintReliable)
        {
            return new BindingEvidence(fingerprint!.Best, true, UiText.Format("CsFmt_0692b933d59d", "标题指纹"));
        }

        if (ocrReliable)
        {
            return new BindingEvidence(ocr!.Best, true, UiText.Format("CsFmt_0692b933d59d", "OCR 名称"));
        }

        // This is reached only when neither side is reliable. Agreement on the same id still
        // counts as strong if the fingerprint scores at least 0.72 and OCR at least 0.5 (for
        // example 0.75 and 0.6).
        if (fingerprint?.Best is not null && ocr?.Best is not null)
        {
            if (string.Equals(fingerprint.Best.Id, ocr.Best.Id, StringComparison.OrdinalIgnoreCase)
                && fingerprint.BestScore >= 0.72d && ocr.BestScore >= 0.5d)
            {
                return new BindingEvidence(fingerprint.Best, true, UiText.Format("CsFmt_0692b933d59d", "指纹 + OCR 联合"));
            }
        }

        // An OCR best whose lead over the runner-up (Gap) is under 0.08, with a positive score, is
        // reported as ambiguous and produces no binding.
        if (ocr?.Best is not null && ocr.Gap < 0.08d && ocr.BestScore > 0)
        {
            return BindingEvidence.None(UiText.Format("CsFmt_3b978a09d7ce", ocr.CleanedText, ocr.Best.DisplayName));
        }

        return BindingEvidence.None("没有足够的绑定证据");
    }
}
