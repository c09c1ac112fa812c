/*
 * Parses and validates a JSON model manifest listing OCR model files with their sizes and SHA-256
 * hashes, and defines the result record reported after a download. Parse checks the root shape,
 * the version and the files array, and hands each element to ParseEntry, which relies on
 * IsSafeFileName. It then rejects empty and duplicate file lists. Every rejection surfaces as
 * FormatException, and accepted entries hold bare file names and lowercase hashes.
 */
using System.IO;
using System.Text.Json;

namespace selvanex.App.Recognition;

/// <summary>
/// 一条 OCR 模型清单条目。Name 是纯文件名（见 <see cref="OcrModelManifest.IsSafeFileName"/>），
/// Sha256 统一为小写十六进制。
/// </summary>
public sealed record OcrModelManifestEntry(string Name, long Size, string Sha256);

/// <summary>
/// OCR 模型清单：所需模型文件的列表。
/// 纯数据：解析与校验是纯函数，可以在没有 IO 的情况下单测。
/// </summary>
public sealed record OcrModelManifest(int Version, IReadOnlyList<OcrModelManifestEntry> Files)
{
    /// <summary>
    /// Parse accepts only this exact version number; any higher or lower value is rejected.
    /// </summary>
    public const int SupportedVersion = 1;

    /// <summary>
    /// 解析并校验模型清单 JSON。格式无效或文件名不安全时
    /// 抛出 <see cref="FormatException"/>，从而不安全的清单永远不会被落地。
    /// </summary>
    public static OcrModelManifest Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new FormatException("模型清单为空");
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            // JSON syntax errors are rewrapped as FormatException with the original kept as the
            // inner exception, so callers catch a single exception type.
            throw new FormatException("模型清单不是合法 JSON：" + ex.Message, ex);
        }

        // The document is disposed once validation finishes or throws; entries copy their strings
        // out before that happens.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("模型清单根节点必须是对象");
            }

            // The version must be a JSON number that fits in Int32, so a string "1" or the number
            // 1.5 is reported as missing.
            if (!root.TryGetProperty("version", out var versionElem) || versionElem.ValueKind != JsonValueKind.Number || !versionElem.TryGetInt32(out var version))
            {
                throw new FormatException("模型清单缺少 version");
            }

            if (version != SupportedVersion)
            {
                throw new FormatException($"不支持的模型清单版本：{version}");
            }

            if (!root.TryGetProperty("files", out var filesElem) || filesElem.ValueKind != JsonValueKind.Array)
            {
                throw new FormatException("模型清单缺少 files 数组");
            }

            var files = new List<OcrModelManifestEntry>();
            foreach (var node in filesElem.EnumerateArray())
            {
                // One bad entry aborts the whole parse, and no partial list is returned.
                files.Add(ParseEntry(node));
            }

            if (files.Count == 0)
            {
                throw new FormatException("模型清单不包含任何文件");
            }

            // Names are compared ignoring case, so 'Det.onnx' and 'det.onnx' count as duplicates.
            var duplicate = files.GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
            {
                throw new FormatException("模型清单包含重复文件名：" + duplicate.Key);
            }

            return new OcrModelManifest(version, files);
        }
    }

    /// <summary>
    /// 文件名必须是纯文件名：不为空、没有路径分隔符、没有路径上溯、
    /// 不含驱动器前缀 / 非法文件名字符，并且扩展名必须在白名单内。
    /// 这样恶意或格式错误的清单就无法把下载路径指向模型根目录之外。
    /// </summary>
    public static bool IsSafeFileName(string name)
    {
        // Leading or trailing spaces and any '..' sequence are refused, even inside a name such as
        // 'a..b.onnx'.
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        // Slashes and the colon are refused explicitly on top of the platform's invalid
        // characters, so drive prefixes and subfolders fail on every OS.
        if (name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return false;
        }

        // The extension check ignores case: 'rec.ONNX' and 'keys.txt' pass, while 'model.bin' or a
        // name with no extension fails.
        return AllowedExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);
    }

    // 白名单仅限 RapidOcrNet 实际加载的资产的扩展名。
    private static readonly string[] AllowedExtensions = { ".onnx", ".txt" };

    private static OcrModelManifestEntry ParseEntry(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("files 中的条目必须是对象");
        }

        string? name = null;
        if (node.TryGetProperty("name", out var nameElem) && nameElem.ValueKind == JsonValueKind.String)
        {
            name = nameElem.GetString();
        }

        // A missing or non-string name leaves null, which IsSafeFileName rejects as blank, so the
        // error message shows the placeholder instead.
        if (!IsSafeFileName(name!))
        {
            throw new FormatException("模型文件名不合法：" + (name ?? "(空)"));
        }

        long size = 0;
        // Size must be a positive Int64 number; an absent, non-numeric or non-positive value all
        // end at the same error.
        if (node.TryGetProperty("size", out var sizeElem) && sizeElem.ValueKind == JsonValueKind.Number && sizeElem.TryGetInt64(out var parsedSize))
        {
            size = parsedSize;
        }

        if (size <= 0)
        {
            throw new FormatException("模型文件大小不合法：" + name);
        }

        string? sha = null;
        if (node.TryGetProperty("sha256", out var shaElem) && shaElem.ValueKind == JsonValueKind.String)
        {
            sha = shaElem.GetString();
        }

        // The hash must be exactly 64 hex digits in either case, and it is stored lowercased.
        if (sha == null || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
        {
            throw new FormatException("模型文件 SHA256 不合法：" + name);
        }

        return new OcrModelManifestEntry(name!, size, sha.ToLowerInvariant());
    }
}

/// <summary>
/// 模型下载结果，供 UI 显示。
/// </summary>
public sealed record OcrModelDownloadResult(bool Success, string Message, int DownloadedCount)
{
    public static OcrModelDownloadResult Ok(string message, int downloaded) =>
        new(true, message, downloaded);

    /// <summary>
    /// A failure always reports zero downloaded files.
    /// </summary>
    public static OcrModelDownloadResult Failed(string reason) => new(false, reason, 0);
}
