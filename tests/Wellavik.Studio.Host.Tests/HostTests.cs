/*
 * End-to-end tests of the Studio host, using the same JSON-RPC methods the IDE uses. Each test
 * builds a workspace folder and starts a host with one or more real extensions through
 * HostSitzung. They cover loading and activation, the C# solution tree, tasks and start profiles
 * for .NET, Maven, Gradle and npm, and debug adapter lookup. Further tests cover commands that
 * turn into IDE commands, workspace changes, error replies for unknown names and the life cycle of
 * a KXAML view. Tool paths point at empty files given through settings, and language-server
 * answers come from Sprachantworten.
 */
using System.Text.Json;
using AlnoTo.JsonRpc;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Host.Tests;

public class HostTests
{
    static readonly StudioJson S = StudioJson.Default;
    /// <summary>
    /// The separator inside tree node ids: a one-letter kind, this character, then a file or folder
    /// path, as in "p" + T + path.
    /// </summary>
    const char T = '\u001F';

    /// <summary>
    /// Asks for the children of a node in the csharp.projektmappe view; a null node asks for the
    /// top level.
    /// </summary>
    static Task<KinderErgebnis> Kinder(HostSitzung h, string? knoten) =>
        h.FrageAsync("baum/kinder", new KinderParameter("csharp.projektmappe", knoten), S.KinderParameter, S.KinderErgebnis);

    /// <summary>
    /// A launch configuration of the given type whose only setting is name = x, used to check that
    /// the configuration is passed through.
    /// </summary>
    static DebugKonfiguration Konfiguration(string typ) =>
        DebugKonfiguration.Aus(typ, "launch", new Dictionary<string, object?> { ["name"] = "x" });

    [Theory]
    [InlineData("wellavik.csharp")]
    [InlineData("wellavik.java")]
    [InlineData("wellavik.typescript")]
    public async Task Laedt_und_aktiviert_jede_Erweiterung(string id)
    {
        using var ab = new Arbeitsordner();
        // Picks the one extension whose id matches the theory's argument.
        var zuLaden = new[] { HostSitzung.CSharp, HostSitzung.Java, HostSitzung.TypeScript }.Single(e => e.Id == id);
        // Only that extension is loaded, so the aufgaben/geaendert waited for below can only come
        // from it.
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, null, zuLaden);

