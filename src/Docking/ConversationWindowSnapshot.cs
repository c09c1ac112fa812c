/*
 * Immutable description of a candidate conversation window with its ranking score. The derived
 * flags decide whether the window is treated as minimized and whether it is large enough to scan.
 */
using System.Drawing;

namespace selvanex.App.Docking;

public sealed record ConversationWindowSnapshot(
    IntPtr Handle,
    Rectangle Bounds,
    bool IsMinimized,
    string ProcessName,
    string Title,
    string ClassName,
    int Score)
{
    /// <summary>会话应用窗口被最小化时的典型坐标会巨大的负数。</summary>
    public const int ParkedCoordinateThreshold = -30000;

    /// <summary>IsIconic 仅在窗口真正最小化时为真；此类会话应用最小化后<b>不会</b>被系统置为图标化，而是停泊到屏幕外（实测坐标 -32000，0x0），因此 IsIconic 始终为假。必须再靠停泊坐标识别“已最小化”，否则「最小化时禁用扫描」会失效。</summary>
    public bool IsParkedOffscreen =>
        Bounds.X <= ParkedCoordinateThreshold || Bounds.Y <= ParkedCoordinateThreshold;

    /// <summary>有效最小化 = <c>IsIconic</c> 或 停泊在屏幕外。</summary>
    public bool IsEffectivelyMinimized => IsMinimized || IsParkedOffscreen;

    /// <summary>
    /// Needs both dimensions at least 200 px; a 199×800 window is rejected.
    /// </summary>
    public bool IsUsable => !IsEffectivelyMinimized && Bounds.Width >= 200 && Bounds.Height >= 200;
}
