namespace AlnoTo.Licensing;

/// <summary>
/// Lizenzierbare Funktion mit Beschreibung und
/// <see cref="Requirement" />.
/// </summary>
public sealed record LicenseFeature(
    string Id,
    string Description,
    LicenseRequirement Requirement);

/// <summary>Nutzungsgrenze mit Beschreibung und Einheit.</summary>
public sealed record LicenseLimit(
    string Id,
    string Description,
    string Unit);

/// <summary>Edition mit Rang, enthaltenen Funktionen und Nutzungsgrenzen.</summary>
public sealed record LicenseEdition(
    string Id,
    string Name,
    int Rank,
    IReadOnlyList<string> Features,
    IReadOnlyDictionary<string, long> Limits);
