/*
 * Finds which memos relate to observed chat messages by scoring each memo against every message
 * and keeping the best-scoring message per memo. Memo content is broken into features:
 * alphanumeric identifiers, long digit runs, and runs of four or more CJK ideographs, with runs
 * next to a digit marked as context phrases. Features are filtered through the blacklist and
 * deduplicated ignoring case. A message earns points for containing the whole memo once
 * non-letters and non-digits are stripped, for each feature it contains, and a bonus when two or
 * more features hit. Results are ordered by score, then by descending UpdatedAt, and capped at
 * MaxResults.
 */
using System.Text.RegularExpressions;
using selvanex.App.Memos;

namespace selvanex.App.Association;

public sealed partial class MemoAssociationMatcher
{
    /// <summary>
    /// A score at or above this makes a hit Strong; for example, two short identifiers (2 + 2) plus
    /// the two-hit bonus (4) give 8.
    /// </summary>
    public const int StrongThreshold = 6;
    public const int CoreSentenceScore = 6;
    public const int PhraseScore = 2;
    public const int ContextPhraseScore = 3;
    public const int SignificanceBonus = 1;
    public const int TwoSeparateHitsBonus = 4;
    public const int MinCoreSentenceLength = 6;
    public const int MaxResults = 5;

    private readonly AssociationBlacklist _blacklist;

    public MemoAssociationMatcher(AssociationBlacklist? blacklist = null)
    {
        _blacklist = blacklist ?? new AssociationBlacklist(null);
    }

