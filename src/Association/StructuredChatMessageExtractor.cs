/*
 * Turns pasted chat text and positioned OCR lines into lists of StructuredChatMessage (sender,
 * timestamp, content, bounds), and rewrites memo lines into a bracketed "[sender timestamp] body"
 * form. Pasted text is split into lines and each line gets a first kind from Classify. Three
 * passes then reclassify lines in place before BuildMessages groups them, and missing senders,
 * timestamps and bounds are filled from window messages whose whitespace-free content matches. OCR
 * lines are sorted top to bottom, grouped into blocks by screen side and vertical spacing, and a
 * left block may yield its first line as the sender. Timestamps go through
 * NormalizeDialogTimestamp or NormalizeToFullDateTime, which share one set of regex building
 * blocks; the class keeps no mutable state between calls.
 */
using System.Globalization;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using selvanex.App.Recognition;

namespace selvanex.App.Association;

/// <summary>
/// Extracts structured chat conversation messages from clipboard text and OCR line results.
/// Timestamps are normalized to local date-time format: yyyy-MM-dd HH:mm.
/// </summary>
public static partial class StructuredChatMessageExtractor
{
    /// <summary>
    /// Right-side OCR blocks get this sender, and CollectKnownSenders always seeds it into the
    /// known-sender set.
    /// </summary>
    public const string SelfSender = "我";
    /// <summary>
    /// IsRedundantSender treats this exact literal as "no sender", so it never appears in a rebuilt
    /// header or a parsed message.
    /// </summary>
    public const string DefaultSender = "对方";
    public const string TimestampFormat = "yyyy-MM-dd HH:mm";

    /// <summary>
    /// Compared exactly after trimming, with no case folding; any of these names counts as no
    /// sender in IsRedundantSender.
    /// </summary>
    private static readonly HashSet<string> UnboundPlaceholders = new(StringComparer.Ordinal)
    {
        "未绑定",
        "未绑定会话",
        "未绑定会话（本地备忘）",
    };

    /// <summary>
    /// Hours 0-23 with one or two digits, minutes 00-59 and optional seconds: "9:05" and "23:59:59"
    /// match, "24:00" does not. ClockPattern below is looser about hours, so its callers check hour
    /// &gt; 23 themselves.
    /// </summary>
    private const string Time = @"(?:[01]?\d|2[0-3]):[0-5]\d(?::[0-5]\d)?";
    private const string Period = @"(?:上午|下午|晚上|凌晨|中午)";
    private const string DayWord = @"(?:今天|昨天|前天|星期[一二三四五六日天]|周[一二三四五六日天])";
    private const string DateText = @"(?:\d{4}[-/.年]\d{1,2}[-/.月]\d{1,2}日?|\d{1,2}月\d{1,2}日|\d{1,2}[-/]\d{1,2})";
    /// <summary>
    /// Either an optional day word and optional period before a clock, or a date optionally
    /// followed by period and clock. A bare date such as "6月10日" matches, but a bare day word such
    /// as "昨天" does not.
    /// </summary>
    private const string TimeExpression = $@"(?:(?:{DayWord}\s*)?(?:{Period}\s*)?{Time}|{DateText}(?:\s*(?:{Period}\s*)?{Time})?)";

    /// <summary>
    /// Anchored at both ends, so a line counts as a timestamp only when nothing else shares it.
    /// </summary>
    [GeneratedRegex($@"^{TimeExpression}$")]
    private static partial Regex TimestampLinePattern();

    /// <summary>sender and timestamp on one line, e.g. "name 10:15".</summary>
    [GeneratedRegex(@"^(?<sender>\S.{0,28}?)\s+(?<time>" + TimeExpression + ")$")]
    private static partial Regex HeaderLinePattern();

    /// <summary>bracket sender line, e.g. "[name 10:15] hello".</summary>
    [GeneratedRegex(@"^\[(?<sender>[^\]\s][^\]]{0,28}?)\s+(?<time>" + TimeExpression + @")\]\s*(?<content>.*)$")]
    private static partial Regex BracketLinePattern();

    /// <summary>bracket timestamp only, e.g. "[10:00] 收到" (no sender in brackets).</summary>
    [GeneratedRegex(@"^\[(?<time>" + TimeExpression + @")\]\s*(?<content>.*)$")]
    private static partial Regex BracketTimeOnlyPattern();

    /// <summary>colon sender line, e.g. "name: hello".</summary>
    [GeneratedRegex(@"^(?<sender>[^:：\n]{1,24})[:：]\s*(?<content>\S.*)$")]
    private static partial Regex ColonLinePattern();

    /// <summary>date/clock shape; implies a strong (non-clock-only) candidate timestamp.</summary>
    [GeneratedRegex(@"\d[-/.年月]\d|:\d{2}:\d{2}")]
    private static partial Regex HasDateOrSeconds();

    /// <summary>
    /// Unanchored and tolerant of spaces around separators, so it finds the date anywhere inside a
    /// longer header.
    /// </summary>
    [GeneratedRegex(@"(?<y>\d{4})\s*[-/.年]\s*(?<mo>\d{1,2})\s*[-/.月]\s*(?<d>\d{1,2})\s*日?")]
    private static partial Regex FullDatePattern();

    /// <summary>
    /// Both alternatives reuse the group names mo and d; .NET allows duplicate names, and whichever
    /// alternative matched fills them.
    /// </summary>
    [GeneratedRegex(@"(?<mo>\d{1,2})\s*月\s*(?<d>\d{1,2})\s*日?|(?<mo>\d{1,2})[-/](?<d>\d{1,2})")]
    private static partial Regex ShortDatePattern();

    /// <summary>
    /// Group w is captured only for weekday forms; ResolveDayWord uses its presence to choose
    /// between weekday arithmetic and the fixed offsets.
    /// </summary>
    [GeneratedRegex(@"今天|昨天|前天|(?:星期|周)(?<w>[一二三四五六日天])")]
    private static partial Regex DayWordPattern();

    [GeneratedRegex(@"上午|下午|晚上|凌晨|中午")]
    private static partial Regex PeriodPattern();

