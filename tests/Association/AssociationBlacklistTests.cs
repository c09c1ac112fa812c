using selvanex.App.Association;

namespace selvanex.App.Tests.Association;

public sealed class AssociationBlacklistTests
{
    [Theory]
    [InlineData("报价\r\n 样品 \n\n合同", new[] { "报价", "样品", "合同" })]
    [InlineData("a,b，c、d;e；f", new[] { "a", "b", "c", "d", "e", "f" })]
    [InlineData(" \r\n ;, ", new string[0])]
    public void ParseSplitsOnLinesAndSeparatorsAndDropsBlanks(string text, string[] expected)
    {
        Assert.Equal(expected, AssociationBlacklist.Parse(text));
    }
}
