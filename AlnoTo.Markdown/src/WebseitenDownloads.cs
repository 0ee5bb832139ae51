/*
 * Finds archive and installer files in the first-level subfolders of an artefact directory, using
 * name patterns built from the constructor's product, program and package names. For each program
 * and runtime identifier, and for each installer kind and platform, it keeps the highest version.
 * Each kept file is copied into the target's "archive" folder with a SHA256 checksum file beside
 * it, and .vsix files from the "pakete" subfolder are copied to "erweiterungen". Uebernimm returns
 * all of this as a Downloads record and adds notes about missing items to the caller's list. The
 * table methods then turn those records into Markdown tables whose cells link to the copied files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlnoTo.Markdown;

/// <summary>Übernimmt Archive, Installer und Erweiterungspakete aus den Build-Artefakten in die Download-Ordner der Webseite und stellt sie als Markdown-Tabellen dar.</summary>
public sealed class WebseitenDownloads
{
    /// <summary>Die Programme und ihre Kennungen im Ausgabetext.</summary>
    private readonly IReadOnlyList<(string Programm, string Kennung)>                      stuecklisteReihenfolge;
    /// <summary>
    /// A greedy identifier that may contain hyphens backtracks to the last hyphen followed by a
    /// version, so "a-b-1.2.vsix" gives Kennung "a-b" and Fassung "1.2". Like every pattern here,
    /// it throws a RegexMatchTimeoutException after one second.
    /// </summary>
    private static readonly Regex                                                          installerMusterVektor = new(@"^(?<Kennung>[A-Za-z0-9_.\-]+)-(?<Fassung>\d+(?:\.\d+)*)\.vsix$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// The Linux and macOS patterns stay null when no package name is given, and
    /// StuecklisteInstaller then skips them.
    /// </summary>
    private readonly Regex                                                                 archivMuster, installerMusterWindows, installerMustermacOS, installerMusterLinux;

    public WebseitenDownloads(string produkt, IReadOnlyList<(string Programm, string Kennung)> programme, string? linuxPaket)
    {
        this.stuecklisteReihenfolge = programme;
        // Program names are escaped, so dots in them match only literally. Example: program "tool"
        // and "tool-1.4.2-linux-arm64.tar.gz" give Programm "tool", Fassung "1.4.2" and Rid
        // "linux-arm64". The same name followed by ".sha256.txt" also matches, but sets the
        // Pruefsumme group.
        this.archivMuster           = new Regex(@"^(?<Programm>" + string.Join('|', this.stuecklisteReihenfolge.Select(p => Regex.Escape(p.Programm))) + @")-(?<Fassung>\d+(?:\.\d+)*)-(?<Rid>(?:win|linux|osx)-(?:x64|arm64))\.(?:tar\.gz|zip)(?<Pruefsumme>\.sha256\.txt)?$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        this.installerMusterWindows = new Regex(@"^" + Regex.Escape(produkt) + @"-(?<Fassung>\d+(?:\.\d+)*)-win-(?<Architektur>arm64|x64)-setup\.exe$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        // Both the Linux and the macOS pattern are built from linuxPaket and differ only in
        // platform and extension (.sh or .pkg).
        this.installerMusterLinux   = linuxPaket is null ? null : new Regex(@"^" + Regex.Escape(linuxPaket) + @"-(?<Fassung>\d+(?:\.\d+)*)-linux-(?<Architektur>arm64|x64)-setup\.sh$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        this.installerMustermacOS   = linuxPaket is null ? null : new Regex(@"^" + Regex.Escape(linuxPaket) + @"-(?<Fassung>\d+(?:\.\d+)*)-osx-(?<Architektur>arm64|x64)-setup\.pkg$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }

    /// <summary>Übernimmt je Programm und Plattform sowie je Installerart und Plattform die höchste Fassung aus den Unterordnern von <paramref name="artefakte"/> ins Ziel, schreibt die SHA256-Prüfsummendateien und meldet Fehlendes in <paramref name="meldungen"/>.</summary>
    /// <remarks>Vorhandene Zielordner werden zuvor entfernt, damit keine veralteten Dateien ausgeliefert werden.</remarks>
    public Downloads Uebernimm(string artefakte, string ziel, List<string> meldungen)
    {
        // Only the message list is checked; the paths are used as given.
        ArgumentNullException.ThrowIfNull(meldungen);
        var archive = new List<Archiv>();
        var pakete  = new List<Paket>();
        var installer  = new List<Installer>();
        // The old folders are deleted before artefakte is checked, so a run without artefacts
        // still leaves the target without "archive" and "erweiterungen".
        foreach (var alt in new[] { "archive", "erweiterungen" })
        {
            var altOrdner = Path.Combine(ziel, alt);
            if (Directory.Exists(altOrdner)) { Directory.Delete(altOrdner, true); }
        }
        if (!Directory.Exists(artefakte)) { meldungen.Add(artefakte + " fehlt – keine Archive zu übernehmen"); return new Downloads(archive, pakete, installer); }
        // Each key keeps a single winner: the highest version and the path of its source file.
        var archivVersionen    = new Dictionary<(string Programm, string Rid), (Version, string)>();
        var installerVersionen = new Dictionary<(string Art, string Plattform), (Version, string)>();
        // Only files directly inside first-level subfolders are scanned. Files at the root of
        // artefakte and deeper nesting are ignored, while the "pakete" subfolder is scanned here
        // as well.
        foreach (var ordner in Directory.EnumerateDirectories(artefakte))
            foreach (var pfad in Directory.EnumerateFiles(ordner))
            {
                var    name = Path.GetFileName(pfad);
                var treffer = this.archivMuster.Match(name);
                // Checksum files shipped with the artefacts are skipped because Veroeffentlichen
                // writes fresh ones.
                if (treffer.Success && treffer.Groups["Pruefsumme"].Success) continue;
                // Version.TryParse needs two to four components. "tool-3-win-x64.zip" matches the
                // pattern, but "3" does not parse, so the name falls through to the installer
                // check.
                if (treffer.Success && Version.TryParse(treffer.Groups["Fassung"].Value, out var fassung))
                {
                    var schluessel = (treffer.Groups["Programm"].Value, treffer.Groups["Rid"].Value);
                    // Versions compare numerically, so 1.10 beats 1.2. On equal versions, the file
                    // enumerated first stays.
                    if (!archivVersionen.TryGetValue(schluessel, out var bekannt) || fassung > bekannt.Item1) archivVersionen[schluessel] = (fassung, pfad);
                }
                else
                    if (this.StuecklisteInstaller(name) is { } kopf)
                {
                    var (art, plattform, fassungInstaller) = kopf;
                    var schluesselInstaller         = (art, plattform);
                    if (!installerVersionen.TryGetValue(schluesselInstaller, out var bekannt) || fassungInstaller > bekannt.Item1) installerVersionen[schluesselInstaller] = (fassungInstaller, pfad);
                }
            }

        // Ordinal sorting by program, then Rid, gives the archives a fixed copy and list order.
        foreach (var (schluessel, sieger) in archivVersionen.OrderBy(k => k.Key.Programm, StringComparer.Ordinal).ThenBy(k => k.Key.Rid, StringComparer.Ordinal))
        {
            var (programm, rid) = schluessel;
            var fassung                 = sieger.Item1;
            // Installers are published into the same "archive" folder as the archives.
            var (datei, groesse, sha)    = Veroeffentlichen(sieger.Item2, ziel);
            archive.Add(new Archiv(programm, fassung, rid, datei, groesse, sha));
        }

        foreach (var (schluessel, sieger) in installerVersionen.OrderBy(k => k.Key.Plattform, StringComparer.Ordinal).ThenBy(k => k.Key.Art, StringComparer.Ordinal))
        {
            var (art, plattform) = schluessel;
            var (datei, groesse, sha) = Veroeffentlichen(sieger.Item2, ziel);
            installer.Add(new Installer(art, plattform, sieger.Item1, datei, groesse, sha));
        }

        // A platform counts as covered when any single program has an archive for it, so platforms
        // missing only some programs are not reported. Installers are not checked here.
        var fehlende = Plattformen.Where(p => !archive.Any(a => a.Rid == p.Rid)).Select(p => p.Anzeigename).ToList();
        if (fehlende.Count > 0) meldungen.Add("Archive: Plattformen ohne Artefakt – " + string.Join(", ", fehlende) + ". Mögliche Ursachen: fester Anzeigename im Verschlüsselungskreis, Arbeitsablauf ohne diese Plattform oder Artefaktoberfläche.");
        var paketquelle   = Path.Combine(artefakte, "pakete");
        if (Directory.Exists(paketquelle))
        {
            var paketziel = Path.Combine(ziel, "erweiterungen");
            // Ordinal order keeps the list stable. There is no version selection here, so every
            // matching .vsix is copied and listed, with its version kept as text.
            foreach (var pfad in Directory.EnumerateFiles(paketquelle).Order(StringComparer.Ordinal))
            {
                var name = Path.GetFileName(pfad);
                var treffer = installerMusterVektor.Match(name);
                // The target folder is created only on the first match, so no empty
                // "erweiterungen" folder is left behind.
                if (treffer.Success) { Directory.CreateDirectory(paketziel); File.Copy(pfad, Path.Combine(paketziel, name), true); pakete.Add(new Paket(treffer.Groups["Kennung"].Value, treffer.Groups["Fassung"].Value, "erweiterungen/" + name)); }
            }
        }
        // This note is also added when the "pakete" folder does not exist.
        if (pakete.Count == 0) meldungen.Add("Erweiterungspakete: keine installierbaren Dateien gefunden (<programm>-<fassung>.vsix)");
        return new Downloads(archive, pakete, installer);
    }

    /// <summary>Stellt die Archive je Plattform (Zeilen) und Programm (Spalten) als Tabelle dar; Plattformen ohne Archiv entfallen.</summary>
    public string Programme(IReadOnlyList<Archiv> archive, string ohneArchive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        // With no archives, the caller's text is returned unchanged.
        if (archive.Count == 0) return ohneArchive;
        var t = new StringBuilder("| Plattform |");
        // Column headers follow the constructor's program order and show each Kennung rather than
        // the program name.
        foreach (var (_, kennung) in this.stuecklisteReihenfolge) t.Append(' ').Append(kennung).Append(" |");
        t.Append("\n|").Append(string.Concat(this.stuecklisteReihenfolge.Select(_ => "---|"))).Append('\n');
        // Rows follow the order of Plattformen, not the sorted order of the archive list.
        foreach (var (rid, anzeigename) in Plattformen)
        {
            // For each program column, the first archive with this Rid and program is taken. A
            // platform row where every cell is empty is left out.
            var zeile = this.stuecklisteReihenfolge.Select(position => archive.FirstOrDefault(a => a.Rid == rid && a.Programm == position.Programm)).ToList(); if (zeile.All(a => a is null)) continue;
            t.Append("| ").Append(anzeigename).Append(" |");
            // Missing cells render as a dash through Datei.
            foreach (var position in zeile) t.Append(' ').Append(Datei(position?.Datei, position?.Groesse ?? 0L)).Append(" |");
            t.Append('\n');
        }
        t.Append("\nSchriftarten-Stücklisten-Dateien: je Programm liegt die Archiv-Fassung, die zum Ausgabestand passt, im Stücklisten-Ordner zur Verfügung. Archiv-Dateien per HTTPS laden und über die Hash-Datei gegen die Artefakt-Attestierung prüfen (`gh attestation verify <archiv>`).\n");
        return t.ToString();
    }

    /// <summary>Stellt die Installer je Plattform (Zeilen) und Art (Spalten) als Tabelle dar; Plattform-Zeilen ohne Installer entfallen.</summary>
    public static string Installationspakete(IReadOnlyList<Installer> installer)
    {
        ArgumentNullException.ThrowIfNull(installer);
        // An empty list yields a fixed italic notice instead of a table.
        if (installer.Count == 0) return "_Installationspakete je Plattform werden für die Veröffentlichung bereitgestellt._\n";
        var t = new StringBuilder("| Plattform | Oberfläche (.exe) | Linux-Paket (.sh) | Mac-Kennung (.pkg) |\n|---|---|---|---|\n");
        // Only these platform values get rows; installers with any other value are not
        // rendered.
        foreach (var plattform in new[] { "Windows x64", "Linux x64", "Linux ARM", "macOS", "macOS Intel" })
        {
            // Rows are emitted only for platforms that have at least one installer.
            if (!installer.Any(a => a.Plattform == plattform)) continue;
            t.Append("| ").Append(plattform).Append(" |");
            foreach (var art in new[] { "Oberfläche", "Linux-Paket", "Mac-Kennung" })
            { var art2 = installer.FirstOrDefault(o => o.Plattform == plattform && o.Art == art); t.Append(' ').Append(Datei(art2?.Datei, art2?.Groesse ?? 0L)).Append(" |"); }
            t.Append('\n');
        }
        t.Append("\nDie Linux-x64-Zeile zeigt die .sh-Paketdatei. Das Windows-Rahmenwerkpaket zieht beim Zielrechner den passenden .NET-Gemeinsamfahrgestell-Installierer aus Mikrosoft-Updater nach; insofern bedeutet das Windows-Rahmenwerkpaket „vom Verschlüsselungskreis unabhängig“, nicht „ohne weitere Ladung nutzbar“.\n");
        return t.ToString();
    }

    /// <summary>Stellt die Erweiterungspakete als Tabelle dar; ohne Pakete gilt <paramref name="ohnePakete"/>.</summary>
    public static string Pakete(IReadOnlyList<Paket> pakete, string ohnePakete)
    {
        ArgumentNullException.ThrowIfNull(pakete);
        if (pakete.Count == 0) return ohnePakete;
        var b = new StringBuilder("| Programm | Ziel | Fassung |\n|---|---|---|\n");
        // Rows appear in list order, and the relative path is printed as plain text, not as a
        // link.
        foreach (var e in pakete) b.Append("| ").Append(e.Kennung).Append(" | ").Append(e.Datei).Append(" | ").Append(e.Fassung).Append(" |\n");
        return b.ToString();
    }

    /// <summary>Dateigröße in KiB, ab einem MiB in MiB mit Dezimalkomma.</summary>
    public static string Groesse(long bytes) => bytes < 1024L * 1024 ? (bytes / 1024.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " KiB" : (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " MiB";

    /// <summary>Kopiert eine Datei in den Archivordner des Ziels und legt die SHA256-Prüfsummendatei daneben.</summary>
    private static (string Datei, long Groesse, string Sha256) Veroeffentlichen(string quelle, string ziel)
    {
        // The folder is created on each call if needed, and the full path is used for writing.
        var ordner = Directory.CreateDirectory(Path.Combine(ziel, "archive")).FullName; var name = Path.GetFileName(quelle);
        // Overwriting means a later source with the same file name replaces an earlier copy.
        File.Copy(quelle, Path.Combine(ordner, name), true);
        string sha;
        // The hash is computed from the source file and written as lower-case hex.
        using (var strom = File.OpenRead(quelle)) sha = Convert.ToHexStringLower(SHA256.HashData(strom));
        // The line has the "hash, two spaces, name" form read by sha256sum. It is written as UTF-8
        // without a byte order mark.
        File.WriteAllText(Path.Combine(ordner, name + ".sha256.txt"), sha + "  " + name + "\n", new UTF8Encoding(false));

        // The returned path uses a forward slash because it serves as a relative link target.
        // Datei later appends ".sha256.txt" to it.
        return ("archive/" + name, new FileInfo(quelle).Length, sha);
    }

    /// <summary>Verweis für den Ausgabetext: Dateiname, Größe und Verweis auf die Prüfsummendatei; ohne Datei ein Strich.</summary>
    private static string Datei(string? datei, long bytes) => datei is null ? "–" : $"[{Path.GetFileName(datei)}](./{datei}) ({Groesse(bytes)}) · [Prüfung](./{datei}.sha256.txt)";

    /// <summary>Erkennt aus einem Dateinamen Art, Plattform und Fassung eines Installers.</summary>
    private (string Art, string Plattform, Version Fassung)? StuecklisteInstaller(string name)
    {
        // Windows is tried first, then Linux, then macOS, and the first successful match wins.
        var welt = installerMusterWindows.Match(name);
        if (welt.Success && Version.TryParse(welt.Groups["Fassung"].Value, out var fassungwelt)) return ("Oberfläche", "Windows x64", fassungwelt);
        var libra = this.installerMusterLinux?.Match(name);
        // The platform labels returned here must equal those in the fixed row list of
        // Installationspakete, or the installer is not shown.
        if (libra is not null && libra.Success && Version.TryParse(libra.Groups["Fassung"].Value, out var fassunglibra)) return ("Linux-Paket", libra.Groups["Architektur"].Value == "arm64" ? "Linux ARM" : "Linux x64", fassunglibra);
        var apfel = this.installerMustermacOS?.Match(name);
        if (apfel is not null && apfel.Success && Version.TryParse(apfel.Groups["Fassung"].Value, out var fassungapfel)) return ("Mac-Kennung", apfel.Groups["Architektur"].Value == "arm64" ? "macOS" : "macOS Intel", fassungapfel);
        return null;
    }

    /// <summary>Die Plattformen mit Kennung und Anzeigename.</summary>
    public static IReadOnlyList<(string Rid, string Anzeigename)> Plattformen { get; } = [("win-x64","Windows x64"),("win-arm64","Windows ARM"),("linux-x64","Linux x64"),("linux-arm64","Linux ARM"),("osx-arm64","macOS"),("osx-x64","macOS Intel")];

    /// <summary>Gefundenes Archiv mit Plattform, Fassung, Datei, Dateigröße und Prüfsumme</summary>
    public sealed record Archiv(string Programm, Version Fassung, string Rid, string Datei, long Groesse, string Sha256);

    /// <summary>Erweiterungspaket mit Kennung, Fassung und Datei</summary>
    public sealed record Paket(string Kennung, string Fassung, string Datei);
    
    /// <summary>Gefundener Installierer mit Art und Plattform</summary>
    public sealed record Installer(string Art, string Plattform, Version Fassung, string Datei, long Groesse, string Sha256);
    
    /// <summary>Ergebnis der Übernahme</summary>
    public sealed record Downloads(IReadOnlyList<Archiv> Archive, IReadOnlyList<Paket> Pakete, IReadOnlyList<Installer> Installer);
}
