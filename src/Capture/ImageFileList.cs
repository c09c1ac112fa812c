using selvanex.App.Infrastructure;

namespace selvanex.App.Capture;

/// <summary>图片文件列表：共享的扩展名白名单，以及把文件读成 PNG 图片。</summary>
public static class ImageFileList
{
    /// <summary>
    /// Path.GetExtension keeps the dot and the case, so "photo.JPG" yields ".JPG", which matches
    /// here ignoring case.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp",
    };

    /// <summary>扩展名是否在图片白名单内（不分大小写）；null 或空白为 false。</summary>
    public static bool IsImageFile(string? path)
        => !string.IsNullOrWhiteSpace(path) && ImageExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// 读取白名单内的文件并用 <paramref name="transcodeToPng"/> 转为 PNG；
    /// 读不到的文件和转码返回 null 的项跳过。
    /// </summary>
    public static IReadOnlyList<CapturedImage> Read(IEnumerable<string> paths, Func<byte[], byte[]?> transcodeToPng)
    {
        var images = new List<CapturedImage>();
        foreach (string path in paths.Where(IsImageFile))
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                WindowDiagnosticLogger.Instance.Warn("读取图片文件失败：" + ex.Message);
                continue;
            }

            // Every kept image is labelled ".png" whatever its source extension; a null transcode
            // drops the file without a log entry, unlike a read failure.
            if (transcodeToPng(bytes) is { } png)
            {
                images.Add(new CapturedImage(png, ".png"));
            }
        }

        return images;
    }
}
