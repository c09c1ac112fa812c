/*
 * Pairs a structured chat message with whether it is selected.
 */
namespace selvanex.App.Association;

public sealed record SelectableChatMessage(
    StructuredChatMessage Message,
    bool IsSelected);
