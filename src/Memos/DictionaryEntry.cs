/*
 * Immutable record: a label, its keywords and an optional SupersededBy list, null by default.
 */
namespace selvanex.App.Memos
{
    public sealed record DictionaryEntry(
        string Label,
        IReadOnlyList<string> Keywords,
        IReadOnlyList<string>? SupersededBy = null);
}
