namespace selvanex.App.Capture;

/// <summary>从聊天窗口复制出的选区：文字与图片。</summary>
public sealed record CapturedSelection(string Text, IReadOnlyList<CapturedImage> Images)
{
    /// <summary>既无文字也无图片的选区。</summary>
    public static CapturedSelection Empty { get; } = new(string.Empty, Array.Empty<CapturedImage>());

    /// <summary>文字非空白。</summary>
    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    /// <summary>既无文字也无图片。</summary>
    public bool IsEmpty => !HasText && Images.Count == 0;
}
