/*
 * Finds the conversation title and message rectangles in a grayscale window capture by locating
 * the vertical divider between the left list pane and the chat pane. Locate derives title geometry
 * from window size and scale, asks FindDividerX for the divider, and places both rectangles to its
 * right. User-supplied settings override detected rectangles, and per-app defaults stand in when
 * no divider is found or a detected rectangle is too small. FindDividerX first looks for columns
 * whose neighbours are uniform but differ in gray level, then falls back to a gradient score.
 */
using System.Drawing;

namespace selvanex.App.Recognition;

/// <summary>
/// DividerX is null and UsedFallback is true exactly when no divider was found; the rectangles then
/// come from user settings or app defaults.
/// </summary>
public sealed record LocatedRegions(Rectangle Title, Rectangle Message, int? DividerX, bool UsedFallback);

/// <summary>
/// 根据实际截图定位会话标题与正文区域，避免固定百分比坐标受系统缩放/窗口大小影响。
/// 正文区与标题同列（不再含左侧会话列表）。
/// </summary>
public class AdaptiveRegionLocator
{
    /// <summary>
    /// Bounds of the divider search as fractions of image width; the max ratio applies only when
    /// the rightmost divider is preferred, otherwise FindDividerX uses 0.45.
    /// </summary>
    public const double DividerMinRatio = 0.15;
    public const double DividerMaxRatio = 0.65;
    /// <summary>
    /// Share of a column's sampled pixels that must lie within GrayTolerance of its most common
    /// gray level for the column to count as uniform.
    /// </summary>
    public const double UniformColumnRatio = 0.78;

    /// <summary>
    /// Gray levels on either side of a column's mode that still count as the same shade.
    /// </summary>
    private const int GrayTolerance = 2;
    /// <summary>
    /// Minimum gray difference between column modes, and the local gradient threshold in the
    /// fallback detector.
    /// </summary>
    private const int MinContrast = 3;
    /// <summary>
    /// Distance in pixels to the left and right columns being compared; also the margin kept from
    /// the image edges so x ± 3 stays inside the arrays.
    /// </summary>
    private const int NeighborOffset = 3;

    /// <summary>
    /// When true, the search widens to 0.65 of the width, the last candidate run wins, and later
    /// fallback columns may win within 1.5 of the best score.
    /// </summary>
    protected virtual bool PreferRightmostDivider => false;

    /// <summary>
    /// The base ignores scale: height / 55 clamped to 8..28, plus 20. For example, 1080 rows give
    /// 19 + 20 = 39.
    /// </summary>
    protected virtual int ComputeTitleTop(Size windowSize, double scale) =>
        Math.Clamp(windowSize.Height / 55, 8, 28) + 20;

    /// <summary>
    /// The smallest of height / 14, width / 20 + 1 and 45 × max(0.75, scale), clamped to 32..64.
    /// For example, 1920×1080 at scale 1 gives min(77, 97, 45) = 45.
    /// </summary>
    protected virtual int ComputeTitleHeight(Size windowSize, double scale) =>
        Math.Clamp(Math.Min(
            Math.Min(windowSize.Height / 14, windowSize.Width / 20 + 1),
            (int)Math.Round(45 * Math.Max(0.75, scale))), 32, 64);

    public LocatedRegions Locate(GrayImage window, string appId, double scale = 1.0,
        CaptureRegionSettings? userTitle = null, CaptureRegionSettings? userMessage = null)
    {
        ArgumentNullException.ThrowIfNull(window);

        Size size = new(window.Width, window.Height);
        // Defaults are computed up front because they serve both the no-divider path and the
        // too-small detection path.
        Rectangle defaultTitle = CaptureRegionSettings.DefaultTitle(appId).ToPixelRectangle(size);
        Rectangle defaultMessage = CaptureRegionSettings.DefaultMessage(appId).ToPixelRectangle(size);

        int titleTop = ComputeTitleTop(size, scale);
        int titleHeight = ComputeTitleHeight(size, scale);

        // titleTop is passed so the gradient fallback can sample the title band.
        int? dividerX = FindDividerX(window, PreferRightmostDivider, titleTop);
        if (dividerX is null)
        {
            return new LocatedRegions(
                userTitle?.ToPixelRectangle(size) ?? defaultTitle,
                userMessage?.ToPixelRectangle(size) ?? defaultMessage,
                null, true);
        }

        int divider = dividerX.Value;
        // The title starts 2 px right of the divider. Its width is the scaled 480 capped by the
        // room left minus 18, but at least 80: width 1920, divider 600 and scale 1 give min(1302,
        // 480) = 480.
        int titleX = divider + 2;
        int titleW = Math.Max(80, Math.Min(window.Width - divider - 18, Scale(480, scale)));
        // Intersecting with the image bounds clips overhangs and can leave an empty rectangle,
        // which the width check below rejects.
        Rectangle detectedTitle = Rectangle.Intersect(
            new Rectangle(titleX, titleTop, titleW, titleHeight),
            new Rectangle(Point.Empty, size));

        // The message starts 8 px below the title and keeps a scaled 110 px free at the bottom.
        // With titleTop 39, height 45, 1080 rows and scale 1, top = 92 and height = 1080 − 92 −
        // 110 = 878.
        int messageTop = titleTop + titleHeight + 8;
        Rectangle detectedMessage = Rectangle.Intersect(
            new Rectangle(
                divider + 8,
                messageTop,
                Math.Max(120, window.Width - divider - 16),
                Math.Max(100, window.Height - messageTop - Scale(110, scale))),
            new Rectangle(Point.Empty, size));

        // User settings win. Otherwise a detected title is kept only if wider than 20 px and a
        // message only if taller than 40 px.
        return new LocatedRegions(
            userTitle?.ToPixelRectangle(size) ?? (detectedTitle.Width > 20 ? detectedTitle : defaultTitle),
            userMessage?.ToPixelRectangle(size) ?? (detectedMessage.Height > 40 ? detectedMessage : defaultMessage),
            divider, false);
    }

