using selvanex.App.Recognition;

namespace selvanex.App.Tests.Recognition;

public sealed class TitleWatchChangeDetectorTests
{
    // A light 240×24 title bar with dark 30 px glyphs every 40 px in its left half.
    private static GrayImage Title(int glyphs)
    {
        var pixels = Enumerable.Repeat((byte)235, 240 * 24).ToArray();
        for (var g = 0; g < glyphs; g++)
            for (var y = 6; y < 18; y++)
                Array.Fill(pixels, (byte)30, y * 240 + 10 + g * 40, 30);
        return new GrayImage(240, 24, pixels);
    }

    [Theory]
    [InlineData(2, false)]
    [InlineData(3, true)]
    public void ReportsAChangeOnlyWhenTheTitleIsRedrawnDifferently(int currentGlyphs, bool changed)
    {
        var result = TitleWatchChangeDetector.Compare(
            TitleWatchChangeDetector.ComputeSignature(Title(2)),
            TitleWatchChangeDetector.ComputeSignature(Title(currentGlyphs)));

        Assert.True(result.Comparable);
        Assert.Equal(changed, result.Changed);
    }

    [Fact]
    public void FirstSignatureIsNotComparableAndReportsNoChange()
    {
        // With no previous signature, the result is not comparable and is never reported as a
        // change.
        var result = TitleWatchChangeDetector.Compare(null, TitleWatchChangeDetector.ComputeSignature(Title(2)));

        Assert.False(result.Comparable);
        Assert.False(result.Changed);
    }
}
