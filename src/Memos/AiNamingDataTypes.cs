using System.Collections.Generic;

namespace selvanex.App.Memos;

/// <summary>A group that still needs its canonical name.</summary>
public sealed record AiNamingItem(int Id, string CurrentName, GroupNamingFields Fields, bool NameIsNoise);

/// <summary>
/// Ids lists every item in the order sent, so a parsed reply can be checked against exactly the
/// groups that were asked about.
/// </summary>
public sealed record AiNamingRequest(string Model, string BodyJson, IReadOnlyList<int> Ids);

public sealed record AiNamingParseResult(IReadOnlyDictionary<int, string> Names, IReadOnlyList<string> Warnings);

/// <summary>One call to the naming endpoint: the reply body on success, otherwise an error that never contains the key.</summary>
public sealed record AiNamingCallResult(bool Success, string? ResponseBody, string? Error);
