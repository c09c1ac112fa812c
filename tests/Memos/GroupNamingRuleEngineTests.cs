using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

public sealed class GroupNamingRuleEngineTests
{
    /// <summary>
    /// A trailing member count and spaces around segments do not break compliance.
    /// </summary>
    [Theory]
    [InlineData("Acme-TWS耳机-AC7016-功耗优化（27）")]
    [InlineData("  Acme -  TWS耳机-AC7016 -功耗优化 ")]
    public void NameFollowingTheTemplateIsCompliant(string name)
    {
        var assessment = new GroupNamingRuleEngine().Evaluate(name);

        Assert.True(assessment.IsCompliant);
        Assert.Equal("合规", assessment.Summary);
    }

    /// <summary>
    /// A name can carry several issues, reported in the order shown. "Acme--AC7016-" has the right
    /// segment count, so only its empty segments are reported.
    /// </summary>
    [Theory]
    [InlineData("新群聊(3)", new[] { GroupNamingIssue.GenericName, GroupNamingIssue.SegmentCountMismatch })]
    [InlineData("张三、李四、王五", new[] { GroupNamingIssue.MemberListName, GroupNamingIssue.SegmentCountMismatch })]
    [InlineData("Acme-TWS", new[] { GroupNamingIssue.SegmentCountMismatch })]
    [InlineData("Acme--AC7016-", new[] { GroupNamingIssue.MissingProject, GroupNamingIssue.MissingTopic })]
    public void NonCompliantNamesReportTheirIssues(string name, GroupNamingIssue[] expected)
    {
        var assessment = new GroupNamingRuleEngine().Evaluate(name);

        Assert.Equal(expected, assessment.Issues);
        Assert.Equal(expected.Length, assessment.IssueMessages.Count);
        Assert.StartsWith("不合规：", assessment.Summary);
    }

    [Fact]
    public void CustomTemplateChangesSegmentsAndMissingSlots()
    {
        // A custom template sets both the separator and the slot count. A whitespace-only segment
        // counts as missing.
        var engine = new GroupNamingRuleEngine(GroupNamingTemplate.ParseOrDefault("{ChipModel}/{Topic}"));

        Assert.True(engine.Evaluate("AC7016/功耗优化").IsCompliant);
        Assert.Equal([GroupNamingIssue.MissingTopic], engine.Evaluate("AC7016/ ").Issues);
        Assert.Contains("缺少主题", engine.Evaluate("AC7016/").Summary);
    }
}