    /// <summary>
    /// Images under 200 px in either dimension return null. Each column gets a histogram from every
    /// second row of the 8%–95% band, storing its mode and the share of samples near that mode;
    /// runs of divider-like columns are then collected.
    /// </summary>
    public static int? FindDividerX(GrayImage image, bool preferRightmost = false, int titleTop = 28)
    {
        int width = image.Width;
        int height = image.Height;
        if (width < 200 || height < 200) return null;

        // 更受限的搜索范围：只要在较窄区域内寻找，确保往左只微调而不会进入聊天或者左侧边缘
        double maxRatio = preferRightmost ? DividerMaxRatio : 0.45;
        // For example, width 1000 gives xMin 150 and xMax 450, or 650 when the rightmost divider
        // is preferred.
        int xMin = Math.Max(NeighborOffset, (int)(width * DividerMinRatio));
        int xMax = Math.Min(width - NeighborOffset - 1, (int)(width * maxRatio));

        // 扫描区垂直范围稍微收窄，避开上下边缘可能有的阴影
        int yMin = (int)(height * 0.08);
        int yMax = (int)(height * 0.95);
        // Denominator for uniformRatio; Max(1) keeps it from being zero.
        int sampleCount = Math.Max(1, (yMax - yMin) / 2);

        // Indexed by absolute x; only columns from xMin − 3 to xMax + 3 are filled.
        int[] mode = new int[width];
        double[] uniformRatio = new double[width];
        int[] histogram = new int[256];

        // The scan reaches NeighborOffset beyond the search range so IsDividerCandidate can read
        // the neighbours of edge columns.
        for (int x = Math.Max(0, xMin - NeighborOffset); x <= Math.Min(width - 1, xMax + NeighborOffset); x++)
        {
            Array.Clear(histogram);
            for (int y = yMin; y < yMax; y += 2)
            {
                byte v = image[x, y];
                histogram[v]++;
            }

            // The strict comparison makes ties resolve to the lowest gray value.
            int modeValue = 0;
            for (int v = 1; v < 256; v++)
            {
                if (histogram[v] > histogram[modeValue]) modeValue = v;
            }

            int similar = 0;
            // Similar samples are those within ±2 of the mode, clipped to 0..255.
            int from = Math.Max(0, modeValue - GrayTolerance);
            int to = Math.Min(255, modeValue + GrayTolerance);
            for (int v = from; v <= to; v++) similar += histogram[v];

            mode[x] = modeValue;
            uniformRatio[x] = (double)similar / sampleCount;
        }

        List<(int Start, int End)> candidates = [];
        int? runStart = null;
        // The extra step at xMax + 1 forces isCandidate false, closing any run still open at the
        // end.
        for (int x = xMin; x <= xMax + 1; x++)
        {
            bool isCandidate = x <= xMax && IsDividerCandidate(x, mode, uniformRatio);
            if (isCandidate && runStart is null)
            {
                runStart = x;
            }
            else if (!isCandidate && runStart is not null)
            {
                candidates.Add((runStart.Value, x - 1));
                runStart = null;
            }
        }

        if (candidates.Count > 0)
        {
            (int Start, int End) selected = preferRightmost ? candidates[^1] : candidates[0];
            // The run midpoint is returned; for example, run 300..304 gives 302.
            return (selected.Start + selected.End) / 2;
        }

        return FindGradientOrBorderDivider(image, xMin, xMax, titleTop, preferRightmost);
    }

