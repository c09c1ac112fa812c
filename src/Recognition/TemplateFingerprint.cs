/*
 * Turns a title image into a text signature and compares two signatures for similarity. It also
 * manages a ';'-joined list of up to five samples per role. Encode builds an 8x8 average hash and
 * a 48x12 Otsu foreground mask and writes both as hex segments. TryParse reads either segment
 * back. TryCompare uses the masks when both sides have one, and otherwise falls back to the
 * Hamming distance between the hashes. AppendSample removes a duplicate, appends the new sample
 * and keeps the newest five.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;

namespace selvanex.App.Recognition;

/// <summary>
/// 解析后的指纹：新指纹带 <see cref="TemplateMask"/>，旧指纹只有 <see cref="LegacyHash"/>。
/// </summary>
public sealed record ParsedFingerprint(ulong? LegacyHash, bool[]? TemplateMask);

/// <summary>
/// 标题模板指纹编解码。
///
/// 设计说明：
/// - 编码：`legacy:` 段为 8x8 平均哈希（十六进制），`template:48x12:` 段为
///   Otsu 二值化后的 48x12 前景掩膜（十六进制），两段以 `|` 分隔。
/// - 比较：两侧都有模板掩膜时按左右 ±1 列容差双向匹配；否则退回平均哈希的汉明距离。
/// - 一个角色最多保留 <see cref="MaxSamples"/> 个样本，以 `;` 分隔；只有平均哈希的样本算旧格式。
/// </summary>
public static class TemplateFingerprintCodec
{
    public const int TemplateWidth = 48;
    public const int TemplateHeight = 12;
    public const int LegacySize = 8;
    public const char SampleSeparator = ';';
    public const int MaxSamples = 5;
    /// <summary>
    /// 48 x 12 = 576 mask pixels, which is 144 hex digits at four pixels per digit.
    /// </summary>
    private const int TemplatePixels = TemplateWidth * TemplateHeight;

    private const string LegacyPrefix = "legacy:";
    private const string TemplatePrefix = "template:48x12:";

    public static string Encode(Bitmap titleBitmap)
    {
        return Encode(GrayImage.FromBitmap(titleBitmap));
    }

    /// <summary>
    /// 编码入口：参数是已规范化的 <see cref="GrayImage"/>，编码端只处理像素。
    /// 结果同时包含平均哈希与模板掩膜两段。
    /// </summary>
    public static string Encode(GrayImage image)
    {
        ArgumentNullException.ThrowIfNull(image);

        var legacy = ComputeAverageHash(image);
        var mask = ComputeTemplateMask(image);
        // The result is "legacy:" followed by 16 uppercase hex digits, then "|template:48x12:"
        // followed by 144 hex digits.
        return $"{LegacyPrefix}{legacy:X16}|{TemplatePrefix}{MaskToHex(mask)}";
    }

    public static ulong ComputeAverageHash(GrayImage image)
    {
        var small = image.Resize(LegacySize, LegacySize);
        // The mean over the 64 resized pixels is the cut-off. A pixel at or above it sets bit i,
        // where i is its row-major index, so bit 0 is the top-left pixel.
        var mean = (double)small.Pixels.Sum(p => (int)p) / small.Pixels.Length;

        ulong hash = 0;
        for (var i = 0; i < small.Pixels.Length; i++)
        {
            if (small.Pixels[i] >= mean)
            {
                hash |= 1UL << i;
            }
        }

        return hash;
    }

    /// <summary>
    /// 模板掩膜：缩放到固定尺寸后按「最小暗簇还是最小亮簇」统一定义方向。
    /// </summary>
    public static bool[] ComputeTemplateMask(GrayImage image)
    {
        var small = image.Resize(TemplateWidth, TemplateHeight);
        var threshold = OtsuThreshold(small.Pixels);
        // A pixel is bright when it is strictly above the Otsu threshold.
        var bright = small.Pixels.Select(p => p > threshold).ToArray();
        var brightCount = bright.Count(b => b);
        // The minority side is taken as the foreground, so dark text on a light bar and light text
        // on a dark bar give the same mask. For example, 100 bright pixels out of 576 makes bright
        // the foreground. With an exact 288/288 split the dark pixels win.
        var foregroundIsBright = brightCount < bright.Length - brightCount;
        return bright.Select(b => b == foregroundIsBright).ToArray();
    }

    /// <summary>
    /// This picks the gray level i that maximizes the between-class variance, with levels at or
    /// below i as one class. Empty input, or input with a single level, never splits, so the result
    /// stays 127.
    /// </summary>
    public static int OtsuThreshold(byte[] pixels)
    {
        var histogram = new int[256];
        foreach (var p in pixels) histogram[p]++;

        var total = pixels.Length;
        double sum = 0;
        for (var i = 0; i < 256; i++) sum += i * histogram[i];

        double sumBackground = 0;
        var weightBackground = 0;
        double best = -1;
        var threshold = 127;

        for (var i = 0; i < 256; i++)
        {
            weightBackground += histogram[i];
            if (weightBackground == 0) continue;
            var weightForeground = total - weightBackground;
            if (weightForeground == 0) break;

            sumBackground += i * histogram[i];
            var meanBackground = sumBackground / weightBackground;
            var meanForeground = (sum - sumBackground) / weightForeground;
            // Casting to double before multiplying keeps the weight product clear of int overflow.
            // Because the comparison is strict, ties keep the lowest level.
            var between = (double)weightBackground * weightForeground * Math.Pow(meanBackground - meanForeground, 2);
            if (between > best)
            {
                best = between;
                threshold = i;
            }
        }

        return threshold;
    }

    public static string MaskToHex(bool[] mask)
    {
        // Each group of four mask bits becomes one hex digit, with the first bit as the most
        // significant. For example, true,false,true,true gives 0b1011, which is "B". A short final
        // group is padded with zeros.
        var sb = new StringBuilder(mask.Length / 4);
        for (var i = 0; i < mask.Length; i += 4)
        {
            var nibble = 0;
            for (var j = 0; j < 4 && i + j < mask.Length; j++)
            {
                if (mask[i + j]) nibble |= 1 << (3 - j);
            }

            sb.Append(nibble.ToString("X", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    public static bool[]? HexToMask(string hex)
    {
        // Only exactly 144 digits are accepted. Any other length, or any non-hex character, yields
        // null instead of a partial mask.
        if (hex.Length * 4 != TemplatePixels)
        {
            return null;
        }

        var mask = new bool[TemplatePixels];
        for (var i = 0; i < hex.Length; i++)
        {
            if (!int.TryParse(hex.AsSpan(i, 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var nibble))
            {
                return null;
            }

            for (var j = 0; j < 4; j++)
            {
                mask[i * 4 + j] = (nibble & (1 << (3 - j))) != 0;
            }
        }

        return mask;
    }

    public static bool TryParse(string signature, out ParsedFingerprint parsed)
    {
        parsed = new ParsedFingerprint(null, null);
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        ulong? legacy = null;
        bool[]? mask = null;

        // Segments are trimmed, empty ones are dropped, and unknown prefixes are ignored. A later
        // segment of the same kind replaces an earlier one.
        foreach (var part in signature.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A legacy segment with hex that does not parse, or that has more than 16 digits, is
            // skipped. A template segment that does not decode leaves the mask null.
            if (part.StartsWith(LegacyPrefix, StringComparison.Ordinal)
                && ulong.TryParse(part.AsSpan(LegacyPrefix.Length), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                legacy = value;
            }
            else if (part.StartsWith(TemplatePrefix, StringComparison.Ordinal))
            {
                mask = HexToMask(part[TemplatePrefix.Length..]);
            }
        }

        parsed = new ParsedFingerprint(legacy, mask);
        // The signature counts as parsed if at least one segment was decoded.
        return legacy.HasValue || mask is not null;
    }

    /// <summary>
    /// 通用相似度比较器。
    /// </summary>
    public static double? TryCompare(string left, string right)
    {
        if (!TryParse(left, out var l) || !TryParse(right, out var r))
        {
            return null;
        }

        // Masks take priority because they carry more detail than the 64-bit hash.
        if (l.TemplateMask is not null && r.TemplateMask is not null)
        {
            return CompareMasks(l.TemplateMask, r.TemplateMask);
        }

        if (l.LegacyHash is not null && r.LegacyHash is not null)
        {
            var distance = BitOperations.PopCount(l.LegacyHash.Value ^ r.LegacyHash.Value);
            // For example, 6 differing bits gives 1 - 6/64 = 0.90625.
            return 1.0 - (distance / 64.0);
        }

        // One side with only a mask and the other with only a hash cannot be compared.
        return null;
    }

    /// <summary>
    /// The score is symmetric. It is the share of foreground pixels in both masks that find a
    /// foreground pixel on the same row within one column in the other mask. For example, 10 and 12
    /// pixels with 9 and 10 matched gives 19/22 ≈ 0.86. Two empty masks score 1, and exactly one
    /// empty mask scores 0.
    /// </summary>
    public static double CompareMasks(bool[] a, bool[] b)
    {
        var aCount = a.Count(x => x);
        var bCount = b.Count(x => x);
        if (aCount == 0 && bCount == 0) return 1;
        if (aCount == 0 || bCount == 0) return 0;

        var ab = CountMatched(a, b);
        var ba = CountMatched(b, a);
        return (double)(ab + ba) / (aCount + bCount);
    }

    private static int CountMatched(bool[] source, bool[] other)
    {
        var matched = 0;
        for (var y = 0; y < TemplateHeight; y++)
        {
            for (var x = 0; x < TemplateWidth; x++)
            {
                if (!source[y * TemplateWidth + x])
                {
                    continue;
                }

                // Tolerance is horizontal only. The break counts each source pixel at most once,
                // even if several neighbours match.
                for (var dx = -1; dx <= 1; dx++)
                {
                    var ox = x + dx;
                    if (ox >= 0 && ox < TemplateWidth && other[y * TemplateWidth + ox])
                    {
                        matched++;
                        break;
                    }
                }
            }
        }

        return matched;
    }

    public static IReadOnlyList<string> SplitSamples(string? stored) =>
        string.IsNullOrWhiteSpace(stored)
            ? Array.Empty<string>()
            : stored.Split(SampleSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static string JoinSamples(IEnumerable<string> samples) =>
        string.Join(SampleSeparator, samples.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// An exact duplicate is removed before appending, so re-adding a sample moves it to the end.
    /// With five stored samples plus a new one, the oldest is dropped.
    /// </summary>
    public static string AppendSample(string? stored, string newSample)
    {
        var list = SplitSamples(stored).Where(s => !string.Equals(s, newSample, StringComparison.Ordinal)).ToList();
        list.Add(newSample);
        return JoinSamples(list.Skip(Math.Max(0, list.Count - MaxSamples)));
    }

    /// <summary>
    /// Samples that parse but have no usable mask count as legacy, including those whose template
    /// segment failed to decode. Samples that do not parse at all are not counted.
    /// </summary>
    public static int CountLegacySamples(string? stored) =>
        SplitSamples(stored).Count(s => TryParse(s, out var p) && p.TemplateMask is null);
}
