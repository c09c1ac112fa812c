/*
 * Decides whether an OCR name match should adopt its best binding: either the cleaned text equals
 * the name after normalization, or the fuzzy score is high and well separated.
 */
namespace selvanex.App.Recognition;

public static class AmbiguousBindingResolver
{
    public const double AdoptScore = 0.88;
    public const double MinGapForFuzzyAdopt = 0.02;

    public static bool ShouldAdopt(OcrNameMatch? match)
    {
        if (match?.Best is null || string.IsNullOrWhiteSpace(match.CleanedText)) return false;
        if (string.Equals(
                OcrTextNormalizer.Normalize(match.CleanedText),
                OcrTextNormalizer.Normalize(match.Best.DisplayName),
                StringComparison.OrdinalIgnoreCase))
            return true;
        // Both thresholds must hold; a score of 0.90 with a gap of 0.01 is rejected.
        return match.BestScore >= AdoptScore && match.Gap >= MinGapForFuzzyAdopt;
    }
}
