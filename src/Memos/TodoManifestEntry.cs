using System.Text.Json.Serialization;

namespace selvanex.App.Memos;

/// <summary>
/// V2 清单条目：每条 Todo 及其附件的结构化记录。
/// </summary>
/// <param name="Priority">优先级，默认 P1。</param>
/// <param name="Sender">提交者，纯文本。</param>
/// <param name="MessageDate">消息日期文本，无则空。</param>
/// <param name="Assignee">处理对象（承办人），纯文本。</param>
/// <param name="Completed">完成标记。</param>
internal sealed record TodoManifestEntry(
    string TodoId,
    string SessionName,
    string Content,
    List<MemoAttachment> Attachments,
    DateTimeOffset AddedAt,
    DateTimeOffset UpdatedAt,
    string Priority = TodoMetadata.DefaultPriority,
    string Sender = "",
    string MessageDate = "",
    string Assignee = "",
    string CategoryTag = "",
    bool Completed = false)
{
    public TodoMetadata ToMetadata() =>
        new(Priority, Sender, MessageDate, Assignee, CategoryTag, Completed);

    /// <summary>
    /// Returns a new entry with the metadata replaced; UpdatedAt stays unchanged, and the
    /// Attachments list is shared with the copy.
    /// </summary>
    public TodoManifestEntry WithMetadata(TodoMetadata meta) => this with
    {
        Priority = meta.Priority,
        Sender = meta.Sender,
        MessageDate = meta.MessageDate,
        Assignee = meta.Assignee,
        CategoryTag = meta.CategoryTag,
        Completed = meta.Completed
    };
}
