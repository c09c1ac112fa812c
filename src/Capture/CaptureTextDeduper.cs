namespace selvanex.App.Capture;

/// <summary>摘录去重：同一段文字（空白归一后）在短时间内只接受一次。</summary>
public sealed class CaptureTextDeduper
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(3);
    private readonly Dictionary<string, DateTimeOffset> _accepted = new(StringComparer.Ordinal);

    /// <summary>同一文字在窗口期内已被接受过则返回 false；否则记下并返回 true。</summary>
    public bool TryAccept(string text, DateTimeOffset now)
    {
        // Splitting on whitespace and rejoining with one space makes "a  b\n" and "a b" the same
        // key.
        string key = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // An entry exactly three seconds old already counts as expired, so that text is accepted
        // again.
        foreach (string old in _accepted.Where(p => now - p.Value >= Window).Select(p => p.Key).ToList())
        {
            _accepted.Remove(old);
        }

        return _accepted.TryAdd(key, now);
    }
}
