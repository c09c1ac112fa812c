using System.Net;
using System.Net.Sockets;
using System.Text;
using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

public sealed class AiBatchGroupNamingServiceTests
{
    [Fact]
    public async Task HttpClientSendsTheRequestAndWritesRepliesOrErrorsIntoRows()
    {
        // Port found by binding to 0 and released before HttpListener claims it.
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var endpoint = $"http://127.0.0.1:{port}/v1/chat/completions";
        using var client = new HttpAiNamingClient();
        var service = new AiBatchGroupNamingService(new GroupNameSynthesizer(new GroupNamingRuleEngine()), client);
        var rows = service.BuildRows(
        [
            new GroupNamingInput("b1", "wechat", "Acme-TWS耳机-AC7016-功耗优化", string.Empty),
            new GroupNamingInput("b2", "wechat", "张三、李四、王五", "客户 Acme 的 TWS 样机，AC7016 功耗优化还要再跟。"),
        ]);
        var request = service.BuildAiRequest(rows, "test-model");
        Assert.NotNull(request);
        // Request ids are row positions counting from 1. Only the second row, whose name is not
        // already usable, is sent.
        Assert.Equal([2], request.Ids);

        var reply = """{"choices":[{"message":{"content":"{\"items\":[{\"id\":2,\"name\":\"Acme-TWS耳机-AC7016-功耗\"}]}"}}]}""";
        // Started before the call so the request is accepted, and awaited afterwards to read what
        // was sent.
        var served = Serve(listener, HttpStatusCode.OK, reply);
        // A blank key sends no Authorization header, and the body goes out exactly as built.
        var ok = await service.ApplyAiAsync(rows, request, endpoint, apiKey: " ");
        var (auth, body) = await served;

        Assert.Null(auth);
        Assert.Equal(request.BodyJson, body);
        Assert.Null(ok.Error);
        Assert.Equal(1, ok.Applied);
        // Rows absent from the reply are returned unchanged. The AI name replaces the suggestion
        // but keeps the row's assessment.
        Assert.Equal(rows[0], ok.Rows[0]);
        Assert.Equal(("Acme-TWS耳机-AC7016-功耗", GroupNameSuggestionSource.Ai), (ok.Rows[1].SuggestedName, ok.Rows[1].Source));
        Assert.Equal(rows[1].Assessment, ok.Rows[1].Assessment);
        var draft = Assert.Single(GroupNamingTodoFactory.BuildDrafts(ok.Rows, service.Engine.Template));
        Assert.Equal("group-naming:b2", draft.TodoId);
        Assert.Contains("改名为“Acme-TWS耳机-AC7016-功耗”", draft.Content);

        // The error body echoes the key, and the reported error must not repeat it. On failure the
        // original rows come back as the same list, still with offline suggestions.
        served = Serve(listener, HttpStatusCode.InternalServerError, "sk-secret-key boom");
        var failed = await service.ApplyAiAsync(rows, request, endpoint, "sk-secret-key");
        (auth, _) = await served;

        Assert.Equal("Bearer sk-secret-key", auth);
        Assert.StartsWith("HTTP 500", failed.Error);
        Assert.DoesNotContain("sk-secret", failed.Error);
        Assert.Same(rows, failed.Rows);
        Assert.Equal(GroupNameSuggestionSource.OfflineRules, failed.Rows[1].Source);
    }

    /// <summary>
    /// Answers exactly one request and returns the Authorization header and the raw body it
    /// received.
    /// </summary>
    private static async Task<(string? Authorization, string Body)> Serve(HttpListener listener, HttpStatusCode status, string reply)
    {
        var context = await listener.GetContextAsync();
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var body = await reader.ReadToEndAsync();
        var bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.StatusCode = (int)status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
        return (context.Request.Headers["Authorization"], body);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
