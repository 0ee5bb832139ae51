using System.Collections.Generic;

namespace AlnoTo.Licensing;

/// <summary>
/// Beschreibt ein Produkt mit Ausgaben, lizenzpflichtigen Features und Limits. Angemeldet wird
/// es per <see cref="Licenses.Register(LicenseProduct)"/>; die angemeldeten Produkte liefert
/// <see cref="Licenses.Products"/>.
/// </summary>
public sealed record LicenseProduct(
 string Id,
 string Name,
 IReadOnlyList<LicenseFeature> Features,
 IReadOnlyList<LicenseEdition> Editions,
 IReadOnlyList<LicenseLimit> Limits);
