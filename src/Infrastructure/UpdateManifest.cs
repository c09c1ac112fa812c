namespace selvanex.App.Infrastructure;

/// <summary>云端更新清单 latest.json 的内容；Size 未知时为 null。</summary>
public sealed record UpdateManifest(
    string Version,
    string BuildId,
    string PackageUrl,
    string Sha256,
    string PublishedAt,
    string Notes,
    long? Size);
