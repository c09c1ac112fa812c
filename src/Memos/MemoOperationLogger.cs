namespace selvanex.App.Memos;

/// <summary>备忘录操作日志，写入指定目录。</summary>
public sealed class MemoOperationLogger
{
    /// <summary>
    /// Log directory; must not be null.
    /// </summary>
    private readonly string _directory;
    /// <summary>
    /// Lock object for serialising log writes.
    /// </summary>
    private readonly object _lock = new();

    public MemoOperationLogger(string logsDirectory) =>
        _directory = logsDirectory ?? throw new ArgumentNullException(nameof(logsDirectory));
}
