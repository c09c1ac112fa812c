/*
 * Reads images from the clipboard or from drag-and-drop data and turns each one into PNG bytes
 * wrapped in CapturedImage. A data object is checked for a file list first. Its image files are
 * decoded and re-encoded through TranscodeToPng, and only when that yields nothing is the bitmap
 * payload encoded directly. ShouldPasteAsImage runs the same file-then-bitmap check without
 * reading any pixels, so a paste handler can decide before calling TryReadClipboardImages.
 * Clipboard access goes through Retry, and the listed failures are logged and turned into an empty
 * list or false.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using selvanex.App.Infrastructure;

namespace selvanex.App.Capture;

/// <summary>
/// 剪贴板/拖放图片读取与转码辅助。
/// 输出统一为 PNG（无损），保证图片粘贴/拖放后格式稳定。
/// </summary>
public static class ClipboardImageHelper
{
    /// <summary>
    /// Retry makes at most this many calls in total, so a clipboard held elsewhere causes up to
    /// four 20 ms waits (about 80 ms) before the last exception propagates.
    /// </summary>
    private const int RetryCount = 5;
    private const int RetryDelayMs = 20;

    /// <summary>是否为支持的图片文件扩展名（委托共享白名单 <see cref="ImageFileList.IsImageFile"/>）。</summary>
    public static bool IsImageFile(string? path) => ImageFileList.IsImageFile(path);

    /// <summary>
    /// 从文件路径列表构建 PNG 图片（仅 <see cref="IsImageFile"/> 为 true 的项）；
    /// 解码失败（损坏/非图片）的项自动跳过。
    /// </summary>
    public static IReadOnlyList<CapturedImage> ReadFromFileList(IEnumerable<string> paths)
        => ImageFileList.Read(paths, TranscodeToPng);

    /// <summary>从剪贴板/拖放数据包读取图片（文件列表优先，其次位图）；失败返回空列表。</summary>
    public static IReadOnlyList<CapturedImage> TryReadDataObjectImages(IDataObject? data)
    {
        if (data is null)
        {
            return Array.Empty<CapturedImage>();
        }

        try
        {
            // The is-pattern also rejects a FileDrop payload that is not a string array, which
            // skips straight to the bitmap check.
            if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files)
            {
                var fileImages = ReadFromFileList(files);
                // An empty result, for example a drop of only non-image or undecodable files,
                // falls through to the bitmap branch instead of returning.
                if (fileImages.Count > 0)
                {
                    return fileImages;
                }
            }

            if (data.GetDataPresent(DataFormats.Bitmap))
            {
                // 位图数据可能是 WPF 的 BitmapSource，也可能是 WinForms 的 Bitmap，
                // 两者都编码为 PNG。
                var bitmapBytes = TryEncodeBitmapData(data.GetData(DataFormats.Bitmap));
                // Null means the bitmap payload was neither of the two handled bitmap types, so
                // the method ends with an empty list.
                if (bitmapBytes is not null)
                {
                    return new[] { new CapturedImage(bitmapBytes, ".png") };
                }
            }
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException or ArgumentException
                                       or NotSupportedException or InvalidCastException)
        {
            // Only the exception kinds in the filter are swallowed here; any other exception
            // escapes to the caller.
            WindowDiagnosticLogger.Instance.Warn("读取图片数据失败：" + ex.Message);
        }

        return Array.Empty<CapturedImage>();
    }

    /// <summary>读取剪贴板中的图片（文件列表优先，其次位图）。</summary>
    public static IReadOnlyList<CapturedImage> TryReadClipboardImages()
    {
        try
        {
            // Only the GetDataObject call is retried, not the reads of formats from the returned
            // object. An ExternalException still thrown after the last attempt lands in the catch
            // below.
            return TryReadDataObjectImages(Retry(Clipboard.GetDataObject));
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            WindowDiagnosticLogger.Instance.Warn("读取剪贴板图片失败：" + ex.Message);
            return Array.Empty<CapturedImage>();
        }
    }

    /// <summary>
    /// Ctrl+V 粘贴分流的纯判定：含图片文件时；或兼容 Bitmap 且没有文本负载时。
    /// 位图+文字并存时返回 false（交文字负载）。
    /// </summary>
    public static bool ShouldPasteAsImage(IDataObject? data)
    {
        if (data is null)
        {
            return false;
        }

        try
        {
            // Only the file extensions are checked, not the file contents, so this answers without
            // decoding any image.
            if (data.GetDataPresent(DataFormats.FileDrop)
                && data.GetData(DataFormats.FileDrop) is string[] files
                && files.Any(IsImageFile))
            {
                return true;
            }

            // A bitmap counts only when neither Unicode nor ANSI text is offered alongside it, so
            // a payload carrying both pastes as text.
            return data.GetDataPresent(DataFormats.Bitmap)
                   && !data.GetDataPresent(DataFormats.UnicodeText)
                   && !data.GetDataPresent(DataFormats.Text);
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>读取当前剪贴板并按 <see cref="ShouldPasteAsImage"/> 判定。</summary>
    public static bool ClipboardShouldPasteAsImage()
    {
        try
        {
            return ShouldPasteAsImage(Retry(Clipboard.GetDataObject));
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>把 WPF 位图源编码为 PNG 字节。</summary>
    public static byte[] EncodePng(BitmapSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var encoder = new PngBitmapEncoder();
        // The source becomes the encoder's single frame, which PNG stores losslessly.
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        // ToArray copies the written bytes out, so the stream can be disposed when the method
        // returns.
        return stream.ToArray();
    }

    /// <summary>把任意可解码图片字节转为 PNG；无法解码时返回 null。</summary>
    private static byte[]? TranscodeToPng(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            // OnLoad reads all pixel data during Create, so the frame stays usable after the using
            // block disposes the stream. PreservePixelFormat keeps the source pixel format instead
            // of converting it. Only frame 0 is encoded, so a multi-frame image becomes a single
            // PNG.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            return decoder.Frames.Count == 0 ? null : EncodePng(decoder.Frames[0]);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or IOException
                                       or ArgumentException or COMException or FileFormatException)
        {
            WindowDiagnosticLogger.Instance.Warn("图片转码失败（系统缺少解码器？）：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Tries the WPF BitmapSource pattern first, then System.Drawing Bitmap; any other object,
    /// including null, yields null.
    /// </summary>
    private static byte[]? TryEncodeBitmapData(object? value)
        => value switch
        {
            BitmapSource bitmapSource => EncodePng(bitmapSource),
            Bitmap bitmap => EncodeDrawingBitmap(bitmap),
            _ => null
        };

    private static byte[] EncodeDrawingBitmap(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        // GDI+ writes PNG whatever the bitmap's own source format was.
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// Calls action until it returns. An ExternalException on attempts 1 to 4 sleeps RetryDelayMs
    /// and tries again, while on attempt 5 the filter is false and the exception propagates. Other
    /// exception types are never retried, and the sleep blocks the calling thread.
    /// </summary>
    private static T Retry<T>(Func<T> action)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return action();
            }
            catch (ExternalException) when (attempt < RetryCount)
            {
                Thread.Sleep(RetryDelayMs);
            }
        }
    }
}
