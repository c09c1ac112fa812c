using selvanex.App.Infrastructure;

namespace selvanex.App.Tests.Infrastructure;

public sealed class AppVersionInfoTests
{
    [Theory]
    [InlineData("v1.2", "1.10.0", -1)]
    [InlineData("1.2", "V1.2.0", 0)]
    [InlineData("1.0.10", "1.0.9", 1)]
    [InlineData("2.0", null, 1)]
    [InlineData("1.0.0-beta", "1.0.0", 0)]
    public void CompareGoesPartByPart(string? a, string? b, int expected)
    {
        // Only the sign is checked. A leading v and hyphen suffixes are ignored, missing parts
        // count as zero, and null sorts lowest.
        Assert.Equal(expected, Math.Sign(AppVersionInfo.Compare(a, b)));
    }

    [Fact]
    public void CurrentIsTheBareDottedVersion()
    {
        Assert.Matches(@"^\d+\.\d+\.\d+$", AppVersionInfo.Current);
    }
}
