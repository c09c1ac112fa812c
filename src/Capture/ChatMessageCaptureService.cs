using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using selvanex.App.Docking;
using selvanex.App.Infrastructure;

namespace selvanex.App.Capture;

/// <summary>
/// 经剪贴板读取前台聊天窗口的选区：发送 Ctrl+C，等剪贴板序号变化后读出文字与图片。
/// 须在 UI 线程调用（剪贴板要求 STA）。
/// </summary>
public sealed class ChatMessageCaptureService
{
    private const int ClipboardTimeoutMs = 800;
    private const int ClipboardPollMs = 40;
    private const int ModifierReleaseTimeoutMs = 1000;

    /// <summary>Shift, Alt and the Windows keys: held with Ctrl+C they make another chord.</summary>
    private static readonly int[] HotkeyModifierKeys = [0x10, 0x12, 0x5B, 0x5C];

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>
    /// 复制当前选区并返回其文字与图片；Ctrl+C 没带来新内容时，改用用户先前已复制到剪贴板的图片。
    /// </summary>
    public async Task<CapturedSelection> CaptureSelectedContentAsync(Point cursor)
    {
        if (await CopySelectionAsync())
        {
            return new CapturedSelection(ReadClipboardText() ?? string.Empty, ClipboardImageHelper.TryReadClipboardImages());
        }

        // Earlier clipboard text is not taken, since it is not the selection; an image the user
        // copied by hand (right click → copy) is, as the caller's notice asks the user to do.
        WindowDiagnosticLogger.Instance.Info($"摘录选中：剪贴板无新内容（光标 {cursor.X},{cursor.Y}）");
        IReadOnlyList<CapturedImage> copied = ClipboardImageHelper.TryReadClipboardImages();
        return copied.Count > 0 ? new CapturedSelection(string.Empty, copied) : CapturedSelection.Empty;
    }

    /// <summary>复制当前选区并返回其文字；没有新内容时返回 null。</summary>
    public async Task<string?> CaptureSelectedTextViaClipboardAsync()
        => await CopySelectionAsync() ? ReadClipboardText() : null;

    /// <summary>双击 <paramref name="point"/> 选中消息后，复制并返回选中的文字；没有新内容时返回 null。</summary>
    public Task<string?> CaptureSelectedTextAsync(Point point)
        => CaptureSelectedTextViaClipboardAsync();

    /// <summary>发送 Ctrl+C 并等待剪贴板序号变化；超时或发送失败时返回 false。</summary>
    private static async Task<bool> CopySelectionAsync()
    {
        // The hotkey that started the capture may still be held down.
        for (int waited = 0; waited < ModifierReleaseTimeoutMs && HotkeyModifierKeys.Any(k => GetAsyncKeyState(k) < 0); waited += ClipboardPollMs)
        {
            await Task.Delay(ClipboardPollMs);
        }

        uint before = GetClipboardSequenceNumber();
        try
        {
            NativeKeyboardInput.SendControlChord(NativeKeyboardInput.VirtualKeyC);
        }
        catch (Win32Exception ex)
        {
            WindowDiagnosticLogger.Instance.Warn("发送 Ctrl+C 失败：" + ex.Message);
            return false;
        }

        for (int waited = 0; waited < ClipboardTimeoutMs; waited += ClipboardPollMs)
        {
            await Task.Delay(ClipboardPollMs);
            if (GetClipboardSequenceNumber() != before)
            {
                // The sequence changes with the first format written; one more pause lets the app
                // finish writing the others before they are read.
                await Task.Delay(ClipboardPollMs);
                return true;
            }
        }

        return false;
    }

    private static string? ReadClipboardText()
    {
        try
        {
            return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
        }
        catch (ExternalException ex)
        {
            WindowDiagnosticLogger.Instance.Warn("读取剪贴板文字失败：" + ex.Message);
            return null;
        }
    }
}
