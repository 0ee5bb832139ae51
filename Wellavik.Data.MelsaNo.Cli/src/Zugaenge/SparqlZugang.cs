using Wellavik.Data.MelsaNo.Cli.Argumente;
using Wellavik.Data.MelsaNo.Cli.Modell;
using Wellavik.Data.Zugaenge;
using Wellavik.Data.Zugaenge.Http;

namespace Wellavik.Data.MelsaNo.Cli.Zugaenge;

/// <summary>Die SPARQL-Anbindung über den Gegenpfeiler-Zugang</summary>
internal static class SparqlZugang
{
    /// <summary>Führt eine SPARQL-Abfrage im gesetzten Graphraum aus und liefert das Ergebnis</summary>
    public static async Task<Abfrageergebnis> AusfuehrenAsync(Optionen optionen, string abfrage, CancellationToken abbruch)
    {
        Zugangsziel Ziel = new()
        {
            Adresse = optionen.Host,
            Port = optionen.WirksamerPort,
            Tls = null,
            ZertifikatVertrauen = optionen.Unsicher,
            Benutzer = optionen.Benutzer,
            Kennwort = optionen.Kennwort,
            Datenbank = optionen.Datenbank,
        };
        // Computed once because it serves twice: it tells the client the request is an update, and
        // it makes the result kind a graph.
        bool Aenderung = SparqlForm.IstAenderung(abfrage);
        Zugangsergebnis Antwort = await SparqlClient.AusfuehrenAsync(Ziel, abfrage, abbruch, Aenderung, optionen.Token).ConfigureAwait(false);
        // Graph-shaped queries and updates are shown as graphs; every other answer, such as
        // variable bindings, is the table of columns and rows the client makes of it.
        Mengenart Art = SparqlForm.IstGraph(abfrage) || Aenderung ? Mengenart.Graph : Mengenart.Tabelle;
        List<Abfragemenge> Mengen = [.. Antwort.Ergebnismengen.Select(m => new Abfragemenge(m.Spalten, m.Zeilen, Art))];
        List<Meldung> Meldungen = [.. Antwort.Meldungen.Select(m => new Meldung(m.Nummer, m.Text, m.IstFehler))];
        return new Abfrageergebnis(Mengen, Meldungen, Antwort.Laufzeit);
    }

}
