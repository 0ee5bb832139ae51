/*
 * Builds bounded catalogs of key and schema names from a Redis-protocol store and an InfluxDB
 * server without reading stored values. For Redis, one connection optionally switches database,
 * pages through SCAN until the cursor returns to "0" or the key limit is reached, then asks TYPE
 * for the first keys in ordinal order. For InfluxDB, it lists databases and, when the target names
 * one, merges measurement, field, tag and tag-value queries into one ordinal-sorted table keyed by
 * series name. Index and Spalte find result columns by exact name, so column order in responses
 * does not matter.
 */
namespace Wellavik.Data.Zugaenge;

/// <summary>Ein Redis-Schlüssel mit seinem Typ, sofern dieser abgefragt wurde.</summary>
public sealed record RedisSchluessel(string Name, string? Typ);

/// <summary>Eine InfluxDB-Messung mit Feldern, Tags und begrenzt vielen Tag-Werten.</summary>
public sealed record InfluxMessung(
    string Name,
    IReadOnlyList<(string Name, string Typ)> Felder,
    IReadOnlyList<string> Tags,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? TagWerte = null);

/// <summary>Die InfluxDB-Datenbanken und die Messungen der gewählten Datenbank.</summary>
public sealed record InfluxKatalog(IReadOnlyList<string> Datenbanken, IReadOnlyList<InfluxMessung> Messungen);

/// <summary>Liest begrenzt Schlüssel- und Schemanamen angebundener Speicher, ohne Werte zu laden.</summary>
public static class Zugangskatalog
{
    /// <summary>
    /// These limits bound the catalog: distinct Redis key names, values kept per tag key per
    /// measurement, and TYPE round trips.
    /// </summary>
    public const int MaxSchluessel = 2000;
    public const int MaxTagWerte = 200;
    public const int MaxTypen = 300;

    public static async Task<IReadOnlyList<RedisSchluessel>> RedisAsync(Zugangsziel ziel, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        await using var verbindung = await Resp.RespClient.VerbindenAsync(ziel, abbruch).ConfigureAwait(false);
        // Only a positive integer triggers SELECT; empty, non-numeric or 0 leave the connection on
        // the database it opened with.
        if (int.TryParse(ziel.Datenbank, out var datenbank) && datenbank > 0)
            if (await verbindung.BefehlAsync(new[] { "SELECT", datenbank.ToString(System.Globalization.CultureInfo.InvariantCulture) }, abbruch).ConfigureAwait(false) is Resp.RespFehler auswahlFehler)
                throw new ZugangProtokollException("SELECT wurde abgelehnt: " + auswahlFehler.Meldung);

        // The set removes keys that SCAN returns more than once and orders them ordinally, so the
        // TYPE limit always hits the same keys.
        var namen = new SortedSet<string>(StringComparer.Ordinal);
        var cursor = "0";
        do
        {
            // COUNT is only a page-size hint; a page may hold more or fewer names.
            var antwort = await verbindung.BefehlAsync(new[] { "SCAN", cursor, "COUNT", "500" }, abbruch).ConfigureAwait(false);
            if (antwort is Resp.RespFehler fehler) throw new ZugangProtokollException("SCAN wurde abgelehnt: " + fehler.Meldung);
            // A valid reply is a two-element list of the next cursor and the page's keys.
            if (antwort is not Resp.RespListe { Elemente.Count: 2 } seite || seite.Elemente[1] is not Resp.RespListe sammlung)
                throw new ZugangProtokollException("SCAN antwortet nicht mit Cursor und Schlüsseln.");
            // A missing or non-text cursor becomes "0", which ends the loop instead of restarting
            // the scan.
            cursor = Text(seite.Elemente[0]) ?? "0";
            // Names past the limit are dropped even within a page; at 1990 names, a page with 30
            // new names adds only 10.
            foreach (var name in sammlung.Elemente.Select(Text).OfType<string>())
                if (namen.Count < MaxSchluessel) namen.Add(name);
        } while (cursor != "0" && namen.Count < MaxSchluessel);

        // Nur die Zahl der TYPE-Rückfragen ist begrenzt.
        var liste = new List<RedisSchluessel>(namen.Count);
        // liste.Count is the number of keys already added, so only the first 300 keys get a TYPE
        // request, sent one at a time; later keys keep a null Typ.
        foreach (var name in namen)
            liste.Add(new RedisSchluessel(name, liste.Count < MaxTypen ? Text(await verbindung.BefehlAsync(new[] { "TYPE", name }, abbruch).ConfigureAwait(false)) : null));
        return liste;
    }

    /// <summary>
    /// Only text and integer replies yield a string; an error or list reply gives null, so a
    /// rejected TYPE leaves Typ null instead of throwing.
    /// </summary>
    private static string? Text(Resp.RespWert wert) => wert switch { Resp.RespText t => t.Wert, Resp.RespZahl z => z.Wert.ToString(System.Globalization.CultureInfo.InvariantCulture), _ => null };

