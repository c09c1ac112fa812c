using System.Net.Http.Headers;
using System.Text;

namespace selvanex.App.Memos;

/// <summary>把命名请求 POST 到 OpenAI 兼容接口；密钥只进 Authorization 头，不进结果与日志。</summary>
public sealed class HttpAiNamingClient : IAiNamingClient, IDisposable
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;

    /// <summary>自带一个有超时的 HttpClient。</summary>
    public HttpAiNamingClient()
    {
        // When the timeout elapses, HttpClient throws TaskCanceledException, which reaches the
        // caller like a cancel.
        _http = new HttpClient { Timeout = RequestTimeout };
    }

    /// <summary>
    /// 2xx 回复带回正文，否则 Error 为 "HTTP nnn"；网络错误与取消以异常抛出，由调用方处理。
    /// </summary>
    public async Task<AiNamingCallResult> SuggestAsync(
        AiNamingRequest request,
        string? endpoint,
        string? apiKey,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A blank endpoint is a result, not an exception.
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return new AiNamingCallResult(false, null, "未配置 AI 接口地址。");
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint.Trim())
        {
            Content = new StringContent(request.BodyJson, Encoding.UTF8, "application/json"),
        };
        // A blank key sends the request with no Authorization header.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        }

        // The default completion option buffers the whole body, so the 60 s timeout covers the
        // body as well.
        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The body is not read on failure. TrimEnd drops the trailing space when ReasonPhrase
            // is empty.
            return new AiNamingCallResult(false, null, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}".TrimEnd());
        }
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return new AiNamingCallResult(true, body, null);
    }

    /// <summary>释放 HttpClient。</summary>
    public void Dispose() => _http.Dispose();
}
