namespace Wellavik.Data.MelsaNo.Cli.Modell;

/// <summary>
/// Das Ergebnis eines Durchlaufs (§ 6): die Mengen in der Reihenfolge der Ausgabe, die Anzeigen (die eigene fortlaufende Zählung der
/// Anzeigen kommt erst beim Schreiben hinzu), und die Gesamtlaufzeit.
/// </summary>
internal sealed record Abfrageergebnis(
    IReadOnlyList<Abfragemenge> Mengen,
    IReadOnlyList<Meldung> Meldungen,
    TimeSpan Laufzeit)
{
    /// <summary>Gibt es eine Anzeige, die Fehler meldet? Bestimmt den Exit-Code (§ 6.4, § 9.6).</summary>
    public bool HatFehler => Meldungen.Any(static m => m.IstFehler);
}
