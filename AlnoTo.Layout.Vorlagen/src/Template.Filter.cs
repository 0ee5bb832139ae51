namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Filtervorgabe auf Vorlagenebene: Datenpfad und optionaler Vergleichstext
/// <see cref="Gleich"/>.
/// </summary>
public sealed record Filter(DatenPfad Pfad, string? Gleich = null);
