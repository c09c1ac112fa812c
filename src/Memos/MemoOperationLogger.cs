/*
 * Appends timestamped operation lines to one UTF-8 log file per local day. Writes are serialised
 * through a per-instance lock, and IO or permission failures are dropped silently.
 */
using System.Globalization;
using System.Text;

namespace selvanex.App.Memos;

/// <summary>备忘录操作日志，写入指定目录。</summary>
public sealed class MemoOperationLogger
{
    private readonly string _directory;
    /// <summary>
    /// Keeps directory creation and the append of one call from overlapping with another call on
    /// this instance.
    /// </summary>
    private readonly object _lock = new();

    public MemoOperationLogger(string logsDirectory) =>
        _directory = logsDirectory ?? throw new ArgumentNullException(nameof(logsDirectory));

    /// <summary>
    /// Appends one line to the day's operation log. It runs after the database write has
    /// succeeded, so file errors are swallowed.
    /// </summary>
    public void Log(string operation, string detail)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                var now = DateTimeOffset.Now;
                // The file name comes from the local date, so entries roll over to a new file
                // after local midnight.
                var path = Path.Combine(_directory, string.Create(CultureInfo.InvariantCulture, $"memo-operations-{now:yyyyMMdd}.log"));
                // UTF8Encoding(false) writes no byte-order mark.
                File.AppendAllText(
                    path,
                    string.Create(CultureInfo.InvariantCulture, $"{now:yyyy-MM-ddTHH:mm:ss.fffzzz} {operation} {detail}{Environment.NewLine}"),
                    new UTF8Encoding(false));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
