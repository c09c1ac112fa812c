using System.ComponentModel;
using System.Runtime.InteropServices;

namespace selvanex.App.Docking;

/// <summary>
/// 经 SendInput 向前台窗口发送按键。插入的事件少于发送数时抛出 <see cref="Win32Exception"/>。
/// </summary>
internal static class NativeKeyboardInput
{
    internal const ushort VirtualKeyA = 0x41;
    internal const ushort VirtualKeyC = 0x43;
    internal const ushort VirtualKeyF = 0x46;
    internal const ushort VirtualKeyReturn = 0x0D;
    private const ushort VirtualKeyControl = 0x11;
    private const ushort VirtualKeyMenu = 0x12;
    private const uint InputKeyboard = 1;
    private const uint KeyEventFKeyUp = 0x0002;
    private const uint KeyEventFUnicode = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeInput
    {
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>The union is sized by its largest member, MOUSEINPUT; SendInput rejects a smaller cbSize.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, NativeInput[] inputs, int size);

    /// <summary>Alt+键。</summary>
    internal static void SendAltChord(ushort virtualKey) => SendChord(VirtualKeyMenu, virtualKey);

    /// <summary>Ctrl+键。</summary>
    internal static void SendControlChord(ushort virtualKey) => SendChord(VirtualKeyControl, virtualKey);

    /// <summary>单键按下并抬起。</summary>
    internal static void SendKey(ushort virtualKey) => Send(Key(virtualKey, 0, 0), Key(virtualKey, 0, KeyEventFKeyUp));

    /// <summary>逐个 UTF-16 单元以 Unicode 按键输入文字。</summary>
    internal static void SendText(string text)
        => Send(text.SelectMany(c => new[] { Key(0, c, KeyEventFUnicode), Key(0, c, KeyEventFUnicode | KeyEventFKeyUp) }).ToArray());

    private static void SendChord(ushort modifier, ushort virtualKey)
        => Send(Key(modifier, 0, 0), Key(virtualKey, 0, 0), Key(virtualKey, 0, KeyEventFKeyUp), Key(modifier, 0, KeyEventFKeyUp));

    private static NativeInput Key(ushort virtualKey, ushort scanCode, uint flags)
        => new() { Type = InputKeyboard, Data = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = scanCode, Flags = flags } } };

    private static void Send(params NativeInput[] inputs)
    {
        if (inputs.Length == 0)
        {
            return;
        }

        // When input is blocked by another thread, SendInput inserts fewer events than were sent.
        uint inserted = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeInput>());
        if (inserted != inputs.Length)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
