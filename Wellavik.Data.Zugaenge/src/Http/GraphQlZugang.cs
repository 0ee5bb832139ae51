namespace Wellavik.Data.Zugaenge.Http;

using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

/// <summary>Ein Typ des Schemas, auch Eingabe- und Aufzählungstypen.</summary>
/// <param name="Name">Der Typname.</param>
/// <param name="Art">Die Typart in der Schreibweise des Dienstes.</param>
/// <param name="Felder">Felder, Eingabefelder und Aufzählungswerte als Name und Typbezeichnung.</param>
public sealed record GraphQlTyp(string Name, string Art, IReadOnlyList<(string Name, string Typ)> Felder);

/// <summary>Das Schema der Schemaabfrage.</summary>
/// <param name="Abfragetyp">Der Abfragetyp, falls der Dienst einen hat.</param>
/// <param name="Aenderungstyp">Der Änderungstyp, falls der Dienst einen hat.</param>
/// <param name="Typen">Alle Typen außer denen der Einführung.</param>
public sealed record GraphQlSchema(string? Abfragetyp, string? Aenderungstyp, IReadOnlyList<GraphQlTyp> Typen);

/// <summary>Kommunikation mit einem GraphQL-Endpunkt: ein reiner HTTP-POST mit einem JSON-Körper
/// <c>{ "query": ... }</c> auf <c>/graphql/{Datenbank}</c>.</summary>
public static class GraphQlClient
{
    /// <summary>Die Schemaabfrage: Abfrage- und Änderungstyp sowie alle Typen mit Feldern, Eingabefeldern
    /// und Aufzählungswerten; Typverweise werden bis zur Tiefe vier aufgelöst.</summary>
    internal const string SchemaAbfrage =
        "query MsmSchema { __schema { queryType { name } mutationType { name } " +
        "types { name kind fields { name type { ...T } } inputFields { name type { ...T } } " +
        "enumValues { name } } } } fragment T on __Type { kind name ofType { kind name ofType " +
        "{ kind name ofType { kind name } } } }";

    /// <summary>Schickt einen GraphQL-Text an den Endpunkt des Ziels.</summary>
    /// <param name="ziel">Das Ziel; seine <see cref="Zugangsziel.Datenbank"/> wählt die Datenbank.</param>
    /// <param name="text">Der GraphQL-Text, ein einfaches Dokument.</param>
    /// <param name="abbruch">Das Abbruchsignal.</param>
    /// <returns>Die gefaßte Ausgabe.</returns>
    public static async Task<Zugangsergebnis> AusfuehrenAsync(Zugangsziel ziel, string text,
        CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        ArgumentNullException.ThrowIfNull(text);

        // The stopwatch covers only the round trip. Parsing the reply is not counted in the run
        // time.
        Stopwatch uhr = Stopwatch.StartNew();
        HttpZugang.Antwort antwort = await SendeAsync(ziel, Koerper(text), abbruch).ConfigureAwait(false);
        uhr.Stop();
        return Auswerten(antwort.Status, antwort.Rumpf, uhr.Elapsed);
    }

    /// <summary>Holt das Schema über die Schemaabfrage und liest es aus.</summary>
    /// <param name="ziel">Das Ziel; seine <see cref="Zugangsziel.Datenbank"/> wählt die Datenbank.</param>
    /// <param name="abbruch">Das Abbruchsignal.</param>
    /// <returns>Das gelesene Schema.</returns>
    /// <exception cref="ZugangProtokollException">Der Endpunkt liefert kein auswertbares Schema.</exception>
    public static async Task<GraphQlSchema> SchemaAsync(Zugangsziel ziel, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        HttpZugang.Antwort antwort = await SendeAsync(ziel, Koerper(SchemaAbfrage), abbruch).ConfigureAwait(false);
        return LiesSchema(antwort.Rumpf);
    }