    /// <summary>
    /// The hour is any one or two digits, so "25:00" matches here; both callers reject hour &gt; 23
    /// after parsing.
    /// </summary>
    [GeneratedRegex(@"(?<h>\d{1,2}):(?<m>[0-5]\d)(?::[0-5]\d)?")]
    private static partial Regex ClockPattern();

    /// <summary>A whole-string timestamp token used to reject date tokens misread as names (星期五).</summary>
    [GeneratedRegex($@"^(?:{DateText}|{DayWord}|凌晨|早上|上午|中午|下午|晚上|傍晚)$")]
    private static partial Regex DateWordPattern();

    /// <summary>
    /// A left block's first line counts as a nickname when its box is at most 92% as tall as the
    /// second line, e.g. 22 px against 24 px passes because 22 ≤ 22.08.
    /// </summary>
    private const double NicknameFontRatio = 0.92;
    /// <summary>
    /// A fraction of the region width: in a 1000 px region one margin must exceed the other by more
    /// than 50 px to decide a side.
    /// </summary>
    private const double SideMarginTolerance = 0.05;
    /// <summary>
    /// Lines with balanced margins narrower than 60% of the region width are treated as centered
    /// notices and dropped.
    /// </summary>
    private const double CenteredNoticeMaxWidthRatio = 0.6;
    private const int MaxNicknameLength = 24;
    /// <summary>
    /// Both full-width and ASCII marks; any one occurrence disqualifies a text as a nickname or
    /// header sender.
    /// </summary>
    private static readonly char[] SentencePunctuation = ['，', '。', '！', '？', ',', '.', '!', '?', ';', '；', '、'];

    /// <summary>Whether the whole line is a timestamp.</summary>
    public static bool IsTimestampLine(string? text)
        => !string.IsNullOrWhiteSpace(text) && TimestampLinePattern().IsMatch(text.Trim());

    /// <summary>
    /// Canonical timestamp 格式: yyyy-MM-dd HH:mm.
    /// referenceNow disambiguates month/day-only dates such as "6-10 10:00" (nearest past year).
    /// Day words carry no absolute date, so they anchor on the referenceNow date.
    /// </summary>
    public static string NormalizeToFullDateTime(string? rawTimestamp, DateTime referenceNow)
    {
        // Missing input yields the reference moment itself, including its time of day.
        if (string.IsNullOrWhiteSpace(rawTimestamp))
            return FormatFull(referenceNow);

        // working is the text with each recognized date part removed, so the later day-word and
        // clock searches cannot re-read date digits: "2026-06-10 15:50" leaves " 15:50".
        var text = rawTimestamp.Trim();
        var working = text;
        DateTime? date = null;

        var full = FullDatePattern().Match(working);
        // An impossible full date such as month 13 returns the trimmed input unchanged instead of
        // a guessed value.
        if (full.Success)
        {
            if (!TryCreateDate(full.Groups["y"].Value, full.Groups["mo"].Value, full.Groups["d"].Value, out var d))
                return text;
            date = d;
            working = working.Remove(full.Index, full.Length);
        }
        else if (ShortDatePattern().Match(working) is { Success: true } shortDate)
        {
            // The short form takes the reference year first. With reference 2026-03-01, "6-10
            // 10:00" gives 2026-06-10, which is later, so it becomes 2025-06-10 10:00. "2-29"
            // fails outright when the reference year is not a leap year.
            var year = referenceNow.Year;
            if (!TryCreateDate(year.ToString(CultureInfo.InvariantCulture), shortDate.Groups["mo"].Value, shortDate.Groups["d"].Value, out var d))
                return text;
            // A month/day later than the reference date means last year, never a future date.
            date = d.Date > referenceNow.Date ? d.AddYears(-1) : d;
            working = working.Remove(shortDate.Index, shortDate.Length);
        }

        // An explicit date wins: a day word is only used when no date was found, so "2026-06-10 昨天
        // 9:00" keeps 2026-06-10.
        var day = DayWordPattern().Match(working);
        if (date is null && day.Success)
            date = ResolveDayWord(day, referenceNow.Date);

        var clock = ClockPattern().Match(working);
        // With a date but no clock the result is that date at 00:00; with neither, the trimmed
        // input comes back as is.
        if (!clock.Success)
            return date is null ? text : FormatFull(date.Value);

        var hour = int.Parse(clock.Groups["h"].Value, CultureInfo.InvariantCulture);
        var minute = int.Parse(clock.Groups["m"].Value, CultureInfo.InvariantCulture);
        if (hour > 23)
            return text;
        // The period is looked up in the remaining text, e.g. "下午 3:50" turns hour 3 into 15.
        hour = ApplyPeriod(PeriodPattern().Match(working).Value, hour);

        // Clock-only input anchors on the reference date, and any seconds are dropped by the
        // minute-level format.
        var normalized = (date ?? referenceNow.Date).Date.AddHours(hour).AddMinutes(minute);
        return FormatFull(normalized);
    }

    /// <summary>
    /// Normalizes one dialog header timestamp.
    /// Dated ("2026-06-10 15:50" / "6-10 15:50") and day-word ("星期一 15:50", "昨天 15:50") input becomes yyyy-MM-dd HH:mm;
    /// clock-only input ("15:50", "14:22:11", "下午 3:50") becomes HH:mm, with Chinese period prefixes applied.
    /// Full dates are never invented for clock-only lines.
    /// </summary>
    public static string NormalizeDialogTimestamp(string? raw, DateTime? now = null)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;
        var text = raw.Trim();
        // Any date or day word hands off to the full normalizer, so only pure clock text stays
        // short; "15:50" matches none of these patterns because a short date needs "-", "/" or
        // "月".
        if (FullDatePattern().IsMatch(text) || ShortDatePattern().IsMatch(text) || DayWordPattern().IsMatch(text))
            return NormalizeToFullDateTime(text, now ?? DateTime.Now);

