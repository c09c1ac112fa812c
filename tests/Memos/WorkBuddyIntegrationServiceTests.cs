using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

public sealed class WorkBuddyIntegrationServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("wb-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static WorkBuddyBundle Bundle() => new(1, "SideMemo", DateTimeOffset.Now, "1.0",
        [new WorkBuddySession("b1", "wechat", "群聊", [], false, ["通用群名"], "")], [], []);

    [Fact]
    public async Task PublishWritesExchangeFilesAndPostsEventWithBundleToWebhook()
    {
        int port;
        // A probe on port 0 picks a free port and releases it before HttpListener binds to it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Exactly one request is answered with 200, and its body is returned for inspection.
        var received = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            context.Response.StatusCode = 200;
            context.Response.Close();
            return body;
        });

        var service = new WorkBuddyIntegrationService();
        var evt = service.CreateEvent("todo.added", "新待办", new Dictionary<string, string> { ["id"] = "t1" });
        var result = await service.PublishAsync(evt, Bundle,
            new WorkBuddyOptions(true, _dir, true, $"http://127.0.0.1:{port}/hook"), _dir, CancellationToken.None);

        Assert.Empty(result.Warnings);
        Assert.True(result.WebhookSent);
        // The bundle file is written before the events file.
        Assert.Equal(
            [Path.Combine(_dir, WorkBuddyIntegrationService.BundleFileName), Path.Combine(_dir, WorkBuddyIntegrationService.EventsFileName)],
            result.Paths);
        Assert.Contains(evt.EventId, File.ReadAllText(result.Paths[1]));
        using var payload = JsonDocument.Parse(await received);
        // The webhook body wraps both the event and the bundle, with camelCase names.
        Assert.Equal("todo.added", payload.RootElement.GetProperty("event").GetProperty("type").GetString());
        Assert.Equal("b1", payload.RootElement.GetProperty("bundle").GetProperty("sessions")[0].GetProperty("bindingId").GetString());
    }

    [Fact]
    public async Task PublishTurnsBadUrlAndRelativeDirectoryIntoWarnings()
    {
        // A relative exchange directory and an unparsable URL each become one warning instead of
        // an exception.
        var service = new WorkBuddyIntegrationService();
        var result = await service.PublishAsync(service.CreateSampleEvent(), Bundle,
            new WorkBuddyOptions(true, "relative/dir", true, "not a url"), _dir, CancellationToken.None);

        Assert.False(result.WebhookSent);
        Assert.Empty(result.Paths);
        Assert.Equal(2, result.Warnings.Count);
    }

    [Theory]
    [InlineData("""{"groupNames":[{"bindingId":"b1","originalName":"群聊","suggestedName":"甲-乙-丙-丁"}],"todos":[{"todoId":"t1","sessionName":"S","content":"回电","priority":"高","category":"WB"}]}""", 1, 1, 0, false)]
    [InlineData("""{"GroupNames":[{"bindingId":"b1"},{"BindingId":"b2","SuggestedName":"甲-乙"}],"todos":[{"content":"无编号"},null]}""", 1, 0, 3, false)]
    [InlineData("""{"groupNames":[{"originalName":"群聊","suggestedName":"甲-乙"},{"suggestedName":"丙-丁"}]}""", 1, 0, 1, false)]
    [InlineData("""{ "groupNames": [ """, 0, 0, 0, true)]
    [InlineData(null, 0, 0, 0, false)]
    public void ReadInboundKeepsValidEntriesAndReportsBrokenFiles(string? json, int names, int todos, int warnings, bool failed)
    {
        if (json is not null)
        {
            File.WriteAllText(Path.Combine(_dir, WorkBuddyIntegrationService.InboundFileName), json);
        }

        var result = new WorkBuddyIntegrationService().ReadInbound(_dir);

        Assert.Equal(failed, result.Error is not null);
        Assert.Equal(names, result.GroupNames.Count);
        Assert.Equal(todos, result.Todos.Count);
        Assert.Equal(warnings, result.Warnings.Count);
    }
}
