/*
 * Locates the Java debug plugin jar and turns a Java debug configuration into a start for a debug
 * session that runs inside jdtls. SuchePlugin runs before the language server starts, because the
 * jar it finds must be handed to jdtls as a bundle. AdapterAsync runs later, once per launch, and
 * talks to jdtls only through the supplied command callback. It fills in the main class and
 * project when they are missing, resolves module and class paths, asks jdtls to open a debug port
 * and returns that port with the enriched arguments.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterungen.Java;

/// <summary>Der Java-Debugger: das Debug-Plugin und die Debug-Sitzung über jdtls.</summary>
internal static class JavaDebugQuelle
{
    public const string Typ = "java";
    /// <summary>
    /// Glob for the plugin jar. Several versions may sit side by side, so Neuestes picks one by the
    /// version in the file name.
    /// </summary>
    private const string Muster = "com.microsoft.java.debug.plugin-*.jar";

    /// <summary>Ort des Plugins: die Einstellung, sonst die VS-Code-Erweiterung, sonst null.</summary>
    public static string? SuchePlugin(string einstellung, string vsCodeMuster)
    {
        if (!string.IsNullOrWhiteSpace(einstellung))
        {
            // The setting may name the jar itself or a folder that holds it. A folder without a
            // matching jar falls through to the extension search below.
            if (File.Exists(einstellung))
                return einstellung;
            if (Directory.Exists(einstellung))
            {
                var fund = Neuestes(einstellung);
                if (fund != null)
                    return fund;
            }
        }

        var ordner = Beschaffung.NeuesterOrdner(vsCodeMuster);
        return ordner != null && Directory.Exists(Path.Combine(ordner, "server"))
            ? Neuestes(Path.Combine(ordner, "server"))
            : null;
    }

    /// <summary>Der Start: die Hauptklasse, die Klassenpfade und der Port der Debug-Sitzung von jdtls.</summary>
    public static async Task<DebugAdapterStart> AdapterAsync(
        Func<string, IReadOnlyList<object?>, Task<JsonElement?>> befehl,
        DebugKonfiguration konfiguration, bool pluginGeladen)
    {
        ArgumentNullException.ThrowIfNull(befehl);
        ArgumentNullException.ThrowIfNull(konfiguration);
        if (!pluginGeladen)
            throw new InvalidOperationException("Der Java-Debugger fehlt: die VS-Code-Erweiterung „Debugger for Java“ installieren oder java.debugger.pfad setzen, dann den Sprachserver neu starten.");

        var argumente = konfiguration.Argumente.GetRawText();
        // The arguments are copied into a mutable JSON object so fields can be added; AsObject
        // throws when they are not a JSON object.
        var feld = JsonNode.Parse(argumente)!.AsObject();
        var klasse = (string?)feld["mainClass"] ?? "";
        var projekt = (string?)feld["projectName"] ?? "";

        if (klasse.Length == 0)
        {
            var fund = await befehl("vscode.java.resolveMainClass", []).ConfigureAwait(false);
            // Only the first main class jdtls reports is used. The project name from that entry is
            // taken only when the configuration gave none.
            var treffer = fund is { ValueKind: JsonValueKind.Array } liste && liste.GetArrayLength() > 0
                ? liste[0]
                : throw new InvalidOperationException("jdtls kennt keine Klasse mit main().");
            klasse = Text(treffer, "mainClass") ?? "";
            if (projekt.Length == 0)
                projekt = Text(treffer, "projectName") ?? "";
        }

        var wege = await befehl("vscode.java.resolveClasspath", [klasse, projekt]).ConfigureAwait(false);
        var start = await befehl("vscode.java.startDebugSession", []).ConfigureAwait(false);
        // The session answer must be a plain JSON number that fits an int, and that number is the
        // port the client connects to.
        var port = start is { ValueKind: JsonValueKind.Number } zahl && zahl.TryGetInt32(out var nummer)
            ? nummer
            : throw new InvalidOperationException("jdtls hat keine Debug-Sitzung gestartet.");

        feld["type"] = Typ;
        feld["mainClass"] = klasse;
        feld["projectName"] = projekt;
        // The classpath answer is read as a pair of arrays: index 0 holds the module paths and
        // index 1 the class paths.
        feld["modulePaths"] = Liste(wege, 0);
        feld["classPaths"] = Liste(wege, 1);

        return new DebugAdapterStart("")
        {
            Port = port,
            Konfiguration = konfiguration with
            {
                Argumente = JsonDocument.Parse(feld.ToJsonString()).RootElement.Clone()
            }
        };
    }

    private static string? Text(JsonElement objekt, string name) =>
        objekt.ValueKind == JsonValueKind.Object &&
        objekt.TryGetProperty(name, out var wert) &&
        wert.ValueKind == JsonValueKind.String
            ? wert.GetString()
            : null;

    private static JsonArray Liste(JsonElement? pfade, int index)
    {
        var liste = new JsonArray();
        // A missing, short or non-array answer yields an empty array. Non-string entries are
        // skipped, and at most 10,000 entries are read.
        if (pfade is { ValueKind: JsonValueKind.Array } antwort &&
            antwort.GetArrayLength() > index &&
            antwort[index] is { ValueKind: JsonValueKind.Array } zeile)
            foreach (var wert in zeile.EnumerateArray().Take(10_000))
                if (wert.ValueKind == JsonValueKind.String)
                    liste.Add(wert.GetString());
        return liste;
    }

    private static string? Neuestes(string ordner)
    {
        try
        {
            // The highest version in the file name wins, and the larger ordinal name breaks a tie;
            // plugin-0.53.1 beats plugin-0.9.0 because minor part 53 exceeds 9. A folder that
            // cannot be read gives null.
            return Directory.EnumerateFiles(ordner, Muster)
                .OrderByDescending(JavaErweiterung.JarFassung).ThenByDescending(d => d, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
