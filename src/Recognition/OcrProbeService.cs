/*
 * Runs the Windows built-in OCR engine on title and chat screenshots and returns normalized text
 * lines with boxes in source-image pixels. Recognize scales the bitmap up, and for titles also
 * pads it and stretches its contrast. It converts the result to a SoftwareBitmap through an
 * in-memory PNG, runs the engine synchronously, joins each line's words by their spacing and
 * cleans the text with OcrTextNormalizer. ProbeTitle then merges the fragments that lie in one
 * horizontal band. FallbackOcrProbeService chains two probes and uses the second when the first
 * fails or, for titles, reads blank text.
 */
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.RegularExpressions;
using selvanex.App.Infrastructure;

namespace selvanex.App.Recognition;

public sealed record OcrTitleResult(
    bool Ok,
    string Text,
    IReadOnlyList<string> Lines,
    string Engine,
    string? Error,
    double Confidence = OcrTitleResult.UnknownConfidence)
{
    /// <summary>
    /// Sentinel for a result with no confidence; HasConfidence treats any negative value as
    /// unknown.
    /// </summary>
    public const double UnknownConfidence = -1;

    public bool HasConfidence => Confidence >= 0;

    /// <summary>
    /// Failure results carry empty text, no lines and the unknown confidence.
    /// </summary>
    public static OcrTitleResult Failure(string engine, string error) =>
        new(false, string.Empty, Array.Empty<string>(), engine, error);
}

public sealed record OcrChatResult(
    bool Ok,
    IReadOnlyList<OcrLine> Lines,
    string Engine,
    string? Error)
{
    public static OcrChatResult Failure(string engine, string error) =>
        new(false, Array.Empty<OcrLine>(), engine, error);
}

public static partial class OcrTextNormalizer
{
    /// <summary>
    /// Drops whitespace after a CJK, fullwidth or parenthesis character when CJK, fullwidth, ASCII
    /// alphanumerics or parentheses follow, e.g. "微信 群" becomes "微信群". It also drops whitespace
    /// after an ASCII alphanumeric or parenthesis when CJK, fullwidth, digits or parentheses
    /// follow. Two Latin words such as "ab cd" keep their space, but "abc 123" becomes "abc123".
    /// </summary>
    [GeneratedRegex(@"(?<=[\u2E80-\u9FFF\uFF00-\uFFEF\(\)\（\）])\s+(?=[\u2E80-\u9FFF\uFF00-\uFFEF0-9A-Za-z\(\)\（\）])|(?<=[0-9A-Za-z\(\)\（\）])\s+(?=[\u2E80-\u9FFF\uFF00-\uFFEF0-9\(\)\（\）])")]
    private static partial Regex CjkOrAlnumSpace();

    /// <summary>
    /// Removes whitespace on both sides of a connector character and keeps the character, so "a -
    /// b" becomes "a-b".
    /// </summary>
    [GeneratedRegex(@"\s*([\-·•—_~])\s*")]
    private static partial Regex ConnectorAroundSpace();

    /// <summary>
    /// A middle dot or bullet between ASCII letters or digits becomes a hyphen, e.g. "A·B" becomes
    /// "A-B"; it runs after the connector pass, so spaces around the dot are already gone.
    /// </summary>
    [GeneratedRegex(@"(?<=[A-Za-z0-9])[·•](?=[A-Za-z0-9])")]
    private static partial Regex AlnumMiddleDotToHyphen();

    /// <summary>
    /// \b on both sides means each letter must be a whole one-letter word, so "O C R" becomes "OCR"
    /// while "OC R" is left unchanged.
    /// </summary>
    [GeneratedRegex(@"(?<=\b[A-Za-z])\s+(?=[A-Za-z]\b)")]
    private static partial Regex SingleLetterSplitSpace();

