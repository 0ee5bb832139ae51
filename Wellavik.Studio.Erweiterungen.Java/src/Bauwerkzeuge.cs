/*
 * Detects Maven and Gradle builds in a folder and turns them into build tasks and launch profiles.
 * Finde looks for pom.xml and for the first of build.gradle.kts or build.gradle. LiesPom or
 * LiesGradle reads each build file into a JavaProjekt and records size, read or XML problems in
 * its Fehler list. Aufgaben then makes four tasks per project and Startprofile at most one launch
 * profile per project. Both are keyed through Id, so a profile's VorherAufgabe names the compile
 * task of the same project.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterungen.Java;

/// <summary>
/// Maven und Gradle lesen.
/// Der Bau laeuft ueber `mvn` und `./gradlew`, nicht ueber `javac`.
/// </summary>
internal sealed record JavaProjekt(
    string Datei,
    string Name,
    string Art,
    string? Hauptklasse,
    bool ExecPlugin,
    bool Anwendung,
    string? Wrapper,
    IReadOnlyList<string> Fehler)
{
    /// <summary>
    /// Empty when Datei has no directory part; tasks and profiles use this as their working folder.
    /// </summary>
    public string Ordner => Path.GetDirectoryName(Datei) ?? "";
}

internal static partial class Bauwerkzeuge
{
    /// <summary>
    /// 5 MiB, or 5,242,880; Inhalt uses it as a byte limit on the file and the XML reader as a
    /// character limit.
    /// </summary>
    public const long MaxBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Deeper XML nesting aborts parsing with an XmlException, which LiesPom catches.
    /// </summary>
    private const int MaxTiefe = 64;

    /// <summary>
    /// Matches a quoted application plugin id anywhere, or a line holding only the word
    /// application; Multiline makes ^ and $ line anchors.
    /// </summary>
    [GeneratedRegex("""['"]application['"]|^\s*application\s*$""", RegexOptions.Multiline)]
    private static partial Regex AnwendungsPlugin();

    /// <summary>
    /// Captures the quoted value of mainClass = "x", mainClassName = 'x' or mainClass.set("x"); the
    /// value may contain only word characters, dots and $.
    /// </summary>
    [GeneratedRegex("""mainClass(?:Name)?\s*(?:=|\.set\()\s*["']([\w.$]+)["']""")]
    private static partial Regex GradleHauptklasse();

    public static IReadOnlyList<JavaProjekt> Finde(string? ordner)
        {
            var projekte = new List<JavaProjekt>();
            // A null or missing folder gives an empty list.
            if (ordner is null || !Directory.Exists(ordner)) return projekte;

            var pom = Path.Combine(ordner, "pom.xml");
            if (File.Exists(pom)) projekte.Add(LiesPom(pom));

            // The Kotlin script is checked first, and break ensures a folder with both files
            // yields only one Gradle project, so at most two projects come back.
            foreach (var name in new[] { "build.gradle.kts", "build.gradle" })
            {
                var gradle = Path.Combine(ordner, name);
                if (File.Exists(gradle)) { projekte.Add(LiesGradle(gradle)); break; }
            }

            return projekte;
        }

    public static JavaProjekt LiesPom(string pfad)
    {
        // The folder name is the fallback project name on error or when no usable artifactId is
        // found.
        var ordnername = Path.GetFileName(Path.GetDirectoryName(pfad) ?? "") ?? "";

        var inhalt = Inhalt(pfad, out var fehler);
        // Inhalt always sets fehler when it returns null.
        if (inhalt is null) return new JavaProjekt(pfad, ordnername, "maven", null, false, false, null, [fehler!]);

        string? artifactId = null;
        string? mainClass = null;
        var execPlugin = false;
        string? execMainClass = null;
        string? shadeMainClass = null;

        try
        {
            // DTDs are refused and nothing external is resolved; skipped comments and whitespace
            // leave only real values in Text nodes.
            using var xml = XmlReader.Create(new StringReader(inhalt), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxBytes,
                IgnoreComments = true,
                IgnoreWhitespace = true,
            });
            // weg is the stack of open element names from the root down; empty elements are not
            // pushed because they produce no EndElement to pop them.
            List<string>? weg = [];
            string? aktueller = null;
            string? kindWert = null;
            while (xml.Read())
            {
                if (xml.Depth > MaxTiefe) throw new XmlException("zu tief geschachtelt");
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                        if (xml.IsEmptyElement) break;
                        weg!.Add(xml.LocalName);
                        break;

                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                        if (weg!.Count == 0) break;
                        var text = xml.Value.Trim();
                        // Only the project's own artifactId matches: [project, parent, artifactId]
                        // does not, and a plugin's artifactId falls through to the next line.
                        if (weg is ["project", "artifactId"]) { artifactId = text; break; }
                        if (weg is [.., "plugin", "artifactId"]) aktueller = text;
                        else if (weg[^1] == "mainClass" && weg.Contains("plugin") && kindWert is null) kindWert = text;
                        break;

                    case XmlNodeType.EndElement:
                        // On closing a plugin, its artifactId decides which slot gets the
                        // collected mainClass; ??= keeps the value from the first matching plugin.
                        // Resetting both fields keeps one plugin's values from leaking into the
                        // next.
                        if (xml.LocalName == "plugin")
                        {
                            if (aktueller == "exec-maven-plugin")
                            {
                                execPlugin = true;
                                execMainClass ??= kindWert;
                            }
                            else if (aktueller == "maven-shade-plugin") shadeMainClass ??= kindWert;
                            kindWert = null;
                            aktueller = null;
                        }
                        // Pops the closed element; the count check guards against popping an empty
                        // stack.
                        if (weg!.Count > 0) weg.RemoveAt(weg.Count - 1);
                        break;
                }
            }
        }
        catch (XmlException ex)
        {
            // Malformed, too deep or DTD-bearing XML gives a project with no main class and the
            // parser message.
            return new JavaProjekt(pfad, ordnername, "maven", null, false, false, null, [$"{pfad}: {ex.Message}"]);
        }

        // The exec plugin's main class wins over the shade plugin's.
        mainClass = execMainClass ?? shadeMainClass;
        // A value failing IstKlassenname is dropped, so no launch profile uses it.
        if (mainClass is not null && !IstKlassenname(mainClass)) mainClass = null;

        // An artifactId of 1 to 200 characters names the project; otherwise the folder name does.
        return new JavaProjekt(pfad,
            artifactId is { Length: > 0 and <= 200 }
                ? artifactId : ordnername,
            "maven", mainClass, execPlugin, false, null, []);
    }

    public static JavaProjekt LiesGradle(string pfad)
    {
        var ordner = Path.GetDirectoryName(pfad) ?? "";
        var ordnername = Path.GetFileName(ordner);
        // The wrapper script name depends on the platform; it is only recorded if it exists next
        // to the build file.
        var wrapper = Path.Combine(ordner, OperatingSystem.IsWindows() ? "gradlew.bat" : "gradlew");
        string? gewrappt = File.Exists(wrapper) ? wrapper : null;

        var inhalt = Inhalt(pfad, out var fehler);
        // The wrapper is still reported when the build file could not be read.
        if (inhalt is null) return new JavaProjekt(pfad, ordnername, "gradle", null, false, false, gewrappt, [fehler!]);

        // Only the first match counts.
        var hauptklasse = GradleHauptklasse().Match(inhalt);
        var wert = hauptklasse.Success ? hauptklasse.Groups[1].Value : null;
        wert = wert is not null && IstKlassenname(wert) ? wert : null;

        return new JavaProjekt(pfad, ordnername, "gradle", wert,
          false, AnwendungsPlugin().IsMatch(inhalt), gewrappt, []);
    }

    public static IReadOnlyList<Aufgabe> Aufgaben(
      IReadOnlyList<JavaProjekt> projekte,
      string? mvn,
      string? gradle,
      string? javaHeim)
    {
        var aufgaben = new List<Aufgabe>();
        // Only the first project's tasks are marked as the default.
        var vorgabe = true;

        foreach (var projekt in projekte)
        {
            if (projekt.Art == "maven")
            {
                // -B runs Maven in batch mode; the compile task also adds -q to keep output short.
                var muster = new[] { new Fehlermuster("$maven"), new Fehlermuster("$javac") };
                aufgaben.Add(Neu(projekt, "erstellen", "erstellen", "erstellen", mvn, new[] { "-q", "-B", "compile" }, muster, vorgabe, javaHeim));
                aufgaben.Add(Neu(projekt, "neu", "neu erstellen", "neuErstellen", mvn, new[] { "-B", "clean", "package" }, muster, vorgabe, javaHeim));
                aufgaben.Add(Neu(projekt, "bereinigen", "bereinigen", "bereinigen", mvn, new[] { "-B", "clean" }, muster, vorgabe, javaHeim));
                aufgaben.Add(Neu(projekt, "testen", "testen", "testen", mvn, new[] { "-B", "test" }, muster, vorgabe, javaHeim));
            }
            else
            {
                var muster = new[] { new Fehlermuster("$gradle"), new Fehlermuster("$javac") };
                // The project's wrapper is preferred over the given gradle program; both may be
                // null.
                var programm = projekt.Wrapper ?? gradle;
                aufgaben.Add(Neu(projekt, "erstellen", "erstellen", "erstellen", programm, new[] { "build", "--console=plain" }, muster, vorgabe, javaHeim));
                aufgaben.Add(Neu(projekt, "neu", "neu erstellen", "neuErstellen", programm, new[] { "clean", "build", "--console=plain" }, muster, vorgabe, javaHeim));
                aufgaben.Add(Neu(projekt, "bereinigen", "bereinigen", "bereinigen", programm, new[] { "clean", "--console=plain" }, muster, vorgabe, javaHeim));
                aufgaben.Add(Neu(projekt, "testen", "testen", "testen", programm, new[] { "test", "--console=plain" }, muster, vorgabe, javaHeim));
            }
            vorgabe = false;
        }

        return aufgaben;
    }

    /// <summary>
    /// Builds one task; for a project named app and wort "neu erstellen" the label is "app neu
    /// erstellen (Maven)".
    /// </summary>
    private static Aufgabe Neu(JavaProjekt p, string art, string wort, string gruppe,
        string? programm, string[] argumente, Fehlermuster[] muster, bool vorgabe, string? javaHeim) => new(
        Id(p, art),
        $"{p.Name} {wort} ({(p.Art == "maven" ? "Maven" : "Gradle")})",
        gruppe,
        programm,
        argumente)
    {
        Arbeitsordner = p.Ordner,
        Fehlermuster = muster,
        Vorgabe = vorgabe,
        Umgebung = Umgebung(javaHeim),
    };

public static IReadOnlyList<Startprofil> Startprofile(
      IReadOnlyList<JavaProjekt> projekte,
      string? mvn,
      string? gradle,
      string? java,
      string? javaHeim)
    {
        var profile = new List<Startprofil>();

        // Cases are tried in order: a Maven exec plugin runs mvn exec:java; otherwise a Maven main
        // class runs java -cp target/classes after the compile task; a Gradle application runs the
        // run task. Other projects get no profile.
        foreach (var projekt in projekte)
        {
            if (projekt.Art == "maven" && projekt.ExecPlugin)
                profile.Add(new Startprofil(
                    Id(projekt, "start"),
                    projekt.Name,
                    mvn,
                    ["-B", "-q", "exec:java"],
                    true
                    )
                {
                    Arbeitsordner = projekt.Ordner,
                    VorherAufgabe = Id(projekt, "erstellen"),
                    Umgebung = Umgebung(javaHeim),
                    Debuggen = Debuggen(projekt),
                });
            else if (projekt is { Art: "maven", Hauptklasse: { } hauptklasse })
                profile.Add(new Startprofil(
                    Id(projekt, "start"),
                    projekt.Name,
                    java,
                    ["-cp", Path.Combine("target", "classes"), hauptklasse],
                    true
                    )
                {
                    Arbeitsordner = projekt.Ordner,
                    VorherAufgabe = Id(projekt, "erstellen"),
                    Debuggen = Debuggen(projekt),
                });
            else if (projekt is { Art: "gradle", Anwendung: true })
                profile.Add(new Startprofil(
                    Id(projekt, "start"),
                    projekt.Name,
                    projekt.Wrapper ?? gradle,
                    ["run", "--console=plain"],
                    true
                    )
                {
                    Arbeitsordner = projekt.Ordner,
                    Umgebung = Umgebung(javaHeim),
                    Debuggen = Debuggen(projekt),
                });
        }

        return profile;
    }

    /// <summary>
    /// The debug entry uses an empty mainClass when none was found.
    /// </summary>
    private static DebugKonfiguration Debuggen(JavaProjekt projekt) => DebugKonfiguration.Aus(
        "java", "launch",
        new Dictionary<string, object?>
        {
            ["type"] = "java",
            ["name"] = projekt.Name,
            ["mainClass"] = projekt.Hauptklasse ?? "",
            ["projectName"] = projekt.Name,
            ["cwd"] = projekt.Ordner,
        });

    /// <summary>
    /// Null means the tasks run without a JAVA_HOME override.
    /// </summary>
    private static Dictionary<string, string>? Umgebung(string? javaHeim) =>
        javaHeim is null ? null : new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["JAVA_HOME"] = javaHeim,
        };

    /// <summary>
    /// Accepts 1 to 500 characters of letters, digits, '.', '_' and '$'; "com.example.Main" passes,
    /// "Main-1" or an empty string fails.
    /// </summary>
    private static bool IstKlassenname(string name) =>
        name.Length is > 0 and <= 500 &&
        name.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '$');

    /// <summary>
    /// The id is "&lt;Art&gt;.&lt;art&gt;.&lt;first 12 lowercase hex digits of SHA-256 of the
    /// path&gt;", stable across runs for the same file.
    /// </summary>
    private static string Id(JavaProjekt p, string art)
    {
        // Outside Linux the path is uppercased, so paths differing only in case get the same id.
        var bezug = OperatingSystem.IsLinux() ? p.Datei : p.Datei.ToUpperInvariant();
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(bezug));
        return $"{p.Art}.{art}.{Convert.ToHexString(hash)[..12].ToLowerInvariant()}";
    }

    private static string? Inhalt(string pfad, out string? fehler)
    {
        fehler = null;
        try
        {
            var info = new FileInfo(pfad);
            // Size is checked before reading, so an oversized file is never loaded; the message
            // then reads "grösser als 5 MB".
            if (info.Length > MaxBytes)
            {
                fehler = $"{pfad}: grösser als {MaxBytes / 1024 / 1024} MB, nicht gelesen.";
                return null;
            }
            return File.ReadAllText(pfad);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are turned into messages.
            fehler = $"{pfad}: {ex.Message}";
            return null;
        }
    }
}
