/*
 * Turns a raw AI reply into an id-to-name map plus human-readable warnings. Bad model output never
 * throws; only a null validIds does. The body is size-checked, then the first choice's message
 * content is unwrapped if present. A surrounding markdown fence is then stripped, and the result
 * is parsed. Each element of the items array is validated on its own, so one bad entry drops only
 * that entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace selvanex.App.Memos;

/// <summary>Validates whatever an AI provider said. Unknown ids and empty names are dropped.</summary>
public static partial class AiNamingResponseParser
{
    /// <summary>Longest accepted suggested name; longer suggestions are truncated.</summary>
    public const int MaxNameLength = 40;

    /// <summary>
    /// The length check runs before any JSON parsing, so an oversized body costs no parse work.
    /// </summary>
    private const int MaxResponseChars = 1_000_000;

    public static AiNamingParseResult Parse(string? responseBody, IReadOnlyCollection<int> validIds)
    {
        ArgumentNullException.ThrowIfNull(validIds);
        var names = new Dictionary<int, string>();
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(responseBody))
        {
            warnings.Add("AI 响应为空。");
            return new AiNamingParseResult(names, warnings);
        }

        if (responseBody.Length > MaxResponseChars)
        {
            warnings.Add("AI 响应过大，已忽略。");
            return new AiNamingParseResult(names, warnings);
        }

        JsonDocument document;
        try
        {
            // ExtractContent parses the whole body first, so a body that is not JSON at all fails
            // here and is caught below. In practice, fence stripping applies to the content pulled
            // out of the chat wrapper.
            var content = StripCodeFence(ExtractContent(responseBody));
            document = JsonDocument.Parse(content);
        }
        catch (JsonException ex)
        {
            warnings.Add("AI 响应不是有效 JSON：" + ex.Message);
            return new AiNamingParseResult(names, warnings);
        }

        // Ownership of the parsed document moves to this using, so it is disposed on every return
        // path below.
        using var doc = document;
        var itemsElement = FindItemsArray(doc.RootElement);
        if (itemsElement is null)
        {
            warnings.Add("AI 响应里没有找到 items 数组。");
            return new AiNamingParseResult(names, warnings);
        }

        foreach (var element in itemsElement.Value.EnumerateArray())
        {
            AcceptItem(element, validIds, names, warnings);
        }

        return new AiNamingParseResult(names, warnings);
    }

    private static void AcceptItem(
        JsonElement element,
        IReadOnlyCollection<int> validIds,
        Dictionary<int, string> names,
        ICollection<string> warnings)
    {
        // A non-object element, a missing or unreadable id, and an id outside validIds all produce
        // the same warning.
        if (element.ValueKind != JsonValueKind.Object || !TryReadId(element, out var id) || !validIds.Contains(id))
        {
            warnings.Add("忽略一条 id 无效的建议。");
            return;
        }

        if (!element.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String)
        {
            warnings.Add($"忽略 id={id} 的建议：缺少 name。");
            return;
        }

        // The checks below run after scrubbing, so a name that scrubs down to nothing is rejected
        // as empty.
        var name = MemoExportRenderer.SingleLine(nameElement.GetString());
        name = PersonalInfoScrubber.Scrub(name);

        if (name.Length == 0 || name.Any(char.IsControl))
        {
            warnings.Add($"忽略 id={id} 的建议：名称为空或含控制字符。");
            return;
        }

        // For example, a 45-character suggestion keeps its first 40 characters and adds a warning.
        // It is not rejected.
        if (name.Length > MaxNameLength)
        {
            warnings.Add($"id={id} 的建议超过 {MaxNameLength} 字，已截断。");
            name = name[..MaxNameLength];
        }

        // Plain assignment means that if a reply repeats an id, the later entry wins.
        names[id] = name;
    }

    private static bool TryReadId(JsonElement element, out int id)
    {
        id = 0;
        if (!element.TryGetProperty("id", out var idElement)) return false;
        // Accepts both 7 and "7". A fractional or out-of-range number fails TryGetInt32 and counts
        // as an invalid id.
        return idElement.ValueKind switch
        {
            JsonValueKind.Number => idElement.TryGetInt32(out id),
            JsonValueKind.String => int.TryParse(idElement.GetString(), out id),
            _ => false,
        };
    }

    /// <summary>Strips an OpenAI-style chat completion wrapper.</summary>
    private static string ExtractContent(string body)
    {
        using var document = JsonDocument.Parse(body);
        // Only choices[0] is read. If the wrapper shape is not matched, the body itself is treated
        // as the content.
        if (document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty("choices", out var choices)
            && choices.ValueKind == JsonValueKind.Array
            && choices.GetArrayLength() > 0
            && choices[0].TryGetProperty("message", out var message)
            && message.TryGetProperty("content", out var contentElement)
            && contentElement.ValueKind == JsonValueKind.String)
        {
            return contentElement.GetString() ?? string.Empty;
        }

        return body;
    }

    /// <summary>Accepts the prompt's own shape or a bare array.</summary>
    private static JsonElement? FindItemsArray(JsonElement root)
    {
        // A bare top-level array is accepted as the items list.
        if (root.ValueKind == JsonValueKind.Array) return root;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out var items)) return null;
        return items.ValueKind == JsonValueKind.Array ? items : null;
    }

    /// <summary>Models often wrap JSON in a markdown fence despite the prompt; unwrap it once.</summary>
    private static string StripCodeFence(string content)
    {
        var trimmed = content.Trim();
        var match = CodeFencePattern().Match(trimmed);
        return match.Success ? match.Groups["body"].Value.Trim() : trimmed;
    }

    /// <summary>
    /// The pattern is anchored to the whole trimmed text, allows an optional language tag and
    /// captures the body lazily. Singleline lets the body span lines. For example,
    /// "```json\n{...}\n```" yields "{...}".
    /// </summary>
    [GeneratedRegex("^```[A-Za-z]*\\s*(?<body>.*?)\\s*```$", RegexOptions.Singleline)]
    private static partial Regex CodeFencePattern();
}
