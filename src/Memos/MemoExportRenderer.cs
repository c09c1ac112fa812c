using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using selvanex.App.Association;

namespace selvanex.App.Memos;

/// <summary>
/// 导出用的纯文本工具（无 IO 以外副作用）：压成单行、正文头解析、安全文件名、锚点、HTML 转义与日期周期筛选控件。
/// </summary>
public static partial class MemoExportRenderer
{
    /// <summary>The date periods of the filter chips; the matrix and board scripts read these values.</summary>
    private static readonly (string Period, string Label)[] DatePeriods =
    [
        ("all", "全部"), ("today", "今天"), ("yesterday", "昨天"), ("last3", "近 3 天"),
        ("last7", "近 7 天"), ("thisweek", "本周"), ("last30", "近 30 天"), ("thismonth", "本月"),
    ];

    /// <summary>Windows 文件名不允许的字符（固定集合，不随运行平台变化）。</summary>
    private static readonly char[] InvalidFileNameChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// \s also matches line breaks, which is what lets SingleLine fold multi-line text.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRun();

    /// <summary>
    /// [发件人 yyyy-MM-dd HH:mm] / [yyyy-MM-dd HH:mm] / [HH:mm] / [发件人 HH:mm]，日期也可无年份（5月1日、5-1）。
    /// The sender group is tried last, so a leading date is never read as a sender.
    /// </summary>
    [GeneratedRegex(@"^\[(?:(?<who>[^\]\s][^\]]{0,28}?)\s+)??(?:(?<date>\d{4}[-/.年]\d{1,2}[-/.月]\d{1,2}日?|\d{1,2}月\d{1,2}日|\d{1,2}[-/]\d{1,2})\s*)?(?<clock>(?:[01]?\d|2[0-3]):[0-5]\d)(?::[0-5]\d)?\]\s?(?<body>.*)$")]
    private static partial Regex StampedHeader();

    /// <summary>[name] body：只有发件人、没有时间的正文头。</summary>
    [GeneratedRegex(@"^\[(?<who>[^\]\s][^\]]{0,28}?)\]\s?(?<body>.*)$")]
    private static partial Regex NameOnlyHeader();

    /// <summary>控制台待办行尾的锚点 <c>&lt;!-- smtd:id=… --&gt;</c>，组 <c>id</c> 为 <see cref="SafeAnchorId"/> 的结果。</summary>
    [GeneratedRegex(@"<!--\s*smtd:id=(?<id>\S+?)\s*-->")]
    internal static partial Regex ConsoleAnchorPattern();

    /// <summary>压成单行：换行与连续空白合并为一个空格并去首尾空白；null 为空串。</summary>
    public static string SingleLine(string? text) =>
        string.IsNullOrEmpty(text) ? string.Empty : WhitespaceRun().Replace(text, " ").Trim();

