using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using selvanex.App.Recognition;

namespace selvanex.App.Tests.Recognition;

public sealed class OcrModelDownloadServiceTests : IDisposable
{
    private static readonly byte[] Rec = Encoding.UTF8.GetBytes("rec-model-bytes");
    private static readonly byte[] Dict = Encoding.UTF8.GetBytes("字\n典\n");

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _baseUrl;
    private readonly string _target = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Counts non-manifest requests. It is incremented on the listener task, hence Interlocked.
    /// </summary>
    private int _fileRequests;

    public OcrModelDownloadServiceTests()
    {
        // Binding port 0 lets the OS pick a free loopback port, which is released so HttpListener
        // can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _baseUrl = $"http://127.0.0.1:{port}/models";
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(_baseUrl + "/");
        _listener.Start();
        // Serves until Dispose closes the listener, which ends the loop.
        _ = Task.Run(ServeAsync);
    }

    [Fact]
    public async Task DownloadsMissingFilesThenSkipsUpToDateOnes()
    {
        // Each tuple is the name, the bytes hashed into the manifest, and the bytes actually
        // served.
        Serve(("ch_PP-OCRv5_rec_mobile_infer.onnx", Rec, Rec), ("ppocrv5_dict.txt", Dict, Dict));
        var service = new OcrModelDownloadService(_baseUrl, _target);

        var first = await service.EnsureChineseModelsAsync(null, CancellationToken.None);
        var second = await service.EnsureChineseModelsAsync(null, CancellationToken.None);

        Assert.True(first.Success, first.Message);
        Assert.Equal(2, first.DownloadedCount);
        Assert.Equal(Dict, File.ReadAllBytes(Path.Combine(_target, "ppocrv5_dict.txt")));
        Assert.True(second.Success);
        Assert.Equal(0, second.DownloadedCount);
        // Only two file requests across both runs: the second run finds both files already
        // matching and fetches nothing. Manifest requests are not counted.
        Assert.Equal(2, _fileRequests);
    }

    [Fact]
    public async Task RefusesAFileWhoseHashDiffers()
    {
        var tampered = Encoding.UTF8.GetBytes("rec-model-bytez");
        // The served bytes differ from the expected ones by one character, so the hash check
        // fails. No file, not even a partial one, may be left in the target.
        Serve(("ch_PP-OCRv5_rec_mobile_infer.onnx", Rec, tampered));

        var result = await new OcrModelDownloadService(_baseUrl, _target).EnsureChineseModelsAsync(null, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Empty(Directory.GetFiles(_target));
    }

    [Fact]
    public async Task ACancelledRunReturnsFailed()
    {
        Serve(("ppocrv5_dict.txt", Dict, Dict));

        var result = await new OcrModelDownloadService(_baseUrl, _target)
            .EnsureChineseModelsAsync(null, new CancellationToken(canceled: true));

        Assert.False(result.Success);
        Assert.Equal(0, _fileRequests);
    }

    [Fact]
    public void HasChineseModelsOnlyWhenAllFourFilesAreFound()
    {
        var other = Directory.CreateTempSubdirectory().FullName;
        IReadOnlyList<string> roots = [_target, other];
        File.WriteAllText(Path.Combine(other, OcrModelLocator.DetFileName), "d");
        File.WriteAllText(Path.Combine(other, OcrModelLocator.ClsFileName), "c");
        File.WriteAllText(Path.Combine(_target, OcrModelLocator.ChineseRecFileName), "r");
        Assert.False(OcrModelDownloadService.HasChineseModels(roots));

        File.WriteAllText(Path.Combine(_target, OcrModelLocator.ChineseKeysFileName), "k");
        Assert.True(OcrModelDownloadService.HasChineseModels(roots));
    }

    public void Dispose() => _listener.Close();

    /// <summary>Lists each file in the manifest with the hash of its expected bytes and serves the given bytes.</summary>
    private void Serve(params (string Name, byte[] Expected, byte[] Served)[] files)
    {
        // With $$, single braces are literal JSON and {{ }} interpolates. The hash is lowercase
        // hex of the expected bytes, not the served ones.
        var entries = files.Select(f =>
            $$"""{"name":"{{f.Name}}","size":{{f.Expected.Length}},"sha256":"{{Convert.ToHexStringLower(SHA256.HashData(f.Expected))}}"}""");
        _files["manifest.json"] = Encoding.UTF8.GetBytes($$"""{"version":1,"files":[{{string.Join(",", entries)}}]}""");
        foreach (var f in files)
        {
            _files[f.Name] = f.Served;
        }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            // The unescaped last URL segment is the file name, and names not registered get a 404.
            var name = Uri.UnescapeDataString(context.Request.Url!.Segments[^1]);
            if (name != "manifest.json")
            {
                Interlocked.Increment(ref _fileRequests);
            }

            if (_files.TryGetValue(name, out var body))
            {
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            // Close completes the response, including the empty 404 body, so the client is not
            // left waiting.
            context.Response.Close();
        }
    }
}
