namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Bricht die aktuelle Seite und beginnt eine neue.
/// </summary>
/// <param name="Musterseite">Seitenvorlage der neuen Seite, falls im Ablauf umgestellt.</param>
public sealed record UmbruchSchritt(string? Musterseite = null) : AblaufSchritt;
