using selvanex.App.Infrastructure;

namespace selvanex.App.Memos;

/// <summary>
/// Keeps memo images as files in the attachments folder of the local data directory.
/// </summary>
public sealed class LocalAttachmentStore : IAttachmentStore
{
    private readonly ILocalDataDirectoryService _directories;

    /// <summary>
    /// Stores files under <see cref="ILocalDataDirectoryService.AttachmentsDirectory"/>.
    /// </summary>
    public LocalAttachmentStore(ILocalDataDirectoryService directories)
    {
        _directories = directories ?? throw new ArgumentNullException(nameof(directories));
    }

    /// <summary>
    /// Writes the bytes to a new, uniquely named file and returns its attachment record.
    /// </summary>
    public MemoAttachment Save(byte[] imageBytes, string extension = ".png")
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        var id = Guid.NewGuid().ToString("N");
        var suffix = string.IsNullOrWhiteSpace(extension) ? ".png" : "." + extension.Trim().TrimStart('.');
        var fileName = id + suffix;
        Directory.CreateDirectory(_directories.AttachmentsDirectory);
        File.WriteAllBytes(ResolvePath(fileName), imageBytes);
        return new MemoAttachment(id, fileName, fileName, DateTimeOffset.Now);
    }

    /// <summary>
    /// Full path of the attachment's file. Throws <see cref="ArgumentException"/> when its relative
    /// path leads outside the attachments folder.
    /// </summary>
    public string ResolvePath(MemoAttachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        return ResolvePath(attachment.RelativePath);
    }

    /// <summary>
    /// Deletes the attachment's file when it exists. A file that can't be deleted is left and
    /// logged, like ClearAttachments does.
    /// </summary>
    public void Delete(MemoAttachment attachment)
    {
        var path = ResolvePath(attachment);
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Warn($"删除附件失败：{ex.Message}");
        }
    }

    private string ResolvePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new ArgumentException("附件路径无效。", nameof(relativePath));
        }

        var root = Path.GetFullPath(_directories.AttachmentsDirectory);
        var path = Path.GetFullPath(Path.Combine(root, relativePath));
        var relative = Path.GetRelativePath(root, path);
        if (relative == "." || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative))
        {
            throw new ArgumentException("附件路径超出附件目录。", nameof(relativePath));
        }

        return path;
    }
}
