// Steht für Studio.IDE, das Programm, das den Studio-Host (Wellavik.Studio.Host) startet und mit ihm über JSON-RPC auf
// Standardein- und -ausgabe spricht. Dieser Ersatz startet den Host, lädt und aktiviert die drei gebauten
// Erweiterungen (C#, Java, TypeScript) auf dem Arbeitsordner der Befehlszeile, zeigt alles, was der Host schickt,
// beantwortet dessen Anfragen schlicht (keine Meldung wird geklickt, jede Einstellung ist leer, kein Sprachserver
// wird gestartet) und liest danach Zeilen „methode {json}“, die er an den Host schickt; die Antwort wird gezeigt.
// Aufruf: dotnet run --project stubs/Studio.IDE -- ARBEITSORDNER
using System.Diagnostics;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlnoTo.JsonRpc;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("Aufruf: Studio.IDE ARBEITSORDNER");
    return 2;
}
string arbeitsordner = Path.GetFullPath(args[0]);

// Die Ausgabeordner liegen je Projekt unter bin/<Konfiguration>/net10.0, wie der eigene.
string konfiguration = typeof(Ablage).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Debug";
string wurzel = Ablage.Wurzel();
string Ausgabe(string teil) => Path.Combine(wurzel, teil, "bin", konfiguration, "net10.0");

(string Id, string Ordner, string Einstieg)[] erweiterungen =
[
    ("wellavik.csharp", Ausgabe("Wellavik.Studio.Erweiterungen.CSharp"), "Wellavik.Studio.Erweiterungen.CSharp.dll"),
    ("wellavik.java", Ausgabe("Wellavik.Studio.Erweiterungen.Java"), "Wellavik.Studio.Erweiterungen.Java.dll"),
    ("wellavik.typescript", Ausgabe("Wellavik.Studio.Erweiterungen.TypeScript"), "Wellavik.Studio.Erweiterungen.TypeScript.dll"),
];

var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } dotnet ? dotnet : "dotnet")
{
    RedirectStandardInput = true,
    RedirectStandardOutput = true,
    UseShellExecute = false,
};
start.ArgumentList.Add(Path.Combine(Ausgabe("Wellavik.Studio.Host"), "Wellavik.Studio.Host.dll"));
using var host = Process.Start(start) ?? throw new InvalidOperationException("Der Host startete nicht.");

var json = AblageJson.Default.JsonElement;
using var rpc = new RpcGegenstelle(host.StandardOutput.BaseStream, host.StandardInput.BaseStream, Console.Error);
var sperre = new object();
void Zeige(string text) { lock (sperre) Console.WriteLine(text); }
JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();
// Gezeigt wird JSON mit lesbaren Umlauten und Anführungszeichen.
var lesbar = new AblageJson(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }).JsonElement;
string Text(JsonElement wert) => wert.ValueKind == JsonValueKind.Undefined ? "" : JsonSerializer.Serialize(wert, lesbar);

// Die Anfragen des Hosts, jede schlicht beantwortet.
void Antworte(string methode, string antwort) =>
    rpc.Behandle(methode, json, json, (p, _) =>
    {
        Zeige($"<- {methode} {Text(p)}");
        Zeige($"-> (Antwort) {antwort}");
        return Task.FromResult(Json(antwort));
    });
Antworte("meldung/zeigen", """{"text":null}""");
Antworte("einstellung/lesen", """{"text":""}""");
Antworte("ordner/waehlen", """{"text":null}""");
Antworte("eingabe/frage", """{"text":null}""");
Antworte("ansicht/oeffnen", """{"text":null}""");
Antworte("ide/befehl", """{"ok":true}""");
Antworte("sprache/fragen", """{"wert":null}""");
Antworte("sprache/starten", JsonSerializer.Serialize(new Dictionary<string, string>
    { ["text"] = "Studio.IDE (Ersatz): hier wird kein Sprachserver gestartet." }, AblageJson.Default.DictionaryStringString));
rpc.BeiUnbekannterMeldung((methode, p) => Zeige($"<- {methode} {Text(p)}"));
rpc.Starte();

async Task<bool> Sende(string methode, JsonElement parameter)
{
    Zeige($"-> {methode} {Text(parameter)}");
    if (Meldungen.Contains(methode))
    {
        rpc.Melde(methode, parameter, json);
        return true;
    }
    try
    {
        var antwort = await rpc.FrageAsync(methode, parameter, json, json).ConfigureAwait(false);
        Zeige($"<- (Antwort) {Text(antwort)}");
        return !(antwort.ValueKind == JsonValueKind.Object && antwort.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False);
    }
    catch (JsonRpcFehler fehler)
    {
        Zeige($"<- (Fehler {fehler.Code}) {fehler.Message}");
        return false;
    }
}

var laden = new Dictionary<string, object>
{
    ["erweiterungen"] = erweiterungen.Select(e => new Dictionary<string, string> { ["id"] = e.Id, ["ordner"] = e.Ordner, ["einstieg"] = e.Einstieg }).ToList(),
    ["arbeitsordner"] = arbeitsordner,
};
await Sende("host/laden", Json(JsonSerializer.Serialize(laden, AblageJson.Default.DictionaryStringObject)));
foreach (var e in erweiterungen)
    await Sende("host/aktivieren", Json(JsonSerializer.Serialize(new Dictionary<string, string> { ["id"] = e.Id }, AblageJson.Default.DictionaryStringString)));

Zeige("Bereit. Eingabe: METHODE {JSON} je Zeile (etwa: baum/kinder {\"ansicht\":\"csharp.projektmappe\"}); Ende mit Strg+D.");
string? zeile;
while ((zeile = Console.In.ReadLine()) != null && !rpc.IstGetrennt)
{
    zeile = zeile.Trim();
    if (zeile.Length == 0 || zeile.StartsWith('#')) continue;
    int leer = zeile.IndexOfAny([' ', '\t']);
    string methode = leer < 0 ? zeile : zeile[..leer];
    string text = leer < 0 ? "{}" : zeile[(leer + 1)..].Trim();
    JsonElement parameter;
    try { parameter = Json(text); }
    catch (JsonException fehler) { Zeige("Kein JSON: " + fehler.Message); continue; }
    await Sende(methode, parameter);
}

// Eingabe zu: der Host endet, wenn seine Eingabe schließt.
try { host.StandardInput.Close(); } catch (IOException) { }
await host.WaitForExitAsync();
return 0;

partial class Program
{
    /// <summary>Die Aufrufe des Hosts, die Meldungen ohne Antwort sind.</summary>
    static readonly HashSet<string> Meldungen = new(StringComparer.Ordinal)
    {
        "arbeitsbereich/geaendert", "ansicht/eingabe", "ansicht/ereignis", "ansicht/geschlossen",
        "sprache/gemeldet", "sprache/zustand",
    };
}

static class Ablage
{
    /// <summary>Der Ordner des Repos: über dem eigenen Ausgabeordner der mit Wellavik.Studio.Host.</summary>
    public static string Wurzel()
    {
        for (var ordner = new DirectoryInfo(AppContext.BaseDirectory); ordner != null; ordner = ordner.Parent)
            if (Directory.Exists(Path.Combine(ordner.FullName, "Wellavik.Studio.Host"))) return ordner.FullName;
        throw new DirectoryNotFoundException("Der Ordner Wellavik.Studio.Host liegt über " + AppContext.BaseDirectory + " nicht.");
    }
}

[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(Dictionary<string, object>))]
[JsonSerializable(typeof(List<Dictionary<string, string>>))]
partial class AblageJson : JsonSerializerContext;
