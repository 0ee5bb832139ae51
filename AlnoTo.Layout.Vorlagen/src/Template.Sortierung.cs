namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Sortiervorgabe auf Vorlagenebene.
/// Der Ausdruck ist ein Datenpfad.
/// </summary>
public sealed record Sortierung(DatenPfad Schluessel, bool Absteigend = false);
