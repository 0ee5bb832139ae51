using System.Text.Json;
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterungen.CSharp;

/// <summary>
/// Sprachunterstützung für C# mit <c>Microsoft.CodeAnalysis.LanguageServer</c>. VS Code zieht
/// diesen Sprachserver mit der Erweiterung <c>ms-dotnettools.csharp</c> mit; hier wird er an die
/// mitgelieferte <c>.NET</c>-Laufzeit gebunden.
/// </summary>
public sealed class CSharpErweiterung : IErweiterung
{
    /// <summary>
    /// Obergrenze für die gesammelten Projektdateien; weitere bleiben unbeachtet.
    /// </summary>
    public const int MaxProjekte = 200;

    /// <summary>
    /// Language id under which the server is started, its notifications are registered and the
    /// state event is filtered; all three must match.
    /// </summary>
    const string Sprache = "csharp";
    /// <summary>
    /// When the found file ends in .dll, it is run through the dotnet host instead of directly.
    /// </summary>
    const string Dll = "Microsoft.CodeAnalysis.LanguageServer.dll";
    const string Exe = "Microsoft.CodeAnalysis.LanguageServer";

    internal ProjektBeitraege? Beitraege { get; private set; }

    public async Task AktiviereAsync(ErweiterungsKontext kontext)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        // Dotnet() is read once here and again for each debug session, so a changed
        // DOTNET_HOST_PATH applies only to later sessions.
        Beitraege = new ProjektBeitraege(kontext, Dotnet());
        kontext.RegistriereDebugAdapter(NetcoredbgQuelle.Typ, (konfiguration, abbruch) =>
            NetcoredbgQuelle.AdapterAsync(kontext, Dotnet(), konfiguration, abbruch));

