using System.Security.Cryptography;
using selvanex.App.Infrastructure;

namespace selvanex.App.Recognition;

/// <summary>
/// 按模型清单下载中文 OCR 模型：先取 {baseUrl}/manifest.json，缺失或不符的文件下载到 .part，
/// 校验大小与 SHA-256 后再移入目标目录。任何失败（含取消）都变成 <see cref="OcrModelDownloadResult.Failed"/>，从不抛出。
/// </summary>
public sealed class OcrModelDownloadService
{
    /// <summary>清单在 baseUrl 下的文件名。</summary>
    public const string ManifestFileName = "manifest.json";

    /// <summary>
    /// One static client is shared by every instance that is not given its own.
    /// </summary>
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly string _baseUrl;
    private readonly string _targetDirectory;
    private readonly HttpClient _http;

    /// <summary>从 <paramref name="baseUrl"/> 下载到 <paramref name="targetDirectory"/>；不给 <paramref name="httpClient"/> 时用共享客户端。</summary>
    public OcrModelDownloadService(string baseUrl, string targetDirectory, HttpClient? httpClient = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDirectory);
        // A base URL ending in '/' still joins with a single separator.
        _baseUrl = baseUrl.TrimEnd('/');
        _targetDirectory = targetDirectory;
        _http = httpClient ?? SharedClient;
    }

    /// <summary>检测、分类、中文识别模型与字典四个文件都能在这些根目录中找到时为 true。</summary>
    public static bool HasChineseModels(IReadOnlyList<string> searchRoots) =>
        OcrModelLocator.Locate(searchRoots) != null;

    /// <summary>确保清单中的文件都已下载且校验一致；返回下载了几个文件，失败或取消时返回失败原因。</summary>
    public async Task<OcrModelDownloadResult> EnsureChineseModelsAsync(
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        try
        {
            progress?.Report("正在获取中文 OCR 模型清单");
            var manifest = OcrModelManifest.Parse(
                await _http.GetStringAsync(_baseUrl + "/" + ManifestFileName, cancellationToken));
            Directory.CreateDirectory(_targetDirectory);

            var downloaded = 0;
            foreach (var entry in manifest.Files)
            {
                var target = Path.Combine(_targetDirectory, entry.Name);
                // Files already matching size and hash are skipped, so a rerun downloads only
                // missing or changed files.
                if (await MatchesAsync(target, entry, cancellationToken))
                {
                    continue;
                }

                // Shows bytes divided by 1048576. For example, 16777216 bytes shows as 16.0 MB.
                progress?.Report($"正在下载 {entry.Name}（{entry.Size / 1048576.0:F1} MB）");
                // Download to a sibling .part file. The model name the locator looks for is only
                // replaced after the copy passes verification.
                var part = target + ".part";
                await DownloadAsync(entry.Name, part, cancellationToken);
                if (!await MatchesAsync(part, entry, cancellationToken))
                {
                    File.Delete(part);
                    return OcrModelDownloadResult.Failed($"模型文件 {entry.Name} 校验失败（大小或 SHA-256 不符）");
                }

                // Overwrite replaces an existing target that failed the size or hash check.
                File.Move(part, target, overwrite: true);
                downloaded++;
            }

            var message = downloaded == 0 ? "中文 OCR 模型已是最新" : $"已下载 {downloaded} 个中文 OCR 模型文件";
            progress?.Report(message);
            return OcrModelDownloadResult.Ok(message, downloaded);
        }
        catch (OperationCanceledException)
        {
            // HttpClient timeouts also derive from OperationCanceledException, so they are
            // reported here as cancelled.
            return OcrModelDownloadResult.Failed("中文 OCR 模型下载已取消");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or FormatException)
        {
            WindowDiagnosticLogger.Instance.Warn($"中文 OCR 模型下载失败：{ex.Message}");
            return OcrModelDownloadResult.Failed($"中文 OCR 模型下载失败：{ex.Message}");
        }
    }

    private async Task DownloadAsync(string name, string destination, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead streams the body to disk rather than buffering a whole model in
        // memory.
        using var response = await _http.GetAsync(
            _baseUrl + "/" + Uri.EscapeDataString(name), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create truncates any .part left from an earlier attempt.
        await using var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        await source.CopyToAsync(file, cancellationToken);
    }

    private static async Task<bool> MatchesAsync(string path, OcrModelManifestEntry entry, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        // Length is checked first, so a wrong-sized file is rejected without hashing it.
        if (!info.Exists || info.Length != entry.Size)
        {
            return false;
        }

        await using var stream = info.OpenRead();
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Lowercase hex matches the manifest's lowercased Sha256, so ordinal == suffices.
        return Convert.ToHexStringLower(hash) == entry.Sha256;
    }
}
