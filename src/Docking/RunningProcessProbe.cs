/*
 * Reports whether any of the given process names is running. The answer is cached for a fixed
 * duration, one second by default, so calls inside that window return the stored result without
 * enumerating processes. The internal constructor takes the clock and the existence check as
 * delegates, so tests can drive the cache. A failed query keeps the previous result and still
 * refreshes the timestamp.
 */
using System.ComponentModel;
using System.Diagnostics;
using selvanex.App.Infrastructure;

namespace selvanex.App.Docking;

/// 真实进程名探针。微信改名或被正则误伤时，进程存在这一客观事实能让识别恢复；
/// 带 1 秒缓存，杜绝在刷新循环中反复枚举系统进程。
internal sealed class RunningProcessProbe
{
    private static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromSeconds(1);

    private readonly string[] _processNames;
    private readonly TimeSpan _cacheDuration;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<string, bool> _exists;

    private DateTimeOffset _checkedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts false, so a failure on the very first query reports not running.
    /// </summary>
    private bool _lastResult;

    public RunningProcessProbe(params string[] processNames)
        : this(processNames, DefaultCacheDuration, () => DateTimeOffset.UtcNow, ProcessExists)
    {
    }

    internal RunningProcessProbe(
        string[] processNames,
        TimeSpan cacheDuration,
        Func<DateTimeOffset> clock,
        Func<string, bool> exists)
    {
        if (processNames is null || processNames.Length == 0)
            throw new ArgumentException("至少需要一个进程名。", nameof(processNames));
        _processNames = processNames;
        _cacheDuration = cacheDuration;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _exists = exists ?? throw new ArgumentNullException(nameof(exists));
    }

    public bool IsRunning()
    {
        var now = _clock();
        // Example: after a check at 0.0 s with a 1 s duration, a call at 0.7 s returns the cached
        // value, while a call at 1.0 s queries again.
        if (now - _checkedAt < _cacheDuration) return _lastResult;

        try
        {
            // Any stops at the first name found, so later names are not queried.
            _lastResult = _processNames.Any(_exists);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // 进程可能在枚举瞬间退出；查询失败沿用上一次结果，但仍缓存时间戳以避免高频重试同一失败。
            WindowDiagnosticLogger.Instance.Warn($"查询进程状态失败，沿用上次结果：{exception.Message}");
        }

        _checkedAt = now;
        return _lastResult;
    }

    private static bool ProcessExists(string processName)
    {
        // The returned Process objects hold handles, so every one of them is disposed even though
        // only the count is used.
        var processes = Process.GetProcessesByName(processName);
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }
}