    /// <summary>
    /// 按正文预填元数据：给出的 <paramref name="existing"/> 优先，其空的发送人/消息日期由第一个正文头补齐。
    /// </summary>
    public static TodoMetadata DeriveMetadata(string? content, TodoMetadata? existing, int fallbackYear)
    {
        // Values from existing win. The loop only fills fields that are still blank.
        var meta = existing ?? TodoMetadata.Default;
        var sender = meta.Sender ?? string.Empty;
        var messageDate = meta.MessageDate ?? string.Empty;
        foreach (var raw in (content ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            // Stops once both are known. A header with a sender but no date keeps the search going
            // for a date in later lines.
            if (sender.Length > 0 && messageDate.Length > 0)
                break;
            // Lines are trimmed first, so an indented header still counts.
            if (!TryParseStructuredMemoHeader(raw.Trim(), out var who, out var date, out var time, out _, fallbackYear))
                continue;
            // A time-only header gives an empty sender, which leaves the field blank for a later
            // header to fill.
            if (sender.Length == 0)
                sender = who;
            // A time without a date is not stored. The value is "date time", for example
            // "2024-05-01 08:05", only when both exist.
            if (messageDate.Length == 0 && date.Length > 0)
                messageDate = date + " " + time;
        }
        return (meta with { Sender = sender, MessageDate = messageDate }).Normalized();
    }

    /// <summary>
    /// 解析备忘行头（StructuredChatMessageExtractor 写出的各形式）。date 为 yyyy-MM-dd 或空，time 为 HH:mm 或空，
    /// sender 可为空，rest 为正文；无年份的日期取 <paramref name="fallbackYear"/>。
    /// </summary>
    public static bool TryParseStructuredMemoHeader(string line, out string sender, out string date, out string time, out string rest, int fallbackYear)
    {
        // All outputs are set before any return, so a false result still leaves them as empty
        // strings.
        sender = date = time = rest = string.Empty;
        if (string.IsNullOrEmpty(line))
            return false;
        var stamped = StampedHeader().Match(line);
        if (stamped.Success)
        {
            sender = stamped.Groups["who"].Value.Trim();
            // Optional seconds are matched but not captured, so time is always HH:mm.
            time = NormalizeClock(stamped.Groups["clock"].Value);
            rest = stamped.Groups["body"].Value.Trim();
            if (stamped.Groups["date"].Success)
            {
                // The reference is the last minute of the fallback year, so a year-less date never
                // moves to the year before.
                var full = StructuredChatMessageExtractor.NormalizeToFullDateTime(
                    stamped.Groups["date"].Value + " " + time, new DateTime(fallbackYear, 12, 31, 23, 59, 0));
                // When the normalized text does not parse, the date stays empty but the header
                // still counts as parsed.
                if (DateTime.TryParseExact(full, StructuredChatMessageExtractor.TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                    date = parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return true;
        }
        // Tried only after the stamped form fails, so "[12:00]" is read as a time and never as a
        // sender.
        var named = NameOnlyHeader().Match(line);
        if (!named.Success)
            return false;
        sender = named.Groups["who"].Value.Trim();
        rest = named.Groups["body"].Value.Trim();
        return true;
    }

    private static string NormalizeClock(string clock)
    {
        var parts = clock.Split(':');
        // The regex allows a one-digit hour, while minutes always have two digits. Example: "8:05"
        // becomes "08:05".
        return int.Parse(parts[0], CultureInfo.InvariantCulture).ToString("00", CultureInfo.InvariantCulture) + ":" + parts[1];
    }

    /// <summary>文件系统安全的文件名主干：非法字符与控制符换成下划线、空白压成单行、截到上限；为空时取 fallback。</summary>
    public static string SafeFileName(string? name, string fallback, int maxLength)
    {
        // Folding whitespace first turns tabs and line breaks into spaces, so only other control
        // characters reach the replacement loop.
        var builder = new StringBuilder(SingleLine(name));
        for (var i = 0; i < builder.Length; i++)
        {
            if (char.IsControl(builder[i]) || Array.IndexOf(InvalidFileNameChars, builder[i]) >= 0)
                builder[i] = '_';
        }
        // Trailing dots are dropped because Windows strips them from file names.
        var text = builder.ToString().Trim().TrimEnd('.');
        if (text.Length > maxLength)
        {
            // A cut must not leave half of a surrogate pair behind.
            var length = char.IsHighSurrogate(text[maxLength - 1]) ? maxLength - 1 : maxLength;
            // The cut can expose a space or a dot at the end, so both are trimmed again.
            text = text[..length].Trim().TrimEnd('.');
        }
        // The fallback is returned as given, without the same cleaning.
        return text.Length == 0 ? fallback : text;
    }

    /// <summary>把 id（merge:…、memo:…、archive:…）变成可放进 HTML 注释锚点的文本，与 <see cref="ConsoleAnchorPattern"/> 往返一致。</summary>
    public static string SafeAnchorId(string? id)
    {
        var builder = new StringBuilder((id ?? string.Empty).Trim());
        for (var i = 0; i < builder.Length; i++)
        {
            // Whitespace would end the \S+? id group of ConsoleAnchorPattern, and angle brackets
            // could break the surrounding markup.
            if (char.IsWhiteSpace(builder[i]) || builder[i] is '<' or '>')
                builder[i] = '_';
        }
        var text = builder.ToString();
        // "--" may not appear inside an HTML comment.
        while (text.Contains("--", StringComparison.Ordinal))
            text = text.Replace("--", "-", StringComparison.Ordinal);
        return text;
    }

    /// <summary>相对路径转链接：反斜杠改正斜杠，各段百分号编码。</summary>
    public static string EscapeRelativeUrl(string relativePath) =>
        string.Join('/', (relativePath ?? string.Empty).Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));

    /// <summary>HTML 转义 &amp; &lt; &gt; " '；null 为空串。</summary>
    public static string HtmlEscape(string? text) =>
        string.IsNullOrEmpty(text)
            ? string.Empty
            : text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

    /// <summary>转义后把换行变成 &lt;br&gt;。</summary>
    public static string HtmlBody(string? text) =>
        HtmlEscape(text).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "<br>\n");

    /// <summary>图片文件转 data URI（MIME 取自扩展名）；路径为空、文件不存在或不可读时为 null。</summary>
    public static string? ToDataUri(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return null;
        // Lower-casing lets "JPG" and "jpg" map to the same MIME type.
        var extension = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        // A file with no extension is labelled PNG. Any other extension is used verbatim, so "gif"
        // gives "image/gif".
        var mime = extension switch
        {
            "jpg" or "jpeg" => "image/jpeg",
            "svg" => "image/svg+xml",
            "" => "image/png",
            _ => "image/" + extension
        };
        try
        {
            // The whole file is read into memory, and Base64 makes the text about a third larger.
            return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(filePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>日期周期按钮组与起止日期框（id date-from / date-to，data-period 值供筛选脚本使用）。</summary>
    public static void AppendDatePeriodGroup(StringBuilder sb)
    {
        sb.Append("<div class=\"grp\"><span class=\"lbl\">🗓 日期周期</span>");
        foreach (var (period, label) in DatePeriods)
        {
            // The "all" chip starts selected.
            sb.Append("<button type=\"button\" class=\"chip").Append(period == "all" ? " on" : string.Empty)
                .Append("\" data-period=\"").Append(period).Append("\">").Append(label).Append("</button>");
        }
        // The filter script reads the ids date-from and date-to, so they must stay as they are.
        sb.AppendLine("<span class=\"date-range\"><input type=\"date\" id=\"date-from\" aria-label=\"开始日期\"><span>至</span><input type=\"date\" id=\"date-to\" aria-label=\"结束日期\"></span></div>");
    }
}
