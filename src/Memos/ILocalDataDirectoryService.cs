namespace selvanex.App.Memos;

public interface ILocalDataDirectoryService
{
    string RootDirectory { get; }
    string DataDirectory { get; }
    string ConfigDirectory { get; }
    string AttachmentsDirectory { get; }
    string LogsDirectory { get; }
    string DatabasePath { get; }
    string ExportsDirectory { get; }
    string MarkdownExportsDirectory { get; }
    string HtmlExportsDirectory { get; }
    string TodoExportsDirectory { get; }
    string ExportsProjectsDirectory { get; }

    /// <summary>
    /// The path properties only name locations; EnsureCreated is the member that creates them on
    /// disk.
    /// </summary>
    void EnsureCreated();
    /// <summary>
    /// The Open* members show a folder in Explorer and return an error text, or null on success.
    /// </summary>
    string? OpenInExplorer();
    string? OpenExportsDirectory();
    string? OpenTodoExportsDirectory();
    void ClearAttachments();
}
