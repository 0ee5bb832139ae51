using Wellavik.Studio.Erweiterung;
using Wellavik.Studio.Protokoll;
using System.Security;

namespace Wellavik.Studio.Erweiterungen.CSharp;

/// <summary>Baumansicht „csharp.projektmappe" für die Seitenleiste — Projektmappen, Projekte, ihre Verweise und
/// NuGet-Pakete sowie die Ordner und Dateien im angezeigten Arbeitsordner.</summary>
internal sealed class Projektmappe : IBaumAnbieter
{
    /// <summary>
    /// Caps the entries read from one folder; once the limit is reached, reading stops and a
    /// trailing "… weitere" node is shown instead of the rest.
    /// </summary>
    public const int MaxEintraege = 5000;
    /// <summary>
    /// Unit separator between the kind letter and the paths in a node id, so paths containing
    /// ordinary punctuation still split cleanly.
    /// </summary>
    private const char Trenner = '\u001F';

    /// <summary>Ordner, die der Ordnerbaum auslässt.</summary>
    private static readonly HashSet<string> Ausgeblendet = new(StringComparer.OrdinalIgnoreCase) { "bin", "obj", "node_modules" };

    /// <summary>
    /// Guards the lazy read of the project state, so concurrent tree, task and profile requests
    /// share one read.
    /// </summary>
    private readonly Lock _sperre = new();
    private ProjektStand? _stand;
    private string? _wurzel;

    public Projektmappe(string? wurzel) => _wurzel = wurzel;

    /// <summary>Der angezeigte Programmordner — setzen vergisst die gelesenen Projektdateien, der nächste Blick liest neu.</summary>
    public string? Wurzel { get => _wurzel; set { _wurzel = value; Vergiss(); } }

    /// <summary>Die gelesenen Projektdateien unter dem Programmordner — einmal lesen, bis er wechselt oder neu
    /// gelesen wird; Aufgaben und Startprofile lesen denselben Stand.</summary>
    public ProjektStand Stand { get { lock (_sperre) return _stand ??= ProjektStand.Lies(Wurzel); } }

    /// <summary>
    /// Only drops the cached state; the next access to Stand rereads everything under the root.
    /// </summary>
    public void Vergiss() { lock (_sperre) _stand = null; }

    /// <summary>Die Kinder eines Knotens, null für die Wurzel: Projektmappen oder Projekte, darunter
    /// Projektmappenordner, Projekte, Abhängigkeiten und Ordner.</summary>
    public Task<IReadOnlyList<BaumKnoten>> KinderAsync(string? knoten, CancellationToken abbruch)
        => Task.FromResult<IReadOnlyList<BaumKnoten>>(Kinder(knoten));

    private List<BaumKnoten> Kinder(string? knoten)
    {
        var stand = Stand;
        if (knoten is null)
        {
            // With any solution present, only solutions are shown at the root; projects appear
            // only beneath them.
            if (stand.Mappen.Count > 0) return stand.Mappen.Select(m => new BaumKnoten("m" + Trenner + m.Pfad, $"Projektmappe „{m.Name}“ ({Anzahl(m.Projekte.Count)})", "mappe", true, Kontextwerte: "mappe")).ToList();
            return stand.Projekte.Select(ProjektKnoten).ToList();
        }
        // Node ids are kind letter plus fields, e.g. "o␟C:\a.sln␟src/tests" splits into three
        // parts for a solution folder.
        var teile = knoten.Split(Trenner);
        switch (teile)
        {
            // Projektmappe: ihre Ordner und ihre Projekte.
            case ["m", var einmappe] when Mappe(stand, einmappe) is { } mappe:
                return Ebene(stand, mappe, null);
            case ["o", var einmappe, var ordner] when Mappe(stand, einmappe) is { } mappe:
                return Ebene(stand, mappe, ordner);
            case ["p", var einpfad]:
                // A project not in the cached state is read directly from its file, so nodes still
                // expand after the cache is dropped.
                return ProjektKinder(stand.Projekt(einpfad) ?? Mappen.LiesProjekt(einpfad));
            case ["a", var einpfad]
                when (stand.Projekt(einpfad) ?? Mappen.LiesProjekt(einpfad)) is ProjektInfo p:
                // Projektverweise, dann Pakete.
                {
                    var liste = new List<BaumKnoten>();
                    liste.AddRange(p.Verweise.Select(v => new BaumKnoten("v" + Trenner + p.Pfad + Trenner + v, Path.GetFileNameWithoutExtension(v), "projekt", false, "studio.dateiOeffnen", [v])));
                    liste.AddRange(p.Pakete.Select(n => new BaumKnoten("n" + Trenner + p.Pfad + Trenner + n, n, "paket", false)));
                    return liste;
                }
            case ["d", var einpfad]:
                // Der angeklickte Ordner, samt Unter- und Dateieinträgen.
                return Ordner(einpfad);
            default:
                // Unknown kinds, wrong part counts, "w" overflow nodes and solutions no longer in
                // the state all yield no children.
                return [];
        }
    }

    /// <summary>Projekt → Abhängigkeiten (sofern es Verweise oder Pakete hat) und die Einträge seines Ordners.</summary>
    private List<BaumKnoten> ProjektKinder(ProjektInfo p)
    {
        var liste = new List<BaumKnoten>();
        // The dependencies node is added only when there is something to list under it.
        if (p.Verweise.Count + p.Pakete.Count > 0) liste.Add(new BaumKnoten("a" + Trenner + p.Pfad, "Abhängigkeiten", "abhaengigkeiten", true));
        var ordner = Path.GetDirectoryName(p.Pfad);
        if (ordner is not null) liste.AddRange(Ordner(ordner));
        return liste;
    }

