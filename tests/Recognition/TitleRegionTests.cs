using selvanex.App.Recognition;

namespace selvanex.App.Tests.Recognition;

public sealed class TitleRegionTests
{
    /// <summary>
    /// Columns left of the divider are 225, the divider column is 190, and the rest are 245. Null
    /// gives a uniform 240 with no edge to find.
    /// </summary>
    private static GrayImage Window(int width, int height, int? dividerX)
    {
        var pixels = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                pixels[y * width + x] = dividerX is null ? (byte)240 : x < dividerX ? (byte)225 : x == dividerX ? (byte)190 : (byte)245;
            }
        }

        return new GrayImage(width, height, pixels);
    }

    [Fact]
    public void TitleAndMessageSitRightOfTheSessionListDivider()
    {
        var regions = new AdaptiveRegionLocator().Locate(Window(600, 400, 150), "wechat");

        Assert.False(regions.UsedFallback);
        Assert.NotNull(regions.DividerX);
        // Allows 5 px either side of the drawn divider column.
        Assert.InRange(regions.DividerX!.Value, 145, 155);
        Assert.True(regions.Title.Left > regions.DividerX);
        Assert.True(regions.Message.Top > regions.Title.Bottom);
    }

    [Fact]
    public void UniformWindowFallsBackToTheUserRegion()
    {
        var user = CaptureRegionSettings.DefaultTitle("wechat");
        var regions = new AdaptiveRegionLocator().Locate(Window(600, 400, null), "wechat", userTitle: user);

        Assert.True(regions.UsedFallback);
        // On fallback the user's fractional region is scaled to the 600×400 window.
        Assert.Equal(user.ToPixelRectangle(new System.Drawing.Size(600, 400)), regions.Title);
    }

    [Fact]
    public void FingerprintMatchesTheSameTitleBetterThanAnother()
    {
        // A 96×24 light strip with dark strokes every 3 px over 30 px from the offset. Offset 60
        // moves them to the other side of the strip.
        static GrayImage Title(int offset)
        {
            var pixels = Enumerable.Repeat((byte)250, 96 * 24).ToArray();
            for (var y = 8; y < 16; y++)
            {
                for (var x = offset; x < offset + 30; x += 3)
                {
                    pixels[y * 96 + x] = 20;
                }
            }

            return new GrayImage(96, 24, pixels);
        }

        var stored = TemplateFingerprintCodec.Encode(Title(5));
        var same = TemplateFingerprintCodec.TryCompare(stored, TemplateFingerprintCodec.Encode(Title(5)));
        var other = TemplateFingerprintCodec.TryCompare(stored, TemplateFingerprintCodec.Encode(Title(60)));

        // An identical image scores exactly 1.0, and an unparseable stored fingerprint yields null
        // rather than a score.
        Assert.Equal(1.0, same);
        Assert.True(other < 0.5);
        Assert.Null(TemplateFingerprintCodec.TryCompare(stored, "garbage"));
    }
}
