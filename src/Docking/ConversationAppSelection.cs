/*
 * Tracks which of a fixed, non-empty list of adapters is active, starting with the first. Update
 * picks the adapter whose process owns the foreground window, and TrySelect picks one by app id.
 * Both return true only when Current actually changes, so callers can rebuild state on true.
 */
using System.Linq;

namespace selvanex.App.Docking;

/// <summary>当前活动会话应用。它只随焦点变化，不参与映射选择或保存。</summary>
public sealed class ConversationAppSelection
{
    private readonly IReadOnlyList<IConversationAppAdapter> _adapters;

    public ConversationAppSelection(IReadOnlyList<IConversationAppAdapter> adapters)
    {
        if (adapters is null || adapters.Count == 0)
        {
            throw new ArgumentException("至少需要一个会话应用适配器。", nameof(adapters));
        }

        _adapters = adapters;
        Current = adapters[0];
    }

    public IConversationAppAdapter Current { get; private set; }
    public IReadOnlyList<IConversationAppAdapter> Adapters => _adapters;

    public bool Update(IntPtr foregroundWindow)
    {
        if (foregroundWindow == IntPtr.Zero)
        {
            return false;
        }
        var info = NativeWindowEnumeration.Describe(foregroundWindow);
        if (info is null)
        {
            return false;
        }
        // If several adapters claim the process, the first in list order wins.
        var candidate = _adapters.FirstOrDefault(a => a.OwnsProcess(info.ProcessName));
        // An unowned foreground process, such as a non-chat app taking focus, leaves the current
        // selection unchanged.
        if (candidate is null || ReferenceEquals(candidate, Current))
        {
            return false;
        }
        Current = candidate;
        return true;
    }

    public bool TrySelect(string appId)
    {
        // App ids match case-insensitively.
        var candidate = _adapters.FirstOrDefault(a =>
            string.Equals(a.Scope.AppId, appId, StringComparison.OrdinalIgnoreCase));
        if (candidate is null || ReferenceEquals(candidate, Current))
        {
            return false;
        }
        Current = candidate;
        return true;
    }
}
