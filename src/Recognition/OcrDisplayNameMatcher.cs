/*
 * Matches an OCR-read chat title against session bindings by scoring each binding's display name
 * and OCR aliases. Match first runs Clean on the raw text. ScoreBinding then takes the highest
 * Similarity over a binding's name and aliases. Match keeps the best and second-best scores, and a
 * result counts as unique only when it clears both a tolerance and a margin over the runner-up.
 * Similarity blends a Levenshtein ratio with a containment boost, and both it and
 * ShouldHealTruncatedDisplayName compare strings after the private Normalize step.
 */
using System.Text;
using System.Text.RegularExpressions;
using selvanex.App.Sessions;

namespace selvanex.App.Recognition;

/// <summary>
/// 把 OCR 识别出的群名文字，匹配到已经绑定的会话（名字 + 历史别名）。
/// 纯逻辑、无 IO，便于单测。
///
/// 为什么不能只找「第一个包含绑定名的 OCR 文字行」：
/// 微信会把绑定名当子串嵌进别的行（例：绑定「测试」，OCR 首行却是
/// 「6测试界面优化及等级转场」）。朴素的 firstByName 会把界面说明行误判成群名，
/// 进而误切换会话。
/// 本类只认 **完整行**（去掉群成员计数之后），并用相似度
/// + 歧义门把关；高相似度才允许切换。
/// </summary>
public static partial class OcrDisplayNameMatcher
{
    /// <summary>
    /// 末尾的群成员计数（中文/英文/方括号/全角）：
    /// `X（15）`、`X (12)`、`X(12」`（`」` 是 OCR 对 `）` 的常见误读）。
    /// </summary>
    [GeneratedRegex(@"[\(\（\[]\s*[0-9IlOosS\s]{1,6}\s*[\)\）\]1Il]*$")]
    private static partial Regex GroupCountSuffix();

    /// <summary>
    /// 兜底：OCR 把成员数识别歪了的「未闭合括号」尾巴 —— `X（15`、`X （】`。
    /// 仅在前面已经把可辨认的完整计数剥掉之后运行（见 <see cref="Clean"/>）。
    /// 限制尾部最多 10 个字符，避免误伤正常群名。
    /// </summary>
    [GeneratedRegex(@"[\(\（][^\)\）]{0,10}$")]
    private static partial Regex TrailingUnclosedParenSuffix();

    /// <summary>归一化 OCR 原始文本（取首个非空行 → 清理 → 去尾部标点与计数）。</summary>
    public static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Only the first non-empty trimmed line is kept, so a multi-line OCR result contributes
        // just its top line.
        var first = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(l => l.Length > 0) ?? text;

        var s = OcrTextNormalizer.Normalize(first).Trim();

