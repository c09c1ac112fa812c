using selvanex.App.Memos;

namespace selvanex.App.Tests.Memos;

public sealed class GroupNameSynthesizerTests
{
    [Fact]
    public void MemberListNameGetsARuleSuggestionFromTheMemoCorpus()
    {
        var synthesizer = new GroupNameSynthesizer(new GroupNamingRuleEngine());

        // A member-list name is replaced by a suggestion built only from the memo text, and every
        // slot is found there.
        var suggestion = synthesizer.Suggest("张三、李四、王五", "客户 Acme 的 TWS 样机，AC7016 功耗优化还要再跟。\n功耗优化下周出版本");

        Assert.Equal(GroupNameSuggestionSource.OfflineRules, suggestion.Source);
        Assert.Equal("客户Acme-TWS耳机-AC7016-功耗优化", suggestion.SuggestedName);
        Assert.Empty(suggestion.MissingSlots);
    }
}
