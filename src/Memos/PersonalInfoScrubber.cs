/*
 * Redacts personal-looking text by running six regexes in order, each replacing its matches with a
 * space. It then collapses the leftover blanks and trims separators from the ends. The
 * GroupNamingFields overload applies the string version to each of its four fields.
 */
using System.Text.RegularExpressions;

namespace selvanex.App.Memos;

/// <summary>
/// 落盘前的个人信息脱敏。
/// 姓名只在带称谓时才替换，单独出现的姓名不处理。
/// </summary>
public static partial class PersonalInfoScrubber
{
    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailPattern();

    [GeneratedRegex(@"@[^\s@,，。:：;；、!！?？]{1,12}")]
    private static partial Regex MentionPattern();

    /// <summary>
    /// The lookarounds stop a match from starting or ending inside a longer digit run.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\d{3,4}-\d{7,8}(?!\d)")]
    private static partial Regex LandlinePattern();

    [GeneratedRegex(@"\+?(?:86[-\s]?)?\d{7,}[Xx]?")]
    private static partial Regex LongDigitsPattern();

    /// <summary>
    /// Matches up to three Han characters followed by a title, but only when no further Han
    /// character follows.
    /// </summary>
    [GeneratedRegex(@"[\u4e00-\u9fa5]{1,3}(?:工程师|工|总|经理|老师|主管|主任|博士|哥|姐)(?![\u4e00-\u9fa5])")]
    private static partial Regex HonorificNamePattern();

    /// <summary>
    /// Also matches before one of the listed following characters, so a surname and title followed
    /// by one of them are still caught.
    /// </summary>
    [GeneratedRegex(@"[王李张刘陈杨黄赵吴周徐孙马朱胡郭何高林罗郑梁谢宋唐许韩冯邓曹彭曾萧田董潘袁蔡蒋杜叶程魏苏吕丁沈姚卢姜崔钟谭陆汪范廖贾夏韦邹孟熊秦邱江尹薛闫段雷侯陶黎贺顾郝龚邵严覃戴莫孔汤](?:工|总|哥|姐)(?:(?![\u4e00-\u9fa5])|(?=[说的在已也会请看帮是有把让确跟反问发提给]))")]
    private static partial Regex SurnameTitlePattern();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex BlankRunPattern();

    /// <summary>把文本里看起来像个人信息的内容替换成空白，保留相邻语言字段之间的空格。</summary>
    public static string Scrub(string? text)
    {
        // Null, empty or whitespace-only input gives an empty string.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var value = text;
        Regex[] patterns =
        {
            EmailPattern(),
            MentionPattern(),
            LandlinePattern(),
            LongDigitsPattern(),
            HonorificNamePattern(),
            SurnameTitlePattern(),
        };
        // The order matters. Emails go before mentions, so the @ in an address does not leave a
        // fragment, and landlines go before long digits, so the area code is not left behind.
        foreach (var pattern in patterns) value = pattern.Replace(value, " ");
        // 脱敏后字段之间会剩下大段空白，落盘前压成一个空格、两头去掉。
        value = BlankRunPattern().Replace(value, " ").Trim();
        // 去掉两头残留的分隔符和空白。
        return value.Trim('-', '_', '、', ',', '，', ' ');
    }

    /// <summary>四个字段逐个脱敏。</summary>
    public static GroupNamingFields Scrub(GroupNamingFields fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        return new GroupNamingFields(
            Scrub(fields.PartnerOrCustomer),
            Scrub(fields.ProjectOrProduct),
            Scrub(fields.ChipModel),
            Scrub(fields.Topic));
    }
}
