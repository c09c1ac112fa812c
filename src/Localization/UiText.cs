/*
 * Exposes display strings to code and to XAML through a markup extension; both paths resolve a key
 * against the UiTextData.Entries table and fall back to the key itself. Format adds culture-aware
 * placeholder substitution, and ToVerticalText stacks the characters of a string one per line.
 */
using System.Globalization;
using System.Windows.Markup;

namespace selvanex.App.Localization;

[MarkupExtensionReturnType(typeof(string))]
public sealed class UiStringExtension : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    public UiStringExtension()
    {
    }

    public UiStringExtension(string key)
    {
        Key = key;
    }

    public override object? ProvideValue(IServiceProvider serviceProvider)
    {
        // The value is resolved once, when the markup is loaded, so later changes to the table are
        // not picked up by already-loaded elements.
        return UiText.Get(Key);
    }
}

public static class UiText
{
    public static string Get(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        // An unknown key comes back unchanged, so untranslated text shows its key rather than a
        // blank.
        return UiTextData.Entries.TryGetValue(key, out string? value) ? value : key;
    }

    public static string Format(string key, params object[] args)
    {
        string format = Get(key);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            // When the placeholders don't match the arguments (for example "{1}" with one
            // argument), the unformatted template is returned instead of throwing.
            return format;
        }
    }

    public static string ToVerticalText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        List<string> glyphs = new();
        // Text elements keep surrogate pairs and combining marks together as one glyph; e.g. " a b
        // " gives "a\nb", because whitespace elements are dropped.
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(text.Trim());
        while (enumerator.MoveNext())
        {
            string glyph = (string)enumerator.Current;
            if (!string.IsNullOrWhiteSpace(glyph))
            {
                glyphs.Add(glyph);
            }
        }

        return string.Join("\n", glyphs);
    }
}
