using System.Drawing.Imaging;
using Microsoft.ML.OnnxRuntime;
using RapidOcrNet;
using selvanex.App.Infrastructure;
using SkiaSharp;

namespace selvanex.App.Recognition;

/// <summary>
/// 第 1 层 OCR：进程内的 .NET ONNX OCR（RapidOcrNet，PP-OCRv5 中文模型）。
/// 构造和 <see cref="Reload"/> 只查找模型文件；ONNX 会话在第一次识别时才加载。识别与重载互斥。
/// </summary>
public sealed class NativeOnnxOcrService : IOcrProbeService, IDisposable
{
    private const string EngineName = "onnx-rapidocrnet";

    private readonly Func<OcrModelPaths?> _locate;
    private readonly object _gate = new();
    private OcrModelPaths? _models;
    private RapidOcr? _engine;
    private bool _disposed;

    /// <summary>在这些根目录中查找中文模型（通常是 <see cref="OcrModelLocator.GetDefaultSearchRoots"/>）。</summary>
    public NativeOnnxOcrService(IReadOnlyList<string> searchRoots)
        : this(() => OcrModelLocator.Locate(searchRoots))
    {
    }

    /// <summary>使用一组给定的模型文件（测试用 RapidOcrNet 自带的拉丁模型）。</summary>
    internal NativeOnnxOcrService(OcrModelPaths models)
        : this(() => models)
    {
    }

    private NativeOnnxOcrService(Func<OcrModelPaths?> locate)
    {
        _locate = locate;
        StatusDetail = string.Empty;
        // Runs under the lock like any later reload. It only locates files, so construction never
        // loads an ONNX session.
        Reload();
    }

    /// <summary>引擎名 onnx-rapidocrnet。</summary>
    public string Name => EngineName;

    /// <summary>
    /// 模型文件齐备且未加载失败时为 true。Read without the lock, so the settings window does not
    /// wait for a running recognition.
    /// </summary>
    public bool IsAvailable => Volatile.Read(ref _models) != null && !Volatile.Read(ref _disposed);

    /// <summary>面向界面的引擎状态说明。</summary>
    public string StatusDetail { get; private set; }

    /// <summary>重新查找模型（例如下载完成后），丢弃已加载的会话，下次识别时按新模型加载。</summary>
    public void Reload()
    {
        lock (_gate)
        {
            // The old session is dropped before the paths change, so the next recognition builds a
            // session from the newly located models.
            _engine?.Dispose();
            _engine = null;
            _models = _locate();
            StatusDetail = _models == null
                ? $"未找到中文 OCR 模型（{OcrModelLocator.ChineseRecFileName} / {OcrModelLocator.ChineseKeysFileName}）"
                : "模型已就绪";
        }
    }

    /// <summary>识别标题图像，各行合并为一个标题结果。</summary>
    public OcrTitleResult ProbeTitle(System.Drawing.Bitmap titleBitmap) => ToTitleResult(RecognizeImage(ToPng(titleBitmap)));

    /// <summary>识别聊天图像，每个文字块一行。</summary>
    public OcrChatResult ProbeChat(System.Drawing.Bitmap chatBitmap) => RecognizeImage(ToPng(chatBitmap));

    /// <summary>释放已加载的 ONNX 会话；之后的识别都返回 Failure。</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _engine?.Dispose();
            _engine = null;
        }
    }

    /// <summary>识别一张编码过的图像（PNG 等 SkiaSharp 能解码的格式），每个文字块一行。</summary>
    internal OcrChatResult RecognizeImage(byte[] imageBytes)
    {
        lock (_gate)
        {
            if (_disposed || _models == null)
            {
                // Nothing is decoded after Dispose or while models are missing. The caller gets
                // the current status text as the reason.
                return OcrChatResult.Failure(EngineName, _disposed ? "OCR 引擎已释放" : StatusDetail);
            }

            try
            {
                using var bitmap = SKBitmap.Decode(imageBytes);
                if (bitmap == null)
                {
                    return OcrChatResult.Failure(EngineName, "图像无法解码");
                }

                // The session loads lazily on the first recognition after construction or Reload.
                // That call pays the load cost while holding the lock.
                if (_engine == null)
                {
                    var engine = new RapidOcr();
                    try
                    {
                        engine.InitModels(_models.Det, _models.Cls, _models.Rec, _models.Keys);
                    }
                    catch (Exception ex) when (ex is OnnxRuntimeException or IOException or DllNotFoundException or TypeInitializationException)
                    {
                        engine.Dispose();
                        // Clearing the paths makes IsAvailable false and stops retries. Later
                        // calls return the stored failure until Reload locates the models again.
                        _models = null;
                        StatusDetail = $"模型加载失败：{ex.Message}";
                        WindowDiagnosticLogger.Instance.Warn($"原生 OCR {StatusDetail}");
                        return OcrChatResult.Failure(EngineName, StatusDetail);
                    }

                    _engine = engine;
                }

                // Detect runs under _gate, so Reload and Dispose wait for a running recognition
                // instead of disposing the engine mid-call.
                var result = _engine.Detect(bitmap, RapidOcrOptions.Default);
                // Blocks whose normalized text is empty are dropped, so there can be fewer lines
                // than detected blocks.
                var lines = result.TextBlocks
                    .Select(ToLine)
                    .Where(l => l.Text.Length > 0)
                    .ToList();
                return new OcrChatResult(true, lines, EngineName, null);
            }
            catch (Exception ex) when (ex is OnnxRuntimeException or InvalidOperationException or ArgumentException)
            {
                WindowDiagnosticLogger.Instance.Warn($"原生 OCR 识别失败：{ex.Message}");
                return OcrChatResult.Failure(EngineName, ex.Message);
            }
        }
    }

    /// <summary>
    /// 把逐行结果变成标题结果：Text 按 <see cref="LocalOcrProbeService.MergeTitleLines"/> 合并同一行的碎片，
    /// Confidence 取各行得分的平均值。
    /// </summary>
    internal static OcrTitleResult ToTitleResult(OcrChatResult chat)
    {
        if (!chat.Ok)
        {
            return OcrTitleResult.Failure(chat.Engine, chat.Error ?? "识别失败");
        }

        // Average throws on an empty sequence, so zero lines report UnknownConfidence instead.
        var confidence = chat.Lines.Count == 0 ? OcrTitleResult.UnknownConfidence : chat.Lines.Average(l => l.Score);
        return new OcrTitleResult(
            true,
            LocalOcrProbeService.MergeTitleLines(chat.Lines),
            chat.Lines.Select(l => l.Text).ToList(),
            chat.Engine,
            null,
            confidence);
    }

    private static OcrLine ToLine(TextBlock block)
    {
        var points = block.BoxPoints;
        // Takes the bounding rectangle of the box points, which may be rotated. For example,
        // points (10,5), (50,8), (48,30) and (8,27) give left 10, top 5, right 50, bottom 30.
        var box = points is { Length: > 0 }
            ? System.Drawing.Rectangle.FromLTRB(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y))
            : System.Drawing.Rectangle.Empty;
        // Uses the mean of the per-character scores, and falls back to the box score when there
        // are none.
        var score = block.CharScores is { Length: > 0 } chars ? chars.Average() : block.BoxScore;
        return new OcrLine(OcrTextNormalizer.Normalize(block.Text), score, box);
    }

    private static byte[] ToPng(System.Drawing.Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
