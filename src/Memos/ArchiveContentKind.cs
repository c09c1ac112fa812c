namespace selvanex.App.Memos;

/// <summary>
/// No member means neither text nor images; TextOnly is the zero value.
/// </summary>
public enum ArchiveContentKind
{
    TextOnly,
    ImagesOnly,
    TextAndImages,

    /// <summary>What the sidebar calls the text-and-images choice.</summary>
    All = TextAndImages
}
