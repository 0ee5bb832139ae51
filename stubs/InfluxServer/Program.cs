// Steht für InfluxDB 3 (/api/v3/query_sql, /api/v3/write_lp) und InfluxDB 2 (/api/v2/write), die kein
// Paketdienst liefert: ein HTTP-Stellvertreter auf Loopback, der an Debians InfluxDB 1.6 weitergibt
// (/write, /query) und deren JSON-Ergebnis als CSV zurückgibt, wie InfluxDB 3 es mit format=csv tut.
//
//   dotnet run --project stubs/InfluxServer -- [--port N] [--influx http://127.0.0.1:8086]
//
// Einstellungen auch aus der Umgebung: INFLUX_STANDIN_PORT (Vorgabe 8181), INFLUX_ZIEL (die InfluxDB 1.6).
using System.Globalization;
using System.Text;
using System.Text.Json;

var port = Environment.GetEnvironmentVariable("INFLUX_STANDIN_PORT") ?? "8181";
var ziel = Environment.GetEnvironmentVariable("INFLUX_ZIEL") ?? "http://127.0.0.1:8086";
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = args[++i]; break;
        case "--influx": ziel = args[++i]; break;
        default: Console.Error.WriteLine("Aufruf: InfluxServer [--port N] [--influx URL]"); return 2;
    }
}

var bauer = WebApplication.CreateSlimBuilder();
bauer.WebHost.UseUrls($"http://127.0.0.1:{port}");
bauer.Logging.ClearProviders();
var app = bauer.Build();
using var influx = new HttpClient { BaseAddress = new Uri(ziel) };

// Schreiben: der Zeilenprotokoll-Rumpf geht unverändert an /write der Datenbank (v3 db, v2 bucket).
app.MapPost("/api/v3/write_lp", (HttpRequest r) => Schreibe(r, r.Query["db"], r.Query["precision"]));
app.MapPost("/api/v2/write", (HttpRequest r) => Schreibe(r, r.Query["bucket"], r.Query["precision"]));

// SQL: die Frage geht als InfluxQL an /query; die Serien kommen als eine CSV-Tabelle zurück.
app.MapGet("/api/v3/query_sql", async (HttpContext k) =>
{
    var db = (string?)k.Request.Query["db"] ?? string.Empty;
    var frage = (string?)k.Request.Query["q"] ?? string.Empty;
    using var antwort = await influx.PostAsync("/query?db=" + Uri.EscapeDataString(db), new FormUrlEncodedContent([new("q", frage)]));
    var json = await antwort.Content.ReadAsStringAsync();
    if (!antwort.IsSuccessStatusCode)
        return Results.Text(json, "application/json", statusCode: (int)antwort.StatusCode);
    using var dokument = JsonDocument.Parse(json);
    var csv = new StringBuilder();
    foreach (var ergebnis in dokument.RootElement.GetProperty("results").EnumerateArray())
    {
        if (ergebnis.TryGetProperty("error", out var fehler))
            return Results.Json(new { error = fehler.GetString() }, statusCode: 400);
        if (!ergebnis.TryGetProperty("series", out var serien)) continue;
        foreach (var serie in serien.EnumerateArray())
        {
            // Wie SQL über InfluxDB 3: die Schlagworte einer gruppierten Serie sind eigene Spalten.
            var tags = serie.TryGetProperty("tags", out var t) ? t.EnumerateObject().ToList() : [];
            if (csv.Length == 0)
                csv.AppendLine(string.Join(',', tags.Select(x => Feld(x.Name)).Concat(serie.GetProperty("columns").EnumerateArray().Select(c => Feld(c.GetString()!)))));
            if (!serie.TryGetProperty("values", out var werte)) continue;
            foreach (var zeile in werte.EnumerateArray())
                csv.AppendLine(string.Join(',', tags.Select(x => Feld(x.Value.GetString() ?? string.Empty)).Concat(zeile.EnumerateArray().Select(Wert))));
        }
    }
    return Results.Text(csv.ToString(), "text/csv");
});

await app.RunAsync();
return 0;

async Task<IResult> Schreibe(HttpRequest r, string? db, string? genauigkeit)
{
    if (string.IsNullOrEmpty(db)) return Results.Json(new { error = "database name required" }, statusCode: 400);
    using var rumpf = new StreamReader(r.Body, Encoding.UTF8);
    var pfad = "/write?db=" + Uri.EscapeDataString(db) + (string.IsNullOrEmpty(genauigkeit) ? string.Empty : "&precision=" + Genauigkeit(genauigkeit));
    using var antwort = await influx.PostAsync(pfad, new StringContent(await rumpf.ReadToEndAsync(), Encoding.UTF8, "text/plain"));
    var text = await antwort.Content.ReadAsStringAsync();
    return antwort.IsSuccessStatusCode ? Results.NoContent() : Results.Text(text, "application/json", statusCode: (int)antwort.StatusCode);
}

// InfluxDB 2/3 nennen die Genauigkeit ns/us/ms/s (v3 auch nanosecond ...), 1.6 n/u/ms/s.
static string Genauigkeit(string text) => text switch
{
    "ns" or "nanosecond" => "n",
    "us" or "microsecond" => "u",
    "ms" or "millisecond" => "ms",
    "s" or "second" => "s",
    _ => text,
};

static string Wert(JsonElement wert) => wert.ValueKind switch
{
    JsonValueKind.Null => string.Empty,
    JsonValueKind.String => Feld(wert.GetString()!),
    _ => wert.GetRawText(),
};

static string Feld(string text) => text.IndexOfAny([',', '"', '\n', '\r']) < 0 ? text : "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
