namespace selvanex.App.Capture;

/// <summary>一张截获的图片；<see cref="Extension"/> 带前导点（如 ".png"）。</summary>
public sealed record CapturedImage(byte[] Bytes, string Extension);