    /// <summary>Eine Ebene einer Projektmappe — die Projektmappenordner direkt unter dem gegebenen Ordner (null
    /// für die oberste Ebene) und die Projekte, die zu ihm zählen, je alphabetisch.</summary>
    private static List<BaumKnoten> Ebene(ProjektStand stand, Mappe mappe, string? ordner)
    {
        // Folder paths use '/' separators, e.g. "src/tests" has the parent "src" if the solution
        // declares "src".
        var bekannt = mappe.Ordner.ToHashSet(StringComparer.Ordinal);
        // Der übergeordnete Projektmappenordner, sofern die Mappe ihn kennt.
        string? Eltern(string o)
        {
            var s = o.LastIndexOf('/');
            // A separator at index 0 or an undeclared prefix counts as top level, so folders are
            // never orphaned.
            return s > 0 && bekannt.Contains(o[..s]) ? o[..s] : null;
        }
        bool IstEbene(string o) => Eltern(o) == ordner;
        var liste = new List<BaumKnoten>();
        foreach (var o in mappe.Ordner.Where(IstEbene).Order(StringComparer.OrdinalIgnoreCase))
            liste.Add(new BaumKnoten("o" + Trenner + mappe.Pfad + Trenner + o, o[(o.LastIndexOf('/') + 1)..], "ordner", true,
                Kontextwerte: "loesungsordner"));
        // At the top level this also takes projects whose folder the solution does not declare, so
        // none go missing.
        bool ImOrdner(MappenProjekt p) => ordner is null
            ? p.Ordner.Length == 0 || !bekannt.Contains(p.Ordner)
            : p.Ordner == ordner;
        foreach (var p in mappe.Projekte.Where(ImOrdner).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            liste.Add(ProjektKnoten(stand.Projekt(p.Pfad) ?? new ProjektInfo(p.Pfad, p.Name, null, [], [], [])) with { Text = p.Name });
        return liste;
    }

    private static string Anzahl(int n) => n == 1 ? "1 Projekt" : n + " Projekte";
    private static Mappe? Mappe(ProjektStand stand, string pfad) => stand.Mappen.FirstOrDefault(m => m.Pfad == pfad);

    private static BaumKnoten ProjektKnoten(ProjektInfo p) => new(
        "p" + Trenner + p.Pfad, p.Name, "projekt", true,
        Kontextwerte: p.IstProgramm ? "programm" : "projekt");

    private List<BaumKnoten> Ordner(string ordner)
    {
        // Folders outside the workspace are never read, even if a node id names them.
        if (!ImArbeitsordner(ordner)) return [];
        var ordnerliste = new List<(string Name, string Pfad)>();
        var datei = new List<(string Name, string Pfad)>();
        var gekappt = false;
        try
        {
            foreach (var eintrag in new DirectoryInfo(ordner).EnumerateFileSystemInfos())
            {
                // Hidden entries starting with a dot are skipped for files and folders alike.
                if (eintrag.Name.StartsWith('.')) continue;
                if (eintrag is DirectoryInfo && Ausgeblendet.Contains(eintrag.Name)) continue;
                // Checked before adding, so at most MaxEintraege entries are kept and the overflow
                // node marks the cut.
                if (ordnerliste.Count + datei.Count >= MaxEintraege) { gekappt = true; break; }
                (eintrag is DirectoryInfo ? ordnerliste : datei).Add((eintrag.Name, eintrag.FullName));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // An unreadable folder shows as empty instead of failing the whole tree request.
            return [];
        }
        var liste = new List<BaumKnoten>();
        liste.AddRange(ordnerliste.OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase).Select(o =>
            new BaumKnoten("d" + Trenner + o.Pfad, o.Name, "ordner", true, Kontextwerte: "ordner")));
        // Dateien öffnen sich beim Anklicken.
        liste.AddRange(datei.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Select(d =>
            new BaumKnoten("f" + Trenner + d.Pfad, d.Name, "datei", false, "studio.dateiOeffnen", [d.Pfad], Kontextwerte: "datei")));
        // The overflow node has no icon and no command; its "w" kind has no children.
        if (gekappt) liste.Add(new BaumKnoten("w" + Trenner + ordner, "… weitere", null, false));
        return liste;
    }

    /// <summary>Der Pfad aus einem Knoten (`kind␟pfad`: Mappe, Projekt, Ordner oder Datei) — sonst null.</summary>
    public static string? PfadAus(string knoten)
    {
        var teile = (knoten ?? "").Split(Trenner);
        // Only ids with exactly two parts and a nonempty path count; "a", "v", "n" and "o" ids
        // return null.
        return teile is [var k, { Length: > 0 } pfad] && k is "m" or "p" or "d" or "f" ? pfad : null;
    }

    /// <summary>Liegt der Pfad im angezeigten Arbeitsordner oder ist er es selbst — nur dort werden Ordner gelesen
    /// und ordnerbezogene Befehle ausgeführt.</summary>
    public bool ImArbeitsordner(string pfad)
    {
        if (Wurzel is null || string.IsNullOrEmpty(pfad)) return false;
        try
        {
            var ordner = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Wurzel));
            var gefragt = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pfad));
            // Linux paths are compared case-sensitively, others ignore case.
            var groß = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // The trailing separator keeps "C:\app2" from matching the root "C:\app".
            return gefragt.Equals(ordner, groß) || gefragt.StartsWith(ordner + Path.DirectorySeparatorChar, groß);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
}
