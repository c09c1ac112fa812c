namespace selvanex.App.Infrastructure;

/// <summary>
/// 一次更新检查的结果。Reachable：已取到清单；UpdateAvailable：云端版本更新（升级失败时也为 true）；
/// Message 是给用户看的一句话。
/// </summary>
public sealed record UpdateCheckResult(
    bool Reachable,
    bool UpdateAvailable,
    string CurrentVersion,
    string? LatestVersion,
    string Message,
    string? SourceUrl);
