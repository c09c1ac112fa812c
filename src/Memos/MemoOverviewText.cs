/*
 * Builds display text for the memo list: a one-line summary capped at 200 characters with an
 * optional image count, an object name with a localized fallback, and a localized count.
 */
using selvanex.App.Localization;

namespace selvanex.App.Memos;

/// <summary>列表「总览」列的文案。</summary>
public static class MemoOverviewText
{
    public const int MaxSummaryLength = 200;

    /// <summary>
    /// 概要 + 图片数。
    /// 概要中的 CR/LF 替换为空格。
    /// </summary>
    public static string BuildSummary(string content, int imageCount)
    {
        // CRLF is replaced first, so each line break becomes one space, not two.
        var flat = (content ?? string.Empty)
            .Replace("\r\n", " ")
            .Replace('\n', ' ')
            .Replace('\r', ' ')
            .Trim();
        // Truncation happens before the image suffix is added, so the suffix is never cut. For
        // example, 250 characters become 200 plus an ellipsis.
        if (flat.Length > MaxSummaryLength)
            flat = flat[..MaxSummaryLength] + "…";

        if (imageCount <= 0)
            return flat;

        if (flat.Length > 0)
            return UiText.Format("CsFmt_0c7e098cd30a", flat, imageCount);

        return $"图片 {imageCount} 张";
    }

    /// <summary>对象列：已绑定且有展示名时用名字，否则用默认文案。</summary>
    public static string BuildObjectName(string displayName, bool isBound)
    {
        if (!isBound || string.IsNullOrWhiteSpace(displayName))
            return UiText.Get("Cs_b1f1cecc52c5");
        return displayName;
    }

    /// <summary>子任务数列显示。</summary>
    public static string BuildCountText(int count)
    {
        return UiText.Format("CsFmt_1932375aa526", count);
    }
}
