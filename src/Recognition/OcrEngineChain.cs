namespace selvanex.App.Recognition;

/// <summary>
/// 把 <see cref="OcrFallbackPolicy"/> 的多层回退组合成一个 <see cref="IOcrProbeService"/>：
/// 先原生 ONNX（设置开启且可用时），再交给 secondary（Python RapidOCR → Windows OCR）。
/// 两个开关每次探测时重新读取，设置与模型的变化即时生效。
/// </summary>
public sealed class OcrEngineChain : IOcrProbeService
{
    private readonly IOcrProbeService _native;
    /// <summary>
    /// Read on every probe, not cached, so a finished model download or a changed setting applies
    /// to the next call.
    /// </summary>
    private readonly Func<bool> _nativeAvailable;
    private readonly Func<bool> _preferNative;
    /// <summary>
    /// Only its probe method is handed to the policy, so the policy alone decides whether secondary
    /// runs.
    /// </summary>
    private readonly IOcrProbeService _secondary;

    /// <summary><paramref name="nativeAvailable"/> 与 <paramref name="preferNative"/> 在每次探测时读取。</summary>
    public OcrEngineChain(
        IOcrProbeService native,
        Func<bool> nativeAvailable,
        Func<bool> preferNative,
        IOcrProbeService secondary)
    {
        // All four are required. A null fails here rather than at the first probe.
        _native = native ?? throw new ArgumentNullException(nameof(native));
        _nativeAvailable = nativeAvailable ?? throw new ArgumentNullException(nameof(nativeAvailable));
        _preferNative = preferNative ?? throw new ArgumentNullException(nameof(preferNative));
        _secondary = secondary ?? throw new ArgumentNullException(nameof(secondary));
    }

    /// <summary>两层引擎名，以 → 连接。</summary>
    public string Name => $"{_native.Name}→{_secondary.Name}";

    /// <summary>按 <see cref="OcrFallbackPolicy.ProbeTitle"/> 的回退顺序识别标题。</summary>
    public OcrTitleResult ProbeTitle(System.Drawing.Bitmap titleBitmap) =>
        OcrFallbackPolicy.ProbeTitle(_native, _nativeAvailable(), _preferNative(), titleBitmap, _secondary.ProbeTitle);

    /// <summary>按 <see cref="OcrFallbackPolicy.ProbeChat"/> 的回退顺序识别聊天行。</summary>
    public OcrChatResult ProbeChat(System.Drawing.Bitmap chatBitmap) =>
        OcrFallbackPolicy.ProbeChat(_native, _nativeAvailable(), _preferNative(), chatBitmap, _secondary.ProbeChat);
}
