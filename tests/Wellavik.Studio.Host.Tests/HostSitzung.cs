/*
 * Runs the Studio host as a child dotnet process and plays the IDE side of its JSON-RPC link over
 * the process's standard input and output. The constructor starts the process with a fresh
 * temporary home folder. It registers handlers that answer settings, messages, IDE commands and
 * language-server questions from the session's dictionaries, and queues notifications and recorded
 * questions in Eingang. StarteAsync then loads and activates the requested extensions. Tests fill
 * Einstellungen before that, set Sprachantworten at any time, and poll Eingang through
 * WarteAufAsync. Arbeitsordner supplies throwaway workspace folders, optionally holding a small
 * .NET solution.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using AlnoTo.JsonRpc;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Host.Tests;

/// <summary>Ein gestarteter Host (Wellavik.Studio.Host als Programm) und die Seite von Studio.IDE an seiner Standardein- und -ausgabe.</summary>
internal sealed class HostSitzung : IAsyncDisposable
{
    /// <summary>
    /// The time limit for every request and wait, in seconds from the FRIST environment variable,
    /// otherwise 60; a non-numeric value makes int.Parse throw.
    /// </summary>
    static readonly TimeSpan Frist = TimeSpan.FromSeconds(Environment.GetEnvironmentVariable("FRIST") is { } f ? int.Parse(f) : 60);

    /// <summary>
    /// The repository root is the nearest folder above the test binaries that contains a
    /// Wellavik.Studio.Host folder.
    /// </summary>
    static readonly string Wurzel = SucheWurzel();
    /// <summary>
    /// The build configuration of this test assembly, so that the host and the extensions are taken
    /// from the matching bin folder.
    /// </summary>
    static readonly string Konfiguration =
        typeof(HostSitzung).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Debug";

    /// <summary>
    /// For example, in a Debug build Ausgabe("Wellavik.Studio.Host") gives
    /// &lt;root&gt;/Wellavik.Studio.Host/bin/Debug/net10.0.
    /// </summary>
    public static string Ausgabe(string teil) => Path.Combine(Wurzel, teil, "bin", Konfiguration, "net10.0");

    /// <summary>
    /// Each entry gives the extension id, the folder it loads from and its assembly file.
    /// </summary>
    public static ZuLaden CSharp => new("wellavik.csharp", Ausgabe("Wellavik.Studio.Erweiterungen.CSharp"), "Wellavik.Studio.Erweiterungen.CSharp.dll");
    public static ZuLaden Java => new("wellavik.java", Ausgabe("Wellavik.Studio.Erweiterungen.Java"), "Wellavik.Studio.Erweiterungen.Java.dll");
    public static ZuLaden TypeScript => new("wellavik.typescript", Ausgabe("Wellavik.Studio.Erweiterungen.TypeScript"), "Wellavik.Studio.Erweiterungen.TypeScript.dll");
    /// <summary>
    /// Loads this test assembly itself, which registers the test view through its StudioErweiterung
    /// attribute.
    /// </summary>
    public static ZuLaden Ansicht => new("test.ansicht", AppContext.BaseDirectory, "Wellavik.Studio.Host.Tests.dll");

    private readonly Process _host;
    private readonly string _heim;
    public RpcGegenstelle Rpc { get; }

    /// <summary>Die Antworten auf einstellung/lesen; ohne Eintrag leer.</summary>
    public ConcurrentDictionary<string, string> Einstellungen { get; } = new(StringComparer.Ordinal);

    /// <summary>Die Antworten des (nicht gestarteten) Sprachservers auf workspace/executeCommand je Befehl; sonst null.</summary>
    public ConcurrentDictionary<string, string> Sprachantworten { get; } = new(StringComparer.Ordinal);

    /// <summary>Was der Host gemeldet oder gefragt hat, in der Reihenfolge des Eingangs.</summary>
    public ConcurrentQueue<(string Methode, JsonElement Wert)> Eingang { get; } = new();

    private HostSitzung()
    {
        // Ein leerer Heimordner und Ladeordner: kein Werkzeug aus VS Code oder einem früheren Herunterladen.
        _heim = Directory.CreateTempSubdirectory("host-heim-").FullName;
        // Uses the dotnet that runs the tests when DOTNET_HOST_PATH is set and non-empty,
        // otherwise the dotnet found on the path.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } dotnet ? dotnet : "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(Ausgabe("Wellavik.Studio.Host"), "Wellavik.Studio.Host.dll"));
        // HOME and the language-server folder both point into the temporary home, so the host
        // finds no tools installed elsewhere.
        start.Environment["HOME"] = _heim;
        start.Environment["KSTUDIO_SPRACHSERVER"] = Path.Combine(_heim, "sprachserver");
        _host = Process.Start(start)!;
        // This side reads the host's output and writes to the host's input.
        Rpc = new RpcGegenstelle(_host.StandardOutput.BaseStream, _host.StandardInput.BaseStream);

        var s = StudioJson.Default;
        // A key with no entry is answered with an empty string.
        Rpc.Behandle("einstellung/lesen", s.EinstellungParameter, s.TextErgebnis, (p, _) =>
            Task.FromResult(new TextErgebnis(Einstellungen.GetValueOrDefault(p.Schluessel, ""))));
        // Messages are recorded and answered with a null text, so no choice the host offers counts
        // as taken.
        Rpc.Behandle("meldung/zeigen", s.MeldungParameter, s.TextErgebnis, (p, _) =>
        {
            Eingang.Enqueue(("meldung/zeigen", JsonSerializer.SerializeToElement(p, s.MeldungParameter)));
            return Task.FromResult(new TextErgebnis(null));
        });
        Rpc.Behandle("ide/befehl", s.BefehlParameter, s.Ergebnis, (p, _) =>
        {
            Eingang.Enqueue(("ide/befehl", JsonSerializer.SerializeToElement(p, s.BefehlParameter)));
            return Task.FromResult(Ergebnis.Gut);
        });
        // The host gets a text back instead of a started server.
        Rpc.Behandle("sprache/starten", s.SprachStartParameter, s.TextErgebnis, (_, _) =>
            Task.FromResult(new TextErgebnis("Hier wird kein Sprachserver gestartet.")));
        // Takes the command name from the request's command property; if the value is not an
        // object or has no command, the empty key is used. A stored answer is parsed and cloned so
        // the element outlives its JsonDocument; without one the result is null.
        Rpc.Behandle("sprache/fragen", s.SprachFrageParameter, s.JsonErgebnis, (p, _) =>
        {
            var befehl = p.Wert is { ValueKind: JsonValueKind.Object } w && w.TryGetProperty("command", out var c) ? c.GetString() ?? "" : "";
            return Task.FromResult(new JsonErgebnis(Sprachantworten.TryGetValue(befehl, out var antwort)
                ? JsonDocument.Parse(antwort).RootElement.Clone() : null));
        });
        // Anything without a handler is queued; Clone detaches the element from the document it
        // was read from.
        Rpc.BeiUnbekannterMeldung((methode, wert) => Eingang.Enqueue((methode, wert.Clone())));
        // Reading starts only after every handler above is registered.
        Rpc.Starte();
    }

    /// <summary>Startet den Host, lädt die Erweiterungen auf dem Arbeitsordner und aktiviert sie.</summary>
    public static async Task<HostSitzung> StarteAsync(string? arbeitsordner, IReadOnlyDictionary<string, string>? einstellungen, params ZuLaden[] erweiterungen)
    {
        var sitzung = new HostSitzung();
        // Settings are filled in before the first request, so the first einstellung/lesen already
        // sees them.
        foreach (var (schluessel, wert) in einstellungen ?? new Dictionary<string, string>()) sitzung.Einstellungen[schluessel] = wert;
        var s = StudioJson.Default;
        // Loads all extensions in one host/laden call, then activates them one at a time in the
        // given order. A failed activation fails the test with the host's error text.
        Assert.True((await sitzung.FrageAsync("host/laden", new LadenParameter(erweiterungen, arbeitsordner), s.LadenParameter, s.Ergebnis)).Ok);
        foreach (var e in erweiterungen)
        {
            var ergebnis = await sitzung.FrageAsync("host/aktivieren", new AktivierenParameter(e.Id), s.AktivierenParameter, s.Ergebnis);
            Assert.True(ergebnis.Ok, ergebnis.Fehler);
        }
        return sitzung;
    }

    /// <summary>
    /// WaitAsync gives up after Frist with a TimeoutException; the request itself is not cancelled.
    /// </summary>
    public Task<TE> FrageAsync<TP, TE>(string methode, TP wert, JsonTypeInfo<TP> parameter, JsonTypeInfo<TE> ergebnis) =>
        Rpc.FrageAsync(methode, wert, parameter, ergebnis).WaitAsync(Frist);

    /// <summary>Wartet, bis der Host <paramref name="methode"/> gemeldet oder gefragt hat (und es <paramref name="passt"/>).</summary>
    public async Task<JsonElement> WarteAufAsync(string methode, Func<JsonElement, bool>? passt = null)
    {
        // Polls every 20 ms and scans the whole queue from the start each time. An entry that
        // arrived earlier, even one an earlier wait already returned, is found again.
        var ende = DateTime.UtcNow + Frist;
        while (DateTime.UtcNow < ende)
        {
            foreach (var (m, wert) in Eingang)
                if (m == methode && (passt == null || passt(wert))) return wert;
            await Task.Delay(20);
        }
        // The exception lists everything that was received, to show what came instead.
        throw new TimeoutException($"Der Host hat {methode} nicht geschickt; gekommen ist: "
            + string.Join(Environment.NewLine, Eingang.Select(e => e.Methode + " " + e.Wert.GetRawText())));
    }

    public async ValueTask DisposeAsync()
    {
        // The host's input is closed first; an IOException from a pipe that is already gone is
        // ignored.
        try { _host.StandardInput.Close(); } catch (IOException) { }
        // WaitForExit blocks, so it runs on the thread pool. After 10 seconds the host and its
        // child processes are killed.
        if (!await Task.Run(() => _host.WaitForExit(10_000))) _host.Kill(true);
        Rpc.Dispose();
        _host.Dispose();
        // The temporary home is removed last; a folder still in use is left behind.
        try { Directory.Delete(_heim, true); } catch (IOException) { }
    }

    private static string SucheWurzel()
    {
        // Walks up from the test output folder toward the root of the file system.
        for (var ordner = new DirectoryInfo(AppContext.BaseDirectory); ordner != null; ordner = ordner.Parent)
            if (Directory.Exists(Path.Combine(ordner.FullName, "Wellavik.Studio.Host"))) return ordner.FullName;
        throw new DirectoryNotFoundException("Wellavik.Studio.Host liegt nicht über " + AppContext.BaseDirectory);
    }
}

/// <summary>Ein Arbeitsordner, den ein Test anlegt und wieder löscht.</summary>
internal sealed class Arbeitsordner : IDisposable
{
    /// <summary>
    /// Each instance gets its own new temporary folder.
    /// </summary>
    public string Pfad { get; } = Directory.CreateTempSubdirectory("host-ab-").FullName;

    /// <summary>
    /// Creates any missing parent folders, writes the text and returns the full path for use in
    /// settings or assertions.
    /// </summary>
    public string Datei(string relativ, string inhalt)
    {
        var datei = Path.Combine(Pfad, relativ);
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        File.WriteAllText(datei, inhalt);
        return datei;
    }

    /// <summary>Eine Projektmappe Demo.slnx mit App (Programm, verweist auf Lib) und Lib (mit einem Paket) unter src.</summary>
    public static Arbeitsordner MitDotnet()
    {
        var a = new Arbeitsordner();
        // The solution puts both projects into one solution folder, /src/.
        a.Datei("Demo.slnx", """
            <Solution>
              <Folder Name="/src/">
                <Project Path="src/App/App.csproj" />
                <Project Path="src/Lib/Lib.csproj" />
              </Folder>
            </Solution>
            """);
        // OutputType Exe makes App a runnable program, and the project reference makes it depend
        // on Lib.
        a.Datei("src/App/App.csproj", """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup>
              <ItemGroup><ProjectReference Include="../Lib/Lib.csproj" /></ItemGroup>
            </Project>
            """);
        a.Datei("src/App/Program.cs", "System.Console.WriteLine(1);");
        // The launch settings contain a comment and a trailing comma. The tests expect only the
        // profile with commandName Project to become a start profile.
        a.Datei("src/App/Properties/launchSettings.json", """
            {
              // von Hand
              "profiles": {
                "Mit Argumenten": { "commandName": "Project", "commandLineArgs": "eins \"zwei drei\"", "environmentVariables": { "MODUS": "test" } },
                "IIS": { "commandName": "IISExpress" },
              }
            }
            """);
        // Lib carries one package reference, which the tree lists under Lib.
        a.Datei("src/Lib/Lib.csproj", """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
              <ItemGroup><PackageReference Include="Newtonsoft.Json" Version="13.0.3" /></ItemGroup>
            </Project>
            """);
        return a;
    }

    public void Dispose()
    {
        // A folder with files still in use is left behind instead of failing the test.
        try { Directory.Delete(Pfad, true); } catch (IOException) { }
    }
}