    /// <summary>
    /// Scores each column by contrast between pixels 2 px to each side, in a body band sampled
    /// every 8 rows and a title band sampled every 6 rows. The peak is the larger of |left − right|
    /// and twice the smaller center-to-side difference, so a thin line differing from both equal
    /// sides still scores.
    /// </summary>
    private static int? FindGradientOrBorderDivider(GrayImage image, int xMin, int xMax, int titleTop, bool preferRightmost)
    {
        int height = image.Height;

        // The body band starts at least 40 px below the title top and at height / 8, and ends at
        // 3/4 height but at least 24 rows after its start.
        int yStart = Math.Max(titleTop + 40, height / 8);
        int yEnd = Math.Max(yStart + 24, height * 3 / 4);
        // The title band starts 4 px below titleTop, clamped to 8..height − 32, and spans height /
        // 16 (clamped to 24..48) without passing height − 8.
        int titleYStart = Math.Clamp(titleTop + 4, 8, height - 32);
        int titleYEnd = Math.Min(height - 8, titleYStart + Math.Clamp(height / 16, 24, 48));

        int bestX = -1;
        double best = -1;
        List<int> areaPeaks = new(64);

        for (int x = xMin; x <= xMax; x++)
        {
            areaPeaks.Clear();
            int imbalances = 0;
            int samples = 0;
            for (int y = yStart; y < yEnd; y += 8)
            {
                byte left = image[x - 2, y];
                byte center = image[x, y];
                byte right = image[x + 2, y];
                int symmetricGrad = Math.Abs(left - right);
                int localGrad = Math.Min(Math.Abs(center - left), Math.Abs(center - right));

                int peak = Math.Max(symmetricGrad, localGrad * 2);
                areaPeaks.Add(peak);

                // A sample counts as imbalanced if the side-to-side difference reaches 6 or the
                // local difference reaches MinContrast.
                if (symmetricGrad >= 6 || localGrad >= MinContrast)
                {
                    imbalances++;
                }
                samples++;
            }

            if (samples == 0) continue;

            double imbalanceRatio = (double)imbalances / samples;
            // Columns with imbalance in under 55% of body samples are skipped.
            if (imbalanceRatio < 0.55) continue;

            areaPeaks.Sort();
            // For even counts the upper of the two middle values is taken.
            int areaMedian = areaPeaks[areaPeaks.Count / 2];

            areaPeaks.Clear();
            for (int y = titleYStart; y < titleYEnd; y += 6)
            {
                byte left = image[x - 2, y];
                byte center = image[x, y];
                byte right = image[x + 2, y];
                int symmetricGrad = Math.Abs(left - right);
                int localGrad = Math.Min(Math.Abs(center - left), Math.Abs(center - right));
                areaPeaks.Add(Math.Max(symmetricGrad, localGrad * 2));
            }

            areaPeaks.Sort();
            int titleMedian = areaPeaks.Count > 0 ? areaPeaks[areaPeaks.Count / 2] : 0;

            // Columns weak in both bands are rejected.
            if (areaMedian < 6 && titleMedian < 5) continue;

            // Example: areaMedian 10, titleMedian 6 and ratio 0.8 give 7 + 1.8 + 8 = 16.8.
            double score = areaMedian * 0.7 + titleMedian * 0.3 + imbalanceRatio * 10.0;
            // Without preferRightmost, only a strictly higher score replaces bestX, so the
            // leftmost of equal scores is kept.
            bool betterRight = preferRightmost ? score >= best - 1.5 : score > best;
            if (!betterRight) continue;

            // The reference stays the best score seen, so a run of slowly weakening columns
            // cannot drift the choice far below it.
            best = Math.Max(best, score);
            bestX = x;
        }

        // bestX stays −1 when no column qualified.
        if (bestX < xMin) return null;
        return bestX;
    }

    /// <summary>
    /// The symmetric test matches a boundary between two uniform panes of different shade. The
    /// relative test matches a uniform thin line differing from both neighbours.
    /// </summary>
    private static bool IsDividerCandidate(int x, int[] mode, double[] uniform)
    {
        int left = x - NeighborOffset;
        int right = x + NeighborOffset;

        bool symmetric = uniform[left] >= UniformColumnRatio
                         && uniform[right] >= UniformColumnRatio
                         && Math.Abs(mode[left] - mode[right]) >= MinContrast;
        bool relative = uniform[x] >= UniformColumnRatio
                        && Math.Abs(mode[x] - mode[left]) >= MinContrast
                        && Math.Abs(mode[x] - mode[right]) >= MinContrast;
        return symmetric || relative;
    }

    /// <summary>
    /// The scale is floored at 0.5, so 0.3 acts as 0.5; Scale(480, 1.25) = 600.
    /// </summary>
    private static int Scale(int value, double scale) =>
        (int)Math.Round(value * Math.Max(0.5, scale));
}
