using selvanex.App.Recognition;
using selvanex.App.Sessions;

namespace selvanex.App.Tests.Recognition;

public sealed class OcrMatchingTests
{
    private static SessionBinding Binding(string id, string name) =>
        new(id, "wechat", "me", name, "", DateTimeOffset.MinValue, DateTimeOffset.MinValue, null, []);

    private static readonly SessionBinding[] Bindings = [Binding("a", "产品设计讨论组"), Binding("b", "产品运营讨论组")];

    [Fact]
    public void NearMissOcrTextBindsStronglyButIsNotAdoptedAsFuzzy()
    {
        var settings = RecognitionSettings.Default;

        // One character misread, and the member count left half-closed.
        var match = OcrDisplayNameMatcher.Match("产晶设计讨论组（15", Bindings, settings.Tolerance, settings.SeparationThreshold);
        var evidence = StrongBindingEvidencePolicy.Evaluate(null, match);

        Assert.Equal("产晶设计讨论组", match.CleanedText);
        Assert.True(match.IsReliable);
        Assert.Equal("a", match.Best?.Id);
        Assert.Equal("b", match.Runner?.Id);
        Assert.True(evidence.IsStrong);
        Assert.Equal("a", evidence.Binding?.Id);
        // Strong evidence and adoption are separate rules: this match binds strongly yet is not
        // adopted.
        Assert.False(AmbiguousBindingResolver.ShouldAdopt(match));
    }

    [Fact]
    public void EquallyNearNamesAreAmbiguous()
    {
        // The unknown character differs equally from both names, so best and runner tie with a gap
        // of 0, below the 0.08 separation.
        var match = OcrDisplayNameMatcher.Match("产品X营讨论组", [Binding("a", "产品运营讨论组"), Binding("b", "产品经营讨论组")], 0.8, 0.08);
        var evidence = StrongBindingEvidencePolicy.Evaluate(null, match);

        Assert.False(match.IsReliable);
        Assert.Equal(0, match.Gap);
        Assert.False(evidence.IsStrong);
        Assert.Null(evidence.Binding);
        Assert.False(AmbiguousBindingResolver.ShouldAdopt(match));
    }
}
