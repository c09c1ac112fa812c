/*
 * Holds the per-app runtime state for one conversation app. The constructor builds the memo,
 * memo-overview and session-binding stores on one database, all keyed by the adapter's scope, and
 * reads back the last bound session id. Binding identity lives in CurrentBindingId, and
 * CachedBinding is only a helper copy that ResolveCurrentBinding refreshes from the store.
 * ProtectManualBinding and IsManualBindingProtected together stop passive paths from rebinding:
 * first for a time window, then for a number of checks. The remaining properties carry OCR and
 * title-watch state between capture passes.
 */
using System.Drawing;
using selvanex.App.Association;
using selvanex.App.Memos;
using selvanex.App.Recognition;
using selvanex.App.Sessions;

namespace selvanex.App.Docking;

public sealed class AppRuntime
{
    public AppRuntime(
        IConversationAppAdapter adapter,
        SqliteDatabase database,
        MemoOperationLogger logger,
        IOcrProbeService ocr)
    {
        Adapter = adapter;
        // Memos is the only store that also receives the operation logger; all three stores are
        // keyed by the same adapter scope.
        Memos = new SqliteCurrentMemoStore(database, adapter.Scope, logger);
        Overview = new SqliteCurrentMemoOverviewStore(database, adapter.Scope);
        Sessions = new SqliteSessionBindingStore(database, adapter.Scope);
        ChatObserver = new ChatMessageObserver(ocr);
        // Only the id is restored at startup, so CachedBinding stays null until SetCurrentBinding
        // or ResolveCurrentBinding fills it.
        CurrentBindingId = Sessions.GetCurrentSessionId();
    }

    public IConversationAppAdapter Adapter { get; }
    public AppScope Scope => Adapter.Scope;
    public AutomaticSessionRegistration Registration { get; } = new();
    public ICurrentMemoStore Memos { get; }
    public ICurrentMemoOverviewStore Overview { get; }
    public ISessionBindingStore Sessions { get; }
    public ChatMessageObserver ChatObserver { get; }

    /// <summary>
    /// 当前已绑定的会话 id（稳定身份）。这是绑定状态的真相源：
    /// 记忆作用域键就是它本身，缓存条目会话只作为 UI/预暖的辅助对象。
    /// 这样只要 id 还在，绑定就稳定，不再受任何缓存字段或刷新时序影响。
    /// </summary>
    public string? CurrentBindingId { get; set; }

    /// <summary>
    /// 当前缓存的会话条目，仅供 UI、最近记录分区与候选预暖使用，不再是绑定真相源。
    /// 只能通过 SetCurrentBinding 写入，保证与 CurrentBindingId 的一致性。
    /// </summary>
    public SessionBinding? CachedBinding { get; private set; }

    /// <summary>
    /// Writes both fields together so the cache can never carry a different id; passing null clears
    /// both the binding and its id.
    /// </summary>
    public void SetCurrentBinding(SessionBinding? binding)
    {
        CachedBinding = binding;
        CurrentBindingId = binding?.Id;
    }

    /// <summary>
    /// 用绑定 id 从存储解析当前会话条目：id 仍在存储里就返回最新条目（顺便刷新
    /// CachedBinding），存储已无此 id 时按 id 退回到缓存条目，确实没有才返回 null。
    /// </summary>
    public SessionBinding? ResolveCurrentBinding()
    {
        // A blank or whitespace id counts as unbound and also drops any stale cached entry.
        if (string.IsNullOrWhiteSpace(CurrentBindingId))
        {
            CachedBinding = null;
            return null;
        }

        var stored = Sessions.GetById(CurrentBindingId);
        if (stored is not null)
        {
            CachedBinding = stored;
            return stored;
        }

        // The store no longer has this id, so keep the cached entry only if it belongs to the same
        // id, compared case-insensitively ("abc" matches "ABC").
        var cached = CachedBinding;
        return cached is not null && string.Equals(cached.Id, CurrentBindingId, StringComparison.OrdinalIgnoreCase)
            ? cached
            : null;
    }

    public string? LastOcrText { get; set; } = string.Empty;
    public string? LastPublishedDisplayName { get; set; }
    public Rectangle? TitleRegion { get; set; }
    public Rectangle? MessageRegion { get; set; }
    public Size TitleRegionWindowSize { get; set; }
    public byte[]? LastTitleWatchSignature { get; set; }
    public string? LastTitleFingerprint { get; set; } = string.Empty;
    public int UnbindEvidenceCount { get; set; }

    /// <summary>
    /// 最近一次用户手动绑定的截止时间。在此之前已绑定状态是用户确认过的，
    /// 被动取景/评分路径不再把它静默改绑到别的会话。
    /// </summary>
    public DateTimeOffset ManualBindingProtectUntil { get; set; } = DateTimeOffset.MinValue;

    /// <summary>
    /// 截止时间过后仍可保护的剩余次数：每次检查消耗一次，
    /// 避免切换瞬间标题栏还是旧内容而被再次刷新成旧会话（"切进去立刻弹回"）。
    /// </summary>
    public int ManualBindingProtectPassesRemaining { get; set; }

    public void ProtectManualBinding(TimeSpan duration, int passes = 3)
    {
        ManualBindingProtectUntil = DateTimeOffset.Now.Add(duration);
        // Passes are clamped to at least 1, so passes = 0 still grants one check after the
        // deadline; any unbind evidence gathered so far is discarded.
        ManualBindingProtectPassesRemaining = Math.Max(1, passes);
        UnbindEvidenceCount = 0;
    }

    /// <summary>
    /// This check changes state. With no bound id it is always false. Up to the deadline it is true
    /// without using a pass. After the deadline each call uses up one pass: with 3 passes, three
    /// calls return true and the fourth returns false.
    /// </summary>
    public bool IsManualBindingProtected(DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(CurrentBindingId))
        {
            return false;
        }

        if (now <= ManualBindingProtectUntil)
        {
            return true;
        }

        if (ManualBindingProtectPassesRemaining > 0)
        {
            ManualBindingProtectPassesRemaining--;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A null binding maps to the scope's unbound key, so unbound memos still have a stable key.
    /// </summary>
    public string ScopeKeyFor(SessionBinding? binding) => binding?.Id ?? Scope.UnboundScopeKey;
}
