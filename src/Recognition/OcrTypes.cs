/*
 * Converts GDI+ bitmaps into a compact 8-bit grayscale form and rescales it by box averaging.
 * OcrLine pairs recognized text with a score and an integer pixel box.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace selvanex.App.Recognition;

public sealed record GrayImage(int Width, int Height, byte[] Pixels)
{
    /// <summary>
    /// Pixels are stored row by row, so (x, y) reads index y * Width + x.
    /// </summary>
    public byte this[int x, int y] => Pixels[y * Width + x];

    public static GrayImage FromBitmap(Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        var width = bitmap.Width;
        var height = bitmap.Height;
        var rect = new Rectangle(0, 0, width, height);
        var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var stride = Math.Abs(data.Stride);
            var bytes = new byte[stride * height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            var gray = new byte[width * height];
            for (var row = 0; row < height; row++)
            {
                var source = row * stride;
                for (var col = 0; col < width; col++)
                {
                    var p = source + col * 4;
                    // Pixels are locked as 32-bit ARGB, which sits in memory as blue, green, red,
                    // alpha, so offsets +2, +1 and +0 are red, green and blue. The weights sum to
                    // 1000, so integer division keeps each result within 0 to 255.
                    gray[row * width + col] = (byte)((bytes[p + 2] * 299 + bytes[p + 1] * 587 + bytes[p] * 114) / 1000);
                }
            }
            return new GrayImage(width, height, gray);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    public GrayImage Resize(int targetWidth, int targetHeight)
    {
        if (targetWidth <= 0 || targetHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetWidth), "目标尺寸必须为正数。");
        }
        if (Width == 0 || Height == 0)
        {
            return new GrayImage(targetWidth, targetHeight, new byte[targetWidth * targetHeight]);
        }

        var output = new byte[targetWidth * targetHeight];
        for (var targetY = 0; targetY < targetHeight; targetY++)
        {
            // Each output pixel averages a source block, and Max keeps the block at least one
            // pixel wide when enlarging. Example: width 10 to 4 averages columns 0–1, 2–4, 5–6 and
            // 7–9. Width 2 to 5 repeats source columns 0, 0, 0, 1, 1.
            var sourceTop = targetY * Height / targetHeight;
            var sourceBottom = Math.Max(sourceTop + 1, (targetY + 1) * Height / targetHeight);
            for (var targetX = 0; targetX < targetWidth; targetX++)
            {
                var sourceLeft = targetX * Width / targetWidth;
                var sourceRight = Math.Max(sourceLeft + 1, (targetX + 1) * Width / targetWidth);
                var sum = 0L;
                var count = 0;
                for (var sy = sourceTop; sy < sourceBottom && sy < Height; sy++)
                {
                    for (var sx = sourceLeft; sx < sourceRight && sx < Width; sx++)
                    {
                        sum += Pixels[sy * Width + sx];
                        count++;
                    }
                }
                output[targetY * targetWidth + targetX] = count == 0 ? (byte)0 : (byte)(sum / count);
            }
        }
        return new GrayImage(targetWidth, targetHeight, output);
    }
}

public sealed record OcrLine(string Text, double Score, Rectangle Box);