    public static string Normalize(string? text)
    {
        // Null, empty and whitespace-only input all normalize to an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Collapses runs of tabs, form feeds, vertical tabs and spaces into one space; line breaks
        // are not in the class and survive.
        var normalized = Regex.Replace(text.Trim(), @"[\t\f\v ]+", " ");
        // 只去掉两段空格之间“都只有一个字母”的情况，避免把单词里刻意留下的空格一起删掉。
        normalized = SingleLetterSplitSpace().Replace(normalized, string.Empty);
        normalized = SingleLetterSplitSpace().Replace(normalized, string.Empty);
        normalized = ConnectorAroundSpace().Replace(normalized, "$1");
        normalized = AlnumMiddleDotToHyphen().Replace(normalized, "-");
        // Runs last, so it also removes the joining spaces that MergeTitleLines inserts between
        // CJK fragments.
        normalized = CjkOrAlnumSpace().Replace(normalized, string.Empty);

        return normalized;
    }
}

/// <summary>Windows 系统自带 OCR。无需下载模型，支持中文。</summary>
public sealed class LocalOcrProbeService : IOcrProbeService
{
    private const string EngineName = "windows-ocr";
    /// <summary>
    /// Chat and title images shorter than these heights are upscaled before recognition.
    /// </summary>
    private const int MinChatInputHeight = 56;
    private const int MinTitleInputHeight = 96;
    /// <summary>
    /// Border added on every side of title images, filled with the sampled background colour.
    /// </summary>
    private const int TitlePaddingPx = 16;

    private readonly object _engineLock = new();
    private global::Windows.Media.Ocr.OcrEngine? _engine;
    /// <summary>
    /// Set before the first creation attempt, so a null engine is cached and creation is never
    /// retried.
    /// </summary>
    private bool _engineInitialized;

    public string Name => EngineName;

    public OcrTitleResult ProbeTitle(System.Drawing.Bitmap titleBitmap)
    {
        var result = Recognize(titleBitmap, isTitle: true);
        if (!result.Ok)
        {
            return OcrTitleResult.Failure(EngineName, result.Error ?? "识别失败");
        }

        // Lines keeps every non-empty line in engine order, while Text is the band merge; no
        // confidence is passed, so it stays unknown.
        var lines = result.Lines
            .Select(l => l.Text)
            .Where(t => t.Length > 0)
            .ToList();
        var merged = MergeTitleLines(result.Lines);
        return new OcrTitleResult(true, merged, lines, EngineName, null);
    }

    public OcrChatResult ProbeChat(System.Drawing.Bitmap chatBitmap)
    {
        return Recognize(chatBitmap, isTitle: false);
    }

    /// <summary>
    /// 选出最像标题的锚点行，把跟锚点同一水平带的行按从左到右拼起来，
    /// 能把分裂的标题碎片重新接回来；带外的条目被排除。
    /// </summary>
    public static string MergeTitleLines(IReadOnlyList<OcrLine> lines)
    {
        if (lines.Count == 0) return string.Empty;
        if (lines.Count == 1) return lines[0].Text;

        // Scores favour tall, high and reasonably wide lines. Line A (height 20, top 10, width
        // 200) scores 40 - 5 + 32 = 67; line B (height 14, top 4, width 80) scores 28 - 2 + 16 =
        // 42. A becomes the anchor, and ties keep input order.
        var anchor = lines
            .OrderByDescending(l => l.Box.Height * 2 - l.Box.Top * 0.5 + Math.Min(l.Box.Width, 160) * 0.2)
            .First();
        var anchorCenterY = anchor.Box.Top + anchor.Box.Height / 2.0;
        // An anchor 20 px high gives a tolerance of 15, so lines whose vertical centre is within
        // 15 px of the anchor's join the strip. Lines with an empty box join only if they are the
        // anchor.
        var rowTolerance = Math.Max(12, anchor.Box.Height * 0.75);
        var strip = lines
            .Where(l => l.Box.IsEmpty
                ? ReferenceEquals(l, anchor)
                : Math.Abs(l.Box.Top + l.Box.Height / 2.0 - anchorCenterY) <= rowTolerance)
            .OrderBy(l => l.Box.Left)
            .Select(l => l.Text.Trim())
            .Where(t => t.Length > 0)
            .ToList();

        // Reached when every in-band text is blank; the anchor's text is then returned without
        // normalization.
        if (strip.Count <= 0) return anchor.Text;

        // Fragments are joined with a space; the normalizer drops it again next to CJK text.
        return OcrTextNormalizer.Normalize(string.Join(" ", strip));
    }

