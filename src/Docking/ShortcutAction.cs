/*
 * Three actions a shortcut can run; AllMemos comes first, so it is the default value.
 */
namespace selvanex.App.Docking;

public enum ShortcutAction
{
    AllMemos,
    SaveSelectedMessage,
    MultiSelectMessages
}
