using System.Globalization;

namespace selvanex.App.Infrastructure;

/// <summary>下载进度；TotalBytes 未知时 Percent 为 null。</summary>
public readonly record struct DownloadProgress(long BytesReceived, long? TotalBytes)
{
    /// <summary>0–100 的百分比；总大小未知时为 null。</summary>
    public double? Percent => TotalBytes is { } total && total > 0
        ? Math.Min(100.0, BytesReceived * 100.0 / total)
        : null;

    /// <summary>例如 "3.2 MB / 12.5 MB（26%）"；总大小未知时只有已下载量。</summary>
    public string Describe() => Percent is { } pct
        ? string.Create(CultureInfo.InvariantCulture, $"{Megabytes(BytesReceived)} / {Megabytes(TotalBytes!.Value)}（{pct:0}%）")
        : Megabytes(BytesReceived);

    private static string Megabytes(long bytes) =>
        string.Create(CultureInfo.InvariantCulture, $"{bytes / 1048576.0:0.0} MB");
}
