/*
 * Reads the profiles of a launchSettings.json file whose commandName is Project and turns each one
 * into a tuple of name, arguments, environment and working folder. The file is size-checked before
 * it is parsed leniently, with comments skipped and trailing commas allowed. Any read, parse or
 * path error yields an empty list instead of an exception.
 */
using System.Text.Json;

namespace Wellavik.Studio.Erweiterungen.CSharp;

internal static partial class DotnetAufgaben {
    /// <summary>Die Profile aus <c>Properties/launchSettings.json</c>, die <c>dotnet run</c> starten kann
    /// (<c>commandName</c> <c>Project</c>): Name, Argumente, Umgebung und Arbeitsordner. Fehlt die Datei, ist
    /// sie zu groß oder kaputt, gibt es keine.</summary>
    /// <param name="datei">Die Datei.</param>
    /// <param name="ordner">Der Ordner des Projekts; dazu gilt ein relativer Arbeitsordner.</param>
    /// <returns>Die Profile in der Reihenfolge der Datei.</returns>
    private static List<(string Profil, IReadOnlyList<string> Argumente, Dictionary<string, string>? Umgebung, string Ordner)>
        LaunchProfile(string datei, string ordner) {
        var liste = new List<(string, IReadOnlyList<string>, Dictionary<string, string>?, string)>();
        try {
            var info = new FileInfo(datei);
            // A missing file, or one larger than MaxLaunchSettings bytes, returns the empty list
            // before anything is read.
            if (!info.Exists || info.Length > MaxLaunchSettings) return liste;
            using var doc = JsonDocument.Parse(File.ReadAllText(datei), new JsonDocumentOptions {
                MaxDepth = 64, CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
            });
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("profiles", out var profile)
                || profile.ValueKind != JsonValueKind.Object) return liste;
            foreach (var profil in profile.EnumerateObject()) {
                var p = profil.Value;
                // Profiles that are not objects, or whose commandName is anything but exactly
                // Project, are skipped.
                if (p.ValueKind != JsonValueKind.Object || Text(p, "commandName") != "Project") continue;
                var argumente = Text(p, "commandLineArgs") is { } zeile ? Teile(zeile) : Array.Empty<string>();
                Dictionary<string, string>? umgebung = null;
                if (p.TryGetProperty("environmentVariables", out var env) && env.ValueKind == JsonValueKind.Object)
                    foreach (var e in env.EnumerateObject())
                        if (e.Value.ValueKind == JsonValueKind.String)
                            (umgebung ??= new(StringComparer.Ordinal))[e.Name] = e.Value.GetString()!;
                // A missing or empty workingDirectory falls back to the project folder. A relative
                // one is resolved against it, so folder /p with ../run gives /run. An absolute one
                // replaces the folder in Path.Combine.
                var arbeitsordner = Text(p, "workingDirectory") is { Length: > 0 } w
                    ? Path.GetFullPath(Path.Combine(ordner, w)) : ordner;
                liste.Add((profil.Name, argumente, umgebung, arbeitsordner));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or NotSupportedException) {
            // A failure partway through also discards the profiles already collected.
            return [];
        }
        return liste;
    }
}
