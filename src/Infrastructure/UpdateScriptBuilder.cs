using System.Text;

namespace selvanex.App.Infrastructure;

/// <summary>生成自升级 .cmd：等旧进程退出 → 复制新文件覆盖安装目录 → 重启 exe → 清理。</summary>
public static class UpdateScriptBuilder
{
    /// <summary>UTF-8 无 BOM；脚本首先 <c>chcp 65001</c>，中文等非 ASCII 路径才能原样使用。</summary>
    public static Encoding ScriptEncoding { get; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>生成脚本文本（CRLF 换行，路径均加引号、% 已转义）。</summary>
    public static string Build(int pid, string stagingDir, string appDir, string exePath, string updatesDir)
    {
        // The wait loop polls tasklist every second until the PID is gone. The spaces around the
        // PID in find keep 12 from matching 123. The last line lets the script delete itself.
        var lines = new[]
        {
            "@echo off",
            "chcp 65001>nul",
            "setlocal",
            $"cd /d {Quote(updatesDir)}",
            ":wait",
            $"tasklist /FI \"PID eq {pid}\" /NH 2>nul | find \" {pid} \" >nul",
            "if not errorlevel 1 (",
            "    timeout /t 1 /nobreak >nul",
            "    goto wait",
            ")",
            $"robocopy {Quote(stagingDir)} {Quote(appDir)} /E /R:3 /W:1 /NFL /NDL /NJH /NJS /NP >nul",
            $"start \"\" /D {Quote(appDir)} {Quote(exePath)}",
            $"rmdir /s /q {Quote(stagingDir)}",
            "(goto) 2>nul & del \"%~f0\"",
        };
        // The trailing CRLF ends the last command line.
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>
    /// Quotes keep paths with spaces whole, and doubling % stops cmd from expanding it as a
    /// variable.
    /// </summary>
    private static string Quote(string path) => "\"" + path.Replace("%", "%%") + "\"";
}
