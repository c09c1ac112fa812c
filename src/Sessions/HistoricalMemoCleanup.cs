using System;
using selvanex.App.Association;
using selvanex.App.Memos;

namespace selvanex.App.Sessions;

/// <summary>
/// 启动时对已有备忘录做一次就地清洗，迁移“备忘录保护修复”之前落库的污染内容。
///
/// 覆盖两处备忘录：各已注册会话的备忘录，以及当前应用范围下未绑定会话的备忘录。
/// 已经干净的内容不会被改写，避免每次启动都产生无意义的持久化写入。
/// </summary>
public static class HistoricalMemoCleanup
{
    public static int Run(ISessionBindingStore sessions, ICurrentMemoStore memos, AppScope scope)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(memos);
        ArgumentNullException.ThrowIfNull(scope);

        var cleaned = 0;
        foreach (var binding in sessions.LoadAll())
            cleaned += CleanScope(memos, binding.Id, binding.DisplayName);

        // The unbound scope gets null as its session name, because no session is tied to it.
        cleaned += CleanScope(memos, scope.UnboundScopeKey, null);
        return cleaned;
    }

    private static int CleanScope(ICurrentMemoStore memos, string scopeKey, string? boundSessionName)
    {
        var cleaned = 0;

        foreach (var todo in memos.LoadTodos(scopeKey))
        {
            var fixedContent = StructuredChatMessageExtractor.CleanPollutedMemoContent(todo.Content, boundSessionName);
            // The comparison is ordinal, so any difference returned by the cleaner, even in case
            // or whitespace, counts as a rewrite and is persisted with its attachments unchanged.
            if (!string.Equals(fixedContent, todo.Content, StringComparison.Ordinal))
            {
                memos.UpdateTodo(todo.Id, fixedContent, todo.Attachments);
                cleaned++;
            }
        }

        var memo = memos.LoadMemo(scopeKey);
        var fixedMemo = StructuredChatMessageExtractor.CleanPollutedMemoContent(memo.Content, boundSessionName);
        // The memo is cleaned even when empty, but an empty memo is never saved or counted.
        if (!memo.IsEmpty && !string.Equals(fixedMemo, memo.Content, StringComparison.Ordinal))
        {
            memos.SaveMemo(scopeKey, fixedMemo, memo.Attachments);
            cleaned++;
        }

        return cleaned;
    }
}
