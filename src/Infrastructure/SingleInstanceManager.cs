namespace selvanex.App.Infrastructure;

/// <summary>
/// Keeps one running copy per user: a named mutex marks the first copy, and a named event lets a
/// later copy ask it to show itself.
/// </summary>
public sealed class SingleInstanceManager : IDisposable
{
    private static readonly string NamePrefix = @"Local\selvanex.SideMemo." + Environment.UserName;
    private static readonly string MutexName = NamePrefix + ".Instance";
    private static readonly string EventName = NamePrefix + ".Activate";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle? _activation;
    private readonly ManualResetEvent _stop = new(false);
    private readonly Thread? _listener;
    private bool _disposed;

    /// <summary>
    /// Takes the mutex. In the first copy, <paramref name="onActivationRequested"/> runs on a
    /// background thread each time a later copy signals.
    /// </summary>
    public SingleInstanceManager(Action onActivationRequested)
    {
        ArgumentNullException.ThrowIfNull(onActivationRequested);
        _mutex = new Mutex(true, MutexName, out var createdNew);
        IsFirstInstance = createdNew;
        if (!createdNew)
        {
            return;
        }

        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        _listener = new Thread(() =>
        {
            while (WaitHandle.WaitAny([_activation, _stop]) == 0)
            {
                onActivationRequested();
            }
        })
        {
            IsBackground = true,
            Name = "SingleInstanceListener",
        };
        _listener.Start();
    }

    /// <summary>True when no other copy held the mutex.</summary>
    public bool IsFirstInstance { get; }

    /// <summary>
    /// Asks the running copy to show itself; does nothing when it no longer listens.
    /// </summary>
    public void SignalExistingInstance()
    {
        if (EventWaitHandle.TryOpenExisting(EventName, out var activation))
        {
            using (activation)
            {
                activation.Set();
            }
        }
    }

    /// <summary>Stops the listener and releases the mutex.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _stop.Set();
        _listener?.Join();
        _activation?.Dispose();
        if (IsFirstInstance)
        {
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
        _stop.Dispose();
    }
}
