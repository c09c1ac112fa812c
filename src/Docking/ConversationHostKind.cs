/*
 * Kinds of conversation host; WeChat comes first, so it is the default value.
 */
namespace selvanex.App.Docking;

public enum ConversationHostKind
{
    WeChat,
    WeWork,
    Outlook,
    Qq,
    Feishu,
    DingTalk,
    Custom,
    Agent
}
