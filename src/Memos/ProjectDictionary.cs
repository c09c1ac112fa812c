/*
 * Maps free text to firmware-solution and product-form labels by keyword. A built-in dictionary is
 * built once as Default. Load reads an optional JSON file from a config directory and layers its
 * chips and entries onto Default through WithExtras, which returns a new instance instead of
 * changing the existing one. Match checks each entry's keywords with ContainsKeyword, then drops
 * entries whose SupersededBy labels also matched, so a general label yields to a more specific
 * one.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using selvanex.App.Infrastructure;

namespace selvanex.App.Memos;

/// <summary>项目词典：固件方案描述词 + 产品形态词的可增项映射。</summary>
public sealed class ProjectDictionary
{
    public const string FileName = "project-dictionary.json";

    /// <summary>内置固件方案词条。</summary>
    public IReadOnlyList<DictionaryEntry> Solutions { get; }
    /// <summary>内置产品形态词条。</summary>
    public IReadOnlyList<DictionaryEntry> Forms { get; }
    /// <summary>
    /// Chip models from the extras file, trimmed and deduplicated case-insensitively, with the
    /// first spelling kept; empty when none were given.
    /// </summary>
    public IReadOnlyList<string> ExtraChips { get; }

    /// <summary>预设芯片型号。</summary>
    public static readonly IReadOnlyList<string> CommonChips =
    [
        "ATS3089P", "ATS3089", "ATS3085S", "ATS3085C", "ATS3085L", "ATS2853", "ATS2835P", "ATS3015",
    ];

    /// <summary>
    /// Built once; Load returns this same instance whenever there is no usable extras file.
    /// </summary>
    public static ProjectDictionary Default { get; } = BuildDefault();

    public ProjectDictionary(IReadOnlyList<DictionaryEntry> solutions, IReadOnlyList<DictionaryEntry> forms,
        IReadOnlyList<string>? extraChips = null)
    {
        // Solutions and forms are required; only the chip list may be omitted.
        Solutions = solutions ?? throw new ArgumentNullException(nameof(solutions));
        Forms = forms ?? throw new ArgumentNullException(nameof(forms));
        ExtraChips = extraChips ?? Array.Empty<string>();
    }

    /// <summary>合并项目词典扩展（芯片型号 + 方案/表单词条）。</summary>
    public ProjectDictionary WithExtras(ProjectDictionaryExtras? extras)
    {
        if (extras is null) return this;

        var chips = ExtraChips
            .Concat((extras.Chips ?? []).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Merging always starts from this instance's entries, so repeated calls add to them and
        // never replace them.
        // A section set to null in the file counts as empty.
        return new ProjectDictionary(Merge(Solutions, extras.Solutions ?? new()), Merge(Forms, extras.Forms ?? new()), chips);
    }

    /// <summary>
    /// Returns Default for a blank directory or a missing file. It also returns Default after a
    /// JSON, I/O or access error, which is logged as a warning; other exception types propagate. A
    /// file holding JSON null also yields Default, since WithExtras returns the instance unchanged
    /// for null.
    /// </summary>
    public static ProjectDictionary Load(string? configDirectory)
    {
        if (string.IsNullOrWhiteSpace(configDirectory)) return Default;

        string file = Path.Combine(configDirectory, FileName);
        try
        {
            if (!File.Exists(file)) return Default;
            var extras = JsonSerializer.Deserialize<ProjectDictionaryExtras>(File.ReadAllText(file), JsonOptions);
            return Default.WithExtras(extras);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Warn($"读取项目词典失败，使用内置词典：{file}，{ex.Message}");
            return Default;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>关键字匹配以词为单位。CJK 关键字直接子串；
    /// 含 ASCII 字母/数字的按边界规则——关键字首尾是字母数字时，紧邻字符须非字母数字，避免短词
    /// 误中长词（OTA / ANC 不吃 SOTA / BLANC）。</summary>
    public static bool ContainsKeyword(string text, string keyword)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(keyword)) return false;
        int from = 0;
        while (from <= text.Length - keyword.Length)
        {
            int index = text.IndexOf(keyword, from, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return false;
            char before = index > 0 ? text[index - 1] : ' ';
            int end = index + keyword.Length;
            char after = end < text.Length ? text[end] : ' ';
            // Example: "OTA" in "SOTA" is found at index 1, but the preceding 'S' is alphanumeric,
            // so the search resumes at index 2, finds nothing and returns false. In "OTA升级" the
            // next character '升' is not ASCII, so it matches.
            bool headOk = !IsAsciiAlnum(keyword[0]) || !IsAsciiAlnum(before);
            bool tailOk = !IsAsciiAlnum(keyword[^1]) || !IsAsciiAlnum(after);
            if (headOk && tailOk) return true;
            // Restarting one character after the rejected hit lets later and overlapping
            // occurrences still be checked.
            from = index + 1;
        }
        return false;
    }

    public static IReadOnlyList<string> Match(IReadOnlyList<DictionaryEntry> entries, string text)
    {
        // The first pass collects every label with at least one matching keyword, and supersession
        // is checked against this full set.
        var hits = entries
            .Where(e => e.Keywords.Any(k => ContainsKeyword(text, k)))
            .Select(e => e.Label)
            .ToList();
        // Example with forms: "TWS耳机" hits both TWS耳机 and 耳机, but 耳机 is superseded by TWS耳机, so
        // only TWS耳机 is returned. Results keep the order of entries, not the order of the text.
        return entries
            .Where(e => hits.Contains(e.Label)
                        && (e.SupersededBy is null || !e.SupersededBy.Any(hits.Contains)))
            .Select(e => e.Label)
            .ToList();
    }

    /// <summary>
    /// Only ASCII letters and digits count, so CJK or full-width characters next to a keyword act
    /// as boundaries.
    /// </summary>
    private static bool IsAsciiAlnum(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

    /// <summary>
    /// Works on a copy of the base list, with labels compared case-insensitively. A known label
    /// gets the new keywords appended without duplicates. An unknown label is appended as a new
    /// entry with no SupersededBy. An extra with a blank label or no non-blank keywords is skipped.
    /// </summary>
    private static List<DictionaryEntry> Merge(IReadOnlyList<DictionaryEntry> baseEntries,
        Dictionary<string, List<string>> extras)
    {
        var entries = baseEntries.ToList();
        foreach (var (label, keywords) in extras)
        {
            string cleanLabel = label?.Trim()!;
            var cleanKeywords = (keywords ?? [])
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .ToList();
            if (string.IsNullOrEmpty(cleanLabel) || cleanKeywords.Count == 0) continue;

            int index = entries.FindIndex(e => string.Equals(e.Label, cleanLabel, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                entries.Add(new DictionaryEntry(cleanLabel, cleanKeywords));
            }
            else
            {
                entries[index] = entries[index] with
                {
                    Keywords = entries[index].Keywords
                        .Concat(cleanKeywords)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                };
            }
        }
        return entries;
    }

    /// <summary>内置词典：固件方案与产品形态词条。</summary>
    private static ProjectDictionary BuildDefault()
    {
        DictionaryEntry E(string label, string[] keywords) => new(label, keywords);

        // The order of entries here decides the order of the labels that Match returns.
        var solutions = new List<DictionaryEntry>
        {
            E("安全专项", ["安全专项", "安全启动", "Secure Boot"]),
            E("NorFlash安全加密", ["NorFlash加密", "Nor Flash加密", "Flash加密", "安全加密", "加密存储", "加密方案"]),
            E("OTA升级", ["OTA", "固件升级", "DFU"]),
            E("双模蓝牙通话", ["双模", "蓝牙通话", "HFP"]),
            E("经典蓝牙", ["经典蓝牙", "BR/EDR", "A2DP"]),
            E("BLE", ["BLE", "低功耗蓝牙"]),
            E("LE Audio", ["LE Audio", "LEAudio", "LC3", "Auracast"]),
            E("AI降噪", ["AI降噪", "AI ENC", "深度降噪"]),
            new("ENC/ANC", ["ENC", "ANC", "降噪"], SupersededBy: ["AI降噪"]),
            E("低延迟电竞", ["低延迟", "电竞", "游戏模式"]),
            E("本地播放", ["本地播放", "本地音乐", "TF卡", "U盘"]),
            E("UI LVGL", ["LVGL", "表盘"]),
            E("功耗", ["功耗", "待机电流", "耗电"]),
            E("死机卡顿", ["死机", "卡死", "卡顿", "崩溃", "Crash", "Panic", "Dump"]),
            E("音频音质", ["音质", "音频", "爆音", "杂音", "底噪"]),
            E("量产烧录", ["量产", "烧录", "产测"]),
        };
        var forms = new List<DictionaryEntry>
        {
            E("OWS耳机", ["OWS"]),
            E("TWS耳机", ["TWS"]),
            new("Dongle话务耳机", ["Dongle", "话务耳机"]),
            E("智能手表", ["手表", "Smartwatch", "Smart Watch"]),
            E("手环", ["手环"]),
            new("蓝牙音箱", ["音箱", "Speaker"], SupersededBy: ["K歌音箱"]),
            E("K歌音箱", ["K歌"]),
            E("无线麦克风", ["麦克风", "无线麦"]),
            E("智能眼镜", ["眼镜", "Glasses"]),
            E("网关", ["网关", "Gateway"]),
            new("耳机", ["耳机", "Headset", "Headphone"], SupersededBy: ["OWS耳机", "TWS耳机", "Dongle话务耳机"]),
        };
        return new ProjectDictionary(solutions, forms);
    }
}
