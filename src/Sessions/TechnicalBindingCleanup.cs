/*
 * Deletes bindings whose display name AutomaticSessionRegistration treats as a technical window
 * identifier, first moving their memos to the unbound scope. Bindings that are kept lose any
 * aliases of that kind. The result lists the removed names and whether currentBindingId was among
 * them.
 */
using selvanex.App.Memos;
using selvanex.App.Recognition;

namespace selvanex.App.Sessions;

public sealed record TechnicalBindingCleanupResult(
    IReadOnlyList<string> RemovedNames,
    bool CurrentBindingRemoved)
{
    public int RemovedCount => RemovedNames.Count;

    public static TechnicalBindingCleanupResult None { get; } = new([], false);
}

public static class TechnicalBindingCleanup
{
    public static TechnicalBindingCleanupResult Run(
        ISessionBindingStore sessions,
        ICurrentMemoStore memos,
        AppScope scope,
        string? currentBindingId)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(memos);
        ArgumentNullException.ThrowIfNull(scope);

        IReadOnlyList<SessionBinding> bindings = sessions.LoadAll();
        List<string> removedNames = [];
        bool currentRemoved = false;

        foreach (SessionBinding binding in bindings)
        {
            if (!AutomaticSessionRegistration.IsTechnicalWindowIdentifier(binding.DisplayName))
            {
                foreach (string alias in binding.OcrAliases.Where(AutomaticSessionRegistration.IsTechnicalWindowIdentifier))
                {
                    sessions.RemoveOcrAlias(binding.Id, alias);
                }

                continue;
            }

            // Memos are moved to the unbound scope key before the binding row is deleted.
            memos.MoveScope(binding.Id, scope.UnboundScopeKey);
            sessions.Delete(binding.Id);
            removedNames.Add(binding.DisplayName);
            currentRemoved |= string.Equals(binding.Id, currentBindingId, StringComparison.OrdinalIgnoreCase);
        }

        // The shared None instance is returned when nothing was removed.
        return removedNames.Count == 0 && !currentRemoved
            ? TechnicalBindingCleanupResult.None
            : new TechnicalBindingCleanupResult(removedNames, currentRemoved);
    }
}
