using System.ComponentModel;
using System.Diagnostics;

namespace selvanex.App.Recognition;

/// <summary>
/// 调用本机 PixPin 的「截图识字并复制」，再从剪贴板等回识别出的文字。
/// 剪贴板的读取由调用方以委托传入（需要在 STA/UI 线程上调用）。
/// </summary>
public static class PixPinOcrBridgeService
{
    /// <summary>等待用户框选并识字的最长时间（设计取值）。</summary>
    public static readonly TimeSpan DefaultClipboardTimeout = TimeSpan.FromSeconds(90);

    /// <summary>轮询剪贴板序号的间隔（设计取值）。</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(250);

    private const string CopyOcrTextScript = "pixpin.screenShot(ShotAction.CopyOcrText)";

    /// <summary>
    /// 启动 PixPin 的识字截图：配置了路径就只用它，留空时依次检查 %LOCALAPPDATA%\PixPin 与 %ProgramFiles%\PixPin。
    /// 成功返回 null，否则返回给用户看的问题说明。
    /// </summary>
    public static string? TryLaunchCopyOcrText(string? configuredExecutablePath)
    {
        string? executable;
        if (!string.IsNullOrWhiteSpace(configuredExecutablePath))
        {
            // Surrounding whitespace is removed before quotes, so a quoted path pasted with spaces
            // around it still resolves.
            executable = configuredExecutablePath.Trim().Trim('"');
            if (!File.Exists(executable))
            {
                return $"未找到配置的 PixPin 程序：{executable}";
            }
        }
        else
        {
            executable = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                }
                .Where(root => root.Length > 0)
                .Select(root => Path.Combine(root, "PixPin", "PixPin.exe"))
                .FirstOrDefault(File.Exists);
            if (executable == null)
            {
                return "未找到 PixPin，请在“集成设置”中填写 PixPin.exe 的路径。";
            }
        }

        try
        {
            var info = new ProcessStartInfo(executable) { UseShellExecute = false };
            // ArgumentList passes the flag and the script as separate arguments, quoted as needed.
            info.ArgumentList.Add("-r");
            info.ArgumentList.Add(CopyOcrTextScript);
            // The handle is released at once and PixPin is not awaited. A null return only means
            // the process started.
            using var process = Process.Start(info);
            return null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return $"启动 PixPin 失败：{ex.Message}";
        }
    }

    /// <summary>
    /// 每隔 pollInterval 检查剪贴板序号；序号变了且读到非空文字就返回它。
    /// 超时或取消时返回 null（不抛出取消异常）。委托在调用方的同步上下文中调用。
    /// </summary>
    public static async Task<string?> WaitForClipboardTextAsync(
        uint sequenceBefore,
        Func<uint> getSequence,
        Func<string?> readText,
        TimeSpan timeout,
        TimeSpan pollInterval,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < timeout)
        {
            try
            {
                // The delay comes before the first check, so the earliest result arrives one
                // interval after the call. With the defaults that means up to about 360 polls in
                // 90 seconds.
                await Task.Delay(pollInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return null;
            }

            // The comparison is against the starting sequence, not the last one seen. After a
            // change that carries no text, every later poll reads the clipboard again.
            if (getSequence() != sequenceBefore)
            {
                var text = readText();
                // Empty or whitespace text does not end the wait. Polling continues until text
                // appears or time runs out.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        return null;
    }
}
