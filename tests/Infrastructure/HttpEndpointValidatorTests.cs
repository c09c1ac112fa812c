using selvanex.App.Infrastructure;

namespace selvanex.App.Tests.Infrastructure;

public sealed class HttpEndpointValidatorTests
{
    [Theory]
    [InlineData(" https://api.example.com/v1/chat/completions ")]
    [InlineData("http://localhost:11434/v1/chat/completions")]
    [InlineData("http://127.0.0.1:8080/x")]
    [InlineData("http://[::1]:8080/x")]
    [InlineData("http://192.168.1.20/v1")]
    [InlineData("http://172.20.0.5/v1")]
    [InlineData("http://gpu-box/v1")]
    [InlineData("http://gpu.local/v1")]
    public void HttpsAnywhereAndHttpOnThisMachineOrLanAreAccepted(string url)
    {
        // Surrounding spaces are trimmed, and the result is the absolute URI form. HTTPS passes
        // for any host. Plain HTTP passes only for loopback, private ranges, dotless names and
        // .local names.
        Assert.True(HttpEndpointValidator.TryNormalize(url, out var normalized, out var error), error);
        Assert.Equal(new Uri(url.Trim()).AbsoluteUri, normalized);
    }

    [Theory]
    [InlineData("http://api.example.com/v1")]
    [InlineData("http://203.0.113.5/v1")]
    [InlineData("http://172.32.0.1/v1")]
    [InlineData("")]
    [InlineData(null)]
    [InlineData("not a url")]
    [InlineData("ftp://192.168.1.2/x")]
    [InlineData("/v1/chat/completions")]
    public void PublicHttpAndGarbageAreRefused(string? url)
    {
        // 172.32.x is just past the 172.16–172.31 private range. On refusal the output is empty,
        // never null, and an error is always set.
        Assert.False(HttpEndpointValidator.TryNormalize(url, out var normalized, out var error));
        Assert.Empty(normalized);
        Assert.NotEmpty(error);
    }
}
