using System.Collections.Generic;

namespace AlnoTo.Layout.Web;


/// <summary>
/// Ergebnis der Web-Ausgabe: die erzeugten Dateien (Pfad → Inhalt) plus die Fundliste.
/// </summary>
public sealed record WebAusgabe( IReadOnlyDictionary<string, byte[]> Dateien , IReadOnlyList<string> Funde );