        // Jede meldet beim Aktivieren ihre Aufgaben an.
        await h.WarteAufAsync("aufgaben/geaendert", w => w.GetProperty("id").GetString() == id);
        // Ein zweites Aktivieren ist gut und lädt nichts neu.
        Assert.True((await h.FrageAsync("host/aktivieren", new AktivierenParameter(id), S.AktivierenParameter, S.Ergebnis)).Ok);
    }

    [Fact]
    public async Task CSharp_Baum_zeigt_Mappe_Projekte_Abhaengigkeiten_und_Ordner()
    {
        using var ab = Arbeitsordner.MitDotnet();
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, null, HostSitzung.CSharp);
        var mappe = Path.Combine(ab.Pfad, "Demo.slnx");
        var app = Path.Combine(ab.Pfad, "src", "App", "App.csproj");
        var lib = Path.Combine(ab.Pfad, "src", "Lib", "Lib.csproj");

        // The solution is the single top-level node, and its text counts the two projects.
        var wurzel = Assert.Single((await Kinder(h, null)).Kinder);
        Assert.Equal("Projektmappe „Demo“ (2 Projekte)", wurzel.Text);
        // Under the solution sits only the solution folder src, with loesungsordner as its context
        // value.
        var ordner = Assert.Single((await Kinder(h, wurzel.Id)).Kinder);
        Assert.Equal(("src", "loesungsordner"), (ordner.Text, ordner.Kontextwerte));
        var projekte = (await Kinder(h, ordner.Id)).Kinder;
        // The context values separate App, whose OutputType is Exe, from the library Lib.
        Assert.Equal(["App:programm", "Lib:projekt"], projekte.Select(p => p.Text + ":" + p.Kontextwerte));

        // In App's children the dependency and Properties nodes come first, then the files by
        // name.
        var appKinder = (await Kinder(h, "p" + T + app)).Kinder;
        Assert.Equal(["Abhängigkeiten", "Properties", "App.csproj", "Program.cs"], appKinder.Select(k => k.Text));
        // File nodes carry the command that opens them in the editor.
        Assert.Equal("studio.dateiOeffnen", appKinder[3].Befehl);
        // App's dependencies list the referenced project Lib.
        Assert.Equal("Lib", Assert.Single((await Kinder(h, appKinder[0].Id)).Kinder).Text);
        // The node id of kind a for Lib lists its package with name and version.
        Assert.Equal("Newtonsoft.Json 13.0.3", Assert.Single((await Kinder(h, "a" + T + lib)).Kinder).Text);
        // The Properties folder shows the launch settings file.
        Assert.Equal("launchSettings.json", Assert.Single((await Kinder(h, appKinder[1].Id)).Kinder).Text);
        // Ein Ordner außerhalb des Arbeitsordners wird nicht gelesen.
        Assert.Empty((await Kinder(h, "d" + T + Path.GetTempPath())).Kinder);
    }

    [Fact]
    public async Task CSharp_Aufgaben_und_Startprofile()
    {
        using var ab = Arbeitsordner.MitDotnet();
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, null, HostSitzung.CSharp);
        var app = Path.Combine(ab.Pfad, "src", "App", "App.csproj");

        // Only the tasks of the C# extension are requested.
        var aufgaben = (await h.FrageAsync("aufgaben/liste", new ListeParameter("wellavik.csharp"), S.ListeParameter, S.AufgabenErgebnis)).Aufgaben;
        Assert.All(aufgaben, a => Assert.Equal("wellavik.csharp", a.Erweiterung));
        // The solution tasks (build, rebuild, clean, test) come first, then one build task per
        // project.
        Assert.Equal(["Demo erstellen", "Demo neu erstellen", "Demo bereinigen", "Demo testen", "App erstellen", "Lib erstellen"],
            aufgaben.Select(a => a.Aufgabe.Titel));
        var erstellen = aufgaben[0].Aufgabe;
        // The solution build is the default task.
        Assert.True(erstellen.Vorgabe);
        // dotnet build runs on the full solution path with terse console logging.
        Assert.Equal(["build", Path.Combine(ab.Pfad, "Demo.slnx"), "-nologo", "-clp:NoSummary;ForceNoAlign"], erstellen.Argumente);
        // Build output is read with the $msbuild problem matcher.
        Assert.Equal("$msbuild", Assert.Single(erstellen.Fehlermuster).Name);

        // A null filter asks for the profiles of all loaded extensions.
        var profile = (await h.FrageAsync("startprofile/liste", new ListeParameter(null), S.ListeParameter, S.StartprofilErgebnis)).Profile;
        // App gets a plain profile plus one for its Project launch profile. The IISExpress profile
        // and the library Lib get none.
        Assert.Equal(["App", "App: Mit Argumenten"], profile.Select(p => p.Profil.Titel));
        var mitArgumenten = profile[1].Profil;
        // dotnet run uses the existing build and ignores launch settings itself. The profile's
        // command line follows after --, with "zwei drei" kept as one argument because it was
        // quoted.
        Assert.Equal(["run", "--project", app, "--no-build", "--no-launch-profile", "--", "eins", "zwei drei"], mitArgumenten.Argumente);
        Assert.Equal("test", mitArgumenten.Umgebung!["MODUS"]);
        // Starting this profile first runs the App build task.
        Assert.Equal(aufgaben.Single(a => a.Aufgabe.Titel == "App erstellen").Aufgabe.Id, mitArgumenten.VorherAufgabe);
        // Debugging uses the coreclr type and passes the project path.
        Assert.Equal("coreclr", mitArgumenten.Debuggen!.Typ);
        Assert.Equal(app, mitArgumenten.Debuggen.Argumente.GetProperty("projekt").GetString());
    }

    /// <summary>
    /// There are three Java builds. A pom with exec-maven-plugin starts through exec:java, and one
    /// that has the mainClass only in the shade plugin starts java on target/classes. A Gradle
    /// build with the application plugin uses run, and its title puts the folder name in place of
    /// {0}.
    /// </summary>
    [Theory]
    [InlineData("pom.xml", """
        <project><artifactId>demo</artifactId><build><plugins><plugin>
          <artifactId>exec-maven-plugin</artifactId><configuration><mainClass>de.beispiel.Haupt</mainClass></configuration>
        </plugin></plugins></build></project>
        """, "demo erstellen (Maven)", "-q -B compile", "-B -q exec:java")]
    [InlineData("pom.xml", """
        <project><artifactId>demo</artifactId><build><plugins><plugin>
          <artifactId>maven-shade-plugin</artifactId><configuration><transformers><transformer><mainClass>de.beispiel.Haupt</mainClass></transformer></transformers></configuration>
        </plugin></plugins></build></project>
        """, "demo erstellen (Maven)", "-q -B compile", "-cp target/classes de.beispiel.Haupt")]
    [InlineData("build.gradle", """
        plugins { id 'application' }
        application { mainClass = 'de.beispiel.Haupt' }
        """, "{0} erstellen (Gradle)", "build --console=plain", "run --console=plain")]
    public async Task Java_Bauwerkzeug_Aufgaben_und_Startprofile(string datei, string inhalt, string titel, string erstellen, string start)
    {
        using var ab = new Arbeitsordner();
        ab.Datei(datei, inhalt);
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, null, HostSitzung.Java);

        var aufgaben = (await h.FrageAsync("aufgaben/liste", new ListeParameter(null), S.ListeParameter, S.AufgabenErgebnis)).Aufgaben;
        // In each case the four task groups come in this order.
        Assert.Equal(["erstellen", "neuErstellen", "bereinigen", "testen"], aufgaben.Select(a => a.Aufgabe.Gruppe));
        Assert.Equal(string.Format(titel, Path.GetFileName(ab.Pfad)), aufgaben[0].Aufgabe.Titel);
        Assert.Equal(erstellen, string.Join(' ', aufgaben[0].Aufgabe.Argumente));
        // The tasks run in the folder that holds the build file.
        Assert.Equal(ab.Pfad, aufgaben[0].Aufgabe.Arbeitsordner);

        var profil = Assert.Single((await h.FrageAsync("startprofile/liste", new ListeParameter("wellavik.java"), S.ListeParameter, S.StartprofilErgebnis)).Profile).Profil;
        Assert.Equal(start, string.Join(' ', profil.Argumente));
        // The main class from the build file is passed on to the debugger.
        Assert.Equal("de.beispiel.Haupt", profil.Debuggen!.Argumente.GetProperty("mainClass").GetString());
    }

    [Fact]
    public async Task Npm_Skripte_als_Aufgaben_und_Startprofile()
    {
        using var ab = new Arbeitsordner();
        // There are two packages: web at the root with three scripts, and server in a subfolder
        // with a main entry and a start script.
        ab.Datei("package.json", """{ "name": "web", "scripts": { "build": "tsc -p .", "test": "node --test", "lint": "eslint ." } }""");
        ab.Datei("server/package.json", """{ "name": "server", "main": "dist/main.js", "scripts": { "build": "tsc", "start": "node dist/main.js" } }""");
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, null, HostSitzung.TypeScript);

        var aufgaben = (await h.FrageAsync("aufgaben/liste", new ListeParameter(null), S.ListeParameter, S.AufgabenErgebnis)).Aufgaben.Select(a => a.Aufgabe).ToList();
        // Every script becomes a task named after its package, with the root package first.
        Assert.Equal(["web: npm run build", "web: npm run test", "web: npm run lint", "server: npm run build", "server: npm run start"], aufgaben.Select(a => a.Titel));
        // Only the root package's build and test scripts are defaults; lint and all server scripts
        // are not.
        Assert.Equal([true, true, false, false, false], aufgaben.Select(a => a.Vorgabe));
        // The build task reads its output with the $tsc problem matcher.
        Assert.Equal("$tsc", Assert.Single(aufgaben[0].Fehlermuster).Name);
        // The server tasks run in the server folder.
        Assert.Equal(Path.Combine(ab.Pfad, "server"), aufgaben[3].Arbeitsordner);

        // Only the start script becomes a start profile; it runs as npm start and is debugged as
        // pwa-node.
        var profil = Assert.Single((await h.FrageAsync("startprofile/liste", new ListeParameter(null), S.ListeParameter, S.StartprofilErgebnis)).Profile).Profil;
        Assert.Equal("server: npm start", profil.Titel);
        Assert.Equal(["start"], profil.Argumente);
        Assert.Equal("pwa-node", profil.Debuggen!.Typ);
    }

    [Fact]
    public async Task Npm_Skripte_aus_package_json_mit_Bytereihenfolgemarke()
    {
        using var ab = new Arbeitsordner();
        // A leading byte order mark must not stop package.json from being read.
        ab.Datei("package.json", "\uFEFF" + """{ "name": "web", "scripts": { "build": "tsc" } }""");
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, null, HostSitzung.TypeScript);

        var aufgaben = (await h.FrageAsync("aufgaben/liste", new ListeParameter(null), S.ListeParameter, S.AufgabenErgebnis)).Aufgaben;
        Assert.Equal("web: npm run build", Assert.Single(aufgaben).Aufgabe.Titel);
    }

    [Fact]
    public async Task Debug_Adapter_je_Erweiterung()
    {
        using var ab = new Arbeitsordner();
        // Creates empty tool files and hands their paths to the host through settings.
        var netcoredbg = ab.Datei("werkzeug/netcoredbg", "");
        var node = ab.Datei("werkzeug/node", "");
        var server = ab.Datei("werkzeug/js-debug/src/dapDebugServer.js", "");
        var einstellungen = new Dictionary<string, string>
        {
            ["csharp.debugger.pfad"] = netcoredbg,
            ["typescript.node"] = node,
            ["typescript.debugger.pfad"] = Path.Combine(ab.Pfad, "werkzeug", "js-debug"),
        };
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, einstellungen, HostSitzung.CSharp, HostSitzung.Java, HostSitzung.TypeScript);
        // A local helper that sends debug/adapter requests with a minimal configuration of the
        // same type.
        Task<DebugAdapterErgebnis> Adapter(string erweiterung, string typ) => h.FrageAsync("debug/adapter",
            new DebugAdapterParameter(erweiterung, typ, Konfiguration(typ)), S.DebugAdapterParameter, S.DebugAdapterErgebnis);

        var coreclr = (await Adapter("wellavik.csharp", "coreclr")).Start!;
        // netcoredbg is started with the single argument --interpreter=vscode, and the launch
        // configuration comes through unchanged.
        Assert.Equal((netcoredbg, "--interpreter=vscode"), (coreclr.Programm, Assert.Single(coreclr.Argumente!)));
        Assert.Equal("x", coreclr.Konfiguration!.Argumente.GetProperty("name").GetString());

        var pwaNode = (await Adapter("wellavik.typescript", "pwa-node")).Start!;
        Assert.Equal(node, pwaNode.Programm);
        // node runs the debug server script with the port the host chose and the loopback address;
        // the test reads that port back from the result.
        Assert.Equal([server, pwaNode.Port!.Value.ToString(), "127.0.0.1"], pwaNode.Argumente!);

        // Java meldet seinen Adapter erst mit einem Sprachserver an; hier gibt es keinen.
        var java = await Adapter("wellavik.java", "java");
        // Without a language server the Java extension has registered no adapter, so the answer
        // carries an error and no start.
        Assert.Null(java.Start);
        Assert.Equal("Die Erweiterung „wellavik.java“ hat keinen Adapter für „java“ angemeldet.", java.Fehler);
        // Ein Adapter gehört der Erweiterung, die ihn angemeldet hat.
        Assert.Contains("keinen Adapter für „coreclr“", (await Adapter("wellavik.typescript", "coreclr")).Fehler);
    }

    [Fact]
    public async Task Java_Debug_Adapter_ueber_den_Sprachserver()
    {
        using var ab = new Arbeitsordner();
        // An empty java binary and a release file declaring 21.0.2 make up the JDK folder. Next to
        // them are an equinox launcher jar and the debug plugin jar.
        ab.Datei("jdk/bin/java", "");
        ab.Datei("jdk/release", "JAVA_VERSION=\"21.0.2\"");
        ab.Datei("jdtls/plugins/org.eclipse.equinox.launcher_1.7.0.jar", "");
        var plugin = ab.Datei("debug/com.microsoft.java.debug.plugin-0.53.0.jar", "");
        var einstellungen = new Dictionary<string, string>
        {
            ["java.laufzeit"] = Path.Combine(ab.Pfad, "jdk"),
            ["java.sprachserver.pfad"] = Path.Combine(ab.Pfad, "jdtls"),
            ["java.debugger.pfad"] = Path.Combine(ab.Pfad, "debug"),
        };
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, einstellungen, HostSitzung.Java);
        // The classpath command answers with two arrays, and the test expects the second one to
        // become classPaths; startDebugSession answers with the port.
        h.Sprachantworten["vscode.java.resolveClasspath"] = """[["/m"],["/k1","/k2"]]""";
        h.Sprachantworten["vscode.java.startDebugSession"] = "5005";

        var anfrage = new DebugAdapterParameter("wellavik.java", "java",
            DebugKonfiguration.Aus("java", "launch", new Dictionary<string, object?> { ["mainClass"] = "de.x.Haupt", ["projectName"] = "demo" }));
        var ergebnis = await h.FrageAsync("debug/adapter", anfrage, S.DebugAdapterParameter, S.DebugAdapterErgebnis);
        Assert.Null(ergebnis.Fehler);
        // The port from startDebugSession becomes the adapter's port.
        Assert.Equal(5005, ergebnis.Start!.Port);
        var argumente = ergebnis.Start.Konfiguration!.Argumente;
        Assert.Equal(["/k1", "/k2"], argumente.GetProperty("classPaths").EnumerateArray().Select(e => e.GetString()));
        // The launch configuration's mainClass is kept.
        Assert.Equal("de.x.Haupt", argumente.GetProperty("mainClass").GetString());

        // Ohne Debug-Sitzung des Sprachservers gibt es keinen Adapter.
        h.Sprachantworten.TryRemove("vscode.java.startDebugSession", out _);
        // With that answer removed, the host's question gets null, and the adapter request fails
        // with the exception's type and message.
        var ohne = await h.FrageAsync("debug/adapter", anfrage, S.DebugAdapterParameter, S.DebugAdapterErgebnis);
        Assert.Equal("InvalidOperationException: jdtls hat keine Debug-Sitzung gestartet.", ohne.Fehler);
    }

    [Fact]
    public async Task Debug_Adapter_ohne_Werkzeug_meldet_den_Grund()
    {
        using var ab = new Arbeitsordner();
        // Only node is configured; netcoredbg and js-debug are absent.
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, new Dictionary<string, string> { ["typescript.node"] = ab.Datei("node", "") },
            HostSitzung.CSharp, HostSitzung.TypeScript);

        // netcoredbg fehlt, das Herunterladen wird nicht bestätigt (die Meldung bekommt keine Antwort).
        var coreclr = await h.FrageAsync("debug/adapter", new DebugAdapterParameter("wellavik.csharp", "coreclr", Konfiguration("coreclr")), S.DebugAdapterParameter, S.DebugAdapterErgebnis);
        // The coreclr request fails with a plain text. The host also shows a message naming
        // netcoredbg, which is answered with null and so is not confirmed.
        Assert.Equal("Kein Debug-Adapter für „coreclr“ gefunden.", coreclr.Fehler);
        await h.WarteAufAsync("meldung/zeigen", w => w.GetProperty("text").GetString()!.Contains("netcoredbg"));

        var pwaNode = await h.FrageAsync("debug/adapter", new DebugAdapterParameter("wellavik.typescript", "pwa-node", Konfiguration("pwa-node")), S.DebugAdapterParameter, S.DebugAdapterErgebnis);
        Assert.Null(pwaNode.Start);
        // For pwa-node the missing debugger is reported as an exception type and message.
        Assert.StartsWith("InvalidOperationException: Der Node-Debugger fehlt", pwaNode.Fehler);
    }

    [Fact]
    public async Task CSharp_Befehle_ueber_befehl_ausfuehren()
    {
        using var ab = Arbeitsordner.MitDotnet();
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, null, HostSitzung.CSharp);
        var app = Path.Combine(ab.Pfad, "src", "App", "App.csproj");
        // Runs a command by name, with node ids as arguments.
        Task<Ergebnis> Befehl(string befehl, params string[] argumente) =>
            h.FrageAsync("befehl/ausfuehren", new BefehlParameter(befehl, argumente), S.BefehlParameter, S.Ergebnis);
        // Formats each recorded ide/befehl as the command followed by its arguments, so it can be
        // compared as plain text.
        IEnumerable<string> IdeBefehle() => h.Eingang.Where(e => e.Methode == "ide/befehl")
            .Select(e => e.Wert.GetProperty("befehl").GetString() + " " + string.Join(" ", e.Wert.GetProperty("argumente").EnumerateArray().Select(a => a.GetString())));

        var aufgaben = (await h.FrageAsync("aufgaben/liste", new ListeParameter(null), S.ListeParameter, S.AufgabenErgebnis)).Aufgaben;
        var profile = (await h.FrageAsync("startprofile/liste", new ListeParameter(null), S.ListeParameter, S.StartprofilErgebnis)).Profile;

        // Each of the first three commands is expected to produce one IDE command: run the App
        // build task, choose the App start profile, and show the src folder.
        Assert.True((await Befehl("csharp.erstellen", "p" + T + app)).Ok);
        Assert.True((await Befehl("csharp.startprojekt", "p" + T + app)).Ok);
        Assert.True((await Befehl("csharp.imSystemZeigen", "d" + T + Path.Combine(ab.Pfad, "src"))).Ok);
        // Ein Knoten außerhalb des Arbeitsordners und einer ohne Pfad tun nichts.
        Assert.True((await Befehl("csharp.erstellen", "p" + T + "/anderswo/X.csproj")).Ok);
        // The path outside the workspace and the node of kind a both still answer Ok but add no
        // IDE command, so exactly three are recorded.
        Assert.True((await Befehl("csharp.erstellen", "a" + T + app)).Ok);
        Assert.Equal([
            "aufgaben.ausfuehren wellavik.csharp " + aufgaben.Single(a => a.Aufgabe.Titel == "App erstellen").Aufgabe.Id,
            "starten.profilWaehlen wellavik.csharp " + profile[0].Profil.Id,
            "dateien.imSystemZeigen " + Path.Combine(ab.Pfad, "src"),
        ], IdeBefehle());

        // Aktualisieren liest den Ordner neu und meldet Baum und Aufgaben.
        File.Delete(Path.Combine(ab.Pfad, "Demo.slnx"));
        // Counts the tree notifications before the refresh, so that only new ones are checked.
        int vorher = h.Eingang.Count(e => e.Methode == "baum/geaendert");
        Assert.True((await Befehl("csharp.aktualisieren")).Ok);
        Assert.True(h.Eingang.Count(e => e.Methode == "baum/geaendert") > vorher);
        // Without the .slnx file the top level lists the projects directly.
        Assert.Equal(["App", "Lib"], (await Kinder(h, null)).Kinder.Select(k => k.Text));
    }

    [Fact]
    public async Task Arbeitsbereich_geaendert_zeigt_den_neuen_Ordner()
    {
        using var leer = new Arbeitsordner();
        using var ab = Arbeitsordner.MitDotnet();
        await using var h = await HostSitzung.StarteAsync(leer.Pfad, null, HostSitzung.CSharp);
        // The empty folder has no tree.
        Assert.Empty((await Kinder(h, null)).Kinder);

        // arbeitsbereich/geaendert is a notification with no reply to wait for, so the loop polls
        // the tree for up to 30 seconds.
        h.Rpc.Melde("arbeitsbereich/geaendert", new ArbeitsbereichParameter(ab.Pfad), S.ArbeitsbereichParameter);
        var ende = DateTime.UtcNow.AddSeconds(30);
        while ((await Kinder(h, null)).Kinder.Count == 0 && DateTime.UtcNow < ende) await Task.Delay(50);
        Assert.Equal("Projektmappe „Demo“ (2 Projekte)", Assert.Single((await Kinder(h, null)).Kinder).Text);
    }

    /// <summary>
    /// Each unknown name gets its own reply. host/aktivieren answers with Ok false, other methods
    /// fail with a JSON-RPC error: -32602 for a name the host does not know, MethodNotFound for an
    /// unknown method.
    /// </summary>
    [Theory]
    [InlineData("host/aktivieren", null, "Die Erweiterung „unbekannt“ ist dem Host unbekannt.")]
    [InlineData("befehl/ausfuehren", -32602, "Der Befehl „unbekannt“ ist im Host nicht angemeldet.")]
    [InlineData("baum/kinder", -32602, "Die Ansicht „unbekannt“ hat keinen Anbieter.")]
    [InlineData("ansicht/inhalt", -32602, "Die Ansicht „unbekannt“ ist im Host nicht angemeldet.")]
    [InlineData("gibt/es/nicht", JsonRpcFehler.MethodNotFound, "Unbekannte Methode „gibt/es/nicht“.")]
    public async Task Unbekanntes_wird_mit_seinem_Fehler_beantwortet(string methode, int? code, string fehler)
    {
        using var ab = new Arbeitsordner();
        await using var h = await HostSitzung.StarteAsync(ab.Pfad, null, HostSitzung.CSharp);
        if (code is null)
        {
            var ergebnis = await h.FrageAsync(methode, new AktivierenParameter("unbekannt"), S.AktivierenParameter, S.Ergebnis);
            Assert.Equal((false, fehler), (ergebnis.Ok, ergebnis.Fehler));
            return;
        }
        // One parameter object carries befehl, ansicht and instanz, so the same object can be sent
        // to every method in the theory.
        var parameter = JsonSerializer.SerializeToElement(new Dictionary<string, string>
            { ["befehl"] = "unbekannt", ["ansicht"] = "unbekannt", ["instanz"] = "1" }, TestJson.Default.DictionaryStringString);
        // The error code and message come back on the thrown JsonRpcFehler.
        var ausnahme = await Assert.ThrowsAsync<JsonRpcFehler>(() => h.FrageAsync(methode, parameter, TestJson.Default.JsonElement, TestJson.Default.JsonElement));
        Assert.Equal((code.Value, fehler), (ausnahme.Code, ausnahme.Message));
    }

    [Fact]
    public async Task Kxaml_Ansicht_oeffnen_eingeben_ereignis_schliessen()
    {
        // There is no workspace folder; only the test extension that registers test.zaehler is
        // loaded.
        await using var h = await HostSitzung.StarteAsync(null, null, HostSitzung.Ansicht);
        // Matches an ansicht/daten notification for instance i1 with the given path and raw JSON
        // value.
        bool Daten(JsonElement w, string pfad, string wert) =>
            w.GetProperty("instanz").GetString() == "i1" && w.GetProperty("pfad").GetString() == pfad && w.GetProperty("wert").GetRawText() == wert;

        // Opening the view calls Fuelle with the argument, so "41" sets Zahl to 41.
        var inhalt = await h.FrageAsync("ansicht/inhalt", new InhaltParameter("test.zaehler", "i1", "41"), S.InhaltParameter, S.InhaltErgebnis);
        Assert.Contains("Click=\"Erhoehe\"", inhalt.Kxaml);
        Assert.Equal("""{"Zahl":41}""", inhalt.Daten.GetRawText());

        // The Click handler name in the KXAML leads to BeiEreignis, which adds one: 41 becomes 42.
        h.Rpc.Melde("ansicht/ereignis", new EreignisParameter("i1", "Erhoehe", "Plus"), S.EreignisParameter);
        await h.WarteAufAsync("ansicht/daten", w => Daten(w, "Zahl", "42"));

        // Eine Eingabe landet in den Daten; ein Pfad, der keiner ist, wird verworfen und erreicht den Anbieter nicht.
        h.Rpc.Melde("ansicht/eingabe", new DatenParameter("i1", "a//b", JsonSerializer.SerializeToElement("x", TestJson.Default.String)), S.DatenParameter);
        h.Rpc.Melde("ansicht/eingabe", new DatenParameter("i1", "Auswahl/Name", JsonSerializer.SerializeToElement("Anna", TestJson.Default.String)), S.DatenParameter);
        await h.WarteAufAsync("ansicht/daten", w => Daten(w, "Echo", "\"Anna\""));
        Assert.DoesNotContain(h.Eingang, e => e.Methode == "ansicht/daten" && Daten(e.Wert, "Echo", "\"x\""));

        // Ein zweites ansicht/inhalt derselben Instanz liefert ihren Stand.
        var wieder = await h.FrageAsync("ansicht/inhalt", new InhaltParameter("test.zaehler", "i1", "0"), S.InhaltParameter, S.InhaltErgebnis);
        // A second open of i1 returns the state it already has; the argument 0 is not applied.
        Assert.Equal("""{"Zahl":42,"Auswahl":{"Name":"Anna"},"Echo":"Anna"}""", wieder.Daten.GetRawText());

        // Closing calls BeimSchliessen, which writes geschlossen and the extension id to the
        // output.
        h.Rpc.Melde("ansicht/geschlossen", new InstanzParameter("i1"), S.InstanzParameter);
        await h.WarteAufAsync("ausgabe/schreiben", w => w.GetProperty("text").GetString()!.StartsWith("geschlossen test.ansicht"));
        // Nach dem Schließen ist die Instanz weg: ein Ereignis ändert nichts mehr, ein neues Öffnen beginnt neu.
        h.Rpc.Melde("ansicht/ereignis", new EreignisParameter("i1", "Erhoehe", "Plus"), S.EreignisParameter);
        // The event sent after closing finds no instance to change, and the new open starts again
        // from 7.
        var neu = await h.FrageAsync("ansicht/inhalt", new InhaltParameter("test.zaehler", "i1", "7"), S.InhaltParameter, S.InhaltErgebnis);
        Assert.Equal("""{"Zahl":7}""", neu.Daten.GetRawText());
    }
}

[System.Text.Json.Serialization.JsonSerializable(typeof(JsonElement))]
[System.Text.Json.Serialization.JsonSerializable(typeof(string))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class TestJson : System.Text.Json.Serialization.JsonSerializerContext;
