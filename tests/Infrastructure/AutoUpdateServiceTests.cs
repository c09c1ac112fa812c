using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using selvanex.App.Infrastructure;

namespace selvanex.App.Tests.Infrastructure;

public sealed class AutoUpdateServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("selvanex-update-").FullName;

    public void Dispose()
    {
        // LocalServer points the updater at itself through this variable. Clearing it keeps other
        // cases on the default source.
        Environment.SetEnvironmentVariable("SELVANEX_UPDATE_URL", null);
        Directory.Delete(_root, recursive: true);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task NewerManifestIsDownloadedAndVerified(bool honourRanges, bool rightHash)
    {
        // Large enough that a server honouring ranges gets four segment requests. Without ranges
        // the download uses a single request.
        var package = RandomNumberGenerator.GetBytes(2 * 1024 * 1024 + 123);
        // A wrong hash does not stop the download; only Matches reports the mismatch.
        var sha = rightHash ? Convert.ToHexString(SHA256.HashData(package)) : new string('0', 64);
        using var server = new LocalServer(honourRanges, package,
            $$"""{"version":"v999.0.0","packageUrl":"pkg.zip","sha256":"{{sha}}","size":{{package.Length}}}""");
        var service = new AutoUpdateService(_root, _ => { }, () => { });

        // The relative packageUrl is resolved against the source the manifest came from.
        var (manifest, source, _) = await service.FetchLatestManifestAsync();

        Assert.NotNull(manifest);
        Assert.True(AppVersionInfo.Compare(manifest.Version, AppVersionInfo.Current) > 0);
        var zip = Path.Combine(_root, "pkg.zip");
        using var downloader = new UpdatePackageDownloader("test");
        await downloader.DownloadAsync(AutoUpdateService.ResolvePackageUri(source!, manifest.PackageUrl), zip);
        Assert.Equal(honourRanges ? 4 : 1, downloader.LastSegmentCount);
        Assert.Equal(package, File.ReadAllBytes(zip));
        Assert.Equal(rightHash, LocalUpdatePackageFinder.Matches(zip, manifest.Sha256));
    }

    [Theory]
    [InlineData("""{"version":"0.0.1","sha256":""}""")]
    [InlineData("""{"version":"0.0.1","sha256":"","size":"1024"}""")]
    public async Task ManifestNotNewerReportsUpToDate(string manifest)
    {
        // A size given as a string, or left out, still parses. A version that is not newer reads
        // as reachable but not available, and the single notice equals the result message.
        using var server = new LocalServer(true, [], manifest);
        var notices = new List<string>();
        var service = new AutoUpdateService(_root, notices.Add, () => { });

        var result = await service.CheckAndApplyAsync(manual: true);

        Assert.True(result.Reachable);
        Assert.False(result.UpdateAvailable);
        Assert.Equal("0.0.1", result.LatestVersion);
        Assert.Equal(result.Message, Assert.Single(notices));
    }

    [Fact]
    public async Task DownloadFailuresSurfaceAsHttpRequestException()
    {
        // Every range request gets a 500, and that must surface as HttpRequestException.
        using var server = new LocalServer(true, new byte[2 * 1024 * 1024], "{}", failRanges: true);
        using var downloader = new UpdatePackageDownloader("test");
        var zip = Path.Combine(_root, "pkg.zip");

        await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadAsync(new Uri(server.BaseUrl + "pkg.zip"), zip));
        // A non-HTTP scheme is reported as the same exception type.
        await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadAsync(new Uri("file:///tmp/pkg.zip"), zip));
        // Neither failure leaves a partial file behind.
        Assert.Empty(Directory.GetFiles(_root));
    }

    /// <summary>Serves /latest.json and /pkg.zip on 127.0.0.1, with or without byte ranges.</summary>
    private sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly bool _ranges;
        private readonly bool _failRanges;
        private readonly byte[] _package;
        private readonly string _manifest;

        public LocalServer(bool ranges, byte[] package, string manifest, bool failRanges = false)
        {
            (_ranges, _package, _manifest, _failRanges) = (ranges, package, manifest, failRanges);
            // HttpListener needs an explicit port in its prefix. Binding to port 0 finds a free
            // one, which is released before the listener takes it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Environment.SetEnvironmentVariable("SELVANEX_UPDATE_URL", BaseUrl + "latest.json");
            // Serving runs in the background. Each request gets its own task so parallel range
            // requests are answered at the same time.
            _ = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                _ = Task.Run(() => Respond(context));
            }
        }

        private void Respond(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var body = _package;
                // Any path ending in .json gets the manifest; every other path gets the package.
                if (context.Request.Url!.AbsolutePath.EndsWith(".json"))
                    body = System.Text.Encoding.UTF8.GetBytes(_manifest);
                else if (_ranges)
                {
                    response.AddHeader("Accept-Ranges", "bytes");
                    var range = context.Request.Headers["Range"];
                    if (range is not null && _failRanges)
                        response.StatusCode = 500;
                    else if (range is not null)
                    {
                        // Expects "bytes=start-end" with both bounds present. The end is
                        // inclusive, hence the +1 in the slice.
                        var bounds = range["bytes=".Length..].Split('-').Select(long.Parse).ToArray();
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", $"bytes {bounds[0]}-{bounds[1]}/{body.Length}");
                        body = body[(int)bounds[0]..(int)(bounds[1] + 1)];
                    }
                }

                response.ContentLength64 = body.Length;
                // HEAD probes and error responses carry only headers.
                if (context.Request.HttpMethod != "HEAD" && response.StatusCode < 300)
                    response.OutputStream.Write(body);
            }
            finally
            {
                // Closing in finally ends the response even if building it throws, so the client
                // is not left waiting.
                response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
