/*
 * Process-wide diagnostic log that keeps the newest 400 lines in memory and a key/value status
 * table. Each write, status change or clear raises Changed synchronously on the caller's thread.
 * Configure sets the log directory, and each line is also passed to AppendToFile.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;

namespace selvanex.App.Infrastructure;

public sealed partial class WindowDiagnosticLogger
{
    /// <summary>
    /// Lazy&lt;T&gt; with default settings builds the single instance thread-safely on first
    /// access.
    /// </summary>
    private static readonly Lazy<WindowDiagnosticLogger> LazyInstance = new(() => new WindowDiagnosticLogger());
    private readonly ConcurrentQueue<string> _lines = new();
    private readonly ConcurrentDictionary<string, string> _status = new(StringComparer.Ordinal);
    private readonly object _fileLock = new();
    private string? _logDirectory;
    private const int MaxMemoryLines = 400;
    public event Action? Changed;

    public static WindowDiagnosticLogger Instance => LazyInstance.Value;

    public void Configure(string logDirectory)
    {
        _logDirectory = logDirectory;
        try
        {
            Directory.CreateDirectory(logDirectory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The directory is cleared before warning, so the warning itself is written with no
            // directory set.
            _logDirectory = null;
            Warn($"日志目录不可用：{exception.Message}");
        }
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message} | {exception.GetType().Name}: {exception.Message}");

    public void SetStatus(string key, string value)
    {
        // The newest value for a key overwrites the old one; keys compare ordinally
        // (case-sensitive).
        _status[key] = value;
        Changed?.Invoke();
    }

    public string GetStatus(string key, string fallback = "") =>
        _status.TryGetValue(key, out var value) ? value : fallback;

    public IReadOnlyList<string> Snapshot() => _lines.ToArray();

    public void Clear()
    {
        // Drains only the in-memory lines; status entries are kept.
        while (_lines.TryDequeue(out _))
        {
        }

        Changed?.Invoke();
    }

    private void Write(string level, string message)
    {
        // Invariant culture keeps the timestamp format fixed, for example
        // "2000-01-01T12:00:00.123+08:00 [INFO] msg".
        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffzzz} [{level}] {message}");
        _lines.Enqueue(line);
        // Drops the oldest lines until at most 400 remain.
        while (_lines.Count > MaxMemoryLines && _lines.TryDequeue(out _))
        {
        }

        AppendToFile(line);
        Changed?.Invoke();
    }
}
