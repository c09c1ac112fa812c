using selvanex.App.Recognition;
using selvanex.App.Sessions;

namespace selvanex.App.Tests.Recognition;

public sealed class BindingEvidenceTests
{
    private static SessionBinding Binding(string id, string name) =>
        new(id, "wechat", "me", name, "", DateTimeOffset.MinValue, DateTimeOffset.MinValue, null, []);

    private static readonly SessionBinding A = Binding("a", "产品设计讨论组"), B = Binding("b", "市场周报群");

    private static FingerprintMatch Fingerprint(SessionBinding best, double score, bool reliable) =>
        new(best, score, null, 0, reliable);

    private static OcrNameMatch Ocr(SessionBinding best, double score, bool reliable, string? text = null) =>
        new(text ?? best.DisplayName, best, score, null, 0, reliable);

    [Fact]
    public void ReliableFingerprintAndOcrAgreeingOnTheIdAreStrong()
    {
        // The OCR binding is a separate object whose id differs from A's only in case and whose
        // name is A's; the strong result must still be A itself, the fingerprint's instance.
        var evidence = StrongBindingEvidencePolicy.Evaluate(
            Fingerprint(A, 0.9, true), Ocr(Binding("A", A.DisplayName), 0.8, true));

        Assert.True(evidence.IsStrong);
        Assert.Same(A, evidence.Binding);
    }

    [Theory]
    [InlineData(0.87, null)]
    [InlineData(0.88, "b")]
    public void ConflictingOcrOverridesTheFingerprintOnlyFromTheOverrideScore(double ocrScore, string? expectedId)
    {
        var evidence = StrongBindingEvidencePolicy.Evaluate(Fingerprint(A, 0.95, true), Ocr(B, ocrScore, true));

        Assert.Equal(expectedId is not null, evidence.IsStrong);
        Assert.Equal(expectedId, evidence.Binding?.Id);
    }

    [Theory]
    [InlineData(0.72, 0.5, "a", true)]
    [InlineData(0.71, 0.9, "a", false)]
    [InlineData(0.9, 0.49, "a", false)]
    [InlineData(0.9, 0.9, "b", false)]
    public void WeakJointEvidenceNeedsTheSameIdAndBothFloors(double fingerprintScore, double ocrScore, string ocrId, bool strong)
    {
        var evidence = StrongBindingEvidencePolicy.Evaluate(
            Fingerprint(A, fingerprintScore, false), Ocr(ocrId == "a" ? A : B, ocrScore, false));

        Assert.Equal(strong, evidence.IsStrong);
        Assert.Equal(strong ? "a" : null, evidence.Binding?.Id);
    }

    [Theory]
    [InlineData("A · B 项目组", "a-b项目组", 0.3, 0.0, true)]
    [InlineData("产品设计讨论", "产品设计讨论组", 0.88, 0.02, true)]
    [InlineData("产品设计讨论", "产品设计讨论组", 0.87, 0.5, false)]
    [InlineData("产品设计讨论", "产品设计讨论组", 0.95, 0.01, false)]
    public void ShouldAdoptAnExactNormalizedNameOrAClearHighScore(string text, string name, double score, double gap, bool expected)
        => Assert.Equal(expected, AmbiguousBindingResolver.ShouldAdopt(
            new OcrNameMatch(text, Binding("a", name), score, Binding("b", "其他"), score - gap, false)));
}