    /// <summary>Schickt einen POST-Körper an den Endpunkt des Ziels.</summary>
    private static Task<HttpZugang.Antwort> SendeAsync(Zugangsziel ziel, string koerper,
        CancellationToken abbruch)
    {
        // A blank database name selects the bare endpoint. Escaping keeps the name in one path
        // segment, so "a b" becomes "a%20b" and a slash becomes "%2F".
        string pfad = string.IsNullOrWhiteSpace(ziel.Datenbank)
            ? "/graphql"
            : "/graphql/" + Uri.EscapeDataString(ziel.Datenbank);
        return HttpZugang.SendeAsync(
            ziel,
            basis => new HttpRequestMessage(HttpMethod.Post, basis + pfad)
            {
                Content = new StringContent(koerper, Encoding.UTF8, "application/json"),
            },
            anfrage =>
            {
                // A Basic header is sent only when a user name is set. The credentials are
                // "user:password" encoded as UTF-8, then Base64.
                if (!string.IsNullOrEmpty(ziel.Benutzer))
                    anfrage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(ziel.Benutzer + ":" + ziel.Kennwort)));
            },
            abbruch);
    }

    /// <summary>Verpackt einen GraphQL-Text als JSON; ein Text, der schon ein JSON-Objekt mit
    /// <c>query</c> ist, wird unverändert gesandt, sonst wird er in <c>{ "query": ... }</c>
    /// verpackt.</summary>
    internal static string Koerper(string text)
    {
        string kurz = text.Trim();
        // A GraphQL selection set such as "{ user { id } }" also starts with a brace. It fails to
        // parse as JSON, lands in the catch below and is wrapped like any other text. Only a JSON
        // object that already has a "query" property is passed through unchanged.
        if (kurz.StartsWith('{'))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(kurz);
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("query", out _))
                    return kurz;
            }
            catch (JsonException)
            {
                // kein JSON - wird verpackt
            }
        }

        MemoryStream gepuffert = new MemoryStream();
        // The writer must be disposed, and so flushed, before the buffer is read below. Otherwise
        // bytes still held in the writer would be missing from the body.
        using (Utf8JsonWriter writer = new Utf8JsonWriter(gepuffert))
        {
            writer.WriteStartObject();
            // The writer escapes quotes and line breaks in the text, so any multi-line query
            // becomes a valid JSON string.
            writer.WriteString("query", text);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(gepuffert.ToArray());
    }

    /// <summary>Legt eine GraphQL-Antwort aus: <c>data</c> wird als eine Ergebnismenge mit der Spalte
    /// <c>Antwort</c> und dem Wert des Feldes <c>data</c> als deren einziger Zeile geliefert; jede
    /// Eintragung aus <c>errors</c> wird zu einer Meldung.</summary>
    internal static Zugangsergebnis Auswerten(int status, string json, TimeSpan laufzeit)
    {
        List<Ergebnismenge> mengen = new List<Ergebnismenge>();
        List<Zugangsmeldung> meldungen = new List<Zugangsmeldung>();

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement wurzel = doc.RootElement;

            // A "data" of null is what a failed request returns, so it yields no result set and
            // only the errors count.
            if (wurzel.ValueKind == JsonValueKind.Object &&
                wurzel.TryGetProperty("data", out JsonElement datenElement) &&
                datenElement.ValueKind != JsonValueKind.Null)
            {
                mengen.Add(new Ergebnismenge(
                    new[] { "Antwort" },
                    new[] { new[] { datenElement.GetRawText() } }));
            }

            if (wurzel.ValueKind == JsonValueKind.Object &&
                wurzel.TryGetProperty("errors", out JsonElement fehlerElement) &&
                fehlerElement.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement fehler in fehlerElement.EnumerateArray())
                {
                    string nachricht = fehler.TryGetProperty("message", out JsonElement m) &&
                                       m.ValueKind == JsonValueKind.String
                        ? m.GetString() ?? string.Empty
                        : fehler.GetRawText();
                    // The number is kept only when "sqlNumber" fits an Int32; otherwise the
                    // message has none.
                    int? nummer = fehler.TryGetProperty("extensions", out JsonElement erw) &&
                                  erw.ValueKind == JsonValueKind.Object &&
                                  erw.TryGetProperty("sqlNumber", out JsonElement n) &&
                                  n.TryGetInt32(out int wert)
                        ? wert
                        : null;
                    if (fehler.TryGetProperty("path", out JsonElement pfad) &&
                        pfad.ValueKind == JsonValueKind.Array && pfad.GetArrayLength() > 0)
                    {
                        // For a path of ["user", 0, "name"] this appends " (Feld user.0.name)".
                        // Strings show unquoted and numbers as written.
                        nachricht += " (Feld " + string.Join(".", pfad.EnumerateArray()
                            .Select(x => x.ToString())) + ")";
                    }

                    meldungen.Add(new Zugangsmeldung(nummer, nachricht, IstFehler: true));
                }
            }
        }
        catch (JsonException)
        {
            // A body that is not JSON, such as an error page, becomes a single message. It carries
            // the HTTP status as its number and a shortened copy of the body.
            meldungen.Add(new Zugangsmeldung(
                status, $"HTTP {status}: {HttpZugang.Kurz(json)}", IstFehler: true));
        }

        // Each reply yields at least one result set or message. This one counts as an error only
        // for status 400 or higher.
        if (mengen.Count == 0 && meldungen.Count == 0)
        {
            meldungen.Add(new Zugangsmeldung(
                status,
                HttpZugang.Abgelehnt(status)
                    ? $"HTTP {status}: die Anmeldung wurde abgelehnt."
                    : $"HTTP {status}: keine Antwortdaten.",
                IstFehler: status >= 400));
        }

        return new Zugangsergebnis(mengen, meldungen, laufzeit);
    }

    /// <summary>Liest eine Schemaantwort in ein <see cref="GraphQlSchema"/>. Typen, deren Name mit
    /// <c>__</c> beginnt, gehören zur Einführung und werden übergangen.</summary>
    internal static GraphQlSchema LiesSchema(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // If the root is not an object, TryGetProperty throws InvalidOperationException. That
            // exception is caught below and rethrown as a protocol exception.
            if (!doc.RootElement.TryGetProperty("data", out JsonElement daten) ||
                daten.ValueKind != JsonValueKind.Object ||
                !daten.TryGetProperty("__schema", out JsonElement schema))
            {
                throw new ZugangProtokollException(
                    "Der Endpunkt liefert kein Schema: " +
                    HttpZugang.Kurz(doc.RootElement.TryGetProperty("errors", out JsonElement fehler)
                        ? fehler.GetRawText()
                        : json));
            }

            List<GraphQlTyp> typen = new List<GraphQlTyp>();
            foreach (JsonElement typ in schema.GetProperty("types").EnumerateArray())
            {
                string name = typ.GetProperty("name").GetString() ?? string.Empty;
                // Names starting with "__" belong to the introspection types and are left out of
                // the schema.
                if (name.StartsWith("__", StringComparison.Ordinal))
                    continue; // Typen der Einführung
                List<(string Name, string Typ)> felder = new List<(string, string)>();
                // Fields and input fields go into one list; the kind tells them apart.
                foreach (string eigenschaft in new[] { "fields", "inputFields" })
                {
                    if (typ.TryGetProperty(eigenschaft, out JsonElement reihe) &&
                        reihe.ValueKind == JsonValueKind.Array)
                    {
                        // The schema query resolves type references only four levels deep. A
                        // reference nested deeper has no "ofType" at the last level, so Typtext
                        // throws KeyNotFoundException, which ends up as a protocol exception.
                        felder.AddRange(reihe.EnumerateArray()
                            .Select(x => (
                                x.GetProperty("name").GetString() ?? string.Empty,
                                Typtext(x.GetProperty("type")))));
                    }
                }

                if (typ.TryGetProperty("enumValues", out JsonElement werte) &&
                    werte.ValueKind == JsonValueKind.Array)
                {
                    // An enum value carries its enum type's name in place of a field type.
                    felder.AddRange(werte.EnumerateArray()
                        .Select(x => (x.GetProperty("name").GetString() ?? string.Empty, name)));
                }

                typen.Add(new GraphQlTyp(name, typ.GetProperty("kind").GetString() ?? string.Empty, felder));
            }

            return new GraphQlSchema(Bezeichnung(schema, "queryType"), Bezeichnung(schema, "mutationType"),
                typen);
        }
        catch (Exception exc) when (exc is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new ZugangProtokollException(
                "Die Antwort der Schemaabfrage ist unlesbar: " + exc.Message, exc);
        }
    }

    /// <summary>Setzt einen Typverweis der Einführung in die GraphQL-Schreibweise zusammen.</summary>
    private static string Typtext(JsonElement typ) => typ.GetProperty("kind").GetString() switch
    {
        "NON_NULL" => Typtext(typ.GetProperty("ofType")) + "!",
        "LIST" => "[" + Typtext(typ.GetProperty("ofType")) + "]",
        _ => typ.GetProperty("name").GetString() ?? "?",
    };

    /// <summary>Liest den Namen des Typs, der im Schema unter dem gegebenen Feld steht.</summary>
    internal static string? Bezeichnung(JsonElement schema, string feld)
    {
        return schema.TryGetProperty(feld, out JsonElement wert) &&
            wert.ValueKind == JsonValueKind.Object &&
            wert.TryGetProperty("name", out JsonElement name)
            ? name.GetString()
            : null;
    }
}
