using System;
using System.Collections.Generic;

namespace selvanex.App.Memos;

/// <summary>
/// Dates stay text as they appear in the source message, while UpdatedAt is a DateTimeOffset.
/// </summary>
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
/// ImageCount records how many images the record had, not the images themselves.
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

public sealed record WorkBuddyBundle(
    int SchemaVersion,
    string Generator,
    DateTimeOffset GeneratedAt,
    string AppVersion,
    IReadOnlyList<WorkBuddySession> Sessions,
    IReadOnlyList<WorkBuddyTodo> Todos,
    IReadOnlyList<WorkBuddyProjectRecord> ProjectRecords);
