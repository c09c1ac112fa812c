using System;

namespace selvanex.App.Memos;

/// <summary>
/// Logical account scope for imported/captured memos inside one app.
/// </summary>
public sealed record AppScope(string AppId, string AccountScope)
{
    /// <summary>
    /// Also used as the column default in AppScopeMigrator, so rows from before scoping fall into
    /// this scope.
    /// </summary>
    public const string DefaultAccountScope = "default";

    public static AppScope WeChatDefault { get; } = new("wechat", DefaultAccountScope);
    public static AppScope WeWorkDefault { get; } = new("wework", DefaultAccountScope);

    /// <summary>Key under which the current session id of this scope is stored.</summary>
    public string CurrentSessionStateKey => "current_session_id:" + AppId + ":" + AccountScope;

    /// <summary>Key used for the unbound pseudo-session.</summary>
    public string UnboundScopeKey => "unbound:" + AppId + ":" + AccountScope;

    /// <summary>True when the stored scope key is the unbound capture pseudo-session.</summary>
    public bool IsUnboundScopeKey(string scopeKey)
        => string.Equals(scopeKey, UnboundScopeKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>Resolves a scope from a create-memo style appId; an empty id means WeChat, unknown apps get the default account scope.</summary>
    public static AppScope ForAppId(string? appId)
    {
        // App ids are trimmed but keep their casing unless they match a known app, which returns
        // the shared instance.
        var normalized = (appId ?? string.Empty).Trim();
        if (normalized.Length == 0 || string.Equals(normalized, WeChatDefault.AppId, StringComparison.OrdinalIgnoreCase))
        {
            return WeChatDefault;
        }

        if (string.Equals(normalized, WeWorkDefault.AppId, StringComparison.OrdinalIgnoreCase))
        {
            return WeWorkDefault;
        }

        // Unknown apps always get the default account scope; ForAppId never assigns another
        // account.
        return new AppScope(normalized, DefaultAccountScope);
    }

    public override string ToString() => AppId + ":" + AccountScope;
}