    public IReadOnlyList<AssociationHit> Match(
        IReadOnlyList<ObservedChatMessage> messages,
        IReadOnlyList<CurrentMemoOverviewItem> memos,
        string excludeScopeKey)
    {
        if (messages.Count == 0 || memos.Count == 0)
            return Array.Empty<AssociationHit>();

        List<AssociationHit> hits = new List<AssociationHit>();
        foreach (CurrentMemoOverviewItem memo in memos)
        {
            // Memos from the excluded scope (compared ignoring case) and memos with blank content
            // never appear in the results.
            if (string.Equals(memo.ScopeKey, excludeScopeKey, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(memo.Content))
            {
                continue;
            }

            // Features are extracted once per memo and reused for every message.
            IReadOnlyList<Feature> features = ExtractFeatures(memo.Content);
            AssociationHit? best = null;
            foreach (ObservedChatMessage message in messages)
            {
                (int score, IReadOnlyList<string> evidence) = Score(message.Text, memo.Content, features);
                // Only a strictly higher score replaces the current best, so on a tie the earlier
                // message is kept; zero scores never produce a hit.
                if (score <= 0 || (best is not null && score <= best.Score))
                    continue;
                best = new AssociationHit(
                    memo,
                    score,
                    score >= StrongThreshold ? AssociationLevel.Strong : AssociationLevel.Normal,
                    evidence,
                    message.Text);
            }

            if (best is not null)
                hits.Add(best);
        }

        return hits
            .OrderByDescending(h => h.Score)
            .ThenByDescending(h => h.Memo.UpdatedAt)
            .Take(MaxResults)
            .ToList();
    }

    /// <summary>
    /// This overload re-extracts features on every call, while Match extracts them once per memo.
    /// </summary>
    public (int Score, IReadOnlyList<string> Evidence) Score(string message, string memoContent)
        => Score(message, memoContent, ExtractFeatures(memoContent));

    private (int Score, IReadOnlyList<string> Evidence) Score(
        string message,
        string memoContent,
        IReadOnlyList<Feature> features)
    {
        string compactMessage = Compact(message);
        // A message that is empty after removing whitespace scores zero with no evidence.
        if (compactMessage.Length == 0)
            return (0, Array.Empty<string>());

        int score = 0;
        List<string> evidence = new List<string>();
        // Both texts drop every character that is not a letter or digit, so "AB-12！" becomes
        // "ab12"; memos shorter than six such characters never earn this score, and this score
        // adds no evidence.
        string compactCoreSentence = NonWordChar().Replace(memoContent, string.Empty).ToLowerInvariant();
        string compactRawMessage = NonWordChar().Replace(message, string.Empty).ToLowerInvariant();
        if (compactCoreSentence.Length >= MinCoreSentenceLength &&
            compactRawMessage.Contains(compactCoreSentence, StringComparison.Ordinal))
        {
            score += CoreSentenceScore;
        }

        int hitCount = 0;
        foreach (Feature feature in features)
        {
            // Identifiers must appear whole in a message that still keeps its punctuation, so
            // "AB-1234" matches "ab-1234" but not "ab1234". Phrases may also match through a
            // shorter substring.
            string? found = feature.Kind == FeatureKind.Identifier
                ? (compactMessage.Contains(feature.Text.ToLowerInvariant(), StringComparison.Ordinal) ? feature.Text : null)
                : FindPhraseHit(compactMessage, feature.Text);
            if (found is null)
                continue;

            hitCount++;
            evidence.Add(found);
            // Example: the identifier "XR2000" (six characters) gives 2 + 1, a context phrase
            // gives 3, and the two-hit bonus gives 4, for 10 in total.
            score += feature.Kind switch
            {
                FeatureKind.Identifier => PhraseScore + (feature.Text.Length >= 6 ? SignificanceBonus : 0),
                FeatureKind.ContextPhrase => ContextPhraseScore,
                _ => PhraseScore
            };
        }

        if (hitCount >= 2)
            score += TwoSeparateHitsBonus;
        return (score, evidence);
    }

    private IReadOnlyList<Feature> ExtractFeatures(string content)
    {
        // The first kind recorded for a text wins, because later duplicates are dropped.
        HashSet<string> seenTexts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<Feature> result = new List<Feature>();

        void Add(string text, FeatureKind kind)
        {
            if (_blacklist.IsBlocked(text) || !seenTexts.Add(text))
                return;
            result.Add(new Feature(text, kind));
        }

        foreach (Match match in ModelToken().Matches(content))
        {
            // After trimming edge hyphens, a token needs at least four characters plus a letter
            // and a digit, so "AB12" qualifies but "2024-" does not.
            string value = match.Value.Trim('-');
            bool hasLetter = value.Any(char.IsLetter);
            bool hasDigit = value.Any(char.IsDigit);
            if (value.Length >= 4 && hasLetter && hasDigit)
                Add(value, FeatureKind.Identifier);
        }

        foreach (Match match in LongNumber().Matches(content))
            Add(match.Value, FeatureKind.Identifier);

        HashSet<string> contextCjk = new HashSet<string>(
            ContextCjkRun().Matches(content).Select(m => m.Value));
        // Each run becomes a Phrase worth 2, or a ContextPhrase worth 3 when the digit-adjacent
        // search produced the same run.
        foreach (Match match in CjkRun().Matches(content))
            Add(match.Value, contextCjk.Contains(match.Value) ? FeatureKind.ContextPhrase : FeatureKind.Phrase);
        // Context runs that were already added are skipped by the duplicate check.
        foreach (string phrase in contextCjk)
            Add(phrase, FeatureKind.ContextPhrase);
        return result;
    }

    /// <summary>
    /// 短语的匹配粒度放宽到 4 字：
    /// 从可匹配的最长子串往短试（封顶 6 字），中间的黑名单子串不算。
    /// </summary>
    private string? FindPhraseHit(string compactMessage, string phrase)
    {
        if (compactMessage.Contains(phrase, StringComparison.Ordinal))
            return phrase;
        // Substrings are tried from min(6, length − 1) down to 4 characters, left to right, and
        // the first unblocked one found wins; a four-character phrase therefore only matches
        // whole.
        int max = Math.Min(6, phrase.Length - 1);
        for (int len = max; len >= 4; len--)
        {
            for (int i = 0; i + len <= phrase.Length; i++)
            {
                string sub = phrase.Substring(i, len);
                if (_blacklist.IsBlocked(sub))
                    continue;
                if (compactMessage.Contains(sub, StringComparison.Ordinal))
                    return sub;
            }
        }
        return null;
    }

    /// <summary>
    /// Removes whitespace only, keeping punctuation, then lowercases.
    /// </summary>
    private static string Compact(string text)
        => new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

    private sealed record Feature(string Text, FeatureKind Kind);
    private enum FeatureKind { Identifier, Phrase, ContextPhrase }

    [GeneratedRegex(@"[\p{IsCJKUnifiedIdeographs}]{4,}")]
    private static partial Regex CjkRun();
    /// <summary>
    /// Matches a run of four or more ideographs that directly follows or precedes a digit.
    /// </summary>
    [GeneratedRegex(@"(?<=\d)[\p{IsCJKUnifiedIdeographs}]{4,}|[\p{IsCJKUnifiedIdeographs}]{4,}(?=\d)")]
    private static partial Regex ContextCjkRun();
    [GeneratedRegex(@"[a-zA-Z0-9-]{4,}")]
    private static partial Regex ModelToken();
    [GeneratedRegex(@"[0-9]{6,}")]
    private static partial Regex LongNumber();
    [GeneratedRegex(@"[^\p{L}\p{N}]")]
    private static partial Regex NonWordChar();
}
