namespace AlnoTo.Layout;

/// <summary>
/// Ein Lesezeichen einer aufgezeichneten Folge: Titel, Seitennummer in der
/// angezeigten Reihenfolge, Zielposition und Unterlesezeichen.
/// </summary>
public sealed record SzenenLesezeichen(
    string Titel, int Seite, double X, double Oben, IReadOnlyList<SzenenLesezeichen> Kinder);
