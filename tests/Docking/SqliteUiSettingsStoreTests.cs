using selvanex.App.Docking;
using selvanex.App.Tests.Memos;

namespace selvanex.App.Tests.Docking;

public sealed class SqliteUiSettingsStoreTests
{
    [Fact]
    public void DefaultsNameExistingTriggerAndLayout()
    {
        using var temp = new TempDatabase();

        // With nothing stored, Load returns the defaults: open on hover, and reserve space when
        // maximized.
        var loaded = new SqliteUiSettingsStore(temp.Database).Load();

        Assert.Equal(OpenTrigger.Hover, loaded.OpenTrigger);
        Assert.Equal(MaximizedLayoutMode.ReserveSpace, loaded.MaximizedLayoutMode);
    }

    [Fact]
    public void StoredSettingsComeBackNormalizedAndBrokenJsonGivesDefaults()
    {
        using var temp = new TempDatabase();
        var store = new SqliteUiSettingsStore(temp.Database);

        // On load, an out-of-range width is clamped to the maximum and an undefined enum value
        // falls back to ReserveSpace. A blank shortcut falls back to its default, and the folder
        // is trimmed and unquoted.
        store.Save(UiSettings.Default with
        {
            SidebarWidthAdjustment = 500,
            OpenTrigger = OpenTrigger.DoubleClick,
            MaximizedLayoutMode = (MaximizedLayoutMode)9,
            AllMemosShortcut = " ",
            WorkBuddyExchangeDir = " \"D:\\wb\" ",
        });
        var loaded = store.Load();

        Assert.Equal(UiSettings.MaxWidthAdjustment, loaded.SidebarWidthAdjustment);
        Assert.Equal(OpenTrigger.DoubleClick, loaded.OpenTrigger);
        Assert.Equal(MaximizedLayoutMode.ReserveSpace, loaded.MaximizedLayoutMode);
        Assert.Equal(UiSettings.Default.AllMemosShortcut, loaded.AllMemosShortcut);
        Assert.Equal("D:\\wb", loaded.WorkBuddyExchangeDir);

        // Stored JSON that cannot be parsed yields the defaults instead of throwing.
        temp.Database.SetState(SqliteUiSettingsStore.StateKey, "{broken");
        Assert.Equal(UiSettings.Default, store.Load());
    }
}
