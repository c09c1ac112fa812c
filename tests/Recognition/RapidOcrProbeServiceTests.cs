using selvanex.App.Recognition;

namespace selvanex.App.Tests.Recognition;

public sealed class RapidOcrProbeServiceTests
{
    [Fact]
    public void ParsesOneJsonLinePerBlockAndSkipsIllFormedLines()
    {
        // A line that is not JSON, has no box, or has blank text is dropped. Spaces inside the
        // text are removed, so "项目 群 (12)" becomes "项目群(12)".
        var output = """
            {"text": "项目 群 (12)", "score": 0.93, "box": [10.2, 4, 120.5, 30]}
            Traceback: not json
            {"text": "no box", "score": 0.5}
            {"text": "  ", "score": 0.9, "box": [0, 0, 1, 1]}
            {"text": "Hello", "score": 0.81, "box": [0, 40, 50, 60]}
            """;

        var lines = RapidOcrProbeService.ParseOutput(output);

        Assert.Equal(["项目群(12)", "Hello"], lines.Select(l => l.Text));
        // The box is left, top, right, bottom: 10.2 becomes 10 and 120.5 becomes 121.
        Assert.Equal(System.Drawing.Rectangle.FromLTRB(10, 4, 121, 30), lines[0].Box);
        Assert.Equal(0.93, lines[0].Score);
    }

    [Fact]
    public void WithoutPythonOnThePathItIsUnavailableWithAReason()
    {
        var service = new RapidOcrProbeService(Directory.CreateTempSubdirectory().FullName);

        Assert.False(service.IsAvailable);
        Assert.Contains("Python", service.StatusDetail);
    }
}
