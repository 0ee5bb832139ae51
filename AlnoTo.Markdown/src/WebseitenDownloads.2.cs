using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlnoTo.Markdown;

/// <summary>
/// Zieht die <i>Downloads</i>-Seite aus dem Arbeitsverzeichnis
/// (<c>dist/veroeffentlichen.sh</c> und <c>dist/pakete.sh</c> legen dort ab): Archive
/// (<c>&lt;Programm&gt;-&lt;Fassung&gt;-&lt;plattform&gt;.&lt;erweiterung&gt;</c>),
/// Installationspakete (MSIX, <c>.deb</c>, <c>.rpm</c>) und
/// NuGet-Pakete (<c>&lt;Kennung&gt;.&lt;fassung&gt;.nupkg</c>). Die Dateien werden neben die Website
/// kopiert; das Verzeichnis wird zuerst geleert, damit kein altes Artefakt stehen bleibt.
/// </summary>
public sealed class WebseitenDownloads {

	/// <summary>
	/// Die Laufzeitkennungen (<c>-r</c> von <c>dotnet publish</c>), wie sie im Dateinamen stehen, mit
	/// ihrem Anzeigenamen in der Tabelle.
	/// </summary>
	public static IReadOnlyList<(string Rid, string Name)> Plattformen { get; } =
	[
		("win-x64", "Windows x64"),
		("win-arm64", "Windows ARM64"),
		("osx-arm64", "macOS (Apple Silicon)"),
		("osx-x64", "macOS (Intel)"),
		("linux-x64", "Linux x64"),
		("linux-arm64", "Linux ARM64"),
	];

