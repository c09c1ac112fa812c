using System.Drawing;
using selvanex.App.Recognition;

namespace selvanex.App.Tests.Recognition;

public sealed class OcrEngineChainTests
{
    /// <summary>
    /// Records its name on every probe so tests can check call order. ProbeChat reuses the title
    /// behaviour, turning each title line into a line with score 1 and an empty box.
    /// </summary>
    private sealed class FakeEngine(string name, Func<OcrTitleResult> title, List<string> calls) : IOcrProbeService
    {
        public string Name => name;

        public OcrTitleResult ProbeTitle(Bitmap titleBitmap)
        {
            calls.Add(name);
            return title();
        }

        public OcrChatResult ProbeChat(Bitmap chatBitmap)
        {
            calls.Add(name);
            var t = title();
            return t.Ok ? new OcrChatResult(true, t.Lines.Select(l => new OcrLine(l, 1, Rectangle.Empty)).ToList(), name, null) : OcrChatResult.Failure(name, t.Error!);
        }
    }

    /// <summary>
    /// Empty text yields no lines, which the chain treats as a blank result and falls through.
    /// </summary>
    private static OcrTitleResult Text(string engine, string text) =>
        new(true, text, text.Length == 0 ? [] : [text], engine, null);

    [Theory]
    [InlineData("ok", true, true, "native", "native")]
    [InlineData("ok", true, false, "python", "python")]
    [InlineData("ok", false, true, "python", "python")]
    [InlineData("blank", true, true, "python", "native,python")]
    [InlineData("throws", true, true, "python", "native,python")]
    [InlineData("fails", true, true, "python", "native,python")]
    public void TitleFollowsThePolicyOrder(string native, bool available, bool prefer, string winner, string order)
    {
        var calls = new List<string>();
        var chain = Chain(native, "ok", available, prefer, calls);

        // The fakes ignore the bitmap, so null is enough.
        var result = chain.ProbeTitle(null!);

        Assert.Equal(winner, result.Engine);
        Assert.Equal(order, string.Join(",", calls));
    }

    [Fact]
    public void WindowsOcrIsTheLastTierWhenPythonFails()
    {
        var calls = new List<string>();
        var chain = Chain("fails", "fails", true, true, calls);

        var title = chain.ProbeTitle(null!);
        var chat = chain.ProbeChat(null!);

        Assert.Equal("windows", title.Engine);
        Assert.Equal("windows", chat.Engine);
        // Each probe walks the whole chain again; a failure during the title probe is not
        // remembered for the chat probe.
        Assert.Equal("native,python,windows,native,python,windows", string.Join(",", calls));
    }

    private static OcrEngineChain Chain(string native, string python, bool available, bool prefer, List<string> calls)
    {
        OcrTitleResult Behave(string engine, string how) => how switch
        {
            "ok" => Text(engine, engine + " title"),
            "blank" => Text(engine, ""),
            "throws" => throw new InvalidOperationException("onnx broke"),
            _ => OcrTitleResult.Failure(engine, "missing"),
        };

        var nativeEngine = new FakeEngine("native", () => Behave("native", native), calls);
        // Python comes first and Windows OCR second.
        var secondary = new FallbackOcrProbeService(
            new FakeEngine("python", () => Behave("python", python), calls),
            new FakeEngine("windows", () => Text("windows", "windows title"), calls));
        return new OcrEngineChain(nativeEngine, () => available, () => prefer, secondary);
    }
}
