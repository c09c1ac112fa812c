/*
 * Chooses between a native OCR engine and a caller-supplied fallback for title and chat probes,
 * and builds the engine status line shown to the user. Each probe tries the native engine only
 * when it is preferred, reported available and non-null. That call goes through SafeTitle or
 * SafeChat, which turn selected exception types into failure results so the fallback still runs.
 * Whatever the fallback returns is passed back without checking.
 */
namespace selvanex.App.Recognition;

/// <summary>
/// OCR 引擎多层优先级逻辑（pure 类，无 IO），用于单元测试。
/// 第 1 层：原生 .NET ONNX OCR（RapidOcrNet）—— 设置中开启且可用时优先使用。
/// 第 2 层：调用方提供的回退（Python RapidOCR 桥接）。
/// 第 3 层：Windows 原生 OCR（<c>Windows.Media.Ocr</c>）—— 仅当第 1/2 层都不可用时使用。
///
/// 这样当主要引擎不可用时仍能完成识别。
/// </summary>
public static class OcrFallbackPolicy
{
    /// <summary>
    /// 引擎是否"可用"：返回 Ok，并附带非空文字（窗口标题或聊天行）。
    /// </summary>
    public static bool IsUsable(OcrTitleResult result) => result != null && result.Ok && !string.IsNullOrWhiteSpace(result.Text);

    /// <summary>
    /// 对 bitmap 做标题探测，按优先级链式回退。
    /// 只有当 <paramref name="preferNative" /> 且 <paramref name="nativeAvailable" /> 且
    /// <paramref name="native" /> 不为 null 时才会首先尝试 <paramref name="native" />；
    /// 任一条件不满足，或原生引擎返回无用结果，都会调用 <paramref name="secondary" />。
    /// </summary>
    public static OcrTitleResult ProbeTitle(
        IOcrProbeService? native,
        bool nativeAvailable,
        bool preferNative,
        System.Drawing.Bitmap bitmap,
        Func<System.Drawing.Bitmap, OcrTitleResult> secondary)
    {
        // The fallback is required even when the native engine will be tried, because it is called
        // after a failed or empty native result.
        ArgumentNullException.ThrowIfNull(secondary);

        if (preferNative && nativeAvailable && native != null)
        {
            var primary = SafeTitle(native, bitmap);
            // A native title result is kept only when it is Ok and has non-blank text; anything
            // else falls through to the fallback.
            if (IsUsable(primary))
            {
                return primary;
            }
        }

        // The secondary result is returned as is, even when it is itself a failure or empty.
        return secondary(bitmap);
    }

    /// <summary>
    /// 聊天行探测，使用与标题相同的链式策略。
    /// 聊天 ROI 返回的原生引擎结果只要有至少一行就视为有用。
    /// </summary>
    public static OcrChatResult ProbeChat(
        IOcrProbeService? native,
        bool nativeAvailable,
        bool preferNative,
        System.Drawing.Bitmap bitmap,
        Func<System.Drawing.Bitmap, OcrChatResult> secondary)
    {
        ArgumentNullException.ThrowIfNull(secondary);

        if (preferNative && nativeAvailable && native != null)
        {
            var primary = SafeChat(native, bitmap);
            // For chat the test is at least one line rather than non-blank text, so an Ok result
            // with a null or empty line list falls through to the fallback.
            if (primary != null && primary.Ok && primary.Lines is { Count: > 0 })
            {
                return primary;
            }
        }

        return secondary(bitmap);
    }

    /// <summary>
    /// 构建面向 UI 的引擎说明，帮助用户了解当前实际使用的是哪个 OCR 引擎。
    /// </summary>
    public static string BuildStatusText(
        bool preferNative,
        bool nativeAvailable,
        string nativeDetail,
        bool pythonAvailable,
        string pythonDetail)
    {
        string primary;
        // The label follows the same precedence as the probes: native when preferred and
        // available, else Python when available, else the Windows label. For example, a preferred
        // but unavailable native engine with Python available shows the Python label.
        if (preferNative && nativeAvailable)
        {
            primary = "当前引擎：.NET 离线 ONNX OCR（RapidOcrNet）";
        }
        else if (pythonAvailable)
        {
            primary = "当前引擎：Python RapidOCR";
        }
        else
        {
            primary = "当前引擎：Windows 原生 OCR（兜底）";
        }

        // The native detail appears only when native is preferred, while the Python detail is
        // always appended, whatever engine is active.
        var onnx = preferNative ? $"ONNX：{nativeDetail}" : "ONNX：已在设置中关闭";
        return $"{primary}｜{onnx}｜Python：{pythonDetail}";
    }

    private static OcrTitleResult SafeTitle(IOcrProbeService engine, System.Drawing.Bitmap bitmap)
    {
        try
        {
            // Only the five listed exception types become a failure result tagged with the engine
            // name and message. Any other exception propagates out of ProbeTitle, and the fallback
            // is not reached.
            return engine.ProbeTitle(bitmap);
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                   or IOException
                                   or OutOfMemoryException
                                   or ArgumentException
                                   or NotSupportedException)
        {
            return OcrTitleResult.Failure(engine.Name, ex.Message);
        }
    }

    private static OcrChatResult SafeChat(IOcrProbeService engine, System.Drawing.Bitmap bitmap)
    {
        try
        {
            // Same filter as SafeTitle, so an unlisted exception type escapes ProbeChat.
            return engine.ProbeChat(bitmap);
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                   or IOException
                                   or OutOfMemoryException
                                   or ArgumentException
                                   or NotSupportedException)
        {
            return OcrChatResult.Failure(engine.Name, ex.Message);
        }
    }
}
