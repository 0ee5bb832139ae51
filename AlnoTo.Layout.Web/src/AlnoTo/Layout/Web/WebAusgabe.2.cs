using System.Collections.Generic;

namespace AlnoTo.Layout.Web;

/// <summary>Das Ergebnis einer Web-Ausgabe: die Dateien, die gemeinsam eine Seitengruppe ergeben.</summary>
/// <param name="Dateien">Pfad ohne führenden Schrägstrich nach Seite (bzw. nach Verzeichnis).</param>
/// <param name="Funde">Nicht darstellbare Inhalte der Seitengruppe.</param>
public sealed record WebAusgabe(IReadOnlyDictionary<string, byte[]> Dateien, IReadOnlyList<string> Funde);
