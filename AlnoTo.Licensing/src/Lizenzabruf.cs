/*
 * Fetches license tokens over HTTP and decides when renewal is due. Activation and renewal each
 * describe their JSON fields as a writer callback. FragenAsync serializes that body once and posts
 * it to each address in turn until one answers below status 500. BrauchtErneuerung reads only the
 * unverified payload of a chain-format token and compares its expiry with the lead time.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using App.Strings;

namespace AlnoTo.Licensing
{
    /// <summary>Lizenzabruf: Anfrage als JSON POSTen und Token aus der Antwort lesen. Die Adressen
    /// werden der Reihe nach versucht; bei Netzfehlern oder 5xx folgt die nächste.
    /// Die Standardadressen stehen in <see cref="Adressen"/>.</summary>
    public static class Lizenzabruf
    {
        /// <summary>Standard-Lizenzadressen in Abfragereihenfolge.</summary>
        public static readonly IReadOnlyList<string> Adressen = ["https://id-rhine.vercel.app", "https://id-mosel.vercel.app"];

        /// <summary>Richtwert: so viele Tage vor Ablauf ist eine Erneuerung üblich.</summary>
        public const int Vorlauftage = 30;

        /// <summary>Erststart: <c>POST /activate</c> mit Aktivierungscode und Maschinendaten
        /// an die erste erreichbare Adresse.</summary>
        public static Task<Lizenzantwort> AktivierenAsync(HttpClient http, IReadOnlyList<string> adressen, string code, LicenseRequest anfrage, CancellationToken ct = default)
        {
            // A null request throws before any network call. A null code is sent as an empty
            // string, and surrounding whitespace is trimmed.
            ArgumentNullException.ThrowIfNull(anfrage);
            return FragenAsync(http, adressen, "/activate", w =>
            {
                w.WriteString("code", (code ?? string.Empty).Trim());
                w.WriteString("machineId", anfrage.MachineId);
                w.WriteString("machineName", anfrage.MachineName);
            }, ct);
        }

        /// <summary>Ablauf-Erneuerung: <c>POST /validate</c>.</summary>
        public static Task<Lizenzantwort> ErneuernAsync(HttpClient http, IReadOnlyList<string> adressen, string lizenz, string machineId, CancellationToken ct = default) =>
            FragenAsync(http, adressen, "/validate", w =>
            {
                // A null token is sent as an empty string, and surrounding whitespace is trimmed.
                w.WriteString("license", (lizenz ?? string.Empty).Trim());
                w.WriteString("machineId", machineId);
            }, ct);

        /// <summary>Reine Token-Lesung ohne Signaturprüfung: läuft das Ablaufdatum innerhalb von
        /// <see cref="Vorlauftage"/> Tagen ab?</summary>
        public static bool BrauchtErneuerung(string lizenz, DateOnly heute)
        {
            // Only the four-part chain format is recognised. Any other format, a payload that
            // fails to decode or parse, or a license without expiry returns false.
            var teile = (lizenz ?? string.Empty).Trim().Split('.');
            if (teile.Length != 4 || teile[0] != StringTable.GetString140()) return false;
            try
            {
                // Example: expiry at day number 100 and today at 75 gives 25, which is within 30,
                // so renewal is due. An already expired license gives a negative difference and is
                // due as well.
                if (LicenseCodec.TryParseCanonical(Encoding.UTF8.GetString(LicenseCodec.FromBase64Url(teile[1])), out var l)
                    && l.Expiry is { } ablauf)
                    return ablauf.DayNumber - heute.DayNumber <= Vorlauftage;
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException) { }
            return false;
        }

        /// <summary>Die Adressen der Reihe nach anfragen: Netzfehler und 5xx führen zur nächsten Adresse,
        /// jede andere Antwort wird ausgewertet und zurückgegeben.</summary>
        private static async Task<Lizenzantwort> FragenAsync(HttpClient http, IReadOnlyList<string> adressen, string pfad, Action<Utf8JsonWriter> felder, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(http);
            ArgumentNullException.ThrowIfNull(adressen);

            // The body is serialized once and reused for every address.
            var nutzlast = JsonSchreiben(felder);
            var fehler = new List<string>();
            foreach (var adresse in adressen)
            {
                // A new request is built per address because HttpClient refuses to send the same
                // HttpRequestMessage twice.
                using var anfrage = new HttpRequestMessage(HttpMethod.Post, adresse.TrimEnd('/') + pfad);
                anfrage.Content = new StringContent(nutzlast, Encoding.UTF8, "application/json");
                HttpResponseMessage antwort;
                try
                {
                    antwort = await http.SendAsync(anfrage, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
                {
                    fehler.Add($"{adresse}: {ex.Message}");
                    continue;
                }
                using (antwort)
                {
                    // Responses of 500 and above are recorded, and the next address is tried.
                    if ((int)antwort.StatusCode >= 500)
                    {
                        fehler.Add($"{adresse}: {(int)antwort.StatusCode}");
                        continue;
                    }
                    var inhalt = await antwort.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    var (geld, meldung) = ParseAntwort(inhalt);
                    // Success needs status 200 and a non-empty license field. Any other response
                    // below 500, including 4xx, ends the search with the server's error text or a
                    // message built around the status code.
                    if (antwort.StatusCode == HttpStatusCode.OK && !string.IsNullOrEmpty(geld))
                        return new(true, geld!, null);
                    return new(false, null, meldung ?? $"{StringTable.GetString169()}{(int)antwort.StatusCode}{StringTable.GetString174()}");
                }
            }
            // Reached only when every address failed or the list was empty; the recorded reasons
            // are joined, one per address.
            return new(false, null, "Die Lizenzadresse ist derzeit nicht erreichbar: " + string.Join("; ", fehler));
        }

        private static string JsonSchreiben(Action<Utf8JsonWriter> felder)
        {
            using var ms = new System.IO.MemoryStream();
            // The writer is disposed, which flushes its buffer, before the stream is read;
            // otherwise buffered bytes could be missing.
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                felder(w);
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static (string? Lizenz, string? Meldung) ParseAntwort(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Invalid JSON or a non-object root yields two nulls, so the caller falls back to
                // its status-code message.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);
                return (
                    doc.RootElement.TryGetProperty("license", out var l) ? l.GetString() : null,
                    doc.RootElement.TryGetProperty("error", out var m) ? m.GetString() : null);
            }
            catch (JsonException) { return (null, null); }
        }
    }
}
