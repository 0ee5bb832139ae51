namespace AlnoTo.Licensing;

/// <summary>The persisted licensing state of this machine.</summary>
/// <param name="Active">Whether licensing is active.</param>
/// <param name="Tokens">Every stored token.</param>
/// <param name="Editions">
/// <c>product.id</c> → held <see cref="LicenseEdition.Id"/>.
/// </param>
public sealed record LicensingState(
    bool Active,
    IReadOnlyList<LicenseToken> Tokens,
    IReadOnlyDictionary<string, string> Editions);
