using selvanex.App.Infrastructure;

namespace selvanex.App.Tests.Infrastructure;

public sealed class UpdateScriptBuilderTests
{
    [Fact]
    public void ScriptWaitsCopiesRestartsAndCleansUpWithQuotedPaths()
    {
        var script = UpdateScriptBuilder.Build(4321, @"C:\数据 100%\updates\staging_2.0", @"C:\Program Files\无边记",
            @"C:\Program Files\无边记\selvanex.exe", @"C:\数据 100%\updates");

        // No BOM, plus code page 65001, so non-ASCII paths reach cmd intact. cmd would read a BOM
        // as part of the first command.
        Assert.StartsWith("@echo off\r\nchcp 65001>nul\r\n", script);
        var steps = new[]
        {
            "tasklist /FI \"PID eq 4321\"",
            "robocopy \"C:\\数据 100%%\\updates\\staging_2.0\" \"C:\\Program Files\\无边记\" /E",
            "start \"\" /D \"C:\\Program Files\\无边记\" \"C:\\Program Files\\无边记\\selvanex.exe\"",
            "rmdir /s /q \"C:\\数据 100%%\\updates\\staging_2.0\"",
            "del \"%~f0\"",
        };
        // Order matters: wait for the old process, copy, restart, remove staging, then delete the
        // script itself. "%" is doubled because cmd expands a single one.
        var positions = steps.Select(step => script.IndexOf(step, StringComparison.Ordinal)).ToArray();
        Assert.DoesNotContain(-1, positions);
        Assert.Equal(positions.Order(), positions);
        Assert.Empty(UpdateScriptBuilder.ScriptEncoding.GetPreamble());
    }
}
