/*
 * Persists session bindings, which are keyed by id and can be found by display name, plus a
 * nullable current session id that is read and set on its own.
 */
using System.Collections.Generic;

namespace selvanex.App.Sessions;

public interface ISessionBindingStore
{
    IReadOnlyList<SessionBinding> LoadAll();
    SessionBinding? GetById(string id);
    SessionBinding? FindByName(string displayName);
    /// <summary>
    /// The fingerprint is optional; the method returns the created binding.
    /// </summary>
    SessionBinding Create(string displayName, string? visualFingerprint = null);
    SessionBinding Rename(string id, string newDisplayName);
    void UpdateFingerprint(string id, string? visualFingerprint);
    void AddOcrAlias(string id, string aliasText);
    void RemoveOcrAlias(string id, string aliasText);
    void Delete(string id);
    string? GetCurrentSessionId();
    /// <summary>
    /// Accepts null as a valid value for the current session id.
    /// </summary>
    void SetCurrentSessionId(string? id);
}
