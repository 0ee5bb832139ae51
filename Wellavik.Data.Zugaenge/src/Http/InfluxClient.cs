/*
 * Sends InfluxDB writes and queries over HTTP in the dialect chosen by InfluxSprache, and turns
 * the replies into Ergebnismenge tables and Zugangsmeldung messages. AusfuehrenAsync walks a
 * script line by line. INSERT lines pile up in a batch that is flushed before any other line, USE
 * switches the target database, and other lines go out at once as queries. In Flux, those lines
 * are instead gathered into one script that is sent at the end. SchreibeDateiAsync streams
 * line-protocol lines in batches of a given size. Both write paths end in SendePunkteAsync and
 * queries in FrageAsync, whose replies are read by LiesInfluxql or LiesCsv, with failures turned
 * into messages by Fehler.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Wellavik.Data.Zugaenge.Verbund;

namespace Wellavik.Data.Zugaenge.Http;

/// <summary>Schreibt und fragt InfluxDB an, in InfluxQL (`/write`, `/query`), Flux (`/api/v2/write`, `/api/v2/query`) oder SQL fuer Version 3 (`/api/v3`). Anfragen in einer InfluxQL-Datei sind Abschnitte, `INSERT`-Zeilen bilden je einen Schreibstapel, `#` ist ein Kommentar; `{bucket}` wird von Flux durch das Ziel ersetzt.</summary>
public static class InfluxClient
{
    /// <summary>Fuehrt einen Influx-Dateiinhalt aus.</summary>
    public static async Task<Zugangsergebnis> AusfuehrenAsync(Zugangsziel ziel, InfluxSprache sprache, string text, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        ArgumentNullException.ThrowIfNull(text);

        var uhr = Stopwatch.StartNew();
        // A missing database becomes the empty string, so the escaped parameter is sent as an
        // empty `db=` or `bucket=` value.
        var datenbank = ziel.Datenbank ?? string.Empty;
        var mengen = new List<Ergebnismenge>();
        var meldungen = new List<Zugangsmeldung>();
        var punkte = new List<string>();
        var flux = new StringBuilder();

        // Normalizing CRLF here matters for Flux, which appends the raw line: without it every
        // script line would keep a trailing carriage return.
        foreach (var roh in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var zeile = roh.Trim();
            // Nur `INSERT INTO` waere eine Abfrage.
            if (zeile.StartsWith("INSERT ", StringComparison.OrdinalIgnoreCase)
                && !zeile.StartsWith("INSERT INTO", StringComparison.OrdinalIgnoreCase))
            {
                // InfluxQL schreibt im Stapel: blockweise aufnehmen, nicht zeilenweise.
                punkte.Add(zeile[7..].Trim());
            }
            else
            {
                // Any non-INSERT line, blank lines and comments included, first flushes the
                // pending batch, so points reach the server before a following query or USE. For
                // example, `INSERT a`, `INSERT b`, `SELECT x` sends "a\nb" as one POST, then the
                // query.
                await SchreibeAsync(ziel, sprache, datenbank, punkte, meldungen, abbruch).ConfigureAwait(false);
                if (zeile.StartsWith("USE ", StringComparison.OrdinalIgnoreCase))
                {
                    // `USE "metrics"` yields metrics. The new name applies to every later batch
                    // and query, and in Flux also to the script sent at the end, which uses
                    // whatever database was set last.
                    datenbank = zeile[4..].Trim().Trim('"');
                }
                else if (sprache == InfluxSprache.Flux)
                {
                    // Flux ist mehrzeilig; Kommentare bleiben darin stehen.
                    flux.Append(roh).Append('\n');
                }
                else if (zeile.Length > 0 && !zeile.StartsWith("--", StringComparison.Ordinal) && !zeile.StartsWith('#'))
                {
                    // Each remaining line is its own request, so the result sets are appended in
                    // script order.
                    await FrageAsync(ziel, sprache, datenbank, zeile, mengen, meldungen, abbruch).ConfigureAwait(false);
                }
            }
        }

        // Was nach dem letzten Abschnitt steht, wird auch behandelt.
        await SchreibeAsync(ziel, sprache, datenbank, punkte, meldungen, abbruch).ConfigureAwait(false);
        // In Flux mode only non-INSERT, non-USE lines reach this script, and it is sent once,
        // after all batches have been written.
        var skript = flux.ToString().Trim();
        if (skript.Length > 0)
        {
            await FrageAsync(ziel, sprache, datenbank, skript, mengen, meldungen, abbruch).ConfigureAwait(false);
        }

        uhr.Stop();
        return new Zugangsergebnis(mengen, meldungen, uhr.Elapsed);
    }

    /// <summary>
    /// Adds an Authorization header with the scheme "Token" only when Benutzer is non-empty. The
    /// value is the user alone, or "user:password" when a password is set.
    /// </summary>
    private static Action<HttpRequestMessage> Anmelden(Zugangsziel ziel) => anfrage =>
    {
        if (!string.IsNullOrEmpty(ziel.Benutzer))
        {
            anfrage.Headers.Authorization = new AuthenticationHeaderValue("Token", ziel.Kennwort is null ? ziel.Benutzer : $"{ziel.Benutzer}:{ziel.Kennwort}");
        }
    };

    /// <summary>Schickt die aufgelaufenen Punkte als einen Stapel und leert den Sammler.</summary>
    private static async Task SchreibeAsync(Zugangsziel ziel, InfluxSprache sprache, string datenbank, List<string> punkte, List<Zugangsmeldung> meldungen, CancellationToken abbruch)
    {
        // An empty collector sends nothing, which makes the flush on every non-INSERT line free
        // when no points are pending.
        if (punkte.Count == 0)
        {
            return;
        }

        var inhalt = string.Join('\n', punkte);
        // The collector is emptied before the request, so these points are never sent again by a
        // later flush, even if this send fails.
        punkte.Clear();
        await SendePunkteAsync(ziel, sprache, datenbank, inhalt, meldungen, abbruch).ConfigureAwait(false);
    }

    /// <summary>Steckt fertige Influx-Zeilen in den passenden Schreibpfad des Ziels.</summary>
    private static async Task SendePunkteAsync(Zugangsziel ziel, InfluxSprache sprache, string datenbank, string inhalt, List<Zugangsmeldung> meldungen, CancellationToken abbruch)
    {
        var datenbankEsc = Uri.EscapeDataString(datenbank);
        // Flux writes need the organization plus the database as bucket, SQL uses the v3
        // line-protocol endpoint, and everything else goes to the InfluxQL `/write` path.
        var pfad = sprache switch
        {
            InfluxSprache.Flux => $"/api/v2/write?org={Uri.EscapeDataString(ziel.Organisation)}&bucket={datenbankEsc}",
            InfluxSprache.Sql => $"/api/v3/write_lp?db={datenbankEsc}",
            _ => $"/write?db={datenbankEsc}",
        };
        var antwort = await HttpZugang.SendeAsync(ziel, basis => new HttpRequestMessage(HttpMethod.Post, basis + pfad) { Content = new StringContent(inhalt, Encoding.UTF8, "text/plain") }, Anmelden(ziel), abbruch).ConfigureAwait(false);
        // A failed write only adds a message and does not throw, so later batches and queries
        // still run.
        if (!antwort.Erfolg)
        {
            meldungen.Add(Fehler(antwort.Status, antwort.Rumpf));
        }
    }

    /// <summary>Schreibt den Inhalt einer Line-Protocol-Datei, als Strom und blockweise (der volle Inhalt wird nirgends als Zeichenkette gehalten).</summary>
    public static async Task<InfluxSchreibergebnis> SchreibeDateiAsync(Zugangsziel ziel, InfluxSprache sprache, IAsyncEnumerable<string> zeilen, int stapel, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        ArgumentNullException.ThrowIfNull(zeilen);

        var uhr = Stopwatch.StartNew();
        var datenbank = ziel.Datenbank ?? string.Empty;
        var meldungen = new List<Zugangsmeldung>();
        // A batch size of zero or less is treated as 1, so every point is then sent on its own.
        var je = Math.Max(1, stapel);
        long gesamt = 0;
        // The initial capacity is capped so a huge batch size does not preallocate: with stapel
        // 50000 the list starts at 10000 and grows as needed.
        var block = new List<string>(Math.Min(je, 10000));

        await foreach (var zeile in zeilen.WithCancellation(abbruch).ConfigureAwait(false))
        {
            var punkt = zeile.Trim();
            // Blank lines and `#` comments are skipped and not counted.
            if (punkt.Length == 0 || punkt.StartsWith('#'))
            {
                continue;
            }

            block.Add(punkt);
            // Counts every point handed to a batch, whether or not the server accepted that batch.
            gesamt++;
            if (block.Count >= je)
            {
                await SendePunkteAsync(ziel, sprache, datenbank, string.Join('\n', block), meldungen, abbruch).ConfigureAwait(false);
                block.Clear();
            }
        }

        // Sends the remainder. With 2500 points and stapel 1000 there are two full batches here
        // and a last one of 500.
        if (block.Count > 0)
        {
            await SendePunkteAsync(ziel, sprache, datenbank, string.Join('\n', block), meldungen, abbruch).ConfigureAwait(false);
        }

        uhr.Stop();
        return new InfluxSchreibergebnis(gesamt, meldungen, uhr.Elapsed);
    }

    /// <summary>Eine Frage: InfluxQL-JSON, Flux-CSV oder SQL-CSV heben sich auseinander.</summary>
    private static async Task FrageAsync(Zugangsziel ziel, InfluxSprache sprache, string datenbank, string frage, List<Ergebnismenge> mengen, List<Zugangsmeldung> meldungen, CancellationToken abbruch)
    {
        var db = Uri.EscapeDataString(datenbank);
        var antwort = await HttpZugang.SendeAsync(ziel, basis => sprache switch
        {
            // Flux kennt keine Datenbank zum Stellen der Frage: der Bucket steht daher im Skript
            // an der Stelle `{bucket}`. Ein Skript ohne diese Stelle bleibt ungeändert.
            InfluxSprache.Flux => new HttpRequestMessage(HttpMethod.Post, basis + "/api/v2/query?org=" + Uri.EscapeDataString(ziel.Organisation)) { Content = new StringContent(frage.Replace("{bucket}", datenbank, StringComparison.Ordinal), Encoding.UTF8, "application/vnd.flux") },
            // Das SQL-Ergebnis kommt ebenfalls als CSV.
            InfluxSprache.Sql => new HttpRequestMessage(HttpMethod.Get, $"{basis}/api/v3/query_sql?db={db}&format=csv&q={Uri.EscapeDataString(frage)}"),
            _ => new HttpRequestMessage(HttpMethod.Post, basis + "/query?db=" + db) { Content = new FormUrlEncodedContent([new KeyValuePair<string, string>("q", frage)]) },
        }, Anmelden(ziel), abbruch).ConfigureAwait(false);

        // A failed query yields only a message, with no result set for it.
        if (!antwort.Erfolg)
        {
            meldungen.Add(Fehler(antwort.Status, antwort.Rumpf));
        }
        else if (sprache == InfluxSprache.InfluxQl)
        {
            LiesInfluxql(antwort.Rumpf, mengen, meldungen);
        }
        else
        {
            // Flux setzt eine Bereinigung vor den Spaltentitel, SQL nicht.
            LiesCsv(antwort.Rumpf, sprache == InfluxSprache.Flux ? 3 : 0, mengen);
        }
    }

    /// <summary>InfluxQL-JSON: `{"results":[{"statement_id":0,"series":[{"name":..,"columns":[..],"values":[[..]]}]}]}`.</summary>
    internal static void LiesInfluxql(string json, List<Ergebnismenge> mengen, List<Zugangsmeldung> meldungen)
    {
        // Every entry in `results` is read. An `error` on an entry is reported, but its series are
        // still taken if present.
        try
        {
            using var dokument = JsonDocument.Parse(json);
            if (!dokument.RootElement.TryGetProperty("results", out var ergebnisse) || ergebnisse.ValueKind != JsonValueKind.Array)
            {
                meldungen.Add(new Zugangsmeldung(null, "Antwort ohne results: " + HttpZugang.Kurz(json), true));
                return;
            }

            foreach (var antwort in ergebnisse.EnumerateArray())
            {
                if (antwort.TryGetProperty("error", out var fehler))
                {
                    meldungen.Add(new Zugangsmeldung(null, fehler.GetString() ?? string.Empty, true));
                }

                if (!antwort.TryGetProperty("series", out var serien) || serien.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var serie in serien.EnumerateArray())
                {
                    // Tags of a series become extra leading columns, holding the same values on
                    // every row of that series.
                    var schlagworte = serie.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Object ? tags.EnumerateObject().ToList() : [];
                    var name = serie.TryGetProperty("name", out var n) ? n.GetString() : null;

                    var spalten = new List<string>();
                    if (name is not null)
                    {
                        // With name cpu, tag host and columns time,value, the columns are
                        // serie,host,time,value and each row starts with cpu and the host value.
                        spalten.Add("serie");
                    }

                    spalten.AddRange(schlagworte.Select(x => x.Name));
                    // A series without `columns` makes GetProperty throw KeyNotFoundException,
                    // which ends reading at the catch below, while the sets added before it stay
                    // in mengen.
                    spalten.AddRange(serie.GetProperty("columns").EnumerateArray().Select(c => c.GetString() ?? string.Empty));

                    var zeilen = new List<IReadOnlyList<string?>>();
                    if (serie.TryGetProperty("values", out var werte) && werte.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var wert in werte.EnumerateArray())
                        {
                            var zeile = new List<string?>();
                            if (name is not null)
                            {
                                zeile.Add(name);
                            }

                            zeile.AddRange(schlagworte.Select(x => Wert(x.Value)));
                            zeile.AddRange(wert.EnumerateArray().Select(Wert));
                            zeilen.Add(zeile);
                        }
                    }

                    mengen.Add(new Ergebnismenge(spalten, zeilen));
                }
            }
        }
        catch (Exception ausnahme) when (ausnahme is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            meldungen.Add(new Zugangsmeldung(null, "Unlesbare Antwort: " + ausnahme.Message, true));
        }
    }

    /// <summary>
    /// Strings lose their JSON quotes and null stays null. Any other value keeps its raw JSON text,
    /// so 1.5 gives "1.5" and true gives "true".
    /// </summary>
    private static string? Wert(JsonElement wert) => wert.ValueKind switch
    {
        JsonValueKind.String => wert.GetString(),
        JsonValueKind.Null => null,
        _ => wert.GetRawText(),
    };

    /// <summary>CSV von Influx: Abschnitte mit Zeile 1 = Spaltennamen, dann Werte; `weg` bereinigt Flux.</summary>
    internal static void LiesCsv(string csv, int weg, List<Ergebnismenge> mengen)
    {
        // A blank line closes the current table, and the next non-blank line becomes the header of
        // a new one.
        List<string>? spalten = null;
        var zeilen = new List<IReadOnlyList<string?>>();
        foreach (var zeile in csv.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            if (zeile.Length == 0)
            {
                if (spalten is not null)
                {
                    mengen.Add(new Ergebnismenge(spalten, zeilen));
                    spalten = null;
                    zeilen = [];
                }

                continue;
            }

            // The first `weg` fields are dropped from every line, header included, so columns and
            // values stay aligned.
            var felder = Felder(zeile).Skip(weg).ToList();
            if (spalten is null)
            {
                spalten = felder;
            }
            else
            {
                // Empty fields become null, so an empty string and a missing value cannot be told
                // apart.
                zeilen.Add(new List<string?>(felder.Select(f => f.Length == 0 ? null : f)));
            }
        }

        // Stores the last table when the text does not end with a blank line.
        if (spalten is not null)
        {
            mengen.Add(new Ergebnismenge(spalten, zeilen));
        }
    }

    /// <summary>
    /// Splits one CSV line on commas outside double quotes, where a doubled quote inside quotes
    /// stands for one quote. For example, `a,"b,""c"""` yields a and b,"c".
    /// </summary>
    internal static IEnumerable<string> Felder(string zeile)
    {
        var feld = new StringBuilder();
        var inAnfuehrung = false;
        for (var i = 0; i < zeile.Length; i++)
        {
            var zeichen = zeile[i];
            if (inAnfuehrung)
            {
                if (zeichen == '"' && i + 1 < zeile.Length && zeile[i + 1] == '"')
                {
                    feld.Append('"');
                    i++;
                }
                else if (zeichen == '"')
                {
                    inAnfuehrung = false;
                }
                else
                {
                    feld.Append(zeichen);
                }
            }
            else if (zeichen == '"')
            {
                inAnfuehrung = true;
            }
            else if (zeichen == ',')
            {
                yield return feld.ToString();
                feld.Clear();
            }
            else
            {
                feld.Append(zeichen);
            }
        }

        // The last field is always returned, so an empty line gives one empty field and a trailing
        // comma gives an extra empty field.
        yield return feld.ToString();
    }

    /// <summary>
    /// Prefers a string `error` in a JSON object body, then a string `message`. Otherwise it falls
    /// back to the shortened body text.
    /// </summary>
    internal static Zugangsmeldung Fehler(int status, string rumpf)
    {
        try
        {
            using var dokument = JsonDocument.Parse(rumpf);
            if (dokument.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (dokument.RootElement.TryGetProperty("error", out var fehler) && fehler.ValueKind == JsonValueKind.String)
                {
                    return new Zugangsmeldung(status, fehler.GetString(), true);
                }

                if (dokument.RootElement.TryGetProperty("message", out var meldung) && meldung.ValueKind == JsonValueKind.String)
                {
                    return new Zugangsmeldung(status, meldung.GetString(), true);
                }
            }
        }
        catch (JsonException)
        {
            // Kein JSON: der Text selbst tut es.
        }

        var kurz = HttpZugang.Kurz(rumpf);
        // Only an empty shortened body falls back to a fixed text, which is chosen by
        // HttpZugang.Abgelehnt for the status.
        return new Zugangsmeldung(status, kurz.Length > 0 ? kurz : HttpZugang.Abgelehnt(status) ? "Die Anmeldung wurde abgelehnt." : "Fehler ohne Text.", true);
    }
}
