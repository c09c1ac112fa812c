/*
 * Registers user-configured global hotkeys against a hidden window and raises Triggered when one
 * fires. Shortcut text such as "Ctrl+Shift+M" goes through TryParse into a modifier mask and
 * virtual-key code, and Register then passes these to RegisterHotKey with an id derived from the
 * action. WndProc maps incoming WM_HOTKEY ids back to actions. The _registered map is the only
 * record of which ids are live, so Unregister and Dispose only release what it holds. Format
 * produces text that TryParse reads back.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace selvanex.App.Docking;

/// <summary>
/// 用户可配置的全局快捷键：统一的动作枚举、修饰键位掩码、注册前校验，
/// 以及设置面板所需的按键录入格式化。
/// </summary>
public sealed class GlobalShortcutService : IDisposable
{
    /// <summary>
    /// Modifier bits passed straight to RegisterHotKey; TryParse ORs them, so "Ctrl+Shift" yields
    /// 0x0006.
    /// </summary>
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;
    /// <summary>
    /// Added on every registration so holding the combination down does not fire repeatedly.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    private const int WmHotKey = 0x0312;
    private const int HotKeyIdBase = 45473;

    private readonly HwndSource _source;
    /// <summary>
    /// Maps each action to the exact text it was registered with; an action appears here only while
    /// its hotkey is live.
    /// </summary>
    private readonly Dictionary<ShortcutAction, string> _registered = new();
    private bool _disposed;

    public GlobalShortcutService()
    {
        // A parent of HwndMessage makes this a message-only window, which exists just to receive
        // WM_HOTKEY.
        var parameters = new HwndSourceParameters("selvanex.hotkey")
        {
            ParentWindow = HwndMessage,
            WindowStyle = 0,
        };
        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);
    }

    public event Action<ShortcutAction>? Triggered;

    public string? RegisteredShortcut(ShortcutAction action) =>
        _registered.TryGetValue(action, out var text) ? text : null;

    /// <summary>按快捷键文本注册动作；文本非法或组合被占用时返回说明，成功返回 null。</summary>
    public string? Register(ShortcutAction action, string shortcutText)
    {
        if (_disposed) return "快捷键服务已释放。";
        if (!TryParse(shortcutText, out var modifiers, out var virtualKey, out var error))
        {
            return error;
        }

        // The old binding is released before the new one is attempted, so a failed registration
        // leaves the action with no shortcut at all.
        Unregister(action);
        if (!RegisterHotKey(_source.Handle, IdOf(action), modifiers | ModNoRepeat, virtualKey))
        {
            // GetLastWin32Error is meaningful here because the import sets SetLastError.
            return $"快捷键 {shortcutText} 注册失败（可能已被其它程序占用，错误码 {Marshal.GetLastWin32Error()}）。";
        }

        // Recorded only after the OS accepted it, so Unregister never releases an id it did not
        // obtain.
        _registered[action] = shortcutText;
        return null;
    }

    /// <summary>注销动作的当前绑定。仅移除自身登记的项；从未注册住任何快捷键时为空操作。</summary>
    public void Unregister(ShortcutAction action)
    {
        if (!_registered.Remove(action))
        {
            return;
        }

        UnregisterHotKey(_source.Handle, IdOf(action));
    }

    // ---------------------------------------------------------------
    // 文本 ↔ 注册位掩码
    // ---------------------------------------------------------------

    /// <summary>解析 "Ctrl+Shift+M" 形式的快捷键文本。</summary>
    public static bool TryParse(string text, out uint modifiers, out uint virtualKey, out string error)
    {
        modifiers = 0;
        virtualKey = 0;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "快捷键不能为空。";
            return false;
        }

        // Empty pieces are dropped and the rest trimmed, so " ctrl + m " parses like "Ctrl+M".
        // Repeated modifiers just re-set the same bit.
        foreach (var token in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (token.ToLowerInvariant())
            {
                case "ctrl" or "control":
                    modifiers |= ModControl;
                    continue;
                case "shift":
                    modifiers |= ModShift;
                    continue;
                case "alt":
                    modifiers |= ModAlt;
                    continue;
                case "win" or "windows":
                    modifiers |= ModWin;
                    continue;
            }

            // A second non-modifier token is rejected, so "Ctrl+A+B" fails on "B".
            if (virtualKey != 0 || !TryParseKey(token, out virtualKey))
            {
                error = $"无法识别的按键：{token}";
                return false;
            }
        }

        if (virtualKey == 0)
        {
            error = "快捷键缺少主键。";
            return false;
        }

        if (modifiers == 0)
        {
            error = "快捷键必须包含修饰键（Ctrl / Shift / Alt / Win）。";
            return false;
        }

        return true;
    }

    /// <summary>按键录入控件的回写格式。</summary>
    public static string Format(ModifierKeys modifiers, Key key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        // Digit keys are written bare ("Ctrl+5" rather than "Ctrl+D5"); TryParseKey adds the "D"
        // back, so the text round-trips.
        parts.Add(key is >= Key.D0 and <= Key.D9 ? (key - Key.D0).ToString() : key.ToString());
        return string.Join("+", parts);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The keys are copied first because Unregister removes entries from the dictionary being
        // iterated.
        foreach (var action in _registered.Keys.ToList())
        {
            Unregister(action);
        }

        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    /// <summary>
    /// Each action gets a distinct id, for example base + 2 for the action whose value is 2.
    /// WndProc subtracts the same base to recover it.
    /// </summary>
    private static int IdOf(ShortcutAction action) => HotKeyIdBase + (int)action;

    private static bool TryParseKey(string token, out uint virtualKey)
    {
        virtualKey = 0;
        // 单个数字常见于 D0-D9 的书写
        if (token.Length == 1 && char.IsDigit(token[0]))
        {
            token = "D" + token;
        }

        if (!Enum.TryParse<Key>(token, ignoreCase: true, out var key) || key == Key.None)
        {
            return false;
        }

        // Keys with no virtual-key mapping come back as 0 and are treated as unparseable.
        virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
        return virtualKey != 0;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmHotKey) return IntPtr.Zero;

        var id = wParam.ToInt32() - HotKeyIdBase;
        // Only ids that map to a defined action are marked handled; other WM_HOTKEY messages pass
        // through.
        if (Enum.IsDefined(typeof(ShortcutAction), id))
        {
            handled = true;
            Triggered?.Invoke((ShortcutAction)id);
        }

        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private static readonly IntPtr HwndMessage = new(-3);
}
