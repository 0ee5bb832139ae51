namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Gruppierungs-Kopf/-Fuss auf Vorlagenebene, gruppiert nach einem Datenpfad.
/// </summary>
public sealed record Gruppierung(DatenPfad Schluessel,
                                 Template? Kopf = null,
                                 Template? Fuss = null,
                                 bool KopfWiederholen = true);