        var clock = ClockPattern().Match(text);
        if (!clock.Success)
            return text;
        var hour = int.Parse(clock.Groups["h"].Value, CultureInfo.InvariantCulture);
        if (hour > 23)
            return text;
        hour = ApplyPeriod(PeriodPattern().Match(text).Value, hour);
        var minute = int.Parse(clock.Groups["m"].Value, CultureInfo.InvariantCulture);
        // Zero-padded and seconds dropped: "14:22:11" becomes "14:22", "下午 3:50" becomes "15:50",
        // "凌晨 12:05" becomes "00:05".
        return string.Create(CultureInfo.InvariantCulture, $"{hour:00}:{minute:00}");
    }

    /// <summary>A memo line already carries its own bracketed (sender +) timestamp header.</summary>
    public static bool StartsWithMemoHeader(string? text)
        => !string.IsNullOrWhiteSpace(text) && MemoHeaderPrefixPattern().IsMatch(text);

    /// <summary>
    /// Allows leading whitespace and an optional sender before the timestamp, and requires the
    /// closing bracket right after it; nothing is required after the bracket.
    /// </summary>
    [GeneratedRegex(@"^\s*\[(?:[^\]\s][^\]]{0,28}?\s+)?" + TimeExpression + @"\]")]
    private static partial Regex MemoHeaderPrefixPattern();

    /// <summary>
    /// Matches a header carrying both a Chinese date and an ISO date before an HH:mm clock, with
    /// the body after at most one space.
    /// </summary>
    [GeneratedRegex(@"^\[(?<cn>\d{4}年\d{1,2}月\d{1,2}日|\d{1,2}月\d{1,2}日)\s+(?<iso>\d{4}-\d{2}-\d{2})\s+(?<clock>(?:[01]?\d|2[0-3]):[0-5]\d)\]\s?(?<body>.*)$")]
    private static partial Regex PollutedChineseDateHeaderPattern();

    /// <summary>
    /// The who group is required and the clock has no seconds. A canonical "[2026-06-10 15:50] hi"
    /// also matches with who "2026-06-10", which is not redundant, so such lines pass through
    /// unchanged.
    /// </summary>
    [GeneratedRegex(@"^\[(?<who>[^\]\s][^\]]{0,28}?)\s+(?:(?<iso>\d{4}-\d{2}-\d{2})\s+)?(?<clock>(?:[01]?\d|2[0-3]):[0-5]\d)\]\s?(?<body>.*)$")]
    private static partial Regex DatedHeaderLinePattern();

    /// <summary>
    /// Migrates a memo back to clean canonical 格式: [yyyy-MM-dd HH:mm] body.
    /// Recovers memo versions where a sender line got glued onto the following Chinese-dated header line,
    /// and drops redundant senders from bracketed headers.
    /// </summary>
    public static string CleanPollutedMemoContent(string? content, string? boundSessionName)
    {
        // Null becomes an empty string, and whitespace-only content is returned unchanged.
        if (string.IsNullOrWhiteSpace(content))
            return content ?? string.Empty;

        // Output keeps CRLF when any CRLF is present and uses LF otherwise; lone CRs are folded
        // into the chosen break.
        var lineBreak = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // A memo with one non-blank line loses its whole header when it carries an ISO date (see
        // CleanRedundantHeaderLine).
        var nonBlank = lines.Count(l => l.Trim().Length > 0);
        var result = new List<string>(lines.Length);
        // Carries a sender line consumed at one index to the polluted header on the next index,
        // where it is used and cleared.
        string? pendingSender = null;

        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();

            // Looks one line ahead: when the next line is a polluted header and this line reads as
            // a sender, this line is dropped from the output and remembered instead.
            if (i + 1 < lines.Length && PollutedChineseDateHeaderPattern().IsMatch(lines[i + 1].Trim()))
            {
                var sender = TryReadMisparsedSender(trimmed, boundSessionName);
                if (sender is not null)
                {
                    // Blank lines already emitted before the dropped sender line are removed, so
                    // the rebuilt header follows the previous content directly.
                    while (result.Count > 0 && result[^1].Trim().Length == 0)
                        result.RemoveAt(result.Count - 1);
                    pendingSender = sender;
                    continue;
                }
            }

            var polluted = PollutedChineseDateHeaderPattern().Match(trimmed);
            if (polluted.Success)
            {
                // The rebuilt line gets a full date-time and keeps the pending sender only when it
                // is not redundant.
                result.Add(RebuildPollutedHeader(polluted, pendingSender, boundSessionName));
                pendingSender = null;
                continue;
            }

            pendingSender = null;
            // Passes the untrimmed line too, so lines that need no change keep their original
            // indentation.
            result.Add(CleanRedundantHeaderLine(lines[i], trimmed, boundSessionName, nonBlank == 1));
        }

        return string.Join(lineBreak, result);
    }

    private static string RebuildPollutedHeader(Match polluted, string? pendingSender, string? boundSessionName)
    {
        // The ISO date is the reference moment, so a year-less Chinese date resolves to the
        // nearest year not after it: "6月10日" with "2026-06-10" and "15:50" gives "2026-06-10
        // 15:50". ParseExact throws FormatException when the ISO digits do not form a real date,
        // because the pattern checks only digit counts.
        var anchor = DateTime.ParseExact(polluted.Groups["iso"].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var clock = polluted.Groups["clock"].Value;
        var timestamp = NormalizeToFullDateTime($"{polluted.Groups["cn"].Value} {clock}", anchor);
        // A null pending sender is redundant, so the null-forgiving read only happens when a
        // sender exists.
        var sender = IsRedundantSender(pendingSender, boundSessionName) ? string.Empty : pendingSender!;
        var body = polluted.Groups["body"].Value;
        return sender.Length > 0 ? $"[{sender} {timestamp}] {body}" : $"[{timestamp}] {body}";
    }

    private static string CleanRedundantHeaderLine(string original, string trimmed, string? boundSessionName, bool isOnlyLine)
    {
        var header = DatedHeaderLinePattern().Match(trimmed);
        // Only headers whose sender is redundant are rewritten; any other line, matching or not,
        // is returned exactly as given.
        if (!header.Success || !IsRedundantSender(header.Groups["who"].Value, boundSessionName))
            return original;
        var body = header.Groups["body"].Value;
        var keepDate = header.Groups["iso"].Success;
        // A lone dated line drops its header entirely: "[对方 2026-06-10 15:50] hi" alone becomes
        // "hi".
        if (keepDate && isOnlyLine)
            return body;
        // Without an ISO date only the clock remains, so "[对方 15:50] hi" becomes "[15:50] hi".
        var stamp = keepDate ? $"{header.Groups["iso"].Value} {header.Groups["clock"].Value}" : header.Groups["clock"].Value;
        return $"[{stamp}] {body}";
    }

    private static string? TryReadMisparsedSender(string line, string? boundSessionName)
    {
        var candidate = line;
        // When the line is itself a bracketed header, only a redundant sender lets its body be
        // read as the nickname; a real sender returns null so the line is kept.
        var bracketHeader = DatedHeaderLinePattern().Match(line);
        if (bracketHeader.Success)
        {
            if (!IsRedundantSender(bracketHeader.Groups["who"].Value, boundSessionName))
                return null;
            candidate = bracketHeader.Groups["body"].Value.Trim();
        }
        return IsPlausibleNickname(candidate) ? candidate : null;
    }

    private static bool IsPlausibleNickname(string text)
    {
        // A nickname here has 1 to 24 characters, does not start with "[", contains no sentence
        // punctuation and is not a whole timestamp.
        var length = text.Length;
        return length > 0
               && length <= MaxNicknameLength
               && !text.StartsWith('[')
               && !ContainsSentencePunctuation(text)
               && !IsTimestampLine(text);
    }

    /// <summary>Treated as no-sender: blank, a literal 对方, the unbound placeholders, or the bound session name.</summary>
    public static bool IsRedundantSender(string? sender, string? boundSessionName)
    {
        // Placeholder and DefaultSender checks are exact, while the bound-session comparison below
        // ignores case.
        var name = sender?.Trim() ?? string.Empty;
        if (name.Length == 0 || name == DefaultSender || UnboundPlaceholders.Contains(name))
            return true;
        return !string.IsNullOrWhiteSpace(boundSessionName)
               && string.Equals(name, boundSessionName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 格式: [yyyy-MM-dd HH:mm] body when no sender, [发件人 yyyy-MM-dd HH:mm] body with a sender.
    /// Content that already carries a memo header is cleaned and reused.
    /// </summary>
    public static string ComposeMemoLine(string? sender, string? timestamp, string? content, DateTime? now = null, string? boundSessionName = null)
    {
        var body = (content ?? string.Empty).Trim();
        // Content that already has a bracketed header is only cleaned; the sender and timestamp
        // arguments are then ignored.
        if (StartsWithMemoHeader(body))
            return CleanPollutedMemoContent(body, boundSessionName);

        // IsRedundantSender returns true for null, so sender is non-null whenever Trim is reached.
        var name = IsRedundantSender(sender, boundSessionName) ? string.Empty : sender!.Trim();
        var stamp = NormalizeDialogTimestamp(timestamp, now);
        // Four shapes: sender "A", stamp "15:50", body "ok" gives "[A 15:50] ok"; no stamp gives
        // "[A] ok"; no sender gives "[15:50] ok"; neither gives "ok".
        return name.Length > 0
            ? (stamp.Length > 0 ? $"[{name} {stamp}] {body}" : $"[{name}] {body}")
            : (stamp.Length > 0 ? $"[{stamp}] {body}" : body);
    }

    private static string FormatFull(DateTime value)
        => value.ToString(TimestampFormat, CultureInfo.InvariantCulture);

    private static bool TryCreateDate(string year, string month, string day, out DateTime date)
    {
        date = default;
        // NumberStyles.None rejects signs and spaces. Year and month are range-checked before
        // DaysInMonth, which throws on out-of-range arguments, and short-circuiting keeps that
        // order. "2025-02-29" returns false.
        if (!int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out var y)
            || !int.TryParse(month, NumberStyles.None, CultureInfo.InvariantCulture, out var m)
            || !int.TryParse(day, NumberStyles.None, CultureInfo.InvariantCulture, out var d)
            || y < 1 || y > 9999 || m < 1 || m > 12 || d < 1 || d > DateTime.DaysInMonth(y, m))
        {
            return false;
        }

        date = new DateTime(y, m, d);
        return true;
    }

    private static DateTime ResolveDayWord(Match match, DateTime referenceDate)
    {
        if (match.Groups["w"].Success)
        {
            // Both "日" and "天" fall through to the default arm and mean Sunday.
            DayOfWeek target = match.Groups["w"].Value[0] switch
            {
                '一' => DayOfWeek.Monday,
                '二' => DayOfWeek.Tuesday,
                '三' => DayOfWeek.Wednesday,
                '四' => DayOfWeek.Thursday,
                '五' => DayOfWeek.Friday,
                '六' => DayOfWeek.Saturday,
                _ => DayOfWeek.Sunday,
            };
            // Steps back to the most recent matching weekday on or before the reference date. From
            // Wednesday (3) to Monday (1): (3 - 1 + 7) % 7 = 2 days back; the same weekday gives
            // 0, which is the reference date itself.
            var backwards = ((int)referenceDate.DayOfWeek - (int)target + 7) % 7;
            return referenceDate.AddDays(-backwards);
        }

        // "今天" reaches the default arm and resolves to the reference date.
        return match.Value switch
        {
            "昨天" => referenceDate.AddDays(-1),
            "前天" => referenceDate.AddDays(-2),
            _ => referenceDate,
        };
    }

    /// <summary>
    /// Afternoon and evening add 12 to hours 0-11. Noon adds 12 only for 1-10, so "中午 11:30" and
    /// "中午 12:30" keep their hour. "凌晨 12" maps to 0, and any other period, or none, leaves the
    /// hour unchanged.
    /// </summary>
    private static int ApplyPeriod(string period, int hour)
        => period switch
        {
            "下午" or "晚上" when hour < 12 => hour + 12,
            "中午" when hour is >= 1 and < 11 => hour + 12,
            "凌晨" when hour == 12 => 0,
            _ => hour,
        };

    /// <summary>
    /// Parses pasted chat text into structured messages. windowMessages supply known senders and,
    /// for a message with matching content, the missing sender, timestamp and bounds.
    /// </summary>
    public static IReadOnlyList<StructuredChatMessage> ParseClipboardText(
        string? text,
        string? currentDisplayName,
        IReadOnlyList<StructuredChatMessage>? windowMessages = null,
        DateTime? now = null)
    {
        // Empty or whitespace-only text yields an empty list before any other work.
        var lines = SplitLines(text);
        if (lines.Count == 0)
            return Array.Empty<StructuredChatMessage>();

        // The known set decides whether colon lines count as messages and whether headers are
        // strong.
        var known = CollectKnownSenders(currentDisplayName, windowMessages);
        var classified = lines.Select(l => Classify(l, known)).ToList();
        // The passes must run in this order: AcceptHeaders decides on headers from Classify,
        // MarkTwoLineHeaders still needs the Timestamp kinds intact, and DemoteStrayTimestamps
        // relies on the SenderOnly marks set just before it.
        AcceptHeaders(classified);
        MarkTwoLineHeaders(classified, known);
        DemoteStrayTimestamps(classified);

        var builders = BuildMessages(classified);
        var referenceNow = now ?? DateTime.Now;
        var messages = new List<StructuredChatMessage>(builders.Count);
        foreach (var builder in builders)
        {
            // Lines rejoin with '\n' and the result is trimmed, so blank lines kept inside a
            // message survive but edge blanks do not; empty messages are skipped.
            var content = string.Join('\n', builder.Lines).Trim();
            if (content.Length == 0)
                continue;

            var windowMatch = FindWindowMatch(content, windowMessages);
            // A sender parsed from the text wins over one taken from the matched window message.
            var sender = FirstNonBlank(builder.Sender, windowMatch?.Sender);
            // currentDisplayName plays the bound-session role here, so a sender equal to it is
            // cleared.
            if (IsRedundantSender(sender, currentDisplayName))
                sender = string.Empty;
            var timestamp = NormalizeDialogTimestamp(
                FirstNonBlank(builder.Time, windowMatch?.Timestamp), referenceNow);

            // Bounds come only from a matched window message; otherwise Rectangle.Empty.
            messages.Add(new StructuredChatMessage(sender, timestamp, content, windowMatch?.Bounds ?? Rectangle.Empty));
        }

        return messages;
    }

    private static List<string> SplitLines(string? text)
    {
        // Only the whole text is trimmed at its edges; each line is trimmed at the end only, so
        // content lines keep their leading indentation.
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n', ' ', '\t');
        return normalized.Length == 0
            ? new List<string>()
            : normalized.Split('\n').Select(l => l.TrimEnd()).ToList();
    }

    private static HashSet<string> CollectKnownSenders(string? currentDisplayName, IReadOnlyList<StructuredChatMessage>? windowMessages)
    {
        // Comparison ignores case, and SelfSender is always present even with no display name or
        // window messages.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { SelfSender };
        if (!string.IsNullOrWhiteSpace(currentDisplayName))
            known.Add(currentDisplayName.Trim());
        foreach (var message in windowMessages ?? Array.Empty<StructuredChatMessage>())
        {
            if (!string.IsNullOrWhiteSpace(message.Sender))
                known.Add(message.Sender.Trim());
        }

        return known;
    }

    private static ClassifiedLine Classify(string line, HashSet<string> knownSenders)
    {
        var trimmed = line.Trim();

        // This is checked first because "[昨天 10:00] hi" would also fit the sender form below with
        // "昨天" taken as the sender.
        var timeOnly = BracketTimeOnlyPattern().Match(trimmed);
        if (timeOnly.Success)
            return new ClassifiedLine(
                LineKind.Bracket,
                trimmed,
                string.Empty,
                timeOnly.Groups["time"].Value.Trim(),
                timeOnly.Groups["content"].Value.Trim(),
                Strong: true);

        var bracket = BracketLinePattern().Match(trimmed);
        // Rejects a sender that is itself a time word the time-only form missed, e.g. "[傍晚 6:30]
        // hi", since "傍晚" is not a Period; such a line ends up as plain content.
        if (bracket.Success && !DateWordPattern().IsMatch(bracket.Groups["sender"].Value.Trim()))
            return new ClassifiedLine(
                LineKind.Bracket,
                trimmed,
                bracket.Groups["sender"].Value.Trim(),
                bracket.Groups["time"].Value.Trim(),
                bracket.Groups["content"].Value.Trim(),
                Strong: true);

        // Whole-line timestamps start out weak; their strength is judged later by
        // IsStrongTimestamp.
        if (TimestampLinePattern().IsMatch(trimmed))
            return new ClassifiedLine(LineKind.Timestamp, trimmed, string.Empty, trimmed, string.Empty, false);

        var header = HeaderLinePattern().Match(trimmed);
        // Punctuation in the sender part marks a sentence that happens to end with a time, not a
        // header.
        if (header.Success && !ContainsSentencePunctuation(header.Groups["sender"].Value))
        {
            var sender = header.Groups["sender"].Value.Trim();
            // Catches time words outside DayWord and Period, e.g. "傍晚 6:30", and treats the whole
            // line as a timestamp.
            if (DateWordPattern().IsMatch(sender))
                return new ClassifiedLine(LineKind.Timestamp, trimmed, string.Empty, trimmed, string.Empty, false);

            var time = header.Groups["time"].Value.Trim();
            // The lazy sender group takes the shortest prefix, so "Bob 2026-06-10 10:15" yields
            // sender "Bob" and a strong time, while "Bob 10:15" with Bob unknown stays weak.
            var strong = knownSenders.Contains(sender) || HasDateOrSeconds().IsMatch(time);
            return new ClassifiedLine(LineKind.Header, trimmed, sender, time, string.Empty, strong);
        }

        var colon = ColonLinePattern().Match(trimmed);
        // Colon lines only count for known senders, so "Note: buy milk" stays ordinary content.
        if (colon.Success && knownSenders.Contains(colon.Groups["sender"].Value.Trim()))
        {
            return new ClassifiedLine(
                LineKind.Colon,
                trimmed,
                colon.Groups["sender"].Value.Trim(),
                string.Empty,
                colon.Groups["content"].Value.Trim(),
                Strong: true);
        }

        // Keeps the untrimmed line, so BuildMessages preserves indentation inside content.
        return new ClassifiedLine(LineKind.Content, line, string.Empty, string.Empty, string.Empty, false);
    }

    private static void AcceptHeaders(List<ClassifiedLine> lines)
    {
        var headers = lines.Where(l => l.Kind == LineKind.Header).ToList();
        if (headers.Count == 0)
            return;

        var structure = lines.Any(l => l.Kind is LineKind.Bracket or LineKind.Colon);
        // All headers are demoted together when none is strong, there are fewer than two and no
        // bracket or colon line exists: one weak "name 10:15" in plain text becomes content. Two
        // or more weak headers are all kept.
        if (!headers.Any(h => h.Strong) && headers.Count < 2 && !structure)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                if (lines[i].Kind == LineKind.Header)
                    lines[i] = lines[i] with { Kind = LineKind.Content };
            }
        }
    }

    /// <summary>A sender line followed by a timestamp line and further content is a two-line header.</summary>
    private static void MarkTwoLineHeaders(List<ClassifiedLine> lines, HashSet<string> knownSenders)
    {
        var pairs = new List<(int SenderIndex, bool Confident)>();
        for (var i = 0; i < lines.Count; i++)
        {
            // Only lines still classed as content can become sender lines; headers and timestamps
            // are left alone.
            if (lines[i].Kind != LineKind.Content || !IsPlausibleSenderLine(lines[i].Text.Trim()))
                continue;

            // The next non-blank line must be a timestamp, and at least one more non-blank line
            // must follow it (checked next), so a trailing name and time are not split into a
            // header.
            var timestampIndex = NextNonBlankIndex(lines, i + 1);
            if (timestampIndex < 0 || lines[timestampIndex].Kind != LineKind.Timestamp)
                continue;
            if (NextNonBlankIndex(lines, timestampIndex + 1) < 0)
                continue;

            var sender = SenderFromLine(lines[i].Text);
            // A pair is confident when the name is known or the timestamp has a date, seconds or a
            // day word.
            pairs.Add((i, knownSenders.Contains(sender) || IsStrongTimestamp(lines[timestampIndex].Time)));
        }

        // The same gate as AcceptHeaders: a single unconfident pair is ignored, while two or more
        // pairs are all accepted.
        if (pairs.Count == 0 || (pairs.Count < 2 && !pairs.Any(p => p.Confident)))
            return;

        foreach (var (senderIndex, _) in pairs)
            lines[senderIndex] = lines[senderIndex] with { Kind = LineKind.SenderOnly, Sender = SenderFromLine(lines[senderIndex].Text) };
    }

    /// <summary>A bare timestamp line is kept only after a sender line, or before more lines when it leads or a date/day word anchors it.</summary>
    private static void DemoteStrayTimestamps(List<ClassifiedLine> lines)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].Kind != LineKind.Timestamp)
                continue;

            var previousIndex = PreviousNonBlankIndex(lines, i - 1);
            var nextIndex = NextNonBlankIndex(lines, i + 1);
            var senderBefore = previousIndex >= 0 && lines[previousIndex].Kind == LineKind.SenderOnly;
            var hasFollowingLine = nextIndex >= 0;
            // Kept when a sender line precedes it, or when more lines follow and it is either the
            // first non-blank line or strong. In "hi / 10:15 / there" the weak 10:15 becomes
            // content, while "10:15 / hi" keeps it as a leading stamp.
            if (senderBefore || (hasFollowingLine && (previousIndex < 0 || IsStrongTimestamp(lines[i].Time))))
                continue;

            lines[i] = lines[i] with { Kind = LineKind.Content };
        }
    }

    private static bool IsPlausibleSenderLine(string text)
    {
        if (text.Length == 0)
            return false;
        var sender = SenderFromLine(text);
        return sender is { Length: > 0 } && IsPlausibleNickname(sender) && !TimestampLinePattern().IsMatch(text);
    }

    /// <summary>
    /// Trims, removes trailing ASCII or full-width colons, then trims again: "Bob ：" gives "Bob".
    /// </summary>
    private static string SenderFromLine(string text) => text.Trim().TrimEnd(':', '：').Trim();

    /// <summary>
    /// Strong means a date shape, seconds or a day word; a bare "10:15" is weak.
    /// </summary>
    private static bool IsStrongTimestamp(string time) => HasDateOrSeconds().IsMatch(time) || DayWordPattern().IsMatch(time);

    private static int NextNonBlankIndex(List<ClassifiedLine> lines, int from)
    {
        for (var i = from; i < lines.Count; i++)
        {
            // Any non-content kind counts as non-blank whatever its text; only blank content lines
            // are skipped. Returns -1 when none remain.
            if (lines[i].Kind != LineKind.Content || lines[i].Text.Trim().Length > 0)
                return i;
        }

        return -1;
    }

    private static int PreviousNonBlankIndex(List<ClassifiedLine> lines, int from)
    {
        for (var i = from; i >= 0; i--)
        {
            // Mirrors NextNonBlankIndex scanning backwards; -1 means nothing non-blank lies
            // before.
            if (lines[i].Kind != LineKind.Content || lines[i].Text.Trim().Length > 0)
                return i;
        }

        return -1;
    }

    private static List<MessageBuilder> BuildMessages(List<ClassifiedLine> lines)
    {
        var messages = new List<MessageBuilder>();
        MessageBuilder? current = null;

        foreach (var entry in lines)
        {
            switch (entry.Kind)
            {
                case LineKind.Header:
                case LineKind.SenderOnly:
                    // A header or sender line always starts a new message; the content lines that
                    // follow attach to it.
                    current = new MessageBuilder(entry.Sender, entry.Time);
                    messages.Add(current);
                    break;
                case LineKind.Timestamp:
                    // A timestamp directly after a sender line with no time and no content yet
                    // fills that message, so "Bob" then "10:15" become one message; otherwise the
                    // timestamp opens a new senderless message.
                    if (current is { Lines: { Count: 0 }, Time.Length: 0 })
                    {
                        current.Time = entry.Time;
                    }
                    else
                    {
                        current = new MessageBuilder(string.Empty, entry.Time);
                        messages.Add(current);
                    }
                    break;
                case LineKind.Bracket:
                case LineKind.Colon:
                    current = new MessageBuilder(entry.Sender, entry.Time);
                    messages.Add(current);
                    // Inline content after the bracket or colon becomes the first line of the new
                    // message.
                    if (entry.Content.Length > 0)
                        current.Lines.Add(entry.Content);
                    break;
                default:
                {
                    var blank = entry.Text.Trim().Length == 0;
                    // Blank lines before a message's first content line are dropped; blank lines
                    // between content lines are kept.
                    if (blank && (current is null || current.Lines.Count == 0))
                        break;
                    // Content before any header goes into a senderless message created on demand.
                    current ??= AddSenderless();
                    current.Lines.Add(entry.Text);
                    break;
                }
            }
        }

        return messages;

        // Local function that appends to the same list being returned.
        MessageBuilder AddSenderless()
        {
            var created = new MessageBuilder(string.Empty, string.Empty);
            messages.Add(created);
            return created;
        }
    }

    /// <summary>Whether the text contains sentence punctuation, which rules out a nickname.</summary>
    private static bool ContainsSentencePunctuation(string text)
        => text.IndexOfAny(SentencePunctuation) >= 0;

    /// <summary>
    /// Builds structured messages from OCR lines of a chat capture area. Rules:
    /// empty text and empty boxes are skipped; lines sort by (Box.Top, Box.Left);
    /// a block on the right side is self, a block on the left side is the other party;
    /// a left block's first line becomes the sender when it looks like a nickname (or equals currentDisplayName);
    /// wrapped lines within a block are joined; a timestamp line applies to the blocks that follow it
    /// until the next timestamp; centered notices are dropped.
    /// </summary>
    public static IReadOnlyList<StructuredChatMessage> BuildFromLines(
        IReadOnlyList<OcrLine> lines,
        int regionWidth,
        string? currentDisplayName,
        DateTime? now = null)
    {
        // A null list throws; an empty list or a non-positive width returns an empty result.
        ArgumentNullException.ThrowIfNull(lines);
        if (lines.Count == 0 || regionWidth <= 0)
            return Array.Empty<StructuredChatMessage>();

        // Sorting is stable, so lines with equal Top and Left keep their input order.
        var ordered = lines
            .Where(l => !string.IsNullOrWhiteSpace(l.Text) && !l.Box.IsEmpty)
            .OrderBy(l => l.Box.Top)
            .ThenBy(l => l.Box.Left)
            .ToList();
        var blocks = GroupIntoBlocks(ordered, regionWidth);
        var referenceNow = now ?? DateTime.Now;
        var messages = new List<StructuredChatMessage>(blocks.Count);
        foreach (var block in blocks)
        {
            // Centered blocks are dropped without producing a message.
            if (block.Side == Side.Centered)
                continue;
            var sender = block.Side == Side.Right ? SelfSender : string.Empty;
            var contentLines = block.Lines;
            if (block.Side == Side.Left && IsNicknameLine(block.Lines, currentDisplayName))
            {
                // A nickname equal to the display name or a placeholder is still removed from the
                // content, but the sender stays empty.
                sender = IsRedundantSender(block.Lines[0].Text, currentDisplayName) ? string.Empty : block.Lines[0].Text.Trim();
                contentLines = block.Lines.Skip(1).ToList();
            }
            var text = JoinWrappedLines(contentLines.Select(l => l.Text.Trim()));
            if (text.Length == 0)
                continue;

            // Bounds cover the content lines only, not the nickname line. Aggregate throws on an
            // empty sequence, and the non-empty text check above guarantees at least one line.
            var bounds = contentLines.Select(l => l.Box).Aggregate(Rectangle.Union);
            // The block carries the raw text of the last timestamp line above it; blocks before
            // any timestamp get an empty string, which normalizes to empty.
            messages.Add(new StructuredChatMessage(
                sender,
                NormalizeDialogTimestamp(block.Timestamp, referenceNow),
                text,
                bounds));
        }

        return messages;
    }

    /// <summary>
    /// Groups ordered lines into blocks of adjacent lines on the same side; a timestamp line ends the current block
    /// and stamps the blocks after it.
    /// </summary>
    private static List<Block> GroupIntoBlocks(List<OcrLine> ordered, int regionWidth)
    {
        var blocks = new List<Block>();
        var timestamp = string.Empty;
        Block? current = null;
        OcrLine? previous = null;
        foreach (var line in ordered)
        {
            // Timestamp lines are tested before side classification, so they never join a block;
            // clearing current and previous forces the next line to open a fresh block.
            if (IsTimestampLine(line.Text))
            {
                timestamp = line.Text.Trim();
                current = null;
                previous = null;
                continue;
            }

            var side = ClassifySide(line.Box, regionWidth);
            // A new block starts on the first line, on a side change, or when spacing or indent
            // breaks continuity with the previous line.
            if (current is null || previous is null || current.Side != side || !ContinuesBlock(previous, line))
            {
                // The block keeps the timestamp current at its creation; later timestamp lines do
                // not change it.
                current = new Block(side, timestamp);
                blocks.Add(current);
            }

            current.Lines.Add(line);
            previous = line;
        }

        return blocks;
    }

    /// <summary>
    /// The side with the clearly wider margin decides Left/Right; a narrow line with balanced margins is a centered notice.
    /// </summary>
    private static Side ClassifySide(Rectangle box, int regionWidth)
    {
        // Example with width 1000 (tolerance 50): a box from 20 to 400 has margins 20 and 600 and
        // is Left; a box from 300 to 700 has equal margins and width 400 < 600, so it is Centered;
        // a box from 50 to 960 is balanced but wide, so it is Left.
        var leftMargin = box.Left;
        var rightMargin = regionWidth - box.Right;
        var tolerance = regionWidth * SideMarginTolerance;
        if (rightMargin > leftMargin + tolerance)
            return Side.Left;
        if (leftMargin > rightMargin + tolerance)
            return Side.Right;
        return box.Width < regionWidth * CenteredNoticeMaxWidthRatio ? Side.Centered : Side.Left;
    }

    /// <summary>A line continues the block when it follows closely below and roughly keeps its left edge.</summary>
    private static bool ContinuesBlock(OcrLine previous, OcrLine next)
    {
        // The height floor of 1 keeps the thresholds positive for zero-height boxes.
        var lineHeight = Math.Max(1, next.Box.Height);
        var gap = next.Box.Top - previous.Box.Bottom;
        var indent = Math.Abs(next.Box.Left - previous.Box.Left);
        // With a 20 px line, the gap may be up to 16 px and the left edge may shift up to 60 px;
        // overlapping boxes (negative gap) always pass the gap test.
        return gap <= lineHeight * 0.8 && !(indent > lineHeight * 3);
    }

    private static bool IsNicknameLine(IReadOnlyList<OcrLine> lines, string? currentDisplayName)
    {
        // A nickname needs at least one line after it; a single-line block is all content.
        if (lines.Count < 2)
            return false;
        var candidate = lines[0];
        var text = candidate.Text.Trim();
        if (text.Length == 0 || text.Length > MaxNicknameLength || ContainsSentencePunctuation(text))
            return false;
        // The current display name is always a nickname, whatever its line height.
        if (!string.IsNullOrWhiteSpace(currentDisplayName)
            && string.Equals(text, currentDisplayName.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;
        // Relies on the nickname being drawn in a smaller font than the message below it.
        return candidate.Box.Height <= lines[1].Box.Height * NicknameFontRatio;
    }

    private static string JoinWrappedLines(IEnumerable<string> lines)
    {
        var builder = new StringBuilder();
        foreach (var line in lines.Where(l => l.Length > 0))
        {
            // A space goes in only when both neighbouring characters are non-CJK: "hello" +
            // "world" gives "hello world", while "你好" + "世界" gives "你好世界". Empty lines are
            // skipped.
            if (builder.Length > 0 && !IsCjk(builder[^1]) && !IsCjk(line[0]))
                builder.Append(' ');
            builder.Append(line);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Only the ranges U+2E80–U+9FFF and U+FF00–U+FFEF count; characters outside them, including
    /// surrogate pairs, are treated as non-CJK.
    /// </summary>
    private static bool IsCjk(char c)
        => c is >= '\u2E80' and <= '\u9FFF' or >= '\uFF00' and <= '\uFFEF';

    /// <summary>Pairs each window message with a selected flag and appends selected entries the window lost.</summary>
    public static IReadOnlyList<SelectableChatMessage> MarkSelection(
        IReadOnlyList<StructuredChatMessage> windowMessages,
        IReadOnlyList<StructuredChatMessage> selectedMessages)
    {
        ArgumentNullException.ThrowIfNull(windowMessages);
        ArgumentNullException.ThrowIfNull(selectedMessages);

        // Flags are indexed like windowMessages, so the result keeps window order.
        var selectedFlags = new bool[windowMessages.Count];
        var lost = new List<StructuredChatMessage>();
        foreach (var selected in selectedMessages)
        {
            // Two selected messages with the same content find the same window index; the second
            // sets the flag again and is not added to the lost list.
            var index = FindIndex(windowMessages, selected.Content);
            if (index >= 0)
                selectedFlags[index] = true;
            else
                lost.Add(selected);
        }

        var result = windowMessages
            .Select((message, index) => new SelectableChatMessage(message, selectedFlags[index]))
            .ToList();
        // Selected messages with no window match follow all window messages, in their selected
        // order, each flagged as selected.
        result.AddRange(lost.Select(message => new SelectableChatMessage(message, true)));
        return result;
    }

    private static StructuredChatMessage? FindWindowMatch(string? content, IReadOnlyList<StructuredChatMessage>? windowMessages)
    {
        if (windowMessages is null || windowMessages.Count == 0)
            return null;
        var index = FindIndex(windowMessages, content);
        return index >= 0 ? windowMessages[index] : null;
    }

    private static int FindIndex(IReadOnlyList<StructuredChatMessage> messages, string? content)
    {
        // The key drops all whitespace, so line wrapping and spacing differences still match; an
        // empty key never matches.
        var key = ContentKey(content);
        if (key.Length == 0)
            return -1;

        // A full exact pass runs first, so an exact match anywhere beats an earlier partial match.
        for (var i = 0; i < messages.Count; i++)
        {
            if (ContentKey(messages[i].Content) == key)
                return i;
        }

        for (var i = 0; i < messages.Count; i++)
        {
            var other = ContentKey(messages[i].Content);
            // Containment needs both keys to be at least 3 characters: "ok" never matches "okay"
            // this way, while "hello" matches "hellothere".
            if (other.Length == 0 || Math.Min(key.Length, other.Length) < 3)
                continue;
            if (other.Contains(key, StringComparison.Ordinal) || key.Contains(other, StringComparison.Ordinal))
                return i;
        }

        return -1;
    }

    private static string ContentKey(string? text)
        => new(text!.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Returns the first candidate that is not null or whitespace, trimmed, or an empty string.
    /// </summary>
    private static string FirstNonBlank(params string?[] candidates)
        => candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim() ?? string.Empty;

    /// <summary>
    /// Passes replace records through with-expressions rather than mutate them; Strong is read only
    /// by AcceptHeaders.
    /// </summary>
    private sealed record ClassifiedLine(LineKind Kind, string Text, string Sender, string Time, string Content, bool Strong);

    /// <summary>
    /// Time is settable so a timestamp line can fill a sender-only message in BuildMessages.
    /// </summary>
    private sealed class MessageBuilder(string sender, string time)
    {
        public string Sender { get; set; } = sender;

        public string Time { get; set; } = time;

        public List<string> Lines { get; } = new();
    }

    /// <summary>
    /// Side and timestamp are fixed at creation; only Lines grows as GroupIntoBlocks adds lines.
    /// </summary>
    private sealed class Block(Side side, string timestamp)
    {
        public Side Side { get; } = side;

        public string Timestamp { get; } = timestamp;

        public List<OcrLine> Lines { get; } = new();
    }

    /// <summary>
    /// SenderOnly is assigned only by MarkTwoLineHeaders, and Content is the fallback kind that
    /// DemoteStrayTimestamps and AcceptHeaders demote to.
    /// </summary>
    private enum LineKind
    {
        Content,
        Header,
        Bracket,
        Colon,
        Timestamp,
        SenderOnly,
    }

    /// <summary>
    /// Centered blocks are produced by ClassifySide but skipped when messages are built.
    /// </summary>
    private enum Side
    {
        Left,
        Right,
        Centered,
    }
}
