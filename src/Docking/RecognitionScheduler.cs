/*
 * Coordinates recognition runs so that at most one is active at a time. Request only stores the
 * newest reason. TryBegin starts a run when a reason is pending, the scheduler is not paused,
 * nothing is running and at least MinInterval has passed since the last start. Complete clears the
 * running flag. All state sits behind one lock, so these calls may come from different threads.
 * Each successful TryBegin must be followed by Complete, or every later TryBegin refuses.
 */
namespace selvanex.App.Docking;

/// 识别编排器。识别是昂贵且非可取消的（OCR 运行中），因此固定的轮询循环既浪费又意味着
/// 滞后。该类跟踪"观察"与"重建"的相关性：新输入只记录原因，由当前循环完成后继续处理，
/// 同时保证任意时刻最多只有一次识别在运行。
public sealed class RecognitionScheduler
{
    public static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(600);

    private readonly object _lock = new();
    /// <summary>
    /// Only the latest reason is kept, so several Requests before a run collapse into a single run
    /// that uses the last reason.
    /// </summary>
    private string? _pendingReason;
    private bool _running;
    private bool _paused;
    private string _pauseReason = string.Empty;
    /// <summary>
    /// MinValue lets the first TryBegin pass the throttle check whatever the clock says.
    /// </summary>
    private DateTimeOffset _lastStartedAt = DateTimeOffset.MinValue;

    public string LastTrigger { get; private set; } = "无";
    public string LastSkipReason { get; private set; } = "无";

    public string StatusText
    {
        get
        {
            lock (_lock)
            {
                if (_paused) return $"已暂停：{_pauseReason}";
                if (_running) return "识别中";
                return _pendingReason == null ? "空闲，等待新触发" : $"排队中：{_pendingReason}";
            }
        }
    }

    public bool IsPaused
    {
        get
        {
            lock (_lock) return _paused;
        }
    }

    /// 记录一次识别请求，调用方马上返回。
    public void Request(string reason)
    {
        lock (_lock)
        {
            // Requests made while paused are dropped, not queued. A reason that was already
            // pending before Pause survives and can start after Resume.
            if (_paused)
            {
                LastSkipReason = $"暂停中：{_pauseReason}";
                return;
            }
            _pendingReason = reason;
        }
    }

    /// 若允许开始一次识别则返回 true。调用方必须在之后调用 <see cref="Complete"/>。
    public bool TryBegin(DateTimeOffset now, out string reason)
    {
        lock (_lock)
        {
            reason = string.Empty;
            // With nothing pending it returns false without touching LastSkipReason, so that text
            // only records real refusals.
            if (_pendingReason == null) return false;

            if (_paused)
            {
                LastSkipReason = $"暂停中：{_pauseReason}";
                return false;
            }
            if (_running)
            {
                LastSkipReason = "上一次识别仍在进行";
                return false;
            }
            // Example: last start at 10:00:00.000 and now 10:00:00.400 gives 400 ms, which is
            // under 600 ms. The call is refused, but _pendingReason stays set for a later call.
            if (now - _lastStartedAt < MinInterval)
            {
                // 保留待办请求，让节流时间走完后再开始。
                LastSkipReason = "触发过于频繁，已节流";
                return false;
            }

            reason = _pendingReason;
            LastTrigger = $"{reason}（{now:HH:mm:ss}）";
            _pendingReason = null;
            _running = true;
            _lastStartedAt = now;
            return true;
        }
    }

    public void Complete()
    {
        lock (_lock)
        {
            // The pending reason is left alone, so a Request that arrived during the run starts on
            // the next TryBegin once the throttle allows.
            _running = false;
        }
    }

    public void Pause(string reason)
    {
        lock (_lock)
        {
            _paused = true;
            _pauseReason = reason;
        }
    }

    public void Resume()
    {
        lock (_lock)
        {
            _paused = false;
            _pauseReason = string.Empty;
        }
    }
}
