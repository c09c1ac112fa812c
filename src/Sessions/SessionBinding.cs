/*
 * Immutable snapshot of one stored session binding. HasFingerprint is false when the fingerprint
 * is null, empty or whitespace.
 */
using System;
using System.Collections.Generic;

namespace selvanex.App.Sessions;

public sealed record SessionBinding(
    string Id,
    string AppId,
    string AccountScope,
    string DisplayName,
    string? VisualFingerprint,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? FingerprintUpdatedAt,
    IReadOnlyList<string> OcrAliases)
{
    public bool HasFingerprint => !string.IsNullOrWhiteSpace(VisualFingerprint);
}