	/// <summary>
	/// The lazy identifier stops at the first dot that a full version follows.
	/// Wellavik.Foo.Bar.1.2.3-beta.1.nupkg gives Wellavik.Foo.Bar and 1.2.3-beta.1. The version stays
	/// a string because Version cannot hold the suffix.
	/// </summary>
	private static readonly Regex Paketname = new(
		@"^(?<kennung>Wellavik\.[A-Za-z0-9.]+?)\.(?<fassung>\d{1,9}\.\d{1,9}\.\d{1,9}(-[0-9A-Za-z.-]{1,64})?)\.nupkg$",
		RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

	private IReadOnlyList<(string Programm, string Name)> _programme;
	private readonly Regex _archivname;
	private readonly Regex _msixname;
	private readonly Regex _debname;
	private readonly Regex _rpmname;

	/// <param name="produkt">Produktkennung, die das MSIX traegt
	/// (<c>Wellavik.KontaktNeu</c>).</param>
	/// <param name="programme">Programme mit ihrem Anzeigenamen in der Tabelle.</param>
	/// <param name="linuxPaket">Paketname des <c>.deb</c>/<c>.rpm</c>-Gesamtprogramms; <c>null</c>
	/// laesst die Linux-Pakete ungesucht.</param>
	public WebseitenDownloads(string produkt, IReadOnlyList<(string Programm, string Name)> programme,
			string? linuxPaket) {
		_programme = programme;
		// Each version component is limited to nine digits so Version.TryParse never overflows
		// Int32, and to two to four components as Version requires. A name followed by
		// -1.4.2-linux-arm64.tar.gz yields 1.4.2 and linux-arm64. The anchors force backtracking,
		// so a program name that is a prefix of another still lets the longer one match. The rid
		// pattern allows exactly the six Plattformen entries.
		_archivname = new(
			"^(?<programm>" + string.Join('|', _programme.Select(p => Regex.Escape(p.Programm))) + ")-(?<fassung>\\d{1,9}"
			+ @"(\.\d{1,9}){1,3})-(?<rid>(win|osx|linux)-(x64|arm64))(?<ohne>-ohne-aot)?\.(zip|tar\.gz)$",
			RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
		// Only win-x64 MSIX files are recognized.
		_msixname = new("^" + Regex.Escape(produkt)
		                    + @"-(?<fassung>\d{1,9}(\.\d{1,9}){1,3})-win-x64\.msix$",
			RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
		_debname = linuxPaket is null ? null : new("^" + Regex.Escape(linuxPaket)
		                                               + @"_(?<fassung>\d{1,9}(\.\d{1,9}){1,3})_(?<arch>amd64|arm64)\.deb$",
			RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
		// The release number after the version is matched but not compared.
		_rpmname = linuxPaket is null ? null : new("^" + Regex.Escape(linuxPaket)
		                                               + @"-(?<fassung>\d{1,9}(\.\d{1,9}){1,3})-\d{1,4}\.(?<arch>x86_64|aarch64)\.rpm$",
			RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
	}

	/// <summary>
	/// Sammelt aus dem Arbeitsverzeichnis (<c>dist/veroeffentlichen.sh</c> legt dort ab): je Programm
	/// und Plattform das neueste Archiv (ohne die <c>-ohne-aot</c>-Archive), je Art und Plattform das
	/// neueste Installationspaket und alle NuGet-Pakete aus <c>pakete/</c>. Die Ordner
	/// <c>downloads</c> und <c>nuget</c> des Ziels werden vorher geleert.
	/// </summary>
	public Downloads Uebernimm(string artefakte, string ziel, List<string> meldungen) {
		ArgumentNullException.ThrowIfNull(meldungen);

		var archive = new List<Archiv>();
		var pakete = new List<Paket>();
		var installer = new List<Installer>();

		// This runs before the source check, so a missing artefakte folder leaves the site with no
		// downloads rather than stale ones.
		foreach (var ordner in new[] {"downloads", "nuget"}) {
			var weg = Path.Combine(ziel, ordner);
			if (Directory.Exists(weg)) {
				Directory.Delete(weg, true);
			}
		}

		if (!Directory.Exists(artefakte)) {
			meldungen.Add($"{artefakte} gibt es nicht; die Seite zeigt keine Downloads (erst"
			              + " dist/veroeffentlichen.sh laufen lassen).");
			return new(archive, pakete, installer);
		}

		var archivefassung = new Dictionary<(string Programm, string Rid), (Version Fassung, string Pfad)>();
		var installerfassung = new Dictionary<(string Art, string Plattform), (Version Fassung, string Pfad)>();
		// Only files one folder level below artefakte are seen. Files directly in it or deeper are
		// ignored.
		foreach (string ordner in Directory.EnumerateDirectories(artefakte))
			foreach (string pfad in Directory.EnumerateFiles(ordner)) {
				var datei = Path.GetFileName(pfad);
				var treffer = _archivname.Match(datei);
				// Archives with the -ohne-aot suffix are skipped outright. Only names that are no
				// archive at all go on to the installer check, which keeps the table's AOT note
				// true.
				if (!treffer.Success || !treffer.Groups["ohne"].Success) {
					if (treffer.Success && Version.TryParse(treffer.Groups["fassung"].Value, out Version fassung)) {
						var sl = (treffer.Groups["programm"].Value, treffer.Groups["rid"].Value);
						// Versions compare as Version, not as text, so 1.10.0 beats 1.9.3. A
						// missing component counts as lower, so 1.2.0 beats 1.2. On equal versions
						// the file found first stays.
						if (!archivefassung.TryGetValue(sl, out (Version Fassung, string) bisher) || fassung > bisher.Fassung)
							archivefassung[sl] = (fassung, pfad);
					} else {
						if (InstallerAus(datei) is (var ip, var pp, var pf)) {
							var ip2 = (ip, pp);
							if (!installerfassung.TryGetValue(ip2, out (Version Fassung, string) bisher)
							    || pf > bisher.Fassung)
								installerfassung[ip2] = (pf, pfad);
						}
					}
				}
			}
		// Ordinal sorting makes the lists and the copy order independent of file system
		// enumeration order.
		foreach (var ((programm, rid), (fassung, pfad)) in
		         archivefassung.OrderBy(e => e.Key.Programm, StringComparer.Ordinal)
		                       .ThenBy(e => e.Key.Rid, StringComparer.Ordinal)) {
			var (datei, groesse, sha256) = Kopiere(pfad, ziel);
			archive.Add(new(programm, fassung, rid, datei, groesse, sha256));
		}

		foreach (var ((art, plattform), (fassung, pfad)) in
		         installerfassung.OrderBy(e => e.Key.Plattform, StringComparer.Ordinal)
		                         .ThenBy(e => e.Key.Art, StringComparer.Ordinal)) {
			var (datei, groesse, sha256) = Kopiere(pfad, ziel);
			installer.Add(new(art, plattform, fassung, datei, groesse, sha256));
		}

		// A platform is reported only when no program has an archive for it. One program missing
		// on a platform goes unreported.
		var ohneArchiv = Plattformen.Where(p => !archive.Any(a => a.Rid == p.Rid)).Select(p => p.Name).ToList();
		if (ohneArchiv.Count > 0)
			meldungen.Add("Ohne Archiv (dist/veroeffentlichen.sh auf diesem System bauen): "
			              + string.Join(", ", ohneArchiv) + ".");

		var paketeordner = Path.Combine(artefakte, "pakete");
		if (Directory.Exists(paketeordner)) {
			string nugetOrdner = Path.Combine(ziel, "nuget");
			// All matching packages are listed, including several versions of one identifier, in
			// ordinal file name order.
			foreach (string pfad in Directory.EnumerateFiles(paketeordner).Order(StringComparer.Ordinal)) {
				var kennungnameTr = Path.GetFileName(pfad);
				Match treffer = Paketname.Match(kennungnameTr);
				if (treffer.Success) {
					// The folder is created only on the first match, so nuget/ stays absent when
					// there is no package.
					Directory.CreateDirectory(nugetOrdner);
					File.Copy(pfad, Path.Combine(nugetOrdner, kennungnameTr), true);
					pakete.Add(new(treffer.Groups["kennung"].Value, treffer.Groups["fassung"].Value,
						"nuget/" + kennungnameTr));
				}
			}
		}

		if (pakete.Count == 0)
			meldungen.Add("Keine Pakete (dist/pakete.sh legt sie nach artefakte/pakete).");

		return new(archive, pakete, installer);
	}

	/// <summary>
	/// Baut die Programme-Tabelle: eine Zeile je Plattform, eine Spalte je Programm (Anzeigename),
	/// Zelle verlinkt mit Groesse und <c>.sha256</c>-Verweis. <paramref name="ohneArchive"/>
	/// erscheint, wenn es kein Archiv gibt. Eine Plattform, fuer die kein Programm ein Archiv hat,
	/// bekommt keine Zeile.
	/// </summary>
	public string Programme(IReadOnlyList<Archiv> archive, string ohneArchive) {
		ArgumentNullException.ThrowIfNull(archive);
		if (archive.Count == 0)
			return ohneArchive;
		var t = new StringBuilder("| Plattform |");
		foreach ((string _, string name) in _programme)
			t.Append(' ').Append(name).Append(" |");
		t.Append("\n|---|").Append(string.Concat(_programme.Select(_ => "---|"))).Append('\n');
		foreach ((string rid, string zeile) in Plattformen) {
			// At most one archive exists per program and rid, as the collection keeps only the
			// newest. Missing ones stay null and become a dash cell.
			Archiv[] zellen = _programme.Select(p => archive.FirstOrDefault(a => a.Rid == rid && a.Programm == p.Programm)).ToArray();
			if (zellen.All(z => z is null))
				continue;
			t.Append("| ").Append(zeile).Append(" |");
			foreach (Archiv? z in zellen)
				t.Append(' ').Append(Zelle(z?.Datei, z?.Groesse ?? 0)).Append(" |");
			t.Append('\n');
		}
		t.Append("\nAlle Programme sind vorab übersetzt (AOT): eine Datei ohne .NET-Laufzeit,"
		         + " klein und sofort gestartet.\n");
		t.Append("\nJede Datei hat daneben eine Prüfsumme (`.sha256`). Prüfen unter Linux und macOS mit "
		         + "`shasum -a 256 -c <Datei>.sha256`, unter Windows mit "
		         + "`Get-FileHash <Datei> -Algorithm SHA256`.\n");
		return t.ToString();
	}

	/// <summary>
	/// Baut die Tabelle der Installationspakete: eine Zeile je Plattform (Windows, Linux), Spalten je
	/// Art (MSIX, .deb, .rpm) mit Groesse, Pruefsumme und Direktlink. Ohne Installationspaket nur ein
	/// Hinweis.
	/// </summary>
	public static string Installationspakete(IReadOnlyList<Installer> installer) {
		ArgumentNullException.ThrowIfNull(installer);
		if (installer.Count == 0)
			return "Installationspakete (MSIX, `.deb`, `.rpm`) erscheinen hier mit der nächsten Auslieferung.";
		var t = new StringBuilder("| Plattform | MSIX | `.deb` | `.rpm` |\n|---|---|---|---|\n");
		// InstallerAus only produces these three platform names, so every installer has a row
		// here.
		foreach (string plattform in new[] {"Windows x64", "Linux x64", "Linux ARM64"}) {
			if (!installer.Any(i => i.Plattform == plattform))
				continue;
			Installer? msix = installer.FirstOrDefault(i => i.Plattform == plattform && i.Art == "msix");
			Installer? deb = installer.FirstOrDefault(i => i.Plattform == plattform && i.Art == "deb");
			Installer? rpm = installer.FirstOrDefault(i => i.Plattform == plattform && i.Art == "rpm");
			t.Append("| ").Append(plattform).Append(" | ").Append(Zelle(msix?.Datei, msix?.Groesse ?? 0))
				.Append(" | ").Append(Zelle(deb?.Datei, deb?.Groesse ?? 0)).Append(" | ")
				.Append(Zelle(rpm?.Datei, rpm?.Groesse ?? 0)).Append(" |\n");
		}

		t.Append("\n**MSIX** installiert die App unter Windows sauber (Startmenü, saubere "
		         + "Deinstallation). **`.deb`** für Debian/Ubuntu (`sudo apt install ./<Datei>`), **`.rpm`** "
		         + "für Fedora/RHEL/openSUSE (`sudo dnf install ./<Datei>`); beide legen einen Menüeintrag an. "
		         + "Die SmartScreen-Hinweise unter Windows gelten auch für das MSIX (selbst ausgestelltes "
		         + "Zertifikat).\n");
		return t.ToString();
	}

	/// <summary>Baut die Pakettabelle: eine Zeile je Paket, ohne Prüfsumme; ohne Paket der Ersatztext.</summary>
	public static string Pakete(IReadOnlyList<Paket> pakete, string ohnePakete) {
		ArgumentNullException.ThrowIfNull(pakete);
		if (pakete.Count == 0)
			return ohnePakete;
		var t = new StringBuilder("| Paket | Fassung |\n|---|---|\n");
		foreach (Paket p in pakete)
			t.Append("| [").Append(p.Kennung).Append("](").Append(p.Datei).Append(") | ")
				.Append(p.Fassung).Append(" |\n");
		return t.ToString();
	}

	/// <summary>Menschenlesbare Groesse (KB unter einem MB, sonst MB).</summary>
	public static string Groesse(long bytes) {
		// 1,572,864 bytes gives "1,5 MB"; the comma comes from replacing the invariant dot. Just
		// below one MB, 1,048,575 bytes rounds to "1024 KB".
		return bytes < (1024 * 1024) ? (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB" :
			(bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " MB";
	}

	/// <summary>
	/// Kopiert eine Datei in den <c>downloads</c>-Ordner des Ziels, schreibt die
	/// <c>.sha256</c>-Pruefsumme daneben (<c>sha256sum</c>-Format) und liefert Dateiname (unter
	/// <c>downloads/</c>), Groesse und Pruefsumme zurueck.
	/// </summary>
	private static (string Datei, long Groesse, string Sha256) Kopiere(string pfad, string ziel) {
		var ordner = Directory.CreateDirectory(Path.Combine(ziel, "downloads")).FullName;
		var name = Path.GetFileName(pfad);
		File.Copy(pfad, Path.Combine(ordner, name), true);
		string sha256;
		// Hash and size come from the source file, read after the copy.
		using (var strom = File.OpenRead(pfad))
			sha256 = Convert.ToHexStringLower(SHA256.HashData(strom));
		// This is a sha256sum line: lowercase hex, two spaces, file name. There is no BOM, since
		// it would sit before the hash and the check tools would not read the line.
		File.WriteAllText(Path.Combine(ordner, name + ".sha256"), sha256 + "  " + name + "\n",
			new UTF8Encoding(false));
		return ("downloads/" + name, new FileInfo(pfad).Length, sha256);
	}

	/// <summary>
	/// An en dash marks a missing cell.
	/// </summary>
	private static string Zelle(string? datei, long groesse) => datei is null
		? "–"
		: $"[{Path.GetFileName(datei)}]({datei}) ({Groesse(groesse)}, [SHA-256]({datei}.sha256))";

	/// <summary>
	/// Names are checked in the order MSIX, .deb, .rpm, and the first match wins. Without a Linux
	/// package name the .deb and .rpm patterns are null and skipped. Any other name returns null.
	/// </summary>
	private (string Art, string Plattform, Version Fassung)? InstallerAus(string name) {
		Match m = _msixname.Match(name);
		if (m.Success && Version.TryParse(m.Groups["fassung"].Value, out Version mfassung))
			return ("msix", "Windows x64", mfassung);
		Match d = _debname?.Match(name);
		if (d?.Success == true && Version.TryParse(d.Groups["fassung"].Value, out Version dfassung))
			return ("deb", d.Groups["arch"].Value == "amd64" ? "Linux x64" : "Linux ARM64", dfassung);
		Match r = _rpmname?.Match(name);
		if (r?.Success == true && Version.TryParse(r.Groups["fassung"].Value, out Version rfassung))
			return ("rpm", r.Groups["arch"].Value == "x86_64" ? "Linux x64" : "Linux ARM64", rfassung);
		return null;
	}

	/// <summary>Ein Archiv aus dem Artefakt-Ordner, mit Groesse und Pruefsumme.</summary>
	public sealed record Archiv(string Programm, Version Fassung, string Rid, string Datei, long Groesse,
		string Sha256);

	/// <summary>Ein NuGet-Paket aus dem Artefakt-Ordner, ohne Pruefsumme.</summary>
	public sealed record Paket(string Kennung, string Fassung, string Datei);

	/// <summary>Ein Installationspaket (MSIX, <c>.deb</c> oder <c>.rpm</c>) aus dem Artefakt-Ordner.</summary>
	public sealed record Installer(string Art, string Plattform, Version Fassung, string Datei, long Groesse,
		string Sha256);

	/// <summary>Der einmal eingelesene Artefakt-Ordner: Archive, Installationspakete, Pakete.</summary>
	public sealed record Downloads(IReadOnlyList<Archiv> Archive, IReadOnlyList<Paket> Pakete,
		IReadOnlyList<Installer> Installer);
}
