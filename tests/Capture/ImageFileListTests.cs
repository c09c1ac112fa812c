using selvanex.App.Capture;

namespace selvanex.App.Tests.Capture;

public sealed class ImageFileListTests
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47];

    [Fact]
    public void ReadKeepsDecodableImagesAndSkipsMissingUndecodableAndNonImageFiles()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string good = Path.Combine(dir, "good.PNG");
            string broken = Path.Combine(dir, "broken.jpg");
            string notes = Path.Combine(dir, "notes.txt");
            // Extensions match regardless of case ("good.PNG" comes back as ".png"). The .txt file
            // carries a PNG signature but is still rejected by its extension.
            File.WriteAllBytes(good, [.. PngSignature, 1, 2]);
            File.WriteAllText(broken, "not an image");
            File.WriteAllBytes(notes, PngSignature);
            var decoded = new List<int>();

            // Stands in for the WPF transcoder: only bytes with a PNG signature decode.
            var images = ImageFileList.Read(
                [good, Path.Combine(dir, "missing.png"), broken, notes],
                bytes =>
                {
                    decoded.Add(bytes.Length);
                    return bytes.AsSpan().StartsWith(PngSignature) ? bytes : null;
                });

            var image = Assert.Single(images);
            Assert.Equal(".png", image.Extension);
            // 4 signature bytes plus 2 payload bytes.
            Assert.Equal(6, image.Bytes.Length);
            // Only good and broken reach the decoder. The missing file and the .txt are dropped
            // before any decode.
            Assert.Equal(2, decoded.Count);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