    private OcrChatResult Recognize(System.Drawing.Bitmap bitmap, bool isTitle)
    {
        try
        {
            var engine = GetEngine();
            if (engine is null)
            {
                return OcrChatResult.Failure(EngineName, "系统未安装可用的 OCR 语言包。");
            }

            var targetHeight = isTitle ? MinTitleInputHeight : MinChatInputHeight;
            // A 40 px chat image gives ceil(56/40) = 2; a 30 px title gives ceil(96/30) = 4,
            // clamped to 3. Images already tall enough are doubled for titles and left at 1 for
            // chat.
            var factor = bitmap.Height < targetHeight ? Math.Clamp(Math.Ceiling((double)targetHeight / bitmap.Height), 2, 3) : isTitle ? 2 : 1;
            var padding = isTitle ? TitlePaddingPx : 0;
            using var prepared = PrepareBitmap(bitmap, (int)factor, padding, isTitle);
            // The size limit is checked after scaling and padding, so an image can exceed it only
            // because of the upscale.
            if (prepared.Width > global::Windows.Media.Ocr.OcrEngine.MaxImageDimension ||
                prepared.Height > global::Windows.Media.Ocr.OcrEngine.MaxImageDimension)
            {
                return OcrChatResult.Failure(EngineName, "图片尺寸超出 OCR 引擎限制。");
            }

            using var softwareBitmap = ToSoftwareBitmap(prepared);
            // Blocks the calling thread until the asynchronous recognition completes.
            var result = engine.RecognizeAsync(softwareBitmap).AsTask().GetAwaiter().GetResult();

            var lines = new List<OcrLine>();
            foreach (var line in result.Lines)
            {
                // Lines that are empty after joining and normalization are dropped.
                var normalized = OcrTextNormalizer.Normalize(JoinWordsByGeometry(line));
                if (normalized.Length == 0)
                {
                    continue;
                }

                // WinRT OCR 没有给出置信度，这里给一个近似值便于调试输出。
                lines.Add(new OcrLine(normalized, 0.9, ToBox(line, factor, padding)));
            }

            return new OcrChatResult(true, lines, EngineName, null);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException or IOException or TypeInitializationException or PlatformNotSupportedException)
        {
            WindowDiagnosticLogger.Instance.Warn($"Windows OCR 识别失败：{ex.Message}");
            return OcrChatResult.Failure(EngineName, ex.Message);
        }
    }

    /// <summary>
    /// 按单词框拼接一行文本：两个相邻的纯字母数字单词之间气隙较大时补一个空格，
    /// 其余单词直接相连。
    /// </summary>
    private static string JoinWordsByGeometry(global::Windows.Media.Ocr.OcrLine line)
    {
        if (line.Words == null || line.Words.Count == 0)
        {
            // Without word boxes the engine's own line text is used as is.
            return line.Text ?? string.Empty;
        }

        var sb = new System.Text.StringBuilder();
        global::Windows.Media.Ocr.OcrWord? prev = null;
        foreach (var w in line.Words)
        {
            var text = w.Text?.Trim() ?? string.Empty;
            if (text.Length == 0) continue;
            if (prev is not null)
            {
                // With a previous right edge at 100, a next left edge at 110 and a height of 20,
                // the threshold is 7.6 and the gap of 10 adds a space. Non-ASCII words are always
                // joined directly.
                var gap = w.BoundingRect.Left - prev.BoundingRect.Right;
                var unit = Math.Max(1, Math.Max(prev.BoundingRect.Height, w.BoundingRect.Height));
                var asciiGap = IsAsciiWord(prev.Text) && IsAsciiWord(text) && gap > unit * 0.38;
                if (asciiGap) sb.Append(' ');
            }
            sb.Append(text);
            prev = w;
        }

        return sb.ToString();
    }

