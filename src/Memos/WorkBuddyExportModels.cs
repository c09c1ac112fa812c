using System;
using System.Collections.Generic;

namespace selvanex.App.Memos;

/// <summary>WorkBuddy 交接设置：交换目录与 Webhook（<c>WebhookEnabled</c> 已含"地址非空"）。</summary>
public sealed record WorkBuddyOptions(
    bool ExchangeEnabled,
    string ExchangeDir,
    bool WebhookEnabled,
    string WebhookUrl);

/// <summary>同步包里的一个会话：绑定、OCR 别名与群命名评估；BindingId 与入站建议对应。</summary>
public sealed record WorkBuddySession(
    string BindingId,
    string AppId,
    string DisplayName,
    IReadOnlyList<string> OcrAliases,
    bool NamingCompliant,
    IReadOnlyList<string> NamingIssues,
    string SuggestedName);

public sealed record WorkBuddyTodo(
    string TodoId,
    string SessionName,
    string Content,
    string Priority,
    string Sender,
    string MessageDate,
    string Assignee,
    string CategoryTag,
    bool Completed,
    DateTimeOffset UpdatedAt);

/// <summary>
/// One project record; it names its source session as text rather than by BindingId.
/// </summary>
public sealed record WorkBuddyProjectRecord(
    string RecordId,
    string ProjectName,
    string IssueOrTask,
    string OwnerOrStakeholders,
    string ChipModel,
    string SolutionScheme,
    string ProductForm,
    string PartnerOrCustomer,
    string SourceSessionName,
    string Sender,
    string MessageDate,
    string Notes,
    int ImageCount,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Top-level package; record equality compares the lists inside by reference, not by content.
/// </summary>
public sealed record WorkBuddyBundle(
    int SchemaVersion,
    string Generator,
    DateTimeOffset GeneratedAt,
    string AppVersion,
    IReadOnlyList<WorkBuddySession> Sessions,
    IReadOnlyList<WorkBuddyTodo> Todos,
    IReadOnlyList<WorkBuddyProjectRecord> ProjectRecords);