    public static async Task<InfluxKatalog> InfluxAsync(Zugangsziel ziel, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        // Database names are deduplicated and sorted ordinally.
        var datenbanken = Spalte(await Http.InfluxClient.AusfuehrenAsync(ziel, Http.InfluxSprache.InfluxQl, "SHOW DATABASES", abbruch).ConfigureAwait(false), "name")
            .Select(z => z.Wert).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        // Without a database only the database list is returned, and no measurement queries are
        // sent.
        if (string.IsNullOrWhiteSpace(ziel.Datenbank)) return new InfluxKatalog(datenbanken, Array.Empty<InfluxMessung>());

        var messungen = new SortedDictionary<string, (List<(string Name, string Typ)> Felder, List<string> Tags, Dictionary<string, List<string>> Werte)>(StringComparer.Ordinal);
        // Get-or-create, so series that appear only in the field, tag or value results still get
        // an entry.
        static (List<(string Name, string Typ)> Felder, List<string> Tags, Dictionary<string, List<string>> Werte) Messung(string name,
            SortedDictionary<string, (List<(string Name, string Typ)> Felder, List<string> Tags, Dictionary<string, List<string>> Werte)> tabelle)
        {
            if (!tabelle.TryGetValue(name, out var eintrag)) tabelle[name] = eintrag = ([], [], new Dictionary<string, List<string>>(StringComparer.Ordinal));
            return eintrag;
        }
        var namen = await Http.InfluxClient.AusfuehrenAsync(ziel, Http.InfluxSprache.InfluxQl, "SHOW MEASUREMENTS", abbruch).ConfigureAwait(false);
        // The result is discarded; this registers measurements that have no fields or tags.
        foreach (var (_, messung) in Spalte(namen, "name")) _ = Messung(messung, messungen);
        var felder = await Http.InfluxClient.AusfuehrenAsync(ziel, Http.InfluxSprache.InfluxQl, "SHOW FIELD KEYS", abbruch).ConfigureAwait(false);
        foreach (var menge in felder.Ergebnismengen)
        {
            // Columns are looked up per result set; a set lacking serie or fieldKey adds nothing,
            // and a missing fieldType column stores an empty type.
            var serie = Index(menge, "serie"); var feld = Index(menge, "fieldKey"); var typ = Index(menge, "fieldType");
            foreach (var zeile in menge.Zeilen)
                if (serie >= 0 && feld >= 0 && zeile[serie] is { } s && zeile[feld] is { } f)
                    Messung(s, messungen).Item1.Add((f, typ < 0 ? string.Empty : zeile[typ] ?? string.Empty));
        }
        var tags = await Http.InfluxClient.AusfuehrenAsync(ziel, Http.InfluxSprache.InfluxQl, "SHOW TAG KEYS", abbruch).ConfigureAwait(false);
        foreach (var menge in tags.Ergebnismengen)
        {
            var serie = Index(menge, "serie"); var tag = Index(menge, "tagKey");
            foreach (var zeile in menge.Zeilen)
                if (serie >= 0 && tag >= 0 && zeile[serie] is { } s && zeile[tag] is { } t) Messung(s, messungen).Item2.Add(t);
        }
        // The regex matches every tag key, so one query returns values for all keys.
        var werte = await Http.InfluxClient.AusfuehrenAsync(ziel, Http.InfluxSprache.InfluxQl, "SHOW TAG VALUES WITH KEY =~ /.*/", abbruch).ConfigureAwait(false);
        foreach (var menge in werte.Ergebnismengen)
        {
            var serie = Index(menge, "serie"); var key = Index(menge, "key"); var wert = Index(menge, "value");
            foreach (var zeile in menge.Zeilen)
                if (serie >= 0 && key >= 0 && wert >= 0 && zeile[serie] is { } s && zeile[key] is { } k && zeile[wert] is { } v)
                {
                    var liste = Messung(s, messungen).Item3.TryGetValue(k, out var vorhanden) ? vorhanden : Messung(s, messungen).Item3[k] = [];
                    // Duplicates are skipped by a linear ordinal search, and each tag key keeps at
                    // most 200 values in response order.
                    if (liste.Count < MaxTagWerte && !liste.Contains(v, StringComparer.Ordinal)) liste.Add(v);
                }
        }
        // Measurements come out in ordinal name order, while fields and tags keep the order of the
        // responses.
        return new InfluxKatalog(datenbanken, messungen.Select(m => new InfluxMessung(m.Key, m.Value.Felder, m.Value.Tags, m.Value.Werte.ToDictionary(w => w.Key, w => (IReadOnlyList<string>)w.Value, StringComparer.Ordinal))).ToList());
    }

    /// <summary>
    /// Exact, case-sensitive match; -1 tells callers the column is absent.
    /// </summary>
    private static int Index(Ergebnismenge menge, string spalte)
    {
        for (var i = 0; i < menge.Spalten.Count; i++) if (string.Equals(menge.Spalten[i], spalte, StringComparison.Ordinal)) return i;
        return -1;
    }

    private static IEnumerable<(string? Serie, string Wert)> Spalte(Zugangsergebnis ergebnis, string spalte)
    {
        foreach (var menge in ergebnis.Ergebnismengen)
        {
            // Each value is paired with its series name, or null when the set has no serie column;
            // rows shorter than the column index or with a null value are skipped.
            var index = Index(menge, spalte); var serie = Index(menge, "serie");
            foreach (var zeile in menge.Zeilen)
                if (index >= 0 && index < zeile.Count && zeile[index] is { } wert) yield return (serie >= 0 ? zeile[serie] : null, wert);
        }
    }
}
