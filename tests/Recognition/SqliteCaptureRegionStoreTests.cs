using selvanex.App.Recognition;
using selvanex.App.Tests.Memos;

namespace selvanex.App.Tests.Recognition;

public sealed class SqliteCaptureRegionStoreTests
{
    [Fact]
    public void RegionRoundTripsPerAppKindAndProfile()
    {
        using var temp = new TempDatabase();
        var store = new SqliteCaptureRegionStore(temp.Database);

        store.Save("wechat", "title", new CaptureRegionSettings(0.1, 0.2, 0.3, 0.4));
        // A second save under the same app and kind replaces the first.
        store.Save("wechat", "title", new CaptureRegionSettings(0.2, 0.2, 0.3, 0.4));

        Assert.Equal(new CaptureRegionSettings(0.2, 0.2, 0.3, 0.4), store.Load("wechat", "title"));
        // The profile is part of the key, so a region saved without one is not found under
        // "other".
        Assert.Null(store.Load("wechat", "title", "other"));
        Assert.Null(store.Load("wework", "title"));
        store.Reset("wechat", "title");
        Assert.Null(store.Load("wechat", "title"));
    }
}