        // Gesucht wird der Reihe nach in der Einstellung, im Pfad, in der von VS Code unter
        // `~/.vscode/extensions` abgelegten Fassung und im Ladeordner eines einmal geladenen.
        string lade = Beschaffung.LadeOrdner("roslyn", "5.4.0-2.26179.14");
        string muster = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".vscode", "extensions", "ms-dotnettools.csharp-*");
        string einstellung = await kontext.LiesEinstellungAsync("csharp.sprachserver.pfad")
            .ConfigureAwait(false);
        // The same search runs again after a download; the download only fills the load folder, so
        // a setting or PATH hit still wins.
        string? pfad = Suche(einstellung, muster, lade);

        if (pfad is null)
        {
            string rid = RoslynQuelle.Rid();
            string? summe = RoslynQuelle.Pruefsumme(rid);
            // With no checksum for this runtime id nothing is downloaded, so nothing unverified is
            // ever executed.
            if (summe is null)
            {
                // Kein Ersatzschluessel — ohne freigegebene Pruefsumme keine ungeprüfte Ausfuehrung
                kontext.Schreibe("C#", $"Für {rid} ist das Herunterladen von Roslyn nicht freigegeben; den Pfad in csharp.sprachserver.pfad setzen.{Environment.NewLine}");
                return;
            }
            // Declining the prompt ends activation quietly; the language server then stays off for
            // this session.
            if (!await Beschaffung.FrageHerunterladenAsync(kontext, "Der C#-Sprachserver (Roslyn)", "60\u00a0MB")
                .ConfigureAwait(false))
            {
                return;
            }
            kontext.SetzeStatus("csharp.laden", "C#: Sprachserver wird geladen…");
            string? fehler;
            using (HttpClient http = new())
            {
                fehler = await Beschaffung.LadeHerunterAsync(http, RoslynQuelle.Adresse(rid), summe, lade)
                    .ConfigureAwait(false);
            }
            // The status entry is cleared with an empty text on both success and failure, before
            // the error is reported.
            kontext.SetzeStatus("csharp.laden", "");
            if (fehler is not null)
            {
                kontext.Schreibe("C#", fehler + Environment.NewLine);
                kontext.ZeigeMeldungAsync(MeldungsArt.Fehler,
                    "Der C#-Sprachserver liess sich nicht laden.\n" + fehler);
                return;
            }
            // If the unpacked archive holds the DLL deeper than four folders, this second search
            // still fails and activation ends without a message.
            pfad = Suche(einstellung, muster, lade);
            if (pfad is null)
            {
                return;
            }
        }

        // Registered before the server starts so the completion notification cannot arrive
        // unobserved.
        kontext.BeiSprachserverMeldung(Sprache, "workspace/projectInitializationComplete",
            _ => kontext.SetzeStatus("csharp.projekte", "C#: Projekte geladen"));
        // Projekte erst öffnen, wenn der Sprachserver bereit oder neu gestartet ist.
        kontext.SprachserverZustand += (sprache, zustand) =>
        {
            // Runs again after every restart because a restarted server has no solution or
            // projects open.
            if (sprache == Sprache && zustand is "bereit" or "neugestartet")
            {
                OeffneProjekte(kontext);
            }
        };

        // Deren ablaufprotokoll muss zur Fehlersuche sichtbar bleiben — sonst liest man stumm an
        // einem anstehenden Handshake vorbei.
        string logOrdner = Path.Combine(Beschaffung.LadeOrdner("roslyn", "log"));
        // The log folder is passed to the server as its extension log directory.
        SprachserverStart start = Start(pfad, logOrdner);
        // Der Zustandswechsel läuft über das Ereignis weiter oben; ohne Meldung dort bleibt der
        // Befund hier eine Zeile in der Ausgabe.
        if (await kontext.StarteSprachserverAsync(Sprache, start).ConfigureAwait(false) is { } fehler2)
        {
            kontext.Schreibe("C#", fehler2 + Environment.NewLine);
        }
    }

    /// <summary>
    /// Sends nothing when the folder has neither exactly one solution nor any project file.
    /// </summary>
    static void OeffneProjekte(ErweiterungsKontext kontext)
    {
        // Eine einzelne *.sln/*.slnx öffnet man als Lösung; sonst die *.csproj einzeln öffnen.
        (string? solution, IReadOnlyList<string> projekte) = Projekte(kontext.Arbeitsordner);
        if (solution is not null)
        {
            kontext.MeldeSprachserver(Sprache, "solution/open",
                new Dictionary<string, object?> { ["solution"] = new Uri(solution).AbsoluteUri });
        }
        else if (projekte.Count > 0)
        {
            kontext.MeldeSprachserver(Sprache, "project/open",
                new Dictionary<string, object?>
                {
                    ["projects"] = projekte.Select(p => (object?)new Uri(p).AbsoluteUri).ToList(),
                });
        }
    }

    /// <summary>
    /// Die Einstellung hat Vorrang, danach kommen der Pfad, die neueste Fassung der VS-Code-Erweiterung
    /// im Ordner <c>ms-dotnettools.csharp-*</c> und zuletzt der Ladeordner.
    /// </summary>
    internal static string? Suche(string einstellung, string vsCodeMuster, string ladeordner)
    {
        // A setting that names neither a file nor a folder containing the DLL directly is ignored,
        // and the search goes on to PATH.
        if (!string.IsNullOrWhiteSpace(einstellung))
        {
            if (File.Exists(einstellung))
            {
                return einstellung;
            }
            if (Directory.Exists(einstellung)
                && ImOrdner(einstellung, 0) is { } imOrdner)
            {
                return imOrdner;
            }
        }

        // Im Pfad (dotnet tool) noch vor der VS-Code-Erweiterung, vor dem eigenen Download.
        if (Beschaffung.SucheImPfad(Exe) is { } exe)
        {
            return exe;
        }
        if (Beschaffung.NeuesterOrdner(vsCodeMuster) is { } vsCode
            && File.Exists(Path.Combine(vsCode, ".roslyn", Dll)))
        {
            return Path.Combine(vsCode, ".roslyn", Dll);
        }
        // Depth 4 allows the DLL up to four folder levels below the load folder, to allow for
        // nested archive layouts.
        return Directory.Exists(ladeordner) ? ImOrdner(ladeordner, 4) : null;
    }

    static string? ImOrdner(string ordner, int tiefe)
    {
        string dll = Path.Combine(ordner, Dll);
        if (File.Exists(dll))
        {
            return dll;
        }
        if (tiefe == 0)
        {
            return null;
        }
        try
        {
            // Ordinal order makes the first match the same on every file system, whatever order
            // the listing returns.
            foreach (string unter in Directory.EnumerateDirectories(ordner).Order(StringComparer.Ordinal))
            {
                if (ImOrdner(unter, tiefe - 1) is { } gefunden)
                {
                    return gefunden;
                }
            }
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return null;
    }

    internal static SprachserverStart Start(string pfad, string logOrdner)
    {
        string[] argumente =
        [
            "--logLevel", "Information",
            "--extensionLogDirectory", logOrdner,
            "--stdio",
        ];
        // Example: a path ending in ".DLL" gives dotnet <path> --logLevel Information …; an
        // executable gets the arguments alone.
        return pfad.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? new SprachserverStart(Dotnet(), [pfad, .. argumente])
            : new SprachserverStart(pfad, argumente);
    }

    /// <summary>Der im Arbeitsordner zu findende Lösungspfad; ohne Lösung die Projektdateien.</summary>
    internal static (string? Solution, IReadOnlyList<string> Projekte) Projekte(string? ordner)
    {
        if (ordner is null || !Directory.Exists(ordner))
        {
            return (null, []);
        }
        try
        {
            // Take(2) is enough to tell "exactly one" from "several"; with two or more solutions
            // the choice is left open and project files are collected instead.
            IReadOnlyList<string> loesungen =
                    [.. Directory.EnumerateFiles(ordner)
                        .Where(f => f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
                            || f.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
                        .Take(2)];
            if (loesungen.Count == 1)
            {
                return (loesungen[0], []);
            }
            List<string> projekte = [];
            // Only the top folder is checked for solutions; project files are gathered up to four
            // levels below it.
            Sammle(ordner, 0, projekte);
            return (null, projekte);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            return (null, []);
        }
    }

    static void Sammle(string ordner, int tiefe, List<string> projekte)
    {
        foreach (string projekt in Directory.EnumerateFiles(ordner, "*.csproj").Order(StringComparer.Ordinal))
        {
            // The limit is checked per file and before each descent, so the list never exceeds
            // MaxProjekte even mid-folder.
            if (projekte.Count >= MaxProjekte)
            {
                return;
            }
            projekte.Add(projekt);
        }
        if (tiefe >= 4)
        {
            return;
        }
        foreach (string unter in Directory.EnumerateDirectories(ordner).Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileName(unter);
            // Hidden folders and build output are skipped so copies under bin/obj or .git are not
            // opened as projects.
            if (!name.StartsWith('.') && !name.Equals("bin", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("obj", StringComparison.OrdinalIgnoreCase))
            {
                if (projekte.Count >= MaxProjekte)
                {
                    return;
                }
                try
                {
                    Sammle(unter, tiefe + 1, projekte);
                }
                catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
                {
                    // Ein nicht lesbarer Unterordner wird übersprungen; die übrigen bleiben erhalten.
                }
            }
        }
    }

    /// <summary>
    /// Der <c>dotnet</c>-Host aus <c>DOTNET_HOST_PATH</c>; fehlt er, der Befehl <c>dotnet</c> aus dem Pfad.
    /// </summary>
    static string Dotnet()
    {
        string? host = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
        // An empty or missing host path falls back to "dotnet", which then has to be resolvable
        // through PATH.
        return host is { Length: > 0 } && File.Exists(host) ? host : "dotnet";
    }
}
