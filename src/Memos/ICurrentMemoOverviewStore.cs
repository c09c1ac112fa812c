/*
 * Reads every active memo as a read-only list of overview items.
 */
using System.Collections.Generic;

namespace selvanex.App.Memos;

public interface ICurrentMemoOverviewStore
{
    IReadOnlyList<CurrentMemoOverviewItem> LoadAllActiveMemos();
}
