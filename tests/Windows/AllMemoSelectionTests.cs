using selvanex.App.Memos;
using selvanex.App.Windows;

namespace selvanex.App.Tests.Windows;

public sealed class AllMemoSelectionTests
{
    private static AllMemoRow Row(int index, string todoId, string scopeKey) =>
        new(index, new CurrentMemoOverviewItem(todoId, scopeKey, "群", true, "内容", [], DateTimeOffset.MinValue));

    [Fact]
    public void HeaderIsTriStateAndToggleSelectsAllUnlessAllAreSelected()
    {
        var rows = new[] { Row(1, "t1", "b1"), Row(2, "t2", "b1"), Row(3, "", "b2") };
        // The result is false when the list is empty or nothing is selected, null when only some
        // rows are selected, and true when all are.
        Assert.False(AllMemoSelection.Summarize([]));
        Assert.False(AllMemoSelection.Summarize(rows));

        rows[0].IsSelected = true;
        Assert.Null(AllMemoSelection.Summarize(rows));
        // From a partial selection the toggle selects all; from all it clears all.
        AllMemoSelection.ToggleAll(rows);
        Assert.True(AllMemoSelection.Summarize(rows));
        AllMemoSelection.ToggleAll(rows);
        Assert.Empty(AllMemoSelection.SelectedOf(rows));
    }

    [Fact]
    public void SelectionIsRestoredByKeyOnRebuiltRows()
    {
        var before = new[] { Row(1, "t1", "b1"), Row(2, "", "b2"), Row(3, "t3", "b2") };
        before[1].IsSelected = true;
        before[2].IsSelected = true;
        var keys = AllMemoSelection.CaptureKeys(before);

        var after = new[] { Row(1, "t3", "b2"), Row(2, "t1", "b1"), Row(3, "", "b2") };
        after[1].IsSelected = true;
        AllMemoSelection.Restore(after, keys);

        Assert.Equal([true, false, true], after.Select(r => r.IsSelected));
    }
}
