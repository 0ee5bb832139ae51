/*
 * Activates TypeScript and JavaScript support once. It finds Node.js and npm and registers
 * package.json tasks, start profiles and the pwa-node debug adapter. If Node.js is at least major
 * version 18, it then finds or installs the language server and starts it for both languages.
 * Installation runs npm into a side folder that replaces the load folder only on success. Child
 * processes go through LaufeAsync, which returns the exit code and the joined output.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterungen.TypeScript;

/// <summary>
/// TypeScript und JavaScript: startet den <c>typescript-language-server</c> mit Node.js. Fehlt er, wird er nach
/// Rückfrage mit npm in festen Fassungen installiert, zusammen mit dem passenden <c>typescript</c>-Paket. Die Skripte
/// der «package.json» erscheinen als Aufgaben und Startprofile.
/// </summary>
public sealed class TypeScriptErweiterung : IErweiterung
{
    /// <summary>
    /// ServerFassung pins the install and also names the load folder that SucheServer checks last.
    /// TypeScriptFassung pins the typescript package installed alongside it.
    /// </summary>
    internal const string ServerFassung = "6.0.2";
    internal const string TypeScriptFassung = "7.0.2";

    private static readonly string[] Sprachen = ["typescript", "javascript"];
    /// <summary>
    /// The semaphore and _gestartet let only the first AktiviereAsync call do the work; concurrent
    /// calls wait and then return.
    /// </summary>
    private readonly SemaphoreSlim _einmal = new(1, 1);
    private bool _gestartet;

    internal AufgabenQuelle<IReadOnlyList<PaketDatei>> Pakete { get; private set; } = null!;

    public async Task AktiviereAsync(ErweiterungsKontext kontext)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        await _einmal.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_gestartet) return;
            // The flag is set before any step, so an activation that stops early (no Node.js,
            // download declined, npm failure) is not retried later.
            _gestartet = true;
            var eingestellt = await kontext.LiesEinstellungAsync("typescript.node").ConfigureAwait(false);
            // The configured node counts only if that file exists. Otherwise the search path is
            // used, and node may stay null.
            var node = eingestellt is { Length: > 0 } && File.Exists(eingestellt) ? eingestellt : Beschaffung.SucheImPfad("node");
            var npmProgramm = Beschaffung.SucheImPfad("npm") ?? "npm";

            // Tasks, profiles and the debug adapter are registered before the Node.js check, so
            // they exist even without a language server. Tasks and profiles fall back to the plain
            // names npm and node.
            Pakete = new AufgabenQuelle<IReadOnlyList<PaketDatei>>(kontext, "TypeScript", ["package.json"],
                TypeScript.Pakete.Finde, (p => TypeScript.Pakete.Aufgaben(p, npmProgramm)),
                (p => TypeScript.Pakete.Startprofile(p, npmProgramm, node ?? "node")),
                p => p.SelectMany(x => x.Fehler));
            kontext.RegistriereDebugAdapter("pwa-node",
                (k, abbruch) => JsDebugQuelle.AdapterAsync(kontext, node, k, abbruch));

            // The check fails when node is missing, exits non-zero or prints an unparsable
            // version, since "is not >= 18" is also true for null.
            if (node == null || NodeFassung(await AusgabeAsync(node, "--version").ConfigureAwait(false)) is not >= 18)
            {
                kontext.ZeigeMeldungAsync(MeldungsArt.Information,
                    "Für JavaScript und TypeScript fehlt Node.js ab Fassung 18 (https://nodejs.org); den Pfad in "
                    + "typescript.node setzen.");
                return;
            }
            var lade = Beschaffung.LadeOrdner("typescript-language-server", ServerFassung);
            var einstellung = await kontext.LiesEinstellungAsync("typescript.sprachserver.pfad").ConfigureAwait(false);
            var cli = SucheServer(einstellung, Beschaffung.SucheImPfad("typescript-language-server"), lade);
            // Installing needs npm in the search path and the user's consent. Afterwards only the
            // setting and the load folder are searched.
            if (cli == null)
            {
                var npm = Beschaffung.SucheImPfad("npm");
                if (npm == null
                    || !await Beschaffung.FrageHerunterladenAsync(kontext, "Der TypeScript-Sprachserver", "30 MB").ConfigureAwait(false)) return;
                kontext.SetzeStatus("typescript.laden", "TypeScript: Sprachserver wird mit npm installiert…");
                var fehler = await InstalliereAsync(npm, lade, CancellationToken.None).ConfigureAwait(false);
                kontext.SetzeStatus("typescript.laden", "");
                if (fehler != null) { kontext.Schreibe("TypeScript", fehler + Environment.NewLine); return; }
                cli = SucheServer(einstellung, null, lade);
                if (cli == null) return;
            }
            foreach (var s in Sprachen)
            {
                // Both languages use the same start. A returned message is written to the output
                // without stopping the other language.
                var nachricht = await kontext.StarteSprachserverAsync(s, Start(node, cli)).ConfigureAwait(false);
                if (nachricht != null) kontext.Schreibe("TypeScript", nachricht + Environment.NewLine);
            }
        }
        finally { _einmal.Release(); }
    }

    /// <summary>«v20.11.1» zur Hauptfassung; sonst leer.</summary>
    internal static int? NodeFassung(string? ausgabe)
    {
        // For example, " v20.11.1\n" trims to "v20.11.1" and drops the v, and "20" before the
        // first dot parses to 20. "18" gives 18, and null or unparsable text gives null.
        var text = (ausgabe ?? "").Trim();
        if (text.StartsWith('v')) text = text[1..];
        var punkt = text.IndexOf('.', StringComparison.Ordinal);
        return int.TryParse(punkt > 0 ? text[..punkt] : text, out var nr) ? nr : null;
    }

    /// <summary>
    /// Zuerst der eingestellte Pfad, als Datei oder als Ordner; dann der Ordner des Programms im Suchpfad; zuletzt
    /// der Ladeordner.
    /// </summary>
    internal static string? SucheServer(string? einstellung, string? programmImPfad, string ladeordner)
    {
        if (!string.IsNullOrWhiteSpace(einstellung))
        {
            if (File.Exists(einstellung)) return einstellung;
            if (Cli(einstellung) is { } angegeben) return angegeben;
        }
        // Only the folder holding the program found in the search path is checked for the module
        // layout.
        if (programmImPfad != null && Path.GetDirectoryName(programmImPfad) is { } ordner
            && Cli(ordner) is { } neben) return neben;
        return Cli(ladeordner);
    }

    private static string? Cli(string ordner)
    {
        var datei = Path.Combine(ordner, "node_modules", "typescript-language-server", "lib", "cli.mjs");
        return File.Exists(datei) ? datei : null;
    }

    /// <summary>Liegt neben dem Sprachserver ein «typescript»-Paket, bekommt der Server dessen lib-Ordner als
    /// tsserver-Pfad.</summary>
    internal static SprachserverStart Start(string node, string cli)
    {
        // Three parent steps go from .../node_modules/typescript-language-server/lib/cli.mjs to
        // .../node_modules, so tsserver is .../node_modules/typescript/lib.
        var paket = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(cli)));
        var tsserver = paket == null ? null : Path.Combine(paket, "typescript", "lib");
        var start = new SprachserverStart(node, [cli, "--stdio"]);
        return tsserver == null || !Directory.Exists(tsserver) ? start
            : start with { Optionen = new Dictionary<string, object?> { ["tsserver"] = new Dictionary<string, object?> { ["path"] = tsserver } } };
    }

    /// <summary>
    /// Installiert Sprachserver und «typescript» in den festen Fassungen mit npm in einen Nebenordner und ersetzt
    /// danach den Zielordner. Liefert im Fehlerfall die Meldung, sonst leer.
    /// </summary>
    internal static async Task<string?> InstalliereAsync(string npm, string ziel, CancellationToken abbruch)
    {
        // npm installs into ziel + ".neu", so a failed or cancelled npm run leaves the existing
        // target untouched. A leftover side folder is deleted first.
        var neu = ziel + ".neu";
        try
        {
            if (Directory.Exists(neu)) Directory.Delete(neu, recursive: true);
            Directory.CreateDirectory(neu);
            var (schluss, ausgabe) = await LaufeAsync(npm,
                ["install", "--prefix", neu, $"typescript-language-server@{ServerFassung}", $"typescript@{TypeScriptFassung}",
                 "--no-audit", "--no-fund"], abbruch).ConfigureAwait(false);
            if (schluss != 0) return $"npm endete mit {schluss}: {ausgabe.Trim()}";

            // The old target is removed only after npm succeeded; then the side folder takes its
            // place.
            if (Directory.Exists(ziel)) Directory.Delete(ziel, recursive: true);
            Directory.Move(neu, ziel);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
            or InvalidOperationException or OperationCanceledException)
        {
            return "npm ging nicht: " + ex.Message;
        }
        finally
        {
            // After a successful move the side folder is gone; otherwise it is removed here, and
            // errors doing so are ignored.
            try { if (Directory.Exists(neu)) Directory.Delete(neu, recursive: true); }
            catch (Exception aufraeumfehler) when (aufraeumfehler is IOException or UnauthorizedAccessException) { }
        }
    }

    private static async Task<string?> AusgabeAsync(string programm, string argument)
    {
        // Returns the output only for exit code 0. A program that cannot be started gives null
        // instead of an exception.
        try { var (schluss, ausgabe) = await LaufeAsync(programm, [argument], CancellationToken.None).ConfigureAwait(false); return schluss == 0 ? ausgabe : null; }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
    }

    private static async Task<(int Schluss, string Ausgabe)> LaufeAsync(
        string programm, IReadOnlyList<string> argumente, CancellationToken abbruch)
    {
        // .cmd- und .bat-Dateien startet unter Windows nur cmd.exe.
        var windows = OperatingSystem.IsWindows() && (programm.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            || programm.EndsWith(".bat", StringComparison.OrdinalIgnoreCase));
        var start = new ProcessStartInfo(windows ? "cmd.exe" : programm)
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        if (windows) { start.ArgumentList.Add("/c"); start.ArgumentList.Add(programm); }
        foreach (var a in argumente) start.ArgumentList.Add(a);

        using var prozess = Process.Start(start) ?? throw new InvalidOperationException("Das Programm startete nicht: " + programm);
        // Both streams are read while waiting for exit, so neither pipe fills up and blocks the
        // child. The result is standard output followed by standard error.
        var aus = prozess.StandardOutput.ReadToEndAsync(abbruch);
        var fehler = prozess.StandardError.ReadToEndAsync(abbruch);
        await prozess.WaitForExitAsync(abbruch).ConfigureAwait(false);
        var schluss = prozess.ExitCode;
        return (schluss, await aus.ConfigureAwait(false) + await fehler.ConfigureAwait(false));
    }
}
