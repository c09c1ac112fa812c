/*
 * A parsed chat message with sender, timestamp, content and bounds, which formats itself as a memo
 * line through the extractor.
 */
using System.Drawing;

namespace selvanex.App.Association;

public sealed record StructuredChatMessage(
    string Sender,
    string Timestamp,
    string Content,
    Rectangle Bounds)
{
    public string ToFormattedMemoLine(DateTime? now = null, string? boundSessionName = null)
        => StructuredChatMessageExtractor.ComposeMemoLine(
            Sender,
            Timestamp,
            Content,
            now,
            boundSessionName);
}
