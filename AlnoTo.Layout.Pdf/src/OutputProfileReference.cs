namespace AlnoTo.Layout.Pdf;

/// <summary>
/// A pointer to an Output Intent's ICC profile carried by reference rather than by value — the URL
/// and the MD5 the profile is to be found by.
/// </summary>
/// <param name="Url">Where the profile lives — a URL, or a relative URI resolved against the document's base.</param>
/// <param name="CheckSum">
/// The profile's MD5 — sixteen bytes, the value a reader compares a fetched profile with.
/// </param>
/// <param name="Components">
/// The profile's channel count — 1, 3 or 4.
/// </param>
/// <param name="ProfileName">
/// The profile's name.
/// </param>
public sealed record OutputProfileReference(
    string Url, byte[] CheckSum, int Components, string ProfileName);
