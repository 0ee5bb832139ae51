namespace AlnoTo.Licensing;

/// <summary>One consumable grade inside a <see cref="LicenseProduct"/>.</summary>
public sealed record LicenseEdition(
    string Id,
    string Name,
    int Rank,
    IReadOnlyList<string> Features,
    IReadOnlyDictionary<string, long> Limits);
