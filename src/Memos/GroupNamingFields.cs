using System.Linq;

namespace selvanex.App.Memos;

/// <summary>The four group-naming slots.</summary>
/// <param name="PartnerOrCustomer">客户 / partner 槽.</param>
/// <param name="ProjectOrProduct">项目 / 产品 槽.</param>
/// <param name="ChipModel">芯片型号 槽.</param>
/// <param name="Topic">话题主线 槽.</param>
public sealed record GroupNamingFields(
    string PartnerOrCustomer = "",
    string ProjectOrProduct = "",
    string ChipModel = "",
    string Topic = "")
{
    /// <summary>Shared default instance (all empty).</summary>
    public static GroupNamingFields Empty { get; } = new("", "", "", "");

    /// <summary>Value for <paramref name="slot"/>.</summary>
    public string Get(GroupNamingSlot slot) => slot switch
    {
        GroupNamingSlot.PartnerOrCustomer => PartnerOrCustomer,
        GroupNamingSlot.ProjectOrProduct => ProjectOrProduct,
        GroupNamingSlot.ChipModel => ChipModel,
        _ => Topic,
    };

    /// <summary>Copy with <paramref name="value"/> in <paramref name="slot"/>.</summary>
    public GroupNamingFields With(GroupNamingSlot slot, string value) => slot switch
    {
        GroupNamingSlot.PartnerOrCustomer => this with { PartnerOrCustomer = value },
        GroupNamingSlot.ProjectOrProduct => this with { ProjectOrProduct = value },
        GroupNamingSlot.ChipModel => this with { ChipModel = value },
        _ => this with { Topic = value },
    };

    /// <summary>Count of non-empty slots among <paramref name="template"/>'s slots.</summary>
    public int FilledCount(GroupNamingTemplate template) =>
        template.Slots.Count(s => Get(s).Length > 0);
}