    /// <summary>
    /// True only for non-blank strings made purely of ASCII letters and digits; punctuation or
    /// accented letters make it false.
    /// </summary>
    private static bool IsAsciiWord(string s) =>
        !string.IsNullOrWhiteSpace(s) && s.All(c => (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9'));

    private global::Windows.Media.Ocr.OcrEngine? GetEngine()
    {
        lock (_engineLock)
        {
            if (_engineInitialized)
            {
                return _engine;
            }

            _engineInitialized = true;
            // Simplified Chinese tags are tried in order, then the user profile languages.
            var preferred = new[] { "zh-Hans-CN", "zh-CN", "zh-Hans" };
            foreach (var tag in preferred)
            {
                var language = new global::Windows.Globalization.Language(tag);
                if (!global::Windows.Media.Ocr.OcrEngine.IsLanguageSupported(language))
                {
                    continue;
                }
                _engine = global::Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(language);
                if (_engine is not null)
                {
                    break;
                }
            }

            _engine ??= global::Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            return _engine;
        }
    }

    private static System.Drawing.Bitmap PrepareBitmap(System.Drawing.Bitmap source, int factor, int paddingPx, bool enhanceContrast)
    {
        // Factors below 1 are raised to 1, so the image is never shrunk.
        factor = Math.Max(1, factor);
        var width = source.Width * factor;
        var height = source.Height * factor;
        var paddedWidth = width + paddingPx * 2;
        var paddedHeight = height + paddingPx * 2;
        // Filling the padding with the corner colour keeps the border from adding an artificial
        // edge around the text.
        var background = SampleBackgroundColor(source);
        var scaled = new System.Drawing.Bitmap(paddedWidth, paddedHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(scaled))
        {
            g.Clear(background);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(source, paddingPx, paddingPx, width, height);
        }

        if (enhanceContrast)
        {
            EnhanceTextContrastInPlace(scaled);
        }

        return scaled;
    }

    private static System.Drawing.Color SampleBackgroundColor(System.Drawing.Bitmap source)
    {
        // Images smaller than 2x2 get a white background instead of corner sampling.
        if (source.Width < 2 || source.Height < 2)
        {
            return System.Drawing.Color.White;
        }

        var samples = new[]
        {
            source.GetPixel(0, 0),
            source.GetPixel(source.Width - 1, 0),
            source.GetPixel(0, source.Height - 1),
            source.GetPixel(source.Width - 1, source.Height - 1)
        };

        // Integer average of the four corner pixels per channel; alpha is forced to opaque.
        var r = samples.Sum(static c => c.R) / samples.Length;
        var g = samples.Sum(static c => c.G) / samples.Length;
        var b = samples.Sum(static c => c.B) / samples.Length;
        return System.Drawing.Color.FromArgb(255, r, g, b);
    }

    /// <summary>
    /// 转为灰度并拉伸对比度：亮度不低于 238 的背景映射为白、不高于 85 的墨水映射为黑、其余线性拉伸。
    /// </summary>
    private static void EnhanceTextContrastInPlace(System.Drawing.Bitmap bitmap)
    {
        var rect = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var bits = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Stride can be negative for bottom-up bitmaps, so its absolute value sizes the copy
            // buffer. Format32bppArgb stores each pixel as four bytes in B, G, R, A order.
            var byteCount = Math.Abs(bits.Stride) * bitmap.Height;
            var buffer = new byte[byteCount];
            Marshal.Copy(bits.Scan0, buffer, 0, byteCount);

            for (var i = 0; i + 3 < byteCount; i += 4)
            {
                var b = buffer[i];
                var g = buffer[i + 1];
                var r = buffer[i + 2];
                // The weights sum to 256, so the shift by 8 gives a weighted luma from 0 to 255.
                var luma = (r * 77 + g * 150 + b * 29) >> 8;

                byte mapped;
                if (luma >= 238)
                {
                    mapped = 255; // 保留浅色背景与抗锯齿浅边缘
                }
                else if (luma <= 85)
                {
                    mapped = 0; // 纯黑用于墨水
                }
                else
                {
                    // Luma 160 maps to (160 - 85) * 255 / 153 = 125; the band 86 to 237 spans 1 to
                    // 253.
                    mapped = (byte)Math.Clamp((luma - 85) * 255 / 153, 0, 255);
                }

                buffer[i] = mapped;
                buffer[i + 1] = mapped;
                buffer[i + 2] = mapped;
                buffer[i + 3] = 255;
            }

            Marshal.Copy(buffer, 0, bits.Scan0, byteCount);
        }
        finally
        {
            bitmap.UnlockBits(bits);
        }
    }

    /// <summary>
    /// WinRT 解码端只接受 IRandomAccessStream，因此先把位图存成 PNG 内存流，再解码为 SoftwareBitmap。
    /// </summary>
    private static global::Windows.Graphics.Imaging.SoftwareBitmap ToSoftwareBitmap(System.Drawing.Bitmap bitmap)
    {
        using var pngSource = new MemoryStream();
        bitmap.Save(pngSource, System.Drawing.Imaging.ImageFormat.Png);
        // The stream is rewound so the decoder reads the PNG from its start.
        pngSource.Position = 0;
        using var random = pngSource.AsRandomAccessStream();
        var decoder = global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(random).AsTask().GetAwaiter().GetResult();
        return decoder.GetSoftwareBitmapAsync(
            global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied)
            .AsTask().GetAwaiter().GetResult();
    }

    private static System.Drawing.Rectangle ToBox(global::Windows.Media.Ocr.OcrLine line, double scale, int pad = 0)
    {
        // The box is the union of all word rectangles, in the coordinates of the scaled and padded
        // image.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = 0, maxY = 0;
        foreach (var word in line.Words)
        {
            var r = word.BoundingRect;
            minX = Math.Min(minX, r.Left);
            minY = Math.Min(minY, r.Top);
            maxX = Math.Max(maxX, r.Right);
            maxY = Math.Max(maxY, r.Bottom);
        }

        if (minX == double.MaxValue)
        {
            // An empty box marks a line without words; MergeTitleLines admits such a line only as
            // the anchor.
            return System.Drawing.Rectangle.Empty;
        }

        // Padding is subtracted before dividing by the scale: with pad 16 and scale 2, x = 40 maps
        // to 12. Edges are floored on the left and top and ceiled on the right and bottom, clamped
        // at 0, and at least 1 px in size.
        var left = Math.Max(0, (int)((minX - pad) / scale));
        var top = Math.Max(0, (int)((minY - pad) / scale));
        var right = Math.Max(left + 1, (int)Math.Ceiling((maxX - pad) / scale));
        var bottom = Math.Max(top + 1, (int)Math.Ceiling((maxY - pad) / scale));
        return System.Drawing.Rectangle.FromLTRB(left, top, right, bottom);
    }
}

/// <summary>主 OCR 不可用或结果为空时切换到副 OCR。</summary>
public sealed class FallbackOcrProbeService : IOcrProbeService
{
    private readonly IOcrProbeService _primary;
    private readonly IOcrProbeService _fallback;

    public FallbackOcrProbeService(IOcrProbeService primary, IOcrProbeService fallback)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
    }

    /// <summary>
    /// Reports both engine names, primary first.
    /// </summary>
    public string Name => $"{_primary.Name}→{_fallback.Name}";

    public OcrTitleResult ProbeTitle(System.Drawing.Bitmap titleBitmap)
    {
        var primary = _primary.ProbeTitle(titleBitmap);
        if (primary.Ok && !string.IsNullOrWhiteSpace(primary.Text))
        {
            return primary;
        }

        var fallback = _fallback.ProbeTitle(titleBitmap);
        // If the fallback also fails, a successful but blank primary result is preferred;
        // otherwise the fallback's result is returned.
        return fallback.Ok || !primary.Ok ? fallback : primary;
    }

    public OcrChatResult ProbeChat(System.Drawing.Bitmap chatBitmap)
    {
        var primary = _primary.ProbeChat(chatBitmap);
        // A successful primary result is kept even when it holds no lines; if both fail, the
        // primary's error is returned.
        if (primary.Ok)
        {
            return primary;
        }

        var fallback = _fallback.ProbeChat(chatBitmap);
        return fallback.Ok ? fallback : primary;
    }
}
