namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Ein benanntes Element der Vorlagen-Seite mit seiner Daten-Bindung.
/// </summary>
/// <param name="Name">Elementname.</param>
/// <param name="Pfad">Daten-Bindung des Namens.</param>
public sealed record Seitenwert(string Name, DatenPfad Pfad);
