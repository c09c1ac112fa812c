/*
 * Four named parts of a group name, declared in this order, starting with PartnerOrCustomer.
 */
namespace selvanex.App.Memos;

public enum GroupNamingSlot
{
    PartnerOrCustomer,
    ProjectOrProduct,
    ChipModel,
    Topic
}
