/*
 * Holds a session's name, its app id and its notes.
 */
namespace selvanex.App.Memos;

public sealed record AgentSessionMemos(string SessionName, string AppId, IReadOnlyList<string> Notes);
