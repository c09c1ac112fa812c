/*
 * Caches process names by pid for a fixed lifetime, so the many windows of one process cost one
 * resolver call per TTL. The clock and the TTL can be injected. Each entry stores an absolute
 * expiry tick, and PurgeExpired removes stale entries separately from lookups.
 */
using System.Collections.Concurrent;

namespace selvanex.App.Docking;

/// <summary>
/// 进程名解析缓存：Process.GetProcessById 是系统调用，按 5 秒 TTL 缓存，
/// 同一进程的多个窗口共享一次解析结果。
/// </summary>
internal sealed class ProcessNameCache
{
    public const long DefaultTtlMs = 5000;

    private readonly Func<uint, string> _resolver;
    private readonly Func<long> _clock;
    private readonly long _ttlMs;
    private readonly ConcurrentDictionary<uint, (string Name, long ExpiresAt)> _entries = new();

    public ProcessNameCache(Func<uint, string> resolver, Func<long>? clock = null, long ttlMs = DefaultTtlMs)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        // A zero or negative TTL is rejected, because every entry would already be expired when
        // stored.
        if (ttlMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ttlMs), "缓存时长必须为正数。");
        }

        _resolver = resolver;
        _clock = clock ?? (() => Environment.TickCount64);
        _ttlMs = ttlMs;
    }

    public int Count => _entries.Count;

    public string GetOrResolve(uint pid)
    {
        var now = _clock();
        // An entry is fresh only while ExpiresAt is strictly greater than now. With the 5000 ms
        // TTL, a name resolved at tick 1000 is reused through tick 5999 and resolved again at
        // 6000.
        if (_entries.TryGetValue(pid, out var entry) && entry.ExpiresAt > now)
        {
            return entry.Name;
        }

        var name = _resolver(pid);
        // Every resolver result, including an empty name, is stored and replaces any stale entry
        // for the same pid.
        _entries[pid] = (name, now + _ttlMs);
        return name;
    }

    public void PurgeExpired()
    {
        var now = _clock();
        // Removing entries from a ConcurrentDictionary while enumerating it is allowed and doesn't
        // throw.
        foreach (var entry in _entries)
        {
            if (entry.Value.ExpiresAt <= now)
            {
                _entries.TryRemove(entry.Key, out _);
            }
        }
    }
}
