using System;
using System.Collections.Generic;

namespace selvanex.App.Memos;

public sealed record ProjectStructuredRecord(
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
    string RawOrEditedNotes,
    IReadOnlyList<MemoAttachment> Attachments,
    DateTimeOffset UpdatedAtUtc);

public sealed record ProjectStructuredDraft(
    string ProjectName,
    string IssueOrTask,
    string OwnerOrStakeholders,
    string ChipModel,
    string SolutionScheme,
    string ProductForm,
    string PartnerOrCustomer,
    string Sender,
    string MessageDate,
    string SourceSessionName)
{
    /// <summary>
    /// The draft carries no notes, attachments or timestamp, so the caller supplies them along with
    /// the id.
    /// </summary>
    public ProjectStructuredRecord ToRecord(
        string recordId,
        string notes,
        IReadOnlyList<MemoAttachment> attachments,
        DateTimeOffset updatedAtUtc)
    {
        // Every field here is a string, so the arguments are matched by position only.
        // SourceSessionName sits last in the draft but before Sender in the record, and a swap
        // would still compile.
        return new ProjectStructuredRecord(
            recordId,
            ProjectName,
            IssueOrTask,
            OwnerOrStakeholders,
            ChipModel,
            SolutionScheme,
            ProductForm,
            PartnerOrCustomer,
            SourceSessionName,
            Sender,
            MessageDate,
            notes,
            attachments,
            updatedAtUtc);
    }
}

public sealed record ProjectExportFormatOptions(bool ForceHtml = false)
{
    /// <summary>
    /// This one instance can be shared because a record with only init-only state cannot be changed
    /// after construction.
    /// </summary>
    public static ProjectExportFormatOptions Default { get; } = new();
}

/// <summary>
/// ProjectRecordCount covers this project only, while TotalRecordCount covers the whole store.
/// </summary>
public sealed record ProjectUpsertResult(
    string ProjectName,
    bool IsNew,
    int ProjectRecordCount,
    int TotalRecordCount,
    IReadOnlyList<string> Paths,
    string? ProjectHtmlPath);

/// <summary>
/// One project of the hub with its record and image counts.
/// </summary>
public sealed record ProjectSummary(string Name, int RecordCount, int ImageCount, DateTimeOffset UpdatedAtUtc);

/// <summary>
/// What the project edit window is opened with. OpenHub returns an error text, or null when the
/// hub opened.
/// </summary>
public sealed record ProjectEditContext(
    IReadOnlyList<TodoSource> Sources,
    IReadOnlyList<string> KnownProjects,
    string? LastProject,
    ProjectDictionary Dictionary,
    Func<string?>? OpenHub,
    IReadOnlyList<string>? KnownSessions);

/// <summary>
/// What the project edit window returns: the record, how to export it, and the edits to write
/// back to the source memos.
/// </summary>
public sealed record ProjectEditResult(
    ProjectStructuredRecord Record,
    ProjectExportFormatOptions Options,
    bool ApplyToSourceMemos,
    IReadOnlyList<TodoSourceUpdate>? SourceUpdates);
