using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterungen.CSharp;

/// <summary>Ein Ergebnis <b>aus</b> dem Arbeitsordner – also das, was gerade auf der
/// Festplatte steht: welche <c>.sln</c>/<c>.slnx</c>-Mappen es gibt und welche Projekte sie
/// enthalten.</summary>
/// <remarks>
/// <para>Getrennt nach seiner Herkunft:</para>
/// <list type="bullet">
/// <item><description><c>Mappen</c> – was in der <b>Projektmappe</b> (<c>.sln</c>, <c>.slnx</c>)
/// steht: der Dateibaum und die Projekte, die sie <b>meint</b>.</description></item>
/// <item><description><c>Projekte</c> – die Projektdateien (<c>.csproj</c>, <c>.vbproj</c>, …)
/// <b>selbst</b>; ohne Mappe die Projekte des Ordners.</description></item>
/// </list>
/// </remarks>
/// <param name="Ordner">Der Arbeitsordner.</param>
/// <param name="Mappen">Die Projektmappen, nach Dateiname.</param>
/// <param name="Projekte">Die Projektdateien.</param>
/// <param name="Fehler">Was auf dem Weg misslang, im Klartext.</param>
internal sealed record ProjektStand(string? Ordner, IReadOnlyList<Mappe> Mappen,
    IReadOnlyList<ProjektInfo> Projekte, IReadOnlyList<string> Fehler)
{
    /// <summary>Höchstens so viele Mappen werden ausgewertet.</summary>
    public const int MaxMappen = 10;

    /// <summary>Liest, was in einem Ordner steht.</summary>
    /// <param name="ordner">Wo. Fehlt der Ordner, ist das Ergebnis leer – nicht falsch.</param>
    /// <returns>Das Ergebnis.</returns>
    public static ProjektStand Lies(string? ordner) {
        // A missing or null folder gives an empty result with no error, because nothing was there
        // to fail.
        if (ordner is null || !Directory.Exists(ordner))
            return new(ordner, Array.Empty<Mappe>(), Array.Empty<ProjektInfo>(),
                Array.Empty<string>());
        var mappen = new List<Mappe>();
        try {
            // Sorting by name before taking at most MaxMappen makes the same solutions win on
            // every read, however the file system orders them.
            foreach (var satz in Directory.EnumerateFiles(ordner)
                                          .Where(IstMappe).Order(StringComparer.OrdinalIgnoreCase)
                                          .Take(MaxMappen))
                mappen.Add(global::Wellavik.Studio.Erweiterungen.CSharp.Mappen.Lies(satz));
        }
        // Einen unlesbaren Ordner darf nicht den ganzen Baum kippen.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            // When listing the folder fails, the result holds only that message, and the solutions
            // read so far are dropped.
            return new(ordner, Array.Empty<Mappe>(), Array.Empty<ProjektInfo>(),
                new[] { $"{ordner}: {e.Message}" });
        }
        // Once any solution is found, only the projects it lists are taken; the folder's own
        // project files are used only when there is no solution.
        var dateien = mappen.Count > 0
            ? mappen.SelectMany(m => m.Projekte).Select(p => p.Pfad)
            : CSharpErweiterung.Projekte(ordner).Projekte;
        // Duplicate paths are compared case-sensitively only on Linux, the same rule that Projekt
        // and Kurz use, so one project is never read twice under two spellings elsewhere.
        var projekte = dateien.Where(p => p.EndsWith("proj", StringComparison.OrdinalIgnoreCase))
                              .Distinct(OperatingSystem.IsLinux()
                                  ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
                              // Ein eingecheckter Ordner aus Tausenden Projekten – die
                              // Vorschau zeigt sie wohl; gelesen wird nicht, was sie nicht
                              // zeigt.
                              .Take(2000)
                              .Select(global::Wellavik.Studio.Erweiterungen.CSharp.Mappen.LiesProjekt)
                              .ToList();
        // Errors from solutions come before errors from projects, in read order.
        var fehler = mappen.SelectMany(m => m.Fehler)
                           .Concat(projekte.SelectMany(p => p.Fehler)).ToList();
        return new(ordner, mappen, projekte, fehler);
    }

    /// <summary>Projektmappe – nicht die Einzelprojektdatei.</summary>
    /// <param name="pfad">Die Datei.</param>
    /// <returns>Ob.</returns>
    public static bool IstMappe(string pfad) =>
        pfad.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) ||
        pfad.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase);

    /// <summary>Findet dasselbe Projekt wie der Baum und die anderen Aufgaben – auf Linux
    /// auch zwischen Groß- und Kleinschreibung unterscheidend, wie das Gerät selbst.</summary>
    /// <param name="pfad">Wo.</param>
    /// <returns>Das Projekt, sonst <see langword="null"/>.</returns>
    public ProjektInfo? Projekt(string pfad) =>
        Projekte.FirstOrDefault(p => string.Equals(p.Pfad, pfad,
            OperatingSystem.IsLinux()
                ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
}

/// <summary>Die Aufgaben und Startprofile, die die Arbeitsordner-Erweiterung liefert.</summary>
/// <remarks>
/// <para>Sie sind es, die den Studio vom Programmierwerkzeug zum Entwicklungswerkzeug
/// machen: büne & schnitt meldet ein Packwerk, Plaudertasche eine aws-Konfiguration – und
/// eine <c>.csproj</c> so lange ein Text, bis einer sie angeht.</para>
/// </remarks>
internal static partial class DotnetAufgaben {
    /// <summary><c>launchSettings.json</c> ist von Hand gepflegt – eine kaputte Datei darf den
    /// Baumaufbau nicht scheitern lassen.</summary>
    public const int MaxLaunchSettings = 1_048_576;
    /// <summary>
    /// Every build and clean task shares these MSBuild switches; test tasks pass only -nologo.
    /// </summary>
    private static readonly string[] MsBuild = ["-nologo", "-clp:NoSummary;ForceNoAlign"];

    /// <summary>Die Aufgabenkennung eines Projekts.</summary>
    /// <param name="pfad">Das Projekt.</param>
    /// <returns>Die Kennung.</returns>
    public static string ErstellenId(string pfad) => "dotnet.erstellen." + Kurz(pfad);

    /// <summary>Die Kennung seines ersten Starts – ohne <c>launchSettings.json</c>, die seine
    /// Profile ausweisen.</summary>
    /// <param name="pfad">Das Projekt.</param>
    /// <returns>Die Kennung.</returns>
    public static string StartId(string pfad) => "dotnet.start." + Kurz(pfad);

    /// <summary>Was zu tun ist.</summary>
    /// <param name="stand">Das Ergebnis dieses Ordners.</param>
    /// <param name="dotnet">Das Werkzeug.</param>
    /// <returns>Die Aufgaben.</returns>
    public static IReadOnlyList<Aufgabe> Aufgaben(ProjektStand stand, string dotnet) {
        // stand must not be null; the check throws before any task is built.
        ArgumentNullException.ThrowIfNull(stand);
        var a = new List<Aufgabe>();
        // Die Mappen sind die Wahrheit: was in ihr steht, ist es, was gehört und gebaut
        // wird. Die Projektdateien daneben sind Nebenwerk – ihr Werkzeug brächte zu viele.
        var ziele = stand.Mappen.Count > 0
            ? stand.Mappen.Select(m => (m.Pfad, m.Name)).ToList()
            : stand.Projekte.Select(p => (p.Pfad, p.Name)).ToList();
        // Only the first target's tasks are marked as the default; every later one gets false.
        var erster = true;
        foreach (var (projekt, name) in ziele) {
            // Each target adds exactly four tasks, so the check runs before adding them and the
            // list never grows past 1000.
            if (a.Count + 4 > 1000) break;
            // <c>-clp:NoSummary</c>: Die Auslese zählt ohnehin nur; die Abschneidung jeder
            // Meldung kappte sie aber auch.
            a.Add(Aufgabe(dotnet, ErstellenId(projekt), name + " erstellen", "erstellen",
                ["build", projekt, .. MsBuild], erster));
            a.Add(Aufgabe(dotnet, "dotnet.neu." + Kurz(projekt), name + " neu erstellen",
                "neuErstellen", ["build", projekt, "--no-incremental", .. MsBuild], erster));
            a.Add(Aufgabe(dotnet, "dotnet.bereinigen." + Kurz(projekt), name + " bereinigen",
                "bereinigen", ["clean", projekt, .. MsBuild], erster));
            // <c>-nologo</c>: Zehnzehntel der Meldung sind der Kopf; die Auslese zählt nur, was
            // ausfiel, die Vorschau zeigt ihn aber so unverändert wie den Verlauf.
            a.Add(Aufgabe(dotnet, "dotnet.testen." + Kurz(projekt), name + " testen", "testen",
                ["test", projekt, "-nologo"], erster));
            erster = false;
        }
        // Daneben ohne Mappe: was <c>dotnet build</c> selbst meinte – die einzelne
        // Projektdatei.
        if (stand.Mappen.Count > 0)
            foreach (var p in stand.Projekte) {
                // These extra single-project build tasks share the same 1000 limit and are never
                // defaults.
                if (a.Count >= 1000) break;
                a.Add(Aufgabe(dotnet, ErstellenId(p.Pfad), p.Name + " erstellen", "erstellen",
                    ["build", p.Pfad, .. MsBuild], false));
            }
        return a;
    }

    /// <summary>
    /// argumente[1] is taken as the project or solution path, so every caller must put the path
    /// right after the verb.
    /// </summary>
    private static Aufgabe Aufgabe(string dotnet, string id, string titel, string gruppe,
        string[] argumente, bool vorgabe) => new(id, titel, gruppe, dotnet, argumente) {
        Arbeitsordner = Path.GetDirectoryName(argumente[1]),
        Fehlermuster = new[] { new Fehlermuster("$msbuild") },
        Vorgabe = vorgabe
    };

    /// <summary>Was zu starten ist.</summary>
    /// <param name="stand">Das Ergebnis.</param>
    /// <param name="dotnet">Das Werkzeug.</param>
    /// <returns>Die Profile.</returns>
    public static IReadOnlyList<Startprofil> Startprofile(ProjektStand stand, string dotnet) {
        ArgumentNullException.ThrowIfNull(stand);
        var a = new List<Startprofil>();
        foreach (var p in stand.Projekte.Where(p => p.IstProgramm)) {
            // Ein Programm ist, was seine Übergabe⁠berechnung ermittelt hätte – ein Programm,
            // zugleich aber von einem anderen verwendet, bliebe sonst ungestartet.
            var ordner = Path.GetDirectoryName(p.Pfad) ?? "";
            // --no-build is right here because VorherAufgabe runs the project's build task first.
            string[] argumente = ["run", "--project", p.Pfad, "--no-build"];
            a.Add(new Startprofil(StartId(p.Pfad), p.Name, dotnet, argumente) {
                Arbeitsordner = ordner,
                VorherAufgabe = ErstellenId(p.Pfad),
                Debuggen = Debuggen(p.Pfad, Array.Empty<string>(), null, ordner)
            });
            // Die Profile stehen in <c>Properties/launchSettings.json</c> – gelesen wird die,
            // nicht geprüft, ob sie zu <c>dotnet run</c> passt: das entscheidet das Werkzeug
            // selbst.
            foreach (var (profil, args, umgebung, profilOrdner) in
                     LaunchProfile(Path.Combine(ordner, "Properties", "launchSettings.json"), ordner)) {
                // The cap of 200 is checked before each launch profile is added, so a project with
                // many profiles stops the whole collection at exactly 200.
                if (a.Count >= 200) return a;
                // Ein eigenes Profil nimmt <c>--launch-profile</c> selbst – ein zweites
                // überschrie⁠be es.
                string[] ziel = args.Count > 0
                    ? [.. argumente, "--no-launch-profile", "--", .. args]
                    : [.. argumente, "--no-launch-profile"];
                // A profile's id is the project's start id plus a hash of the profile name, so
                // profiles with the same name in different projects get different ids.
                a.Add(new Startprofil(StartId(p.Pfad) + "." + Kurz(profil),
                        p.Name + ": " + profil, dotnet, ziel) {
                    Arbeitsordner = profilOrdner,
                    Umgebung = umgebung,
                    VorherAufgabe = ErstellenId(p.Pfad),
                    Debuggen = Debuggen(p.Pfad, args, umgebung, profilOrdner)
                });
            }
            // Die Begrenzung liegt nur im Aufsammeln – der Lauf braucht eines genügt, die
            // andern werden so nicht mehr verlangt.
            if (a.Count >= 200) break;
        }
        return a;
    }

    /// <summary>Was <c>.NET F5</c> mit dem Programm tut – an dieselben Stellen gelegt wie
    /// das Starten, sonst verriete ein abfangender Rechtsklick das andere.</summary>
    /// <param name="projekt">Das Projekt.</param>
    /// <param name="argumente">Sein Startaufruf ohne <c>dotnet</c>.</param>
    /// <param name="umgebung">Seine Umgebung.</param>
    /// <param name="ordner">Der Arbeitsordner.</param>
    /// <returns>Die Konfiguration.</returns>
    private static DebugKonfiguration Debuggen(string projekt, IReadOnlyList<string> argumente,
        Dictionary<string, string>? umgebung, string ordner) {
        // stopAtEntry is always false, and the args are copied into a list of objects so they fit
        // the value dictionary.
        var werte = new Dictionary<string, object?> {
            ["projekt"] = projekt, ["args"] = argumente.Cast<object?>().ToList(), ["cwd"] = ordner,
            ["stopAtEntry"] = false
        };
        // The env entry is left out when a profile sets no variables, so an empty map is never
        // passed to the debugger.
        if (umgebung is { Count: > 0 })
            werte["env"] = umgebung.ToDictionary(e => e.Key, e => (object?)e.Value, StringComparer.Ordinal);
        return DebugKonfiguration.Aus("coreclr", "launch", werte);
    }

    /// <summary>
    /// A missing property and one that is not a string both give null, so a hand-edited launch
    /// settings file with wrong types is skipped, not thrown on.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Zerlegt eine Startzeile wie die Programmübergabe; ein Anführungszeichen ist
    /// keines im Argument.</summary>
    /// <param name="zeile">Die Zeile.</param>
    /// <returns>Die Teile.</returns>
    internal static IReadOnlyList<string> Teile(string zeile) {
        var a = new List<string>();
        var f = new StringBuilder();
        var hatInhalt = false;
        var imFeld = false;
        foreach (var z in zeile) {
            // A quote only switches quoting on or off and is never copied into the argument, but
            // it marks the field as having content; so `a "b c" ""` splits into "a", "b c" and an
            // empty argument.
            if (z == '"') { imFeld = !imFeld; hatInhalt = true; }
            else if (char.IsWhiteSpace(z) && !imFeld) {
                if (hatInhalt) a.Add(f.ToString());
                f.Clear();
                hatInhalt = false;
            } else {
                f.Append(z);
                hatInhalt = true;
            }
            // Mehr taugt kein Programm je.
            if (a.Count >= 56) break;
        }
        // The last field has no trailing whitespace to end it, so it is added here, and an empty
        // quoted field still counts.
        if (hatInhalt) a.Add(f.ToString());
        return a;
    }

    /// <summary>Ein Kurzname – bei Windows unabhängig von der Schreibweise desselben
    /// Pfads, bei Linux nicht: <c>~/CSProj</c> ist ein anderes Projekt als
    /// <c>~/csproj</c>.</summary>
    /// <param name="text">Der Pfad.</param>
    /// <returns>Der Name.</returns>
    private static string Kurz(string text) {
        // Der Kurzname ist Teil der Kennung – zwei Projekte, die sich nur anders
        // schreiben, dürfen <b>nicht</b> dieselbe Aufgabe bedeuten.
        var schreibweise = OperatingSystem.IsLinux() ? text : text.ToUpperInvariant();
        // Only the first 6 bytes of the SHA-256 hash are kept, giving 12 lowercase hex characters;
        // off Linux the path is upper-cased first, so "C:\A.csproj" and "c:\a.csproj" get the same
        // id while Linux keeps them apart.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(schreibweise))[..6])
                      .ToLowerInvariant();
    }
}

/// <summary>Eine Projektmappe.</summary>
/// <param name="Name">Ihr Name – die Datei ohne Endung.</param>
/// <param name="Pfad">Ihre vollständige Datei.</param>
/// <param name="Ordner">Ihr Ordner – zu dem die Projektpfad<i>en</i> in ihrem Inneren
/// führen.</param>
internal sealed record MappenProjekt(string Name, string Pfad, string Ordner);
