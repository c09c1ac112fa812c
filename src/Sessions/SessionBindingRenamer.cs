/*
 * The rename trims the new name, rejects empty input or a missing binding, and treats an unchanged
 * name as a non-rename that still carries the binding. Otherwise it renames the binding and
 * records the original name as an alias. If the alias step throws, it renames back and reports
 * failure. A successful outcome carries a before→after message and the re-read binding.
 */
using System;
using Microsoft.Data.Sqlite;
using selvanex.App.Infrastructure;

namespace selvanex.App.Sessions;

public sealed record SessionRenameOutcome(bool Renamed, string Message, SessionBinding? Binding)
{
    public static SessionRenameOutcome Failed(string message) => new(false, message, null);
}

public static class SessionBindingRenamer
{
    /// <summary>
    /// 重命名会话，同时把原群名登记为别名，使旧名再次出现时仍能认回这个群。
    /// 登记别名失败即整体回滚重命名。
    /// </summary>
    public static SessionRenameOutcome RenameSessionKeepingOriginalAsAlias(
        ISessionBindingStore store,
        string bindingId,
        string newDisplayName)
    {
        ArgumentNullException.ThrowIfNull(store);

        // Null and whitespace-only input both end up empty and are rejected.
        var newName = newDisplayName?.Trim() ?? string.Empty;
        if (newName.Length == 0)
            return SessionRenameOutcome.Failed("新群名不能为空。");

        var binding = store.GetById(bindingId);
        if (binding is null)
            return SessionRenameOutcome.Failed("会话绑定不存在，可能已被删除。");

        var originalName = binding.DisplayName;
        // The comparison is ordinal, so a change only in letter case goes ahead as a real rename.
        if (string.Equals(originalName, newName, StringComparison.Ordinal)) return new SessionRenameOutcome(false,"新群名与当前群名相同，无需修改。",binding);

        try
        {
            var renamed = store.Rename(binding.Id, newName);
            try
            {
                store.AddOcrAlias(binding.Id, originalName);
            }
            catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
            {
                WindowDiagnosticLogger.Instance.Warn("登记原群名别名失败，回滚重命名：" + ex.GetType().Name);
                // The rollback rename is outside the inner catch. If it throws one of the caught
                // types, the outer catch returns that exception's message instead.
                store.Rename(binding.Id, originalName);
                return SessionRenameOutcome.Failed("无法登记原群名别名，已撤销重命名。");
            }

            return new SessionRenameOutcome(true, $"“{originalName}” → “{renamed.DisplayName}”", store.GetById(binding.Id) ?? renamed);
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            return SessionRenameOutcome.Failed(ex.Message);
        }
    }
}
