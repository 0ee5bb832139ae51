namespace AlnoTo.Barcode;


/// <summary>
/// Ergebnis einer PDF417-Codierung.
/// <para>Liefert Normierter Text inkl. ECI-Prolog, gewählte Fehlerkorrekturstufe, Symbolgröße und ob komprimiert wurde.</para>
/// </summary>
/// <param name="Text">Normierter Text inkl. ECI-Prolog.</param>
/// <param name="Fehlerkorrekturstufe">Gewählte Fehlerkorrekturstufe (0..8).</param>
/// <param name="Zeilen">Anzahl Datenzeilen im Symbol.</param>
/// <param name="Spalten">Anzahl Datenspalten im Symbol.</param>
/// <param name="Kompakt">True falls kompakt codiert wurde.</param>
/// <param name="Eci">ECI-Nummer des Prologs; null falls nicht gesetzt.</param>
/// <param name="Makro">Makro-Block; null falls nicht angegeben.</param>
/// <param name="Korrigiert">Anzahl der korrigierten Codewörter.</param>
public sealed record Pdf417Ergebnis(
    string Text,
    int Fehlerkorrekturstufe,
    int Zeilen,
    int Spalten,
    bool Kompakt,
    int? Eci,
    Pdf417Makro? Makro,
    int Korrigiert);
