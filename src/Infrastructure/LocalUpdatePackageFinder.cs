using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace selvanex.App.Infrastructure;

/// <summary>在下载目录里找已经下载好的安装包：按大小与修改时间筛选后再做 SHA-256 校验。</summary>
public static class LocalUpdatePackageFinder
{
    // 只看最近下载的文件：监听每 3 秒扫描一次，旧文件不必每次重算哈希。
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>文件存在且 SHA-256（十六进制，不区分大小写）等于期望值；期望值为空或读取失败时为 false。</summary>
    public static bool Matches(string path, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256) || !File.Exists(path))
            return false;
        try
        {
            return string.Equals(ComputeSha256(path), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>用户的“下载”文件夹（已知文件夹，或 %USERPROFILE%\Downloads），以及下载工具存放压缩包的子目录。</summary>
    public static IReadOnlyList<string> DefaultDirectories()
    {
        var profileDownloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var downloads = OperatingSystem.IsWindows()
            && SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero, out var known) == 0
            && !string.IsNullOrWhiteSpace(known)
                ? known
                : profileDownloads;
        // IDM / NDM 等下载工具默认把 zip 分类存到 Downloads\Compressed。
        return new[] { downloads, profileDownloads, Path.Combine(downloads, "Compressed") }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// 返回第一个（最新的）大小与 SHA-256 都匹配的 zip；期望哈希为空时一律返回 null，
    /// 免得未经校验就安装。*.zip 不会匹配下载中的 .crdownload / .part / .tmp 文件。
    /// </summary>
    public static string? Find(IEnumerable<string> directories, string expectedSha256, long? expectedSize, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
            return null;

        var oldest = now.UtcDateTime - MaxAge;
        foreach (var dir in directories)
        {
            if (!Directory.Exists(dir))
                continue;
            FileInfo[] candidates;
            try
            {
                candidates = new DirectoryInfo(dir).GetFiles("*.zip")
                    .Where(f => f.LastWriteTimeUtc >= oldest && (expectedSize is null || f.Length == expectedSize))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            var match = candidates.FirstOrDefault(f => Matches(f.FullName, expectedSha256));
            if (match is not null)
                return match.FullName;
        }

        return null;
    }

    private static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out string path);
}
