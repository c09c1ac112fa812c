using System.Drawing;
using selvanex.App.Docking;

namespace selvanex.App.Tests.Docking;

public sealed class MessageAreaGeometryTests
{
    private static readonly Rectangle Window = new(100, 100, 900, 600);

    // The region (300,50 600×400) was measured on a 1200×800 window; on this 900×600 window it
    // becomes (225,38 450×300), i.e. screen x 325..774, y 138..437.
    [Theory]
    [InlineData(330, 150, true)]
    [InlineData(800, 200, false)]
    [InlineData(500, 500, false)]
    public void RescalesTheRegionMeasuredOnAnotherWindowSize(int x, int y, bool expected)
        => Assert.Equal(expected, MessageAreaGeometry.IsInMessageArea(
            Window, new Rectangle(300, 50, 600, 400), new Size(1200, 800), x, y));

    [Fact]
    public void NoRegionMeansNoMessageArea()
        => Assert.False(MessageAreaGeometry.IsInMessageArea(Window, null, null, 500, 400));
}
