/*
 * Builds a 288-byte grayscale signature of a title strip and compares two signatures to decide
 * whether the title was redrawn. The signature is the whole strip shrunk to 24x4 (96 bytes),
 * followed by its left half shrunk to 32x6 (192 bytes). Compare reports a change when the global
 * mean absolute difference exceeds 1.6, or when the largest mean difference among four 8-column
 * blocks of the text part exceeds 3.2. The ink-ratio delta is returned but plays no part in that
 * decision.
 */
using System;
using System.Linq;

namespace selvanex.App.Recognition;

/// <summary>
/// 标题重绘判定结果。
/// </summary>
public sealed record TitleWatchChange(
    bool Changed,
    bool Comparable,
    double GlobalMeanDiff,
    double MaxBlockMeanDiff,
    double InkRatioDelta);

/// <summary>
/// 轮询用的轻量标题变化检测。
///
/// 设计说明：
/// - 签名由两段灰度组成：整条标题缩放到 24x4，标题左半段缩放到 32x6。
/// - 两个比较器，任一超阈就判定标题重绘：全图均值差，以及文本区 4 个竖块
///   （每块 8x6）均值差的最大值。
/// - 签名缺失或长度不符时返回 <c>Comparable = false</c>，由调用方决定如何处理。
/// </summary>
public static class TitleWatchChangeDetector
{
    public const int GlobalWidth = 24;
    public const int GlobalHeight = 4;
    public const int TextWidth = 32;
    public const int TextHeight = 6;
    public const int TextBlockCount = 4;
    public const double TextRegionRatio = 0.5d;

    public const double GlobalThreshold = 1.6d;
    public const double BlockThreshold = 3.2d;

    private const int InkContrast = 40;

    /// <summary>
    /// 24 x 4 + 32 x 6 = 96 + 192 = 288 bytes.
    /// </summary>
    public const int SignatureLength = GlobalWidth * GlobalHeight + TextWidth * TextHeight;

    public static byte[] ComputeSignature(GrayImage title)
    {
        ArgumentNullException.ThrowIfNull(title);

        // An image narrower or shorter than 2 pixels yields an empty signature, which Compare
        // treats as not comparable.
        if (title.Width < 2 || title.Height < 2)
        {
            return Array.Empty<byte>();
        }

        var global = title.Resize(GlobalWidth, GlobalHeight).Pixels;
        // For example, width 200 gives a 100-pixel text region, and width 3 gives max(2, 1) = 2.
        var textWidth = Math.Max(2, (int)(title.Width * TextRegionRatio));
        var left = new byte[textWidth * title.Height];
        for (var y = 0; y < title.Height; y++)
        {
            // Each source row is title.Width bytes long, and only its first textWidth bytes are
            // copied.
            Array.Copy(title.Pixels, y * title.Width, left, y * textWidth, textWidth);
        }

        var text = new GrayImage(textWidth, title.Height, left).Resize(TextWidth, TextHeight).Pixels;
        var result = new byte[SignatureLength];
        Array.Copy(global, 0, result, 0, global.Length);
        Array.Copy(text, 0, result, global.Length, text.Length);
        return result;
    }

    public static TitleWatchChange Compare(byte[]? previous, byte[]? current)
    {
        // A null or wrong-length signature gives Comparable = false, with Changed false and zero
        // metrics.
        if (previous is null || previous.Length != SignatureLength
            || current is null || current.Length != SignatureLength)
        {
            return new TitleWatchChange(false, false, 0, 0, 0);
        }

        const int globalArea = GlobalWidth * GlobalHeight;
        var global = MeanAbsDiff(previous, current, 0, globalArea);

        double block = 0;
        // 32 / 4 = 8 columns per block, so each block averages 8 x 6 = 48 bytes.
        const int blockWidth = TextWidth / TextBlockCount;
        for (var column = 0; column < TextBlockCount; column++)
        {
            double sum = 0;
            for (var row = 0; row < TextHeight; row++)
            {
                for (var x = column * blockWidth; x < (column + 1) * blockWidth; x++)
                {
                    // The text section starts after the 96 global bytes.
                    var index = globalArea + row * TextWidth + x;
                    sum += Math.Abs(previous[index] - current[index]);
                }
            }

            // Only the worst block is kept, so a change confined to one quarter of the text can
            // still pass BlockThreshold while the global average stays low.
            block = Math.Max(block, sum / (blockWidth * TextHeight));
        }

        var inkDelta = Math.Abs(InkRatio(previous) - InkRatio(current));
        return new TitleWatchChange(
            global > GlobalThreshold || block > BlockThreshold,
            true,
            global,
            block,
            inkDelta);
    }

    /// <summary>
    /// 文本墨色点比例：以文本区灰度中位数为参照，与它的灰度差不低于
    /// <see cref="InkContrast"/> 的点计为墨色。
    /// </summary>
    public static double InkRatio(byte[] signature)
    {
        if (signature.Length != SignatureLength)
        {
            return 0;
        }

        const int globalArea = GlobalWidth * GlobalHeight;
        var text = new byte[TextWidth * TextHeight];
        Array.Copy(signature, globalArea, text, 0, text.Length);
        // Sorting a copy leaves the signature order intact. text[96] is the upper median of the
        // 192 values.
        Array.Sort(text);
        var medianLevel = text[text.Length / 2];
        var ink = 0;
        for (var localIndex = 0; localIndex < text.Length; localIndex++)
        {
            // For example, with a median of 200, a pixel at 150 differs by 50, which is at least
            // 40, so it counts as ink.
            if (Math.Abs(signature[globalArea + localIndex] - medianLevel) >= InkContrast)
            {
                ink++;
            }
        }

        return (double)ink / text.Length;
    }

    private static double MeanAbsDiff(byte[] a, byte[] b, int start, int count)
    {
        double sum = 0;
        for (var i = start; i < start + count; i++)
        {
            sum += Math.Abs(a[i] - b[i]);
        }

        // A zero count returns 0 rather than dividing by zero.
        return count == 0 ? 0 : sum / count;
    }
}
