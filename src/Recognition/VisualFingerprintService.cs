/*
 * Turns a chat title image into a text fingerprint and finds which stored session binding it most
 * resembles. Capture crops the title to a maximum aspect ratio and cuts trailing blank background
 * before encoding, while CaptureLegacy encodes the whole image so older samples can still be
 * compared. Match scores every binding by its best stored sample and keeps the top two scores. It
 * marks a result reliable only when the best score is high enough and clearly ahead of the
 * runner-up.
 */
using System.Drawing;
using selvanex.App.Sessions;

namespace selvanex.App.Recognition;

/// <summary>
/// Result of a match: the top two bindings with their scores, and whether the best one may be acted
/// on.
/// </summary>
public sealed record FingerprintMatch(SessionBinding? Best, double BestScore, SessionBinding? Second, double SecondScore, bool IsReliable)
{
    /// <summary>
    /// Returned when no binding scored above zero.
    /// </summary>
    public static FingerprintMatch None { get; } = new(null, 0, null, 0, false);

    /// <summary>
    /// Distance between first and second place; with a best of 0.85 and a second of 0.80 this is
    /// 0.05.
    /// </summary>
    public double Gap => BestScore - SecondScore;
}

public sealed class VisualFingerprintService
{
    /// <summary>少于这个相似度的匹配只保留为候选线索，不再静默拿去做决策。</summary>
    public const double ReliableSimilarity = 0.78;

    /// <summary>最佳与次佳相似度至少相差这么多才算「明确」。</summary>
    public const double ReliableGap = 0.08;

    /// <summary>最后一列有字像素之后保留的背景宽度。</summary>
    public const int TrailingPadding = 12;

    /// <summary>给标题留的最大宽高比。</summary>
    public const double MaxWidthToHeightRatio = 5.5;

    /// <summary>与背景基色的亮度差达到它才算有字。</summary>
    private const int InkContrast = 28;

    /// <summary>切掉标题右缘没有字的背景后编码为指纹。</summary>
    public string Capture(Bitmap titleBitmap)
    { return Capture(GrayImage.FromBitmap(titleBitmap)); }

    /// <summary>同 <see cref="Capture(Bitmap)"/>。</summary>
    public string Capture(GrayImage title)
    { return TemplateFingerprintCodec.Encode(TrimTrailingBackground(title)); }

    /// <summary>不裁剪背景，按旧方式编码整幅标题，供旧样本比较。</summary>
    public string CaptureLegacy(GrayImage title)
    { return TemplateFingerprintCodec.Encode(title); }

    /// <summary>
    /// Uses the trimmed capture only, so no legacy score is considered.
    /// </summary>
    public FingerprintMatch Match(Bitmap titleBitmap, IReadOnlyList<SessionBinding> bindings)
    { return Match(Capture(titleBitmap), bindings); }

    /// <summary>把标题限制在最大宽高比内，并切掉右侧没有字的背景（保留少量冗余）；
    /// 无字时只按最大宽高比截取。</summary>
    public static GrayImage TrimTrailingBackground(GrayImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Images under 2 pixels in either dimension are returned unchanged, since there is nothing
        // to trim.
        if (image.Width < 2 || image.Height < 2) { return image; }

        // For an image 40 pixels high this is 220 columns, or the full width if the image is
        // narrower.
        var maxWidth = Math.Min(image.Width, Math.Max(2, (int)(image.Height * MaxWidthToHeightRatio)));
        var background = DominantGray(image);
        var right = -1;
        // Scans columns from right to left and stops at the first column with any pixel at least
        // InkContrast away from the dominant gray.
        for (var x = maxWidth - 1; x >= 0 && right < 0; x--)
        {
            for (var y = 0; y < image.Height; y++)
            {
                if (Math.Abs(image[x, y] - background) >= InkContrast) { right = x; break; }
            }
        }
        // With ink last seen at x = 100 and a cap of 220, the width becomes 113, which is the ink
        // plus 12 columns of padding.
        var trimmedWidth = right < 0
            ? maxWidth
            : Math.Min(maxWidth, right + 1 + TrailingPadding);
        // Keeps the width at least equal to the height, within the cap; ink ending at x = 5 in a
        // 40-pixel-high title gives 18, which is raised to 40.
        trimmedWidth = Math.Max(trimmedWidth, Math.Min(maxWidth, image.Height));
        // Returns the same instance when nothing needs cutting.
        return trimmedWidth < image.Width ? CropLeft(image, trimmedWidth) : image;
    }

    private static GrayImage CropLeft(GrayImage image, int width)
    {
        var pixels = new byte[width * image.Height];
        for (var y = 0; y < image.Height; y++)
        {
            // Pixels are stored row by row with a stride of Width, so each row keeps only its
            // first width bytes.
            Array.Copy(image.Pixels, y * image.Width, pixels, y * width, width);
        }
        return new GrayImage(width, image.Height, pixels);
    }

    /// <summary>
    /// Finds the most common gray value, which is taken as the background; a tie goes to the darker
    /// value because the comparison is strict.
    /// </summary>
    private static int DominantGray(GrayImage image)
    {
        var histogram = new int[256];
        foreach (var pixel in image.Pixels) { histogram[pixel]++; }
        var dominant = 0;
        for (var value = 1; value < 256; value++)
        {
            if (histogram[value] > histogram[dominant]) { dominant = value; }
        }
        return dominant;
    }

    public FingerprintMatch Match(string signature, IReadOnlyList<SessionBinding> bindings)
    { return Match(signature, null, bindings); }

    /// <summary>同时给出新旧两版特征时，每条记录取二者得分的较大值。</summary>
    public FingerprintMatch Match(string signature, string? legacySignature, IReadOnlyList<SessionBinding> bindings)
    {
        SessionBinding? best = null, second = null;
        double bestScore = 0, secondScore = 0;

        foreach (var binding in bindings)
        {
            // A null score means the binding has no sample comparable to this signature.
            var score = ScoreBinding(signature, binding);
            var legacyScore = legacySignature is null ? null : ScoreBinding(legacySignature, binding);
            // The legacy score replaces the new one only when it is higher, or when the new
            // signature could not be compared.
            if (legacyScore.HasValue && (score is null || legacyScore > score)) { score = legacyScore; }
            if (score is null) { continue; }

            // Starting from 0 means a binding scoring 0 or less never becomes best, and an equal
            // score to the current best only competes for second place.
            if (score > bestScore)
            {
                second = best;
                secondScore = bestScore;
                best = binding;
                bestScore = score.Value;
            }
            else if (score > secondScore)
            {
                second = binding;
                secondScore = score.Value;
            }
        }

        if (best is null) { return FingerprintMatch.None; }

        // A best of 0.85 with a second of 0.80 is not reliable, because the gap of 0.05 is below
        // 0.08.
        var reliable = bestScore >= ReliableSimilarity && bestScore - secondScore >= ReliableGap;
        return new FingerprintMatch(best, bestScore, second, secondScore, reliable);
    }

    /// <summary>一个记录可绑定多个指纹样本；取与当前标题最相似的那个样本的得分。</summary>
    public static double? ScoreBinding(string signature, SessionBinding binding)
    {
        double? best = null;
        foreach (var sample in TemplateFingerprintCodec.SplitSamples(binding.VisualFingerprint))
        {
            var score = TemplateFingerprintCodec.TryCompare(signature, sample);
            // Because && binds tighter than ||, the first comparable score is taken, and after
            // that only a strictly higher one; a null score never compares greater.
            if (score is not null && best is null || score > best) { best = score; }
        }
        return best;
    }
}
