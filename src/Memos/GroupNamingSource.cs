using selvanex.App.Sessions;

namespace selvanex.App.Memos;

/// <summary>一个宿主应用的会话绑定与备忘；备忘的作用域键是绑定 Id。</summary>
public sealed record GroupNamingSource(AppScope Scope, ISessionBindingStore Sessions, ICurrentMemoStore Memos);