        // 去除尾部拖尾标记
        s = s.TrimEnd('.', '…', '·', '_', '-');
        // 去除末尾的群成员计数 X (15) / X（15）/ X(12」，使群名匹配可以忽略这类元数据
        s = GroupCountSuffix().Replace(s, string.Empty).Trim();
        // 兜底计数剥离：OCR 识别歪了的未闭合尾巴（`X（15`、`X （】`）。
        // 第二次再跑 GroupCountSuffix —— TrailingUnclosedParenSuffix 的尾巴被剥掉后，
        // 暴露出的已闭合计数也要被移除
        s = TrailingUnclosedParenSuffix().Replace(s, string.Empty).Trim();
        s = GroupCountSuffix().Replace(s, string.Empty).Trim();
        // 去除数字前缀：「2硅谷生活分享」→「硅谷生活分享」
        if (s.Length >= 2 && char.IsDigit(s[0]) && s[1] is >= '\u4E00' and <= '\u9FFF')
        {
            // 数字后直接跟中文字符的计数前缀。
            s = s[1..].TrimStart();
        }
        // The prefix rule drops exactly one digit and only when the next character is in the
        // U+4E00–U+9FFF block: '2硅谷生活分享' becomes '硅谷生活分享', while '12群' is left unchanged because
        // its second character is a digit.
        return s;
    }

    /// <summary>0~1 的归一化相似度（忽略大小写 + 空白）。</summary>
    public static double Similarity(string? left, string? right)
    {
        var a = Normalize(left);
        var b = Normalize(right);
        // An empty side after normalization scores 0, so a blank OCR line or a blank alias never
        // matches anything.
        if (a.Length == 0 || b.Length == 0)
        {
            return 0;
        }

        // Equality ignoring case after whitespace removal is a perfect score, e.g. 'Team A'
        // against 'teama' returns 1.
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        // 比 Levenshtein 更早的包含确认：OCR 行只是绑定名与额外
        // 噪声（标题括号、角标数字）时，高精度地判为该会话，例：
        // 绑定「2000 Goddles gang」、OCR「2000 Goddles gang(12】」→ 0.9+。
        // 较短串覆盖率不足一半时不上浮，只用 Levenshtein 分数，便于歧义 guard 处理
        var shorter = a.Length <= b.Length ? a : b;
        var longer = a.Length <= b.Length ? b : a;
        // Levenshtein ratio is one minus edits over the longer length, e.g. 'abc' against 'abd'
        // gives 1 - 1/3 ≈ 0.67.
        var lev = 1d - (double)LevenshteinDistance(a, b) / Math.Max(a.Length, b.Length);
        if (shorter.Length >= 2 && longer.Contains(shorter, StringComparison.OrdinalIgnoreCase))
        {
            var coverage = (double)shorter.Length / longer.Length;
            if (coverage >= 0.5)
            {
                // The boost runs from 0.935 at half coverage up toward 0.97, so a contained name
                // outranks most pure edit-distance scores. In the example above, Normalize yields
                // 15 and 19 characters, so coverage is 15/19 ≈ 0.79 and the score is about 0.955.
                return Math.Max(lev, 0.9 + 0.07 * coverage);
            }
        }

        // For the class example, '测试' against the cleaned '测试界面优化及等级转场' covers 2 of 11 characters,
        // so no boost applies and the score is 1 - 9/11 ≈ 0.18.
        return lev;
    }

    /// <summary>把清理后的 OCR 文字匹配到一组绑定。</summary>
    public static OcrNameMatch Match(
        string? ocrText,
        IReadOnlyList<SessionBinding> bindings,
        double tolerance,
        double separationThreshold)
    {
        var cleaned = Clean(ocrText);
        // Blank text or an empty binding list yields an empty match that still carries the cleaned
        // text, and no scoring is done.
        if (cleaned.Length == 0 || bindings.Count == 0)
        {
            return OcrNameMatch.Empty(cleaned);
        }

        SessionBinding? best = null;
        SessionBinding? runner = null;
        var bestScore = 0d;
        var runnerScore = 0d;

        foreach (var b in bindings)
        {
            var score = ScoreBinding(cleaned, b);
            // The comparisons are strict, so the earliest binding keeps a tie for best, and a
            // later equal score only fills the runner-up slot, leaving a margin of zero. A binding
            // scoring 0 never becomes best.
            if (score > bestScore)
            {
                // The old best is demoted rather than discarded, which keeps the runner-up as the
                // second-highest score seen.
                runner = best;
                runnerScore = bestScore;
                best = b;
                bestScore = score;
            }
            else if (score > runnerScore)
            {
                runner = b;
                runnerScore = score;
            }
        }

        // Ambiguity guard：最佳得分超过容差 且 与次高得分的差值
        // 超过 separationThreshold。
        var unique = best != null
                     && bestScore >= tolerance
                     && bestScore - runnerScore >= separationThreshold;

        // Example with tolerance 0.8 and separation 0.1: best 0.95 with runner 0.90 is not unique
        // because the gap is 0.05, while best 0.95 with runner 0.40 is unique. The runner fields
        // are returned either way.
        return new OcrNameMatch(cleaned, best, bestScore, runner, runnerScore, unique);
    }

    public static double ScoreBinding(string cleanedText, SessionBinding binding)
    {
        // The score is the best over the display name and every OCR alias, so an alias can carry a
        // binding whose current name OCR reads differently. The caller must pass text that is
        // already cleaned, since this method does not call Clean.
        var best = Similarity(cleanedText, binding.DisplayName);
        foreach (var alias in binding.OcrAliases)
        {
            best = Math.Max(best, Similarity(cleanedText, alias));
        }

        return best;
    }

    /// <summary>
    /// 对比已绑定展示名与 OCR 候选名：已绑定名可能只是被截断的读取（例：绑定「示例群」，
    /// 候选为「示例群ssssss」），名字包含前缀/后缀关系说明候选是对已绑定会话的更完整读取
    /// （例：名字过长、在会话列表中被截断）。
    /// </summary>
    public static bool ShouldHealTruncatedDisplayName(string boundDisplayName, string candidateName)
    {
        if (string.IsNullOrWhiteSpace(boundDisplayName) || string.IsNullOrWhiteSpace(candidateName))
        {
            return false;
        }

        // Both names go through Clean first, so a trailing member count or a leading digit does
        // not count toward the length difference.
        var bound = Clean(boundDisplayName);
        var candidate = Clean(candidateName);
        if (!AutomaticSessionRegistration.IsValidName(bound) || !AutomaticSessionRegistration.IsValidName(candidate))
        {
            return false;
        }

        var b = Normalize(bound);
        var c = Normalize(candidate);
        // Example: bound '示例群' (3 characters) and candidate '示例群ssssss' (9 characters) differ by 6
        // and pass. A 2-character bound name, an equal or shorter candidate, or one at least 7
        // characters longer is refused.
        if (b.Length < 3 || c.Length <= b.Length || c.Length - b.Length > 6)
        {
            // 只有在有界扩展下才介入，避免任意短名把无关候选吸进已绑定名
            return false;
        }

        // The bound name must be a prefix or a suffix of the candidate, ignoring case; appearing
        // only in the middle is not enough.
        return c.EndsWith(b, StringComparison.OrdinalIgnoreCase)
               || c.StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>经典动态规划 Levenshtein 编辑距离；O(n) 空间。</summary>
    public static int LevenshteinDistance(string a, string b)
    {
        if (a.Length == 0)
        {
            return b.Length;
        }

        if (b.Length == 0)
        {
            return a.Length;
        }

        // Only two rows of length b+1 are kept, so memory grows with b alone.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            // Row zero: turning an empty prefix of a into the first j characters of b takes j
            // insertions.
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                // Characters are compared after invariant lowercasing, so case differences cost
                // nothing, in line with the case-insensitive checks in Similarity.
                var cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
                // Each cell takes the cheapest of an insertion (left + 1), a deletion (above + 1)
                // and a substitution or match (diagonal + cost).
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        // The swap at the end of each row leaves the last computed row in previous, which is why
        // the answer is read from there.
        return previous[b.Length];
    }

    private static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // 去除所有空白 + 将全角括号转半角 + 把各种连接号/间隔号统一为 -。
        // 中文 OCR 经常把括号误识为全角（例：abc（123 / abc(123），
        // 匹配时当作等价处理，以免误杀看起来相近但实际是同一个群的会话。
        var sb = new StringBuilder(text.Length);
        // Whitespace is dropped entirely, so 'a b' and 'ab' normalize the same, and the length
        // ratios in Similarity count only visible characters.
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                continue;
            }

            var mapped = c switch
            {
                '·' or '–' or '—' or '•' or '－' => '-',
                '（' => '(',
                '）' => ')',
                '【' => '[',
                '】' => ']',
                _ => c,
            };
            sb.Append(mapped);
        }

        return sb.ToString();
    }
}
