/*
 * Activates Java support by picking a Java runtime of version 21 or newer, registering Maven and
 * Gradle build tasks and launch profiles, finding or downloading jdtls, preparing its
 * configuration and data folders, and starting it. Build tasks are registered before the runtime
 * check, so they exist even when no suitable runtime is found and the server is skipped. The debug
 * plugin is located before the server starts because it travels in the start options as a bundle.
 * The debug adapter sends its commands to that server through workspace/executeCommand. Copy and
 * data folders are named by short path hashes, so each install and workspace gets its own.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterungen.Java;

/// <summary>Java: der Sprachserver Eclipse JDT LS (mit seiner Laufzeit), plus Bauen und Starten.</summary>
/// <remarks>Der Server läuft in der JVM, braucht also eine Java-Laufzeit (ab 21; etwa die von VS Code).</remarks>
public sealed class JavaErweiterung : IErweiterung
{
    /// <summary>
    /// Serves as the language id, as the debug adapter type, and as the bare program name used when
    /// no java executable is found on the path.
    /// </summary>
    private const string Sprache = "java";

    /// <summary>Die Bauaufgaben und Startprofile der Java-Projekte; null vor der Aktivierung.</summary>
    internal AufgabenQuelle<IReadOnlyList<JavaProjekt>>? Bau { get; private set; }

    /// <summary>Die Fassung von jdtls, die heruntergeladen wird.</summary>
    internal const string JdtlsFassung = "1.63.0";
    /// <summary>
    /// The archive name carries the version plus a build stamp, and Pruefsumme belongs to that one
    /// file, so changing JdtlsFassung means changing both.
    /// </summary>
    private const string Archivname = $"jdt-language-server-{JdtlsFassung}-202610191322.tar.gz";
    private const string Pruefsumme = "b1f2abe0b3cccb462cf64fb4a5587c7d09df60cf8be7748b152cbd89d018bdc4";

    /// <inheritdoc />
    public async Task AktiviereAsync(ErweiterungsKontext kontext)
    {
        ArgumentNullException.ThrowIfNull(kontext);

        var heim = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var java = WaehleJava(JavaKandidaten(await kontext.LiesEinstellungAsync("java.laufzeit").ConfigureAwait(false), heim));
        // JAVA_HOME is derived only when the environment does not already set it, by going two
        // levels up from the chosen executable: /usr/lib/jvm/jdk-21/bin/java gives
        // /usr/lib/jvm/jdk-21.
        var javaHeim = Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } || java is null
            ? null
            : Path.GetDirectoryName(Path.GetDirectoryName(java)!);
        var mvn = Beschaffung.SucheImPfad("mvn") ?? "mvn";
        var gradle = Beschaffung.SucheImPfad("gradle") ?? "gradle";
        // Launch profiles fall back to java on the path, or to the bare name, so they can still be
        // offered without a runtime of version 21.
        var javaProgramm = java ?? Beschaffung.SucheImPfad(Sprache) ?? Sprache;
        Bau = new AufgabenQuelle<IReadOnlyList<JavaProjekt>>(
            kontext, "Java", new[] { "pom.xml", "build.gradle", "build.gradle.kts" }, Bauwerkzeuge.Finde,
            p => Bauwerkzeuge.Aufgaben(p, mvn, gradle, javaHeim),
            p => Bauwerkzeuge.Startprofile(p, mvn, gradle, javaProgramm, javaHeim),
            p => p.SelectMany(x => x.Fehler));
        if (java == null)
        {
            kontext.ZeigeMeldungAsync(MeldungsArt.Warnung,
                "Für Java fehlt eine Java-Laufzeit ab Fassung 21 (etwa von https://adoptium.net); den Ordner in java.laufzeit setzen.");
            return;
        }

        // The download folder is versioned, so a new JdtlsFassung gets a fresh folder. The search
        // chain runs again after a successful download to pick up the extracted server.
        var lade = Beschaffung.LadeOrdner("jdtls", JdtlsFassung);
        var vsCode = Path.Combine(heim, ".vscode", "extensions", "redhat.java-*");
        var einstellung = await kontext.LiesEinstellungAsync("java.sprachserver.pfad").ConfigureAwait(false);
        var jdtls = SucheJdtls(einstellung, vsCode, lade);
        if (jdtls == null)
        {
            // When the user declines, activation ends without a language server. A failed download
            // is written to the Java output and also ends it.
            if (!await Beschaffung.FrageHerunterladenAsync(kontext, "Der Java-Sprachserver (Eclipse JDT LS)", "50 MB").ConfigureAwait(false))
                return;
            using var http = new HttpClient();
            var fehler = await Beschaffung.LadeHerunterAsync(
                http, new Uri($"https://download.eclipse.org/jdtls/milestones/{JdtlsFassung}/{Archivname}"), Pruefsumme, lade, ArchivArt.TarGz).ConfigureAwait(false);
            if (fehler != null)
            {
                kontext.Schreibe("Java", fehler + Environment.NewLine);
                return;
            }
            jdtls = SucheJdtls(einstellung, vsCode, lade);
            if (jdtls == null)
                return;
        }

        var launcher = Launcher(jdtls);
        if (launcher == null)
        {
            kontext.Schreibe("Java", $"In {jdtls} fehlt plugins/org.eclipse.equinox.launcher_*.jar." + Environment.NewLine);
            return;
        }
        var konfig = Konfiguration(jdtls);
        // Without a workspace folder, the jdtls path itself is hashed, so the data folder still
        // stays stable for one install.
        var daten = DatenOrdner(kontext.Arbeitsordner ?? jdtls, Beschaffung.LadeOrdner("jdtls", "daten"));

        /* Vor dem Start: das Debug-Plugin wird jdtls beim Start mitgegeben. */
        var debug = await kontext.LiesEinstellungAsync("java.debugger.pfad").ConfigureAwait(false);
        var plugin = JavaDebugQuelle.SuchePlugin(debug, Path.Combine(heim, ".vscode", "extensions", "vscjava.vscode-java-debug-*"));
        // The handler forwards each jdtls command and its arguments as a workspace/executeCommand
        // request, passing along the launch's cancellation token. plugin != null tells
        // AdapterAsync whether to refuse the launch.
        kontext.RegistriereDebugAdapter(Sprache, (konfiguration, abbruch) => JavaDebugQuelle.AdapterAsync(
            (befehl, argumente) => kontext.FrageSprachserverAsync(
                Sprache, "workspace/executeCommand", new Dictionary<string, object?> { ["command"] = befehl, ["arguments"] = argumente.ToList() }, abbruch),
            konfiguration, plugin != null));

        var startFehler = await kontext.StarteSprachserverAsync(Sprache, Start(java, launcher, konfig, daten, plugin)).ConfigureAwait(false);
        if (startFehler != null)
            kontext.Schreibe("Java", startFehler + Environment.NewLine);
    }

    /// <summary>Wo eine Java-Laufzeit stecken könnte, vorn weg, was der Nutzer gewählt hat.</summary>
    internal static IEnumerable<string> JavaKandidaten(string einstellung, string heim)
    {
        // Candidates are yielded lazily in priority order, so WaehleJava stops enumerating folders
        // at the first runtime that qualifies.
        if (!string.IsNullOrWhiteSpace(einstellung))
            yield return einstellung;
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } heimin)
            yield return heimin;
        // For a java on the path, bin/java is stripped off to reach the home folder that holds the
        // release file.
        if (Beschaffung.SucheImPfad(Sprache) is { } java && Path.GetDirectoryName(Path.GetDirectoryName(java)) is { } im)
            yield return im;

        IEnumerable<string> stellen = OperatingSystem.IsWindows()
            ? new[] { @"C:\Program Files\Eclipse Adoptium", @"C:\Program Files\Java", @"C:\Program Files\Microsoft" }
            : OperatingSystem.IsMacOS() ? new[] { "/Library/Java/JavaVirtualMachines" } : new[] { "/usr/lib/jvm" };
        // Subfolders come in descending ordinal order, so jdk-9 precedes jdk-21, and WaehleJava's
        // version check skips the former. On macOS a bundle's home lies under Contents/Home.
        foreach (var stelle in stellen.Where(Directory.Exists))
            foreach (var ordner in Unterordner(stelle))
            {
                var werk = OperatingSystem.IsMacOS() ? Path.Combine(ordner, "Contents", "Home") : ordner;
                yield return werk;
            }

        var vsCode = Beschaffung.NeuesterOrdner(Path.Combine(heim, ".vscode", "extensions", "redhat.java-*"));
        if (vsCode != null && Directory.Exists(Path.Combine(vsCode, "jre")))
            foreach (var ordner in Unterordner(Path.Combine(vsCode, "jre")))
            {
                // Runtimes bundled with the newest matching extension come last. On macOS,
                // Contents/Home is used only when the bundle layout is actually present.
                var werk = OperatingSystem.IsMacOS() && Directory.Exists(Path.Combine(ordner, "Contents")) ? Path.Combine(ordner, "Contents", "Home") : ordner;
                yield return werk;
            }
    }

    private static IEnumerable<string> Unterordner(string ordner)
    {
        try
        {
            // The list is materialized inside the try, so enumeration errors are caught here and
            // give an empty list instead of surfacing in a lazy caller.
            return [.. Directory.EnumerateDirectories(ordner).OrderDescending(StringComparer.Ordinal)];
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Die erste Laufzeit ab Fassung 21.</summary>
    internal static string? WaehleJava(IEnumerable<string> heime)
    {
        foreach (var heim in heime)
        {
            var java = Path.Combine(heim, "bin", OperatingSystem.IsWindows() ? "java.exe" : "java");
            // A candidate needs both the executable and a readable major version of at least 21.
            // The result is the executable path, not the home folder.
            if (File.Exists(java) && Fassung(heim) is { } fassung && fassung >= 21)
                return java;
        }
        return null;
    }

    /// <summary>Die Hauptfassung einer Laufzeit (aus ihrer release-Datei: Java 8 nennt sie 1.8).</summary>
    internal static int? Fassung(string javaHeim)
    {
        try
        {
            var datei = Path.Combine(javaHeim, "release");
            if (!File.Exists(datei))
                return null;
            foreach (var zeile in File.ReadLines(datei))
                if (zeile.StartsWith("JAVA_VERSION=", StringComparison.Ordinal))
                {
                    // JAVA_VERSION="1.8.0_292" splits into 1, 8, 0 and 292, and the leading 1
                    // makes the second part count, giving 8; "21.0.2" gives 21. A non-numeric
                    // first part gives null, and only the first JAVA_VERSION line is read.
                    var teile = zeile["JAVA_VERSION=".Length..].Trim('"').Split('.', '_', '+', '-');
                    return int.TryParse(teile[0], out var haupt)
                        ? haupt == 1 && teile.Length > 1 && int.TryParse(teile[1], out var alt) ? alt : haupt
                        : null;
                }
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    /// <summary>Suchkette für jdtls: Einstellung, Erweiterung, eigener Ordner.</summary>
    internal static string? SucheJdtls(string einstellung, string vsCodeMuster, string ladeordner)
    {
        // Each stage counts only if a launcher jar exists under its plugins folder, so a folder
        // without one falls through to the next stage.
        if (!string.IsNullOrWhiteSpace(einstellung) && Launcher(einstellung) != null)
            return einstellung;
        var ordner = Beschaffung.NeuesterOrdner(vsCodeMuster);
        if (ordner != null && Launcher(Path.Combine(ordner, "server")) != null)
            return Path.Combine(ordner, "server");
        return Launcher(ladeordner) != null ? ladeordner : null;
    }

    /// <summary>Das Launcher-Jar; es heißt je nach jdtls-Fassung org.eclipse.equinox.launcher_*.jar.</summary>
    internal static string? Launcher(string jdtls)
    {
        var plugins = Path.Combine(jdtls, "plugins");
        return Directory.Exists(plugins)
            ? Directory.EnumerateFiles(plugins, "org.eclipse.equinox.launcher_*.jar").OrderBy(JarFassung).ThenBy(d => d, StringComparer.Ordinal).LastOrDefault()
            : null;
    }

    /// <summary>Die Fassung im Dateinamen eines Jars: die erste Folge aus Ziffern und Punkten
    /// (<c>…plugin-0.53.1.jar</c> gibt 0.53.1); 0.0, wenn sie keine Fassung ist.</summary>
    internal static Version JarFassung(string pfad)
    {
        var name = Path.GetFileNameWithoutExtension(pfad);
        var anfang = name.AsSpan().IndexOfAnyInRange('0', '9');
        if (anfang < 0) return new Version(0, 0);
        var ende = anfang;
        while (ende < name.Length && (char.IsAsciiDigit(name[ende]) || name[ende] == '.')) ende++;
        // The name org.eclipse.equinox.launcher_1.6.900.abc is scanned as 1.6.900. up to the
        // letter, and trimming the dot gives 1.6.900. A lone number such as 7 becomes 7.0 because
        // Version needs two parts, and five or more parts fail to parse and give 0.0.
        var text = name[anfang..ende].Trim('.');
        return Version.TryParse(text.Contains('.') ? text : text + ".0", out var fassung) ? fassung : new Version(0, 0);
    }

    /// <summary>Der Konfigurationsordner je Betriebssystem (config_linux, config_linux_arm, config_mac, config_mac_arm, config_win).</summary>
    internal static string Konfigname(bool windows, bool mac, bool arm) =>
        windows ? "config_win" : (mac ? "config_mac" : "config_linux") + (arm ? "_arm" : "");

    /// <summary>Der Konfigurationsordner: eine beschreibbare Kopie des mitgelieferten, sonst dieser selbst.</summary>
    private static string Konfiguration(string jdtls)
    {
        var name = Konfigname(OperatingSystem.IsWindows(), OperatingSystem.IsMacOS(), RuntimeInformation.OSArchitecture == Architecture.Arm64);
        var gebuendelt = Path.Combine(jdtls, name);
        var kopie = Path.Combine(Beschaffung.LadeOrdner("jdtls", "konfig"), Kurz(jdtls), name);
        // The copy is made only when its folder does not yet exist, so later runs reuse it.
        // Because it is keyed by a hash of the jdtls path, each install has its own copy. Without
        // a bundled folder, the bundled path is returned anyway.
        if (!Directory.Exists(kopie) && Directory.Exists(gebuendelt))
            foreach (var datei in Directory.EnumerateFiles(gebuendelt, "*", SearchOption.AllDirectories))
            {
                var ziel = Path.Combine(kopie, Path.GetRelativePath(gebuendelt, datei));
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                File.Copy(datei, ziel, true);
            }
        return Directory.Exists(kopie) ? kopie : gebuendelt;
    }

    /// <summary>Der Datenordner von jdtls, eigen für jeden Arbeitsordner.</summary>
    internal static string DatenOrdner(string arbeitsordner, string wurzel) => Path.Combine(wurzel, Kurz(arbeitsordner));

    /// <summary>Kurzer Ordnername: der volle Pfad ist lang und hat Pfadzeichen.</summary>
    private static string Kurz(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant()[..16];

    /// <summary>
    /// Builds the JVM command line that runs the launcher jar with the chosen configuration and
    /// data folders. A found debug plugin goes into Optionen as the single entry of a bundles list;
    /// otherwise Optionen stays null.
    /// </summary>
    internal static SprachserverStart Start(string java, string launcher, string konfiguration, string daten, string? debugPlugin = null) => new(
        java,
        new[]
        {
            "-Declipse.application=org.eclipse.jdt.ls.core.id1", "-Dosgi.bundles.defaultStartLevel=4",
            "-Declipse.product=org.eclipse.jdt.ls.core.product", "-Xmx1G", "--add-modules=ALL-SYSTEM",
            "--add-opens", "java.base/java.util=ALL-UNNAMED", "--add-opens", "java.base/java.lang=ALL-UNNAMED",
            "-jar", launcher, "-configuration", konfiguration, "-data", daten
        })
    {
        /* Das Debug-Plugin geht jdtls als Bundle in den Startoptionen mit. */
        Optionen = debugPlugin == null ? null : new Dictionary<string, object?> { ["bundles"] = new List<object?> { debugPlugin } }
    };
}
