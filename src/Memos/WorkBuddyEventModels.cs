using System;
using System.Collections.Generic;

namespace selvanex.App.Memos;

public sealed record WorkBuddyEvent(
    string EventId,
    string Type,
    DateTimeOffset At,
    string Summary,
    IReadOnlyDictionary<string, string> Data);

public sealed record WorkBuddyEventParseResult(
    IReadOnlyList<WorkBuddyEvent> Events,
    IReadOnlyList<string> Warnings);

public sealed record WorkBuddyPublishResult(
    IReadOnlyList<string> Paths,
    bool WebhookSent,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Error is null unless the result came from Failure.
/// </summary>
public sealed record WorkBuddyInboundResult(
    IReadOnlyList<WorkBuddyGroupNameSuggestion> GroupNames,
    IReadOnlyList<WorkBuddyInboundTodo> Todos,
    IReadOnlyList<string> Warnings,
    string? Error)
{
    /// <summary>
    /// One shared instance with every list empty and a null Error, so it reads as success with
    /// nothing to apply.
    /// </summary>
    public static WorkBuddyInboundResult Empty { get; } = new(
        Array.Empty<WorkBuddyGroupNameSuggestion>(),
        Array.Empty<WorkBuddyInboundTodo>(),
        Array.Empty<string>(),
        null);

    public static WorkBuddyInboundResult Failure(string error) => new(
        Array.Empty<WorkBuddyGroupNameSuggestion>(),
        Array.Empty<WorkBuddyInboundTodo>(),
        Array.Empty<string>(),
        error);
}

public sealed record WorkBuddyGroupNameSuggestion(
    string BindingId,
    string OriginalName,
    string SuggestedName);

public sealed record WorkBuddyInboundTodo(
    string TodoId,
    string SessionName,
    string Content,
    string Priority,
    string Category);
