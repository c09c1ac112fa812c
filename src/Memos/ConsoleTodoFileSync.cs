using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace selvanex.App.Memos;

/// <summary>一个待写回总台的块：锚点 id 与其各行。</summary>
internal sealed record ConsoleTodoBlock(string Id, IReadOnlyList<string> Lines);

/// <summary>把总台 ``ByPerson`` 行按锚点写回（无 IO）。</summary>
internal static class ConsoleTodoFileSync
{
    /// <summary>按锚点覆盖／追加块；保留未接管行位置；块的 Lines 为空时删块行。</summary>
    public static string Merge(string? existing, IReadOnlyList<ConsoleTodoBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        var original = existing ?? string.Empty;
        // Keeps the file's line ending: CRLF if any appears, else LF.
        var newline = original.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var source = original.Length == 0
            ? new List<string>()
            : original.Replace("\r\n", "\n").Split('\n').ToList();
        if (source.Count > 0 && source[^1].Length == 0)
            source.RemoveAt(source.Count - 1);

        var pending = new Dictionary<string, ConsoleTodoBlock>(StringComparer.Ordinal);
        // With duplicate ids the last block wins.
        foreach (var block in blocks)
            pending[MemoExportRenderer.SafeAnchorId(block.Id)] = block;

        var output = new List<string>(source.Count + blocks.Count);
        for (var i = 0; i < source.Count; i++)
        {
            var match = MemoExportRenderer.ConsoleAnchorPattern().Match(source[i]);
            // Remove consumes the id, so a later anchor with the same id is kept as is.
            if (match.Success && pending.Remove(match.Groups["id"].Value, out var replacement))
            {
                output.AddRange(replacement.Lines);
                // Skips the old block's indented continuation lines.
                while (i + 1 < source.Count && source[i + 1].StartsWith("  ", StringComparison.Ordinal))
                    i++;
                continue;
            }
            output.Add(source[i]);
        }

        // Appends unmatched blocks in first-appearance order.
        foreach (var id in blocks.Select(b => MemoExportRenderer.SafeAnchorId(b.Id)).Distinct(StringComparer.Ordinal))
        {
            if (pending.TryGetValue(id, out var pendingBlock))
                output.AddRange(pendingBlock.Lines);
        }
        // An empty result is an empty string, not a lone newline.
        return output.Count == 0 ? string.Empty : string.Join(newline, output) + newline;
    }
}
