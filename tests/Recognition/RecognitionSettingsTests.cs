using selvanex.App.Memos;
using selvanex.App.Recognition;

namespace selvanex.App.Tests.Recognition;

public sealed class RecognitionSettingsTests
{
    [Theory]
    [InlineData(5, 2, 0.99, 1)]
    [InlineData(-1, -0.5, 0.3, 0)]
    [InlineData(double.NaN, double.NaN, 0.3, 0.08)]
    [InlineData(0.75, 0.1, 0.75, 0.1)]
    public void NormalizeClampsOutOfRangeValues(double tolerance, double separation, double expectedTolerance, double expectedSeparation)
    {
        var normalized = new RecognitionSettings { Tolerance = tolerance, SeparationThreshold = separation }.Normalize();

        Assert.Equal(expectedTolerance, normalized.Tolerance);
        Assert.Equal(expectedSeparation, normalized.SeparationThreshold);
    }

    [Fact]
    public void StoreRoundTripsNormalizedSettingsPerApp()
    {
        var database = new SqliteDatabase(Path.Combine(Directory.CreateTempSubdirectory().FullName, "t.db"));
        database.Initialize();
        var store = new SqliteRecognitionSettingsStore(database);

        // Save stores the normalized value, so separation 3 reads back as 1. An app with nothing
        // saved loads Default.
        store.Save("wechat", new RecognitionSettings { Tolerance = 0.9, SeparationThreshold = 3 });

        Assert.Equal(new RecognitionSettings { Tolerance = 0.9, SeparationThreshold = 1 }, store.Load("wechat"));
        Assert.Equal(RecognitionSettings.Default, store.Load("wework"));
    }
}
