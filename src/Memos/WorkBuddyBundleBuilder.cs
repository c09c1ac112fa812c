using selvanex.App.Sessions;

namespace selvanex.App.Memos;

public static class WorkBuddyBundleBuilder
{
    public const int SchemaVersion = 1;
    public const string Generator = "SideMemo";

    public static WorkBuddyBundle Build(
        IReadOnlyList<SessionBinding> bindings,
        IReadOnlyList<GroupNamingRow> namingRows,
        IReadOnlyList<FinalTodoSnapshot> todos,
        IReadOnlyList<ProjectStructuredRecord> records,
        DateTimeOffset generatedAt,
        string appVersion)
    {
        // The four collections are required; appVersion is passed through without a check.
        ArgumentNullException.ThrowIfNull(bindings);
        ArgumentNullException.ThrowIfNull(namingRows);
        ArgumentNullException.ThrowIfNull(todos);
        ArgumentNullException.ThrowIfNull(records);

        GroupNamingRuleEngine engine = new();
        // Ids are compared ignoring case, and only the first row per id is kept, so "A1" and "a1"
        // resolve to the same single row.
        Dictionary<string, GroupNamingRow> rowById = namingRows
            .GroupBy(r => r.BindingId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Sessions keep the order of the bindings list, one per binding.
        List<WorkBuddySession> sessions = bindings.Select(binding =>
        {
            if (rowById.TryGetValue(binding.Id, out GroupNamingRow? naming))
            {
                return new WorkBuddySession(
                    binding.Id,
                    binding.AppId,
                    binding.DisplayName,
                    binding.OcrAliases,
                    naming.Assessment.IsCompliant,
                    naming.Assessment.IssueMessages,
                    naming.SuggestedName);
            }

            // A fresh assessment supplies compliance and issue messages but no suggested name, so
            // that field is left empty.
            GroupNamingAssessment assessment = engine.Evaluate(binding.DisplayName);
            return new WorkBuddySession(
                binding.Id,
                binding.AppId,
                binding.DisplayName,
                binding.OcrAliases,
                assessment.IsCompliant,
                assessment.IssueMessages,
                string.Empty);
        }).ToList();

        List<WorkBuddyTodo> workbuddyTodos = todos
            .Select(t => new WorkBuddyTodo(
                t.TodoId,
                t.SessionName,
                t.Content,
                t.Priority,
                t.Sender,
                t.MessageDate,
                t.Assignee,
                t.CategoryTag,
                t.Completed,
                t.UpdatedAt))
            .ToList();

        // Attachments are reduced to their count; their contents are not carried into the bundle.
        List<WorkBuddyProjectRecord> workbuddyRecords = records
            .Select(r => new WorkBuddyProjectRecord(
                r.RecordId,
                r.ProjectName,
                r.IssueOrTask,
                r.OwnerOrStakeholders,
                r.ChipModel,
                r.SolutionScheme,
                r.ProductForm,
                r.PartnerOrCustomer,
                r.SourceSessionName,
                r.Sender,
                r.MessageDate,
                r.RawOrEditedNotes,
                r.Attachments.Count,
                r.UpdatedAtUtc))
            .ToList();

        return new WorkBuddyBundle(
            SchemaVersion,
            Generator,
            generatedAt,
            appVersion,
            sessions,
            workbuddyTodos,
            workbuddyRecords);
    }
}
