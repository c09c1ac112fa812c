using selvanex.App.Recognition;
using SkiaSharp;

namespace selvanex.App.Tests.Recognition;

public sealed class NativeOnnxOcrServiceTests
{
    [Fact]
    public void ReadsALineDrawnInAnImageWithTheLatinModels()
    {
        // The models are read from models/v5 beside the test binaries, so this test needs them
        // copied there.
        var dir = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        var models = new OcrModelPaths(
            Path.Combine(dir, OcrModelLocator.DetFileName),
            Path.Combine(dir, OcrModelLocator.ClsFileName),
            Path.Combine(dir, "latin_PP-OCRv5_rec_mobile_infer.onnx"),
            Path.Combine(dir, "ppocrv5_latin_dict.txt"));
        using var ocr = new NativeOnnxOcrService(models);

        var title = NativeOnnxOcrService.ToTitleResult(ocr.RecognizeImage(DrawText("Hello OCR 2024")));

        Assert.True(title.Ok, title.Error);
        Assert.Contains("Hello", title.Text);
        Assert.Contains("2024", title.Text);
        Assert.True(title.HasConfidence);
    }

    [Fact]
    public void WithoutChineseModelsItIsUnavailableAndFails()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // An empty root holds no models. Construction must still succeed, and the failure must
        // name the missing Chinese recognizer file.
        using var ocr = new NativeOnnxOcrService([root]);

        var result = ocr.RecognizeImage(DrawText("x"));

        Assert.False(ocr.IsAvailable);
        Assert.False(result.Ok);
        Assert.Contains(OcrModelLocator.ChineseRecFileName, result.Error);
    }

    /// <summary>
    /// Renders black antialiased 40 px text at baseline 55 on a white 480×80 canvas and returns it
    /// as PNG bytes.
    /// </summary>
    private static byte[] DrawText(string text)
    {
        using var surface = SKSurface.Create(new SKImageInfo(480, 80));
        surface.Canvas.Clear(SKColors.White);
        using var font = new SKFont(SKTypeface.Default, 40);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        surface.Canvas.DrawText(text, 20, 55, font, paint);
        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
