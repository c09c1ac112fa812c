namespace selvanex.App.Localization;

/// <summary>
/// Text table behind <see cref="UiText"/>. It holds no entries, so <see cref="UiText.Get"/> returns
/// each key as it is.
/// </summary>
internal static class UiTextData
{
    /// <summary>
    /// Texts by key, compared ordinally.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Entries { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
