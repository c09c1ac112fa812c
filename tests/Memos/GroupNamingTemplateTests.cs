using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

public sealed class GroupNamingTemplateTests
{
    [Fact]
    public void EmptyOrInvalidPatternFallsBackToTheFourSlotDefault()
    {
        // A single-slot pattern is invalid, so ParseOrDefault falls back to the default instead of
        // throwing.
        var template = GroupNamingTemplate.ParseOrDefault("{Topic}");

        Assert.Equal("{PartnerOrCustomer}-{ProjectOrProduct}-{ChipModel}-{Topic}", template.Pattern);
        Assert.Equal("-", template.Separator);
        Assert.Equal(4, template.Slots.Count);
    }

    [Fact]
    public void CustomTwoSlotPatternKeepsOrderAndSeparator()
    {
        // Slot names match regardless of case, outer spaces are trimmed, the separator may be
        // several characters, and Pattern comes back in canonical casing.
        Assert.True(GroupNamingTemplate.TryParse(" {chipmodel}_/{PartnerOrCustomer} ", out var template, out _));

        Assert.Equal([GroupNamingSlot.ChipModel, GroupNamingSlot.PartnerOrCustomer], template.Slots);
        Assert.Equal("_/", template.Separator);
        Assert.Equal(['_', '/'], template.SeparatorChars);
        Assert.Equal("{ChipModel}_/{PartnerOrCustomer}", template.Pattern);
    }

    /// <summary>
    /// Rejected: empty, unknown slot, repeated slot, one slot, mixed separators, no separator,
    /// literal text and a trailing separator.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{Customer}-{Topic}")]
    [InlineData("{Topic}-{Topic}")]
    [InlineData("{Topic}")]
    [InlineData("{PartnerOrCustomer}-{ChipModel}_{Topic}")]
    [InlineData("{PartnerOrCustomer}{Topic}")]
    [InlineData("群-{PartnerOrCustomer}-{Topic}")]
    [InlineData("{PartnerOrCustomer}-{Topic}-")]
    public void InvalidPatternsAreRefusedWithAReason(string pattern)
    {
        Assert.False(GroupNamingTemplate.TryParse(pattern, out var template, out var error));
        Assert.Null(template);
        Assert.NotEmpty(error);
    }
}
