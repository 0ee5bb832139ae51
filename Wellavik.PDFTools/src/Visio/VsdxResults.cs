namespace Wellavik.PDFTools.Visio;

/// <summary>Ausgabe der Beschreibung eines VSDX-Pakets.</summary>
/// <param name="Pages">Die Beschreibungen der Seiten des Dokuments.</param>
public sealed record VsdxDescribeResult(IReadOnlyList<VsdxDescribedPage> Pages);

/// <summary>Ergebnis der Prüfung einer einzelnen Solleigenschaft.</summary>
/// <param name="Expectation">Die geprüfte Solleigenschaft.</param>
/// <param name="Found">Wurde die gesuchte Form gefunden?</param>
/// <param name="Matched">Hat die Prüfung das Erwartete bestätigt?</param>
/// <param name="Detail">Eine Beschreibung des Prüfergebnisses.</param>
public sealed record VsdxExpectationResult(
    VsdxExpectation Expectation,
    bool Found,
    bool Matched,
    string Detail);

/// <summary>Ergebnis der Prüfung einer VSDX-Datei.</summary>
/// <param name="Results">Die einzelnen Ergebnisse in der Reihenfolge der Solleigenschaften.</param>
public sealed record VsdxExpectResult(IReadOnlyList<VsdxExpectationResult> Results)
{
    /// <summary>Wurden alle Solleigenschaften gefunden und bestätigt?</summary>
    public bool AllMatched => Results.All(static r => r.Found && r.Matched);
}
