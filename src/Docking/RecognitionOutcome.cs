/*
 * Holds one immutable verdict on the chat window currently shown: success or error, binding
 * evidence, fingerprint and OCR matches, cleaned name, title signature, regions, window size and
 * title light signature. Failure builds the form used when recognition fails.
 */
using System.Drawing;
using selvanex.App.Recognition;

namespace selvanex.App.Docking;

/// <summary>
/// The verdict of recognising the chat window currently shown. An immutable
/// value object.
/// </summary>
internal sealed record RecognitionOutcome(
    bool Success,
    string Error,
    BindingEvidence Evidence,
    FingerprintMatch Fingerprint,
    OcrNameMatch OcrMatch,
    string CleanedName,
    string TitleSignature,
    string Engine,
    bool OcrSkipped,
    Rectangle TitleRegion,
    Rectangle MessageRegion,
    Size WindowSize,
    byte[] TitleLightSignature,
    double OcrConfidence = -1,
    bool TrustedSource = false)
{
    /// <summary>
    /// Success and OcrSkipped are false and every other field is empty or none, except the error
    /// text, which is also passed to BindingEvidence.None. OcrConfidence keeps its -1 default and
    /// TrustedSource its false default.
    /// </summary>
    public static RecognitionOutcome Failure(string error)=>new(
        false,
        error,
        BindingEvidence.None(error),
        FingerprintMatch.None,
        OcrNameMatch.Empty(""),
        string.Empty,
        string.Empty,
        string.Empty,
        false,
        Rectangle.Empty,
        Rectangle.Empty,
        Size.Empty,
        []);
}
