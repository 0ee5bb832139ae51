/*
 * Finds package.json files in a folder tree, parses each into a PaketDatei with name, scripts,
 * main entry and error texts, and turns that list into npm tasks and start profiles. Finde walks
 * the folders and passes each file to Lies, which parses it and hands the JSON to Auswerten. Tasks
 * and profiles both take their IDs from the Kurz hash of the file path. So a profile's pre-launch
 * ID matches the task made for that package's build script.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterungen.TypeScript;

/// <summary>
/// Liest die «package.json»-Dateien eines Ordners und macht aus ihren Skripten Aufgaben und Startprofile.
/// </summary>
internal static class Pakete
{
    /// <summary>
    /// MaxBytes is 1,048,576 bytes. MaxTiefe 2 means the start folder, its subfolders and their
    /// subfolders are checked, and nothing deeper.
    /// </summary>
    public const int MaxBytes = 1 << 20, MaxTiefe = 2, MaxPakete = 50, MaxSkripte = 200;
    /// <summary>
    /// Folder names to skip, compared ignoring case; names starting with a dot are skipped
    /// separately in Sammle.
    /// </summary>
    private static readonly HashSet<string> Ausgelassen = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "dist", "out",
    };

    public static IReadOnlyList<PaketDatei> Finde(string ordner)
    {
        var liste = new List<PaketDatei>();
        if (ordner == null || !Directory.Exists(ordner)) return liste;
        Sammle(ordner, 0, liste);
        return liste;
    }

    private static void Sammle(string ordner, int tiefe, List<PaketDatei> liste)
    {
        // The count is checked before adding, so at most 50 files are collected. A folder's own
        // file comes before its subfolders, which are visited in case-insensitive name order.
        if (liste.Count >= MaxPakete) return;
        var datei = Path.Combine(ordner, "package.json");
        if (File.Exists(datei)) liste.Add(Lies(datei));
        if (tiefe >= MaxTiefe) return;
        // Folders that cannot be listed are skipped silently, and the packages already found are
        // kept.
        try
        {
            foreach (var unter in Directory.EnumerateDirectories(ordner).Order(StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(unter);
                if (!name.StartsWith('.') && !Ausgelassen.Contains(name)) Sammle(unter, tiefe + 1, liste);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static PaketDatei Lies(string pfad)
    {
        var ordnerName = Path.GetFileName(Path.GetDirectoryName(pfad) ?? "") ?? "";
        byte[] roh;
        var fehler = new List<string>();
        try
        {
            // The message gives the limit as MaxBytes >> 10, which is 1024 KB.
            if (new FileInfo(pfad).Length > MaxBytes)
                return new PaketDatei(pfad, ordnerName, [], null, [$"{pfad}: grösser als {MaxBytes >> 10} KB, nicht gelesen."]);
            roh = File.ReadAllBytes(pfad);
            if (roh.Length >= 3 && roh[0] == 0xEF && roh[1] == 0xBB && roh[2] == 0xBF) roh = roh[3..];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new PaketDatei(pfad, ordnerName, [], null, [pfad + ": " + ex.Message]);
        }
        try
        {
            using var doc = JsonDocument.Parse(roh, new JsonDocumentOptions { MaxDepth = 64 });
            return Auswerten(pfad, ordnerName, doc.RootElement, fehler);
        }
        catch (JsonException) { }
        try
        {
            // This is reached only when strict parsing failed. A success here still records a
            // warning, and a failure reports invalid JSON with no scripts.
            using var doc = JsonDocument.Parse(roh, new JsonDocumentOptions
            {
                MaxDepth = 64,
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            fehler.Add(pfad + ": enthält Kommentare oder abschliessende Kommas; npm verwirft die Datei.");
            return Auswerten(pfad, ordnerName, doc.RootElement, fehler);
        }
        catch (JsonException ex)
        {
            return new PaketDatei(pfad, ordnerName, [], null, [pfad + ": kein gültiges JSON (" + ex.Message + ")."]);
        }
    }

    private static PaketDatei Auswerten(string pfad, string ordnerName, JsonElement wurzel, List<string> fehler)
    {
        if (wurzel.ValueKind != JsonValueKind.Object)
        {
            fehler.Add(pfad + ": kein JSON-Objekt.");
            return new PaketDatei(pfad, ordnerName, [], null, fehler);
        }
        var name = Text(wurzel, "name");
        var main = Text(wurzel, "main");
        var skripte = new List<PaketSkript>();
        if (wurzel.TryGetProperty("scripts", out var teil) && teil.ValueKind == JsonValueKind.Object)
            foreach (var s in teil.EnumerateObject())
            {
                // Scripts stop at 200. Entries with non-string values, or with names that are
                // empty, over 100 characters or contain control characters, are skipped without a
                // message.
                if (skripte.Count >= MaxSkripte) break;
                if (s.Value.ValueKind != JsonValueKind.String || s.Name.Length is 0 or > 100
                    || s.Name.Any(char.IsControl)) continue;
                skripte.Add(new PaketSkript(s.Name, s.Value.GetString()));
            }
        // A name that is missing or over 214 characters falls back to the folder name. Main needs
        // 1 to 1024 characters without NUL; otherwise it is null and no Node profile uses it.
        return new PaketDatei(pfad, name is { Length: > 0 and <= 214 } ? name : ordnerName,
            skripte, main is { Length: > 0 and <= 1024 } && !main.Contains('\0') ? main : null, fehler);
    }

    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String ? wert.GetString() : null;

    /// <summary>
    /// For example, script "build" gives "npm.", then 12 hex digits of the path hash, then
    /// ".build". Script names over 64 characters are replaced by their own hash.
    /// </summary>
    public static string AufgabenId(PaketDatei paket, string skript)
        => "npm." + Kurz(paket.Pfad) + "." + (skript.Length <= 64 ? skript : Kurz(skript));

    /// <summary>
    /// Jedes Skript wird zur Aufgabe «npm run»; build, rebuild, clean und test haben ihre eigene Gruppe, deren erste
    /// Aufgabe die Vorgabe ist. Skripte, die tsc aufrufen, bekommen das Fehlermuster «$tsc».
    /// </summary>
    public static IReadOnlyList<Aufgabe> Aufgaben(IReadOnlyList<PaketDatei> pakete, string npm)
    {
        var liste = new List<Aufgabe>();
        var vorgabe = new HashSet<string>(StringComparer.Ordinal);
        foreach (var paket in pakete)
            foreach (var skript in paket.Skripte)
            {
                // Once 1000 tasks exist, the remaining scripts of the current package are skipped.
                if (liste.Count >= 1000) break;
                var gruppe = skript.Name switch
                {
                    "build" => "erstellen", "rebuild" => "neuErstellen", "clean" => "bereinigen",
                    "test" => "testen", _ => "sonstige",
                };
                var aufgabe = new Aufgabe(AufgabenId(paket, skript.Name), $"{paket.Name}: npm run {skript.Name}",
                    gruppe, npm, ["run", skript.Name]) { Arbeitsordner = paket.Ordner,
                        Fehlermuster = skript.Befehl.Contains("tsc", StringComparison.Ordinal)
                            ? [new Fehlermuster("$tsc")] : [] };
                // HashSet.Add is true only on a group's first appearance. So if two packages both
                // have build, only the first package's build task is the default. "sonstige" tasks
                // never are.
                aufgabe.Vorgabe = gruppe != "sonstige" && vorgabe.Add(gruppe);
                liste.Add(aufgabe);
            }
        return liste;
    }

    /// <summary>
    /// Ein Paket mit «start»-Skript startet über npm start; sonst, wenn «main» gesetzt ist, mit Node.js, vorher mit
    /// dem «build»-Skript, falls es eines gibt.
    /// </summary>
    public static IReadOnlyList<Startprofil> Startprofile(IReadOnlyList<PaketDatei> pakete, string npm, string node)
    {
        var liste = new List<Startprofil>();
        foreach (var paket in pakete)
        {
            if (liste.Count >= MaxSkripte) break;
            // A start script wins over main. Otherwise the Node profile debugs main, resolved to a
            // full path in the package folder, and runs the build task first if one exists.
            if (paket.Skripte.Any(s => s.Name == "start"))
                liste.Add(new Startprofil("npm.start." + Kurz(paket.Pfad), paket.Name + ": npm start", npm, ["start"], true)
                { Arbeitsordner = paket.Ordner,
                  Debuggen = Debuggen(paket.Name, paket.Ordner, new Dictionary<string, object?> {
                      ["runtimeExecutable"] = npm, ["runtimeArgs"] = new List<object?> { "run", "start" } }) });
            else if (paket.Main is { } haupt)
                liste.Add(new Startprofil("node.start." + Kurz(paket.Pfad), paket.Name, node, [haupt], true)
                { Arbeitsordner = paket.Ordner,
                  VorherAufgabe = paket.Skripte.Any(s => s.Name == "build") ? AufgabenId(paket, "build") : null,
                  Debuggen = Debuggen(paket.Name, paket.Ordner, new Dictionary<string, object?> {
                      ["runtimeExecutable"] = node, ["program"] = Path.GetFullPath(Path.Combine(paket.Ordner, haupt)) }) });
        }
        return liste;
    }

    /// <summary>
    /// Startkonfiguration für den Node-Debugadapter «pwa-node».
    /// </summary>
    private static DebugKonfiguration Debuggen(string name, string ordner, Dictionary<string, object?> werte)
    {
        // These keys overwrite any keys of the same name the caller put in the dictionary.
        werte["type"] = "pwa-node";
        werte["name"] = name;
        werte["cwd"] = ordner;
        return DebugKonfiguration.Aus("pwa-node", "launch", werte);
    }

    private static string Kurz(string text)
    {
        // Off Linux the text is upper-cased, so paths differing only in case hash alike. The
        // result is the first 12 hex digits of SHA-256 over the UTF-8 bytes, lower-cased.
        var norm = OperatingSystem.IsLinux() ? text : text.ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(norm)))[..12].ToLowerInvariant();
    }
}
