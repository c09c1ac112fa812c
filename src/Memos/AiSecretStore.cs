using System;
using System.Security.Cryptography;
using System.Text;
using selvanex.App.Infrastructure;

namespace selvanex.App.Memos;

/// <summary>
/// Persists the AI API key in the app's own SQLite database under its own `app_state` row,
/// wrapped with the app's secret protector.
/// </summary>
public sealed class AiSecretStore
{
    /// <summary>
    /// Changing this key orphans any key already stored.
    /// </summary>
    public const string StateKey = "ai_naming_api_key_protected";

    private readonly SqliteDatabase _database;
    private readonly ISecretProtector _protector;

    public AiSecretStore(SqliteDatabase database, ISecretProtector protector)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    /// <summary>
    /// Checks only that a value is stored, not that it still decrypts; Load can still return null.
    /// </summary>
    public bool HasKey() => !string.IsNullOrWhiteSpace(_database.GetState(StateKey));

    /// <summary>
    /// A null, empty or whitespace-only key deletes the stored value instead of saving it.
    /// </summary>
    public void Save(string? apiKey)
    {
        var trimmed = apiKey?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            _database.DeleteState(StateKey);
            return;
        }

        // Stored as Base64 of the protected UTF-8 bytes; Load reverses these steps in the opposite
        // order.
        var protectedBytes = _protector.Protect(Encoding.UTF8.GetBytes(trimmed));
        _database.SetState(StateKey, Convert.ToBase64String(protectedBytes));
    }

    /// <summary>Returns null when no key is configured, or when decryption no longer succeeds (e.g. a different Windows user).</summary>
    public string? Load()
    {
        var stored = _database.GetState(StateKey);
        if (string.IsNullOrWhiteSpace(stored)) return null;
        try
        {
            // Bad Base64, failed decryption and argument errors are caught below; other exceptions
            // propagate.
            return Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(stored)));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // An unreadable key is treated as "not configured" rather than a hard failure; logged so the cause stays diagnosable.
            WindowDiagnosticLogger.Instance.Warn($"AI 密钥无法解密，已视为未配置：{ex.GetType().Name}");
            return null;
        }
    }
}
