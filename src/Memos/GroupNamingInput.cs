namespace selvanex.App.Memos;

/// <summary>一次命名建议请求：群标识 + 名字 + 素材语料。</summary>
public sealed record GroupNamingInput(string BindingId, string AppId, string DisplayName, string Corpus);
