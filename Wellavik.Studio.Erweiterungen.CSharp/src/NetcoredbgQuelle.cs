/*
 * Locates or downloads the netcoredbg debugger and turns a launch configuration into a start
 * command for it. AdapterAsync drives the flow: Suche checks the setting, then PATH, then the
 * download folder via ImOrdner. If nothing is found, it looks up the runtime id in Dateien through
 * Download, asks the user, downloads and verifies the archive, then searches again. A string
 * "projekt" in the configuration is resolved by TargetPathAsync and replaced by Aufloesen before
 * Start builds the call. Fassung, Dateien and Name are read-only static values that these steps
 * share.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterungen.CSharp;

/// <summary>
/// Der .NET-Debugger <c>netcoredbg</c>: Suche in der Einstellung, im Pfad und im Ladeordner, das
/// Herunterladen der geprüften Fassung, das Anbringen der Zieldatei an die Startkonfiguration und
/// der zu netcoredbg passende Aufruf.
/// </summary>
internal static class NetcoredbgQuelle
{
    /// <summary>Typ, unter dem die startkonfiguration die Erweiterung anspricht.</summary>
    public const string Typ = "coreclr";

    /// <summary>Die herunterzuladende Fassung, zu der die Prüfsummen gehören.</summary>
    public const string Fassung = "3.2.0-1092";

    /// <summary>
    /// Keyed by runtime id and compared ordinally, so a key must match exactly; an unlisted id
    /// makes Download return null.
    /// </summary>
    static readonly Dictionary<string, (string Datei, string Pruefsumme, ArchivArt Art)> Dateien = new(StringComparer.Ordinal)
    {
        ["win-x64"] = ("netcoredbg-win64.zip", "3c410a45fa502415203a94fcb88654af65bf8e3dac158a5527a722e7a6b9274a", ArchivArt.Zip),
        ["linux-x64"] = ("netcoredbg-linux-amd64.tar.gz", "080eb3b2d2152465f599d3b33d1ee6e747794e11cc0a3773ec689f5e5f2c5afa", ArchivArt.TarGz),
        ["linux-arm64"] = ("netcoredbg-linux-arm64.tar.gz", "065ff49badec8a695dbea2de6ab6a330c774a191e426a217ab8cc05250627ccb", ArchivArt.TarGz),
        ["osx-arm64"] = ("netcoredbg-osx-arm64.zip", "f4fa33b3ff874910cc184b4bb3b9c56d0abdf5c6521cee0b144d7c6e4a6e59ea", ArchivArt.Zip),
    };

    /// <summary>
    /// The file name ImOrdner looks for, with the ".exe" suffix only on Windows.
    /// </summary>
    static string Name => OperatingSystem.IsWindows() ? "netcoredbg.exe" : "netcoredbg";

    /// <summary>
    /// The address combines Fassung with the archive name from Dateien; an id not in the table, for
    /// example "osx-x64", yields null.
    /// </summary>
    public static (Uri Adresse, string Pruefsumme, ArchivArt Art)? Download(string rid) => Dateien.TryGetValue(rid, out var datei)
        ? (new Uri($"https://github.com/Samsung/netcoredbg/releases/download/{Fassung}/{datei.Datei}"),
            datei.Pruefsumme, datei.Art)
        : null;

    /// <summary>
    /// The order is: the setting as a file, the setting as a folder, PATH (unless imPfad is false),
    /// then the download folder. A setting that is blank or names a missing path falls through
    /// without a message.
    /// </summary>
    public static string? Suche(string einstellung, string ladeordner, bool imPfad = true)
    {
        if (!string.IsNullOrWhiteSpace(einstellung))
        {
            if (File.Exists(einstellung))
            {
                return einstellung;
            }
            // Depth 1 accepts the binary in the folder itself or in one of its direct subfolders.
            if (Directory.Exists(einstellung) && ImOrdner(einstellung, 1) is { } imOrdner)
            {
                return imOrdner;
            }
        }
        // Im Pfad vor dem eigenen Download.
        if (imPfad && Beschaffung.SucheImPfad("netcoredbg") is { } exe)
        {
            return exe;
        }
        // Depth 2 also finds a layout such as lade/a/b/netcoredbg.
        return Directory.Exists(ladeordner) ? ImOrdner(ladeordner, 2) : null;
    }

    /// <summary>
    /// Die Zieldatei an die Startkonfiguration anbringen: die Angabe <c>projekt</c> fällt weg,
    /// <c>program</c> erhält die Zieldatei; alle übrigen Angaben bleiben.
    /// </summary>
    public static DebugKonfiguration Aufloesen(DebugKonfiguration konfiguration, string targetPath)
    {
        // The arguments are re-parsed into a mutable JsonObject; AsObject throws if Argumente is
        // not a JSON object.
        JsonObject werte = JsonNode.Parse(konfiguration.Argumente.GetRawText()) !.AsObject();
        werte.Remove("projekt");
        // Any existing "program" is overwritten; for example {"projekt":"a.csproj","args":[]}
        // becomes {"args":[],"program":"/p/bin/a.dll"}.
        werte["program"] = targetPath;
        return konfiguration with
        {
            Argumente = JsonDocument.Parse(werte.ToJsonString()).RootElement.Clone(),
        };
    }

    /// <summary>
    /// Der Aufruf: netcoredbg mit <c>--interpreter=vscode</c> spricht DAP über die Standard-Ein- und
    /// -Ausgabe.
    /// </summary>
    public static DebugAdapterStart Start(string pfad, DebugKonfiguration konfiguration) =>
        new(pfad, ["--interpreter=vscode"]) { Konfiguration = konfiguration };

    /// <summary>
    /// Der Pfad der Zieldatei des Projekts, wie MSBuild ihn in der Konfiguration Debug bildet;
    /// <c>null</c>, wenn er sich nicht ermitteln lässt.
    /// </summary>
    public static async Task<string?> TargetPathAsync(string dotnet, string projekt, CancellationToken abbruch)
    {
        ProcessStartInfo startinfo = new(dotnet)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument separately, so spaces in the project path need no
        // quoting; a relative project path is resolved against the current process directory.
        foreach (string argument in new[] { "msbuild", Path.GetFullPath(projekt), "-getProperty:TargetPath", "-p:Configuration=Debug", "-nologo" })
        {
            startinfo.ArgumentList.Add(argument);
        }
        // An empty string leaves the working directory at the process default when the project
        // path has no directory part.
        startinfo.WorkingDirectory = Path.GetDirectoryName(projekt) ?? "";
        try
        {
            using Process? process = Process.Start(startinfo);
            if (process is null)
            {
                return null;
            }
            // Both pipes are drained before waiting; a full, unread pipe could block msbuild so
            // that WaitForExitAsync never completes. The error output is discarded.
            Task<string> ausgabe = process.StandardOutput.ReadToEndAsync(abbruch);
            _ = process.StandardError.ReadToEndAsync(abbruch);
            try
            {
                await process.WaitForExitAsync(abbruch).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Kill(true) ends the whole process tree before the cancellation propagates.
                process.Kill(true);
                throw;
            }
            // Only the last non-empty line counts; TrimEntries strips the trailing "\r" from
            // Windows line endings.
            string zeile = (await ausgabe.ConfigureAwait(false))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault() ?? "";
            // Accepted only with exit code 0 and an absolute path; anything else yields null.
            return process.ExitCode == 0 && zeile.Length > 0 && Path.IsPathRooted(zeile)
                ? Path.GetFullPath(zeile)
                : null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // A missing dotnet host (Win32Exception) or a failed start gives null, which
            // AdapterAsync turns into an exception.
            return null;
        }
    }

    /// <summary>
    /// <b>netcoredbg</b> als DAP-Adapter: Suche oder Download mit geprüfter SHA-256-Summe (ohne
    /// bekannte Summe wird nichts geladen), die Zieldatei aus dem <i>projekt</i> der
    /// Startkonfiguration sowie der Aufruf.
    /// </summary>
    public static async Task<DebugAdapterStart?> AdapterAsync(
        ErweiterungsKontext kontext, string dotnet, DebugKonfiguration konfiguration, CancellationToken abbruch)
    {
        // The download folder includes Fassung, so each version unpacks into its own folder.
        string lade = Beschaffung.LadeOrdner("netcoredbg", Fassung);
        string einstellung = await kontext.LiesEinstellungAsync("csharp.debugger.pfad").ConfigureAwait(false);
        string? pfad = Suche(einstellung, lade);
        if (pfad is null)
        {
            string rid = RoslynQuelle.Rid();
            // The var pattern does not match a null tuple; on success it deconstructs the address,
            // checksum and archive type.
            if (Download(rid) is not var (adresse, pruefsumme, art))
            {
                kontext.Schreibe("C#", $"Für {rid} gibt es netcoredbg nicht zum Herunterladen; den Pfad in csharp.debugger.pfad setzen.{Environment.NewLine}");
                return null;
            }
            // If the user declines, no adapter is started.
            if (!await Beschaffung.FrageHerunterladenAsync(kontext, "Der .NET-Debugger (netcoredbg)", "4\u00a0MB")
                .ConfigureAwait(false))
            {
                return null;
            }
            kontext.SetzeStatus("csharp.laden", "C#: Debugger wird geladen…");
            string? fehler;
            // finally clears the status line even if the download throws or is cancelled.
            try
            {
                using (HttpClient http = new())
                {
                    fehler = await Beschaffung.LadeHerunterAsync(http, adresse, pruefsumme, lade, art, null, abbruch)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                kontext.SetzeStatus("csharp.laden", "");
            }
            if (fehler is not null)
            {
                kontext.Schreibe("C#", fehler + Environment.NewLine);
                return null;
            }
            // Searching again in the same order lets the freshly unpacked binary be found in the
            // download folder.
            pfad = Suche(einstellung, lade);
            if (pfad is not null && !OperatingSystem.IsWindows())
            {
                // Adds execute permission for user, group and others while keeping the existing
                // mode bits, so the process can be started.
                File.SetUnixFileMode(pfad, File.GetUnixFileMode(pfad) | UnixFileMode.UserExecute
                    | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
            if (pfad is null)
            {
                return null;
            }
        }
        // Only a string "projekt" triggers resolution; otherwise the configuration is passed on
        // unchanged.
        if (konfiguration.Argumente.TryGetProperty("projekt", out JsonElement projekt)
            && projekt.ValueKind == JsonValueKind.String)
        {
            string? targetPath = await TargetPathAsync(dotnet, projekt.GetString()!, abbruch).ConfigureAwait(false);
            if (targetPath is null)
            {
                // Throws instead of returning null so the caller receives a message naming the
                // project file.
                throw new InvalidOperationException(
                    $"Der Pfad der DLL von {Path.GetFileName(projekt.GetString())} liess sich nicht ermitteln (MSBuild).");
            }
            konfiguration = Aufloesen(konfiguration, targetPath);
        }
        return Start(pfad, konfiguration);
    }

    /// <summary>
    /// Searches depth-first with subfolders in ordinal order, so the first match is deterministic;
    /// at depth 0 only the folder itself is checked. An I/O error while listing a folder ends the
    /// search at that level with null.
    /// </summary>
    static string? ImOrdner(string ordner, int tiefe)
    {
        string datei = Path.Combine(ordner, Name);
        if (File.Exists(datei))
        {
            return datei;
        }
        if (tiefe == 0)
        {
            return null;
        }
        try
        {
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
}
