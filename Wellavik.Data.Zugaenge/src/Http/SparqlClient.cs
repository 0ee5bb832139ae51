using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Wellavik.Data.Zugaenge.Verbund;

namespace Wellavik.Data.Zugaenge.Http;

/// <summary>
/// Stellt eine SPARQL-Frage an ein SPARQL-Protokoll ueber HTTP: die Frage geht per `POST` im
/// Koerper (`application/sparql-query` / `application/sparql-update`), mit content
/// negotiation und Zugangsmerkmal (`Authorization`). Ein parsbares
/// `application/sparql-results+json` wird zur Ergebnismenge wie beim DB-Zugang, jede andere
/// Antwort (Turtle, N-Triples, RDF/XML ...) bleibt ungeparster Text in einer Ergebnismenge `graph`.
/// </summary>
public static class SparqlClient
{
    /// <summary>Fuehrt die SPARQL-Anfrage aus; JSON wird in Ergebnisbloecke zerlegt, alles andere als Rohtext im Ergebnis.</summary>
    public static async Task<Zugangsergebnis> AusfuehrenAsync(Zugangsziel ziel, string text, CancellationToken abbruch, bool aenderung = false, string? token = null)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        ArgumentNullException.ThrowIfNull(text);

        // Mit Datenbank liegt der Endpunkt unter `/sparql/<name>`, sonst unter `/sparql`.
        var pfad = string.IsNullOrWhiteSpace(ziel.Datenbank) ? "/sparql" : $"/sparql/{Uri.EscapeDataString(ziel.Datenbank)}";
        var inhaltstyp = aenderung ? "application/sparql-update" : "application/sparql-query";

        var uhr = Stopwatch.StartNew();
        var antwort = await HttpZugang.SendeAsync(
            ziel,
            basis => new HttpRequestMessage(HttpMethod.Post, basis + pfad) { Content = new StringContent(text, Encoding.UTF8, inhaltstyp) },
            anfrage =>
            {
                // `application/sparql-results+json` zuerst; die anderen sind Rueckfaelle.
                anfrage.Headers.Accept.ParseAdd("application/sparql-results+json, application/sparql-results+xml;q=0.9, text/turtle;q=0.8, */*;q=0.1");
                // An empty token counts as absent, so Basic credentials are used instead.
                if (token is not null && token.Length > 0)
                {
                    // Ein mitgegebenes Token geht vor Benutzer und Kennwort.
                    var wert = token;
                    anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", wert);
                }
                else if (!string.IsNullOrEmpty(ziel.Benutzer))
                {
                    // A null password is interpolated as empty, giving "user:".
                    anfrage.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ziel.Benutzer}:{ziel.Kennwort}")));
                }
            }, abbruch).ConfigureAwait(false);
        uhr.Stop();

        return Auswerten(antwort.Status, antwort.Rumpf, uhr.Elapsed);
    }

    /// <summary>Wertet Antwortstatus und -rumpf zu einem Zugangsergebnis aus: JSON-Ergebnis zu Ergebnismengen, sonst Rohtext in einer Ergebnismenge `graph`.</summary>
    internal static Zugangsergebnis Auswerten(int status, string rumpf, TimeSpan laufzeit)
    {
        // Any status below 400 counts as success, 3xx included.
        var erfolg = status < 400;
        var meldungen = erfolg ? new List<Zugangsmeldung>() : new List<Zugangsmeldung> { new(status, $"HTTP {status.ToString(CultureInfo.InvariantCulture)}: {HttpZugang.Kurz(rumpf)}", true) };

        var zerlegt = LiesJson(rumpf, laufzeit);
        if (zerlegt is not null)
        {
            // An error body that is still SPARQL JSON keeps its result sets and gains the HTTP
            // message.
            return meldungen.Count > 0 ? zerlegt.Value with { Meldungen = meldungen } : zerlegt.Value;
        }

        // Kein parsbares JSON (z.B. eine Turtle-Antwort): der Rohtext wird zur einzigen
        // Zelle der Spalte `graph`.
        IReadOnlyList<Ergebnismenge> mengen = erfolg
            ? [new Ergebnismenge(["graph"], [[rumpf]])]
            : Array.Empty<Ergebnismenge>();
        return new Zugangsergebnis(mengen, meldungen, laufzeit);
    }

    /// <summary>Zerlegt ein auf Anhieb parsbares `sparql-results+json`-Ergebnis in Ergebnismengen; `null` fuer alles, was kein SELECT-/ASK-Ergebnis darstellt.</summary>
    private static Zugangsergebnis? LiesJson(string rumpf, TimeSpan laufzeit)
    {
        try
        {
            using var dokument = JsonDocument.Parse(rumpf);
            if (dokument.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // ASK: `{"head":{},"boolean":true|false}` wird zu einem Block mit der einen
            // Spalte `ergebnis`.
            if (dokument.RootElement.TryGetProperty("boolean", out var wahrheit))
            {
                // Any value other than JSON true is reported as "false".
                var wort = wahrheit.ValueKind == JsonValueKind.True ? "true" : "false";
                return new Zugangsergebnis([new Ergebnismenge(["ergebnis"], [[wort]])], Array.Empty<Zugangsmeldung>(), laufzeit);
            }

            // SELECT/CONSTRUCT: `{"head":{"vars":[...]},"results":{"bindings":[...]}}` -
            // fehlt beides, ist es kein SPARQL-Result-JSON (z.B. JSON-LD als
            // CONSTRUCT-Antwort) und wandert als Rohtext weiter.
            if (!dokument.RootElement.TryGetProperty("head", out var kopf) && !dokument.RootElement.TryGetProperty("results", out _))
            {
                return null;
            }

            var spalten = new List<string>();
            // Without a head object, kopf is the default element and no columns are taken.
            if (kopf.ValueKind == JsonValueKind.Object
                && kopf.TryGetProperty("vars", out var vars)
                && vars.ValueKind == JsonValueKind.Array)
            {
                spalten.AddRange(vars.EnumerateArray().Select(v => v.GetString() ?? string.Empty));
            }

            var zeilen = new List<IReadOnlyList<string?>>();
            if (dokument.RootElement.TryGetProperty("results", out var ergebnisse)
                && ergebnisse.TryGetProperty("bindings", out var bindungen)
                && bindungen.ValueKind == JsonValueKind.Array)
            {
                foreach (var bindung in bindungen.EnumerateArray())
                {
                    // Row width follows vars; bound names not listed in vars are ignored.
                    var zeile = new string?[spalten.Count];
                    for (var i = 0; i < spalten.Count; i++)
                    {
                        // Ein leerer Eintrag bleibt `null` (unverbundene optionale Variable).
                        zeile[i] = bindung.TryGetProperty(spalten[i], out var wert) && wert.TryGetProperty("value", out var inhalt) ? inhalt.GetString() : null;
                    }

                    zeilen.Add(zeile);
                }
            }

            return new Zugangsergebnis([new Ergebnismenge(spalten, zeilen)], Array.Empty<Zugangsmeldung>(), laufzeit);
        }
        catch (JsonException)
        {
            // Unparsable JSON is not an error here; Auswerten returns the body as raw text.
            return null;
        }
    }
}
