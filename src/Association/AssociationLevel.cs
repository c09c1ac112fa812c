/*
 * Two association strengths; Normal comes first, so it is the enum's default value.
 */
namespace selvanex.App.Association;

public enum AssociationLevel
{
    Normal,
    Strong
}
