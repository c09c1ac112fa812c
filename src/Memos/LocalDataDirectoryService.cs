/*
 * Works out the app's local folder layout, creates it, and can carry files over once from a legacy
 * folder. Handles opening folders in Explorer, clearing attachments, and turning a memo's
 * attachment list into JSON text and back. Paths are built from RootDirectory on each access.
 * EnsureCreated runs the legacy migration first and then creates every folder. Opening a folder
 * calls EnsureCreated first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using selvanex.App.Infrastructure;

namespace selvanex.App.Memos
{
    public sealed class LocalDataDirectoryService : ILocalDataDirectoryService
    {
        public const string DatabaseFileName = "wechat-memo-dock.sqlite";

        private const string LegacyFolderName = "weibianji";
        /// <summary>
        /// True only when no usable override was given; only then does EnsureCreated look for the
        /// legacy folder, so a custom root never receives migrated files.
        /// </summary>
        private readonly bool _isDefaultRoot;

        public LocalDataDirectoryService(string? rootOverride = null)
        {
            _isDefaultRoot = string.IsNullOrWhiteSpace(rootOverride);
            // A whitespace-only override counts as none and falls back to the "selvanex" folder
            // under LocalApplicationData.
            RootDirectory = _isDefaultRoot
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "selvanex")
                : rootOverride!;
        }

        public string RootDirectory { get; }
        public string DataDirectory => Path.Combine(RootDirectory, "data");
        public string ConfigDirectory => Path.Combine(RootDirectory, "config");
        public string AttachmentsDirectory => Path.Combine(RootDirectory, "attachments");
        public string LogsDirectory => Path.Combine(RootDirectory, "logs");
        public string DatabasePath => Path.Combine(DataDirectory, DatabaseFileName);
        public string ExportsDirectory => Path.Combine(RootDirectory, "exports");
        public string MarkdownExportsDirectory => Path.Combine(ExportsDirectory, "markdown");
        public string HtmlExportsDirectory => Path.Combine(ExportsDirectory, "html");
        public string TodoExportsDirectory => Path.Combine(ExportsDirectory, "todo");
        public string ExportsProjectsDirectory => Path.Combine(ExportsDirectory, "projects");

        public void EnsureCreated()
        {
            // GetFolderPath can return an empty string when the folder is unavailable, so the
            // emptiness check below skips migration in that case instead of combining against an
            // empty base.
            if (_isDefaultRoot)
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrWhiteSpace(local))
                    MigrateLegacyRootIfNeeded(Path.Combine(local, LegacyFolderName), RootDirectory);
            }

            // CreateDirectory does nothing for a folder that already exists, so repeated calls are
            // harmless and leave existing contents alone.
            foreach (var directory in new[] { RootDirectory, DataDirectory, ConfigDirectory, AttachmentsDirectory, LogsDirectory, ExportsDirectory, MarkdownExportsDirectory, HtmlExportsDirectory, TodoExportsDirectory, ExportsProjectsDirectory })
                Directory.CreateDirectory(directory);
        }

        /// <summary>Copy data/config/attachments/exports/models from legacy root when target has no database.</summary>
        public static void MigrateLegacyRootIfNeeded(string? legacyRoot, string? targetRoot)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(legacyRoot) || string.IsNullOrWhiteSpace(targetRoot))
                    return;
                if (!Directory.Exists(legacyRoot))
                    return;

                var targetDatabasePath = Path.Combine(targetRoot, "data", DatabaseFileName);
                // An existing target database stops the whole migration, even when other folders
                // such as config are missing, so a root already in use is never merged with legacy
                // data.
                if (File.Exists(targetDatabasePath))
                    return;

                // "models" is copied when present even though EnsureCreated never creates it.
                foreach (var folder in new[] { "data", "config", "attachments", "exports", "models" })
                {
                    var source = Path.Combine(legacyRoot, folder);
                    if (!Directory.Exists(source))
                        continue;
                    var destination = Path.Combine(targetRoot, folder);
                    CopyDirectoryIfMissing(source, destination);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                WindowDiagnosticLogger.Instance.Warn($"迁移旧版数据目录失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Recursively merges sourceDir into destinationDir without overwriting anything. For
        /// example, a source holding a.txt and b.txt, copied into a destination that already holds
        /// a.txt, copies only b.txt.
        /// </summary>
        private static void CopyDirectoryIfMissing(string sourceDir, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);
            foreach (var filePath in Directory.EnumerateFiles(sourceDir))
            {
                var destFile = Path.Combine(destinationDir, Path.GetFileName(filePath));
                // File.Copy with overwrite false throws IOException for an existing file, so this
                // check keeps files that are already present from ending the migration.
                if (!File.Exists(destFile))
                    File.Copy(filePath, destFile, overwrite: false);
            }

            foreach (var dirPath in Directory.EnumerateDirectories(sourceDir))
            {
                var dirName = Path.GetFileName(dirPath);
                CopyDirectoryIfMissing(dirPath, Path.Combine(destinationDir, dirName));
            }
        }

        /// <summary>
        /// Each returns null on success or the exception message on failure.
        /// </summary>
        public string? OpenInExplorer() => OpenDirectory(RootDirectory);
        public string? OpenExportsDirectory() => OpenDirectory(ExportsDirectory);
        public string? OpenTodoExportsDirectory() => OpenDirectory(TodoExportsDirectory);

        private string? OpenDirectory(string directory)
        {
            try
            {
                // Creates the folders so the path passed to Explorer exists; on the default root
                // this can also run the legacy migration.
                EnsureCreated();
                // The path is quoted so spaces survive, and the process handle is released at once
                // without waiting for Explorer.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directory}\"") { UseShellExecute = true })?.Dispose();
                return null;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Empties the attachments folder but keeps the folder itself; each entry is deleted
        /// separately, so one failure is logged and the rest are still removed.
        /// </summary>
        public void ClearAttachments()
        {
            if (!Directory.Exists(AttachmentsDirectory)) return;
            foreach (var child in Directory.EnumerateFileSystemEntries(AttachmentsDirectory))
            {
                try
                {
                    if (Directory.Exists(child)) Directory.Delete(child, recursive: true);
                    else File.Delete(child);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    WindowDiagnosticLogger.Instance.Warn($"清理附件失败：{ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Explicit JsonPropertyName attributes fix the stored key names no matter which naming policy
    /// the serializer options use.
    /// </summary>
    public sealed record MemoAttachment(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("fileName")] string FileName,
        [property: JsonPropertyName("relativePath")] string RelativePath,
        [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);

    public static class AttachmentJson
    {
        public const string EmptyArray = "[]";
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

        /// <summary>
        /// Both null and an empty collection yield "[]", so stored text for "no attachments" is
        /// always the same.
        /// </summary>
        public static string Serialize(IReadOnlyCollection<MemoAttachment>? attachments)
            => attachments is null || attachments.Count == 0 ? EmptyArray : JsonSerializer.Serialize(attachments, Options);

        public static IReadOnlyList<MemoAttachment> Deserialize(string? json)
        {
            // Only the exact text "[]" takes this shortcut; "[ ]" goes through the serializer and
            // still yields an empty list. Malformed JSON yields an empty list instead of an
            // exception, and the literal null yields a new empty list.
            if (string.IsNullOrWhiteSpace(json) || json == EmptyArray) return Array.Empty<MemoAttachment>();
            try { return JsonSerializer.Deserialize<List<MemoAttachment>>(json, Options) ?? new List<MemoAttachment>(); }
            catch (JsonException) { return Array.Empty<MemoAttachment>(); }
        }
    }
}
