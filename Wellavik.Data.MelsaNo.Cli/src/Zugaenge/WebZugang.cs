using Wellavik.Data.MelsaNo.Cli.Argumente;
using Wellavik.Data.MelsaNo.Cli.Modell;
using Wellavik.Data.Zugaenge;
using Wellavik.Data.Zugaenge.Http;

namespace Wellavik.Data.MelsaNo.Cli.Zugaenge;

/// <summary>Die Anbindung der webhaften Pfeiler (GraphQL und Influx) über den HTTP-Zugang</summary>
internal static class WebZugang
{
    /// <summary>Führt eine GraphQL-Abfrage über den Gegenpfeiler-Zugang aus und liefert das Ergebnis</summary>
    public static async Task<Abfrageergebnis> GraphQlAsync(Optionen optionen, string abfrage, CancellationToken abbruch)
    {
        var Antwort = await Wellavik.Data.Zugaenge.Http.GraphQlClient.AusfuehrenAsync(Ziel(optionen), abfrage, abbruch).ConfigureAwait(false);
        return Wandle(Antwort, Mengenart.Verschachtelt);
    }

    /// <summary>Führt eine Influx-Abfrage in SQL über den Gegenpfeiler-Zugang aus und liefert das Ergebnis</summary>
    public static async Task<Abfrageergebnis> InfluxAsync(Optionen optionen, string abfrage, CancellationToken abbruch)
    {
        // Influx is always queried in SQL and its answer is shown as a table. Without a user, the
        // token is sent as the user.
        var Antwort = await Wellavik.Data.Zugaenge.Http.InfluxClient.AusfuehrenAsync(Ziel(optionen), Wellavik.Data.Zugaenge.Http.InfluxSprache.Sql, abfrage, abbruch).ConfigureAwait(false);
        return Wandle(Antwort, Mengenart.Tabelle);
    }

    /// <summary>Der Zielpunkt für den HTTP-Zugang</summary>
    private static Zugangsziel Ziel(Optionen optionen) => new()
    {
        Adresse = optionen.Host,
        Port = optionen.WirksamerPort,
        Tls = null,
        ZertifikatVertrauen = optionen.Unsicher,
        Benutzer = optionen.Benutzer ?? (optionen.Art == Zugangsart.Influx ? optionen.Token : null),
        Kennwort = optionen.Kennwort,
        Datenbank = optionen.Datenbank,
    };

    /// <summary>Die Weitergabe vom Ergebnis des Gegenpfeiler-Zugangs ins eigene Modell</summary>
    private static Abfrageergebnis Wandle(Zugangsergebnis ergebnis, Mengenart art)
    {
        // Every set gets the one kind the caller chose; messages and elapsed time are passed on
        // unchanged.
        List<Abfragemenge> Mengen = [.. ergebnis.Ergebnismengen.Select(m => new Abfragemenge(m.Spalten, m.Zeilen, art))];
        List<Meldung> Meldungen = [.. ergebnis.Meldungen.Select(m => new Meldung(m.Nummer, m.Text, m.IstFehler))];
        return new Abfrageergebnis(Mengen, Meldungen, ergebnis.Laufzeit);
    }
}
