namespace AlnoTo.Licensing;

/// <summary>One commercial product: its feature catalogue and the editions it ships in.</summary>
public sealed record LicenseProduct(
    string Id,
    string Name,
    IReadOnlyList<LicenseFeature> Features,
    IReadOnlyList<LicenseEdition> Editions,
    IReadOnlyList<LicenseLimit> Limits);
