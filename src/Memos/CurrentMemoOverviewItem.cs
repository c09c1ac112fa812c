using System;
using System.Collections.Generic;
using System.Linq;

namespace selvanex.App.Memos;

/// <summary>当前 memo 总览的一条聚合结果：要么绑着一条 Todo，要么是漂着的。</summary>
/// <param name="TodoId">绑定的 Todo id；漂着的条目为空串。</param>
/// <param name="ScopeKey">对象维度（<see cref="MemoScope.None"/> = general）。</param>
/// <param name="ObjectName">所属对象显示名；漂着的条目为空串。</param>
/// <param name="IsBound">true = 已绑定。</param>
/// <param name="Content">memo 正文。</param>
/// <param name="Attachments">memo 附件（截屏、retake）。</param>
/// <param name="UpdatedAt">最近修改时间。</param>
public sealed record CurrentMemoOverviewItem(
    string TodoId,
    string ScopeKey,
    string ObjectName,
    bool IsBound,
    string Content,
    IReadOnlyList<MemoAttachment> Attachments,
    DateTimeOffset UpdatedAt)
{
    /// <summary>true = 带有 Todo id，反之为漂着的。</summary>
    public bool IsTodo => !string.IsNullOrEmpty(TodoId);

    /// <summary>带附件数的摘要。</summary>
    public string Summary => MemoOverviewText.BuildSummary(Content, Attachments.Count);
}
