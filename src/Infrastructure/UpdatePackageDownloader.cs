using System.Net;
using System.Net.Http.Headers;

namespace selvanex.App.Infrastructure;

/// <summary>
/// 下载更新安装包：服务器给出长度并支持 <c>Accept-Ranges: bytes</c> 时分段并行 Range 下载，否则单次 GET。
/// 先写临时文件，完成后再移到目标路径；失败只抛 HttpRequestException、IOException、
/// OperationCanceledException 或 UnauthorizedAccessException。
/// </summary>
public sealed class UpdatePackageDownloader : IDisposable
{
    private const int MaxSegments = 4;
    private const long MinSegmentBytes = 512 * 1024;
    private const int BufferSize = 81920;

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <summary>上一次下载实际使用的段数（单次 GET 为 1）。</summary>
    public int LastSegmentCount { get; private set; }

    /// <summary>未传入 <paramref name="httpClient"/> 时自建一个并带上 <paramref name="userAgent"/>。</summary>
    public UpdatePackageDownloader(string userAgent, HttpClient? httpClient = null)
    {
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient();
        if (_ownsHttp)
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    /// <summary>把 <paramref name="packageUri"/> 下载到 <paramref name="destinationPath"/>（覆盖已有文件）。</summary>
    public async Task DownloadAsync(Uri packageUri, string destinationPath, IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // HttpClient 对 http(s) 以外的地址抛 NotSupportedException，调用方不捕获它。
        if (packageUri.Scheme != Uri.UriSchemeHttp && packageUri.Scheme != Uri.UriSchemeHttps)
            throw new HttpRequestException($"不支持的下载地址：{packageUri}");

        var tempPath = destinationPath + ".part";
        try
        {
            var length = await ProbeRangeLengthAsync(packageUri, cancellationToken);
            // Segments = length / 512 KiB, clamped to 1..4. For example, 1.5 MiB gives 3 segments,
            // 10 MiB gives 4, and 300 KiB gives 1. A single segment uses a plain GET even when the
            // server supports Range.
            var segments = length is { } total ? (int)Math.Clamp(total / MinSegmentBytes, 1, MaxSegments) : 1;
            if (segments > 1)
                await DownloadSegmentsAsync(packageUri, tempPath, length!.Value, segments, progress, cancellationToken);
            else
                await DownloadWholeAsync(packageUri, tempPath, progress, cancellationToken);
            // This is set only after a successful download, so a failed call leaves the previous
            // count.
            LastSegmentCount = segments;
            File.Move(tempPath, destinationPath, overwrite: true);
        }
        catch
        {
            // A cleanup failure is ignored so that the rethrow below reports the real cause of the
            // failure.
            try { File.Delete(tempPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>HEAD 探测：有长度且支持字节 Range 时返回长度，否则 null。</summary>
    private async Task<long?> ProbeRangeLengthAsync(Uri uri, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, uri);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A HEAD that fails with a status code is not an error here: it just falls back to a
        // single GET. Network errors still propagate.
        if (!response.IsSuccessStatusCode || !response.Headers.AcceptRanges.Contains("bytes", StringComparer.OrdinalIgnoreCase))
            return null;
        // A missing or zero Content-Length also means a single GET.
        return response.Content.Headers.ContentLength is > 0 and var length ? length : null;
    }

    private async Task DownloadWholeAsync(Uri uri, string tempPath, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        long reported = 0;
        // Total can be null when the server omits Content-Length; progress then reports bytes
        // without a total.
        var received = await CopyAsync(source, target, null, ct, n => progress?.Report(new DownloadProgress(reported += n, total)));
        // Without a Content-Length, any received length is accepted.
        if (total is { } expected && received != expected)
            throw new IOException($"下载不完整：{received}/{expected} 字节");
    }

    private async Task DownloadSegmentsAsync(Uri uri, string tempPath, long length, int segments,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // The file is preallocated to full length, then closed, so each segment can reopen it and
        // write at its own offset.
        await using (var file = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            file.SetLength(length);

        // Linked to the caller's token, so either a caller cancel or one segment's failure stops
        // all segments.
        using var failed = CancellationTokenSource.CreateLinkedTokenSource(ct);
        long received = 0;
        // The last segment takes the remainder. For example, 1,000,001 bytes in 3 segments gives
        // 0-333332, 333333-666665 and 666666-1000000.
        var size = length / segments;
        var tasks = Enumerable.Range(0, segments).Select(i =>
        {
            var from = i * size;
            var to = i == segments - 1 ? length - 1 : from + size - 1;
            return DownloadSegmentAsync(uri, tempPath, from, to, failed,
                n => progress?.Report(new DownloadProgress(Interlocked.Add(ref received, n), length)));
        }).ToArray();

        // 一段失败会取消其他段；被取消的段不计入 WhenAll 的异常，抛出的是真正的失败原因。
        await Task.WhenAll(tasks);
    }

    private async Task DownloadSegmentAsync(Uri uri, string tempPath, long from, long to, CancellationTokenSource failed,
        Action<long> onBytes)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Range = new RangeHeaderValue(from, to);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, failed.Token);
            response.EnsureSuccessStatusCode();
            // A 200 would carry the whole file. Writing it at this segment's offset would corrupt
            // the result, so only 206 is accepted.
            if (response.StatusCode != HttpStatusCode.PartialContent)
                throw new HttpRequestException($"服务器未按 Range 返回分段（HTTP {(int)response.StatusCode}）");

            await using var source = await response.Content.ReadAsStreamAsync(failed.Token);
            // FileShare.Write lets the other segments hold the same file open for writing at the
            // same time.
            await using var target = new FileStream(tempPath, FileMode.Open, FileAccess.Write, FileShare.Write, BufferSize, useAsync: true);
            target.Position = from;
            // The limit stops reading at the segment's length even if the server sends more.
            var received = await CopyAsync(source, target, to - from + 1, failed.Token, onBytes);
            if (received != to - from + 1)
                throw new IOException($"分段下载不完整：{from}-{to}");
        }
        catch
        {
            // Cancels the sibling segments. A segment that was itself cancelled also lands here,
            // which is harmless.
            failed.Cancel();
            throw;
        }
    }

    /// <summary>复制到 limit 字节为止（null 表示读到结尾），每块回调本块字节数，返回总字节数。</summary>
    private static async Task<long> CopyAsync(Stream source, Stream target, long? limit, CancellationToken ct, Action<long> onBytes)
    {
        var buffer = new byte[BufferSize];
        long total = 0;
        while (limit is null || total < limit)
        {
            // The read is capped at the bytes still needed, so the int cast never exceeds the
            // buffer length.
            var want = limit is { } max ? (int)Math.Min(buffer.Length, max - total) : buffer.Length;
            var read = await source.ReadAsync(buffer.AsMemory(0, want), ct);
            // End of stream. A short total is caught by the caller's length check.
            if (read == 0)
                break;
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            total += read;
            onBytes(read);
        }

        return total;
    }

    /// <summary>只释放自建的 HttpClient。</summary>
    public void Dispose()
    {
        // An injected HttpClient belongs to the caller and is left open.
        if (_ownsHttp)
            _http.Dispose();
    }
}
