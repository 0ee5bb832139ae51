/*
 * Reads solution files in two formats, and project files, into Mappe and ProjektInfo records,
 * limiting file size, nesting depth and entry counts. Lies and LiesProjekt both start with Inhalt,
 * which returns null with a message for a missing, oversized or unreadable file, and that message
 * becomes the record's only Fehler entry. Text solutions are scanned line by line with two
 * regexes, while slnx and csproj files go through an XmlReader built by SichereEinstellungen.
 * Every relative path goes through VollerPfad, and entries whose path cannot be resolved are
 * dropped without a message.
 */
using System.Text.RegularExpressions;
using System.Xml;

namespace Wellavik.Studio.Erweiterungen.CSharp;

/// <summary>
/// Liest Lösungsdateien (sln, slnx) und Projektdateien (csproj) mit festen Lesegrenzen.
/// </summary>
internal static partial class Mappen
{
    /// <summary>Größter gelesener Text.</summary>
    public const long MaxBytes = 5L * 1024 * 1024;

    /// <summary>Größte Schachtelung beim Durchgang.</summary>
    public const int MaxTiefe = 32;

    /// <summary>Größte Zahl angezeigter Projekte.</summary>
    public const int MaxProjekte = 2000;

    /// <summary>
    /// Project lines whose type GUID equals this value, compared case-insensitively, are treated as
    /// folders: they get no path and only supply names to folder paths.
    /// </summary>
    private const string OrdnerTyp = "2150E333-8FDC-42A3-9474-1A3956D46DE8";

    // ==========================================================================================
    // Projektzeile und Verschachtelung
    // ==========================================================================================

    [GeneratedRegex("""^Project\("\{(?<typ>[0-9A-Fa-f-]{36})\}"\)\s*=\s*"(?<name>[^"]*)"\s*,\s*"(?<pfad>[^"]*)"\s*,\s*"\{(?<id>[0-9A-Fa-f-]{36})\}"\s*$""")]
    private static partial Regex ProjektZeile();

    /// <summary>
    /// Matches a "{child} = {parent}" line. It is only tried inside the NestedProjects section, so
    /// the same shape elsewhere is ignored.
    /// </summary>
    [GeneratedRegex(@"^\s*\{(?<kind>[0-9A-Fa-f-]{36})\}\s*=\s*\{(?<eltern>[0-9A-Fa-f-]{36})\}\s*$")]
    private static partial Regex Verschachtelung();

    // ==========================================================================================
    // Lösung
    // ==========================================================================================

    /// <summary>Liest eine Lösungsdatei.</summary>
    public static Mappe Lies(string pfad)
    {
        var name = Path.GetFileNameWithoutExtension(pfad);
        // fehler is set exactly when inhalt is null, which is why the null-forgiving operator is
        // used on it.
        var inhalt = Inhalt(pfad, out var fehler);
        if (inhalt is null) return new Mappe(pfad, name, [], [], [fehler!]);

        // The format is chosen by extension alone: anything not ending in .slnx, ignoring case, is
        // parsed as the text format.
        return pfad.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)
            ? LiesSlnx(pfad, name, inhalt)
            : LiesSln(pfad, name, inhalt);
    }

    private static Mappe LiesSln(string pfad, string name, string text)
    {
        var ordner = Path.GetDirectoryName(pfad) ?? "";
        var fehler = new List<string>();
        // Keyed by entry GUID. A null Pfad marks a folder, and reihenfolge keeps the entries in
        // the order they first appear for the output.
        var eintraege = new Dictionary<string, (string Name, string? Pfad)>(StringComparer.OrdinalIgnoreCase);
        var reihenfolge = new List<string>();
        // Maps child GUID to parent GUID; a later line for the same child overwrites the earlier
        // one.
        var eltern = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var imVerschachtelungsabschnitt = false;
        var zuMehr = false;

        foreach (var zeile in text.AsSpan().EnumerateLines())
        {
            // Works on a trimmed copy so that indented lines still match the anchored prefixes and
            // regexes.
            var z = zeile.Trim().ToString();

            if (z.StartsWith("GlobalSection(NestedProjects)", StringComparison.Ordinal))
                imVerschachtelungsabschnitt = true;
            else if (z.StartsWith("EndGlobalSection", StringComparison.Ordinal))
                imVerschachtelungsabschnitt = false;
            else
            {
                if (imVerschachtelungsabschnitt)
                {
                    var v = Verschachtelung().Match(z);
                    // A matching nesting line is consumed here; a non-matching line inside the
                    // section falls through to the project-line checks.
                    if (v.Success) { eltern[v.Groups["kind"].Value] = v.Groups["eltern"].Value; continue; }
                }

                if (!z.StartsWith("Project(", StringComparison.Ordinal)) continue;

                var m = ProjektZeile().Match(z);
                if (!m.Success) continue;

                var id = m.Groups["id"].Value;
                // For duplicate GUIDs the first occurrence wins.
                if (eintraege.ContainsKey(id)) continue;

                var istOrdner = m.Groups["typ"].Value.Equals(OrdnerTyp, StringComparison.OrdinalIgnoreCase);

                // Gezählt werden nur Projekte, nicht Ordner.
                if (!istOrdner
                    && eintraege.Values.Count(e => e.Pfad is not null) >= MaxProjekte)
                {
                    // Dropped projects only set a flag, so a single message is added after the
                    // loop however many were skipped.
                    zuMehr = true;
                    continue;
                }

                // Project paths are resolved against the directory of the solution file.
                var voll = istOrdner ? null : VollerPfad(ordner, m.Groups["pfad"].Value);

                // Ein Ordner hat gar keinen Pfad. Ein Projekt, dessen Pfad nicht aufzulösen ist,
                // wird übersprungen.
                if (istOrdner || voll is not null)
                {
                    eintraege[id] = (m.Groups["name"].Value, voll);
                    reihenfolge.Add(id);
                }
            }
        }

        var kreis = false;

        // Walks parent links upward while the parent is a known folder entry; an unknown parent or
        // a project parent ends the walk. For example, P nested in B and B nested in A gives
        // "A/B".
        string OrdnerVon(string id)
        {
            var stufen = new List<string>();
            var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id };
            var aktuell = id;
            while (eltern.TryGetValue(aktuell, out var p)
                   && eintraege.TryGetValue(p, out var e)
                   && e.Pfad is null)
            {
                // A repeated GUID or reaching MaxTiefe levels sets kreis and stops the walk,
                // keeping the levels gathered so far as a partial path.
                if (!gesehen.Add(p) || stufen.Count >= MaxTiefe) { kreis = true; break; }
                // Inserted at the front because the walk runs from the innermost folder outwards.
                stufen.Insert(0, e.Name);
                aktuell = p;
            }
            return string.Join('/', stufen);
        }

        var projekte = new List<MappenProjekt>();
        var ordnerInsgesamt = new List<string>();
        foreach (var id in reihenfolge)
        {
            var (eintragName, voll) = eintraege[id];
            var ordnerVon = OrdnerVon(id);
            // A folder is listed with its own name appended, so B under A becomes "A/B". A project
            // keeps only the path of the folder that contains it.
            if (voll is null)
                ordnerInsgesamt.Add(ordnerVon.Length == 0 ? eintragName : ordnerVon + "/" + eintragName);
            else
                projekte.Add(new MappenProjekt(eintragName, voll, ordnerVon));
        }

        if (kreis)
            fehler.Add(pfad + ": Ordner im Kreis verschachtelt; der Kreis wurde aufgelöst.");
        if (zuMehr)
            fehler.Add(pfad + $": mehr als {MaxProjekte} Projekte; weitere werden nicht gezeigt.");

        // Distinct merges folder entries that produce the same path.
        return new Mappe(pfad, name, projekte, ordnerInsgesamt.Distinct(StringComparer.Ordinal).ToList(), fehler);
    }

    private static Mappe LiesSlnx(string pfad, string name, string text)
    {
        var ordner = Path.GetDirectoryName(pfad) ?? "";
        var projekte = new List<MappenProjekt>();
        var ordnerInsgesamt = new List<string>();
        var fehler = new List<string>();

        try
        {
            using var leser = XmlReader.Create(new StringReader(text), SichereEinstellungen());
            // Holds the name of each open, non-empty Folder element, with the innermost on top.
            var stapel = new Stack<string>();
            while (leser.Read())
            {
                // Checked on every node, so too much nesting ends up in the catch and yields the
                // error-only Mappe.
                if (leser.Depth > MaxTiefe) throw new XmlException("zu tief geschachtelt");

                // A self-closing Folder produces no EndElement, which is why it is never pushed.
                if (leser.NodeType == XmlNodeType.EndElement && leser.LocalName == "Folder" && stapel.Count > 0)
                    stapel.Pop();
                else if (leser.NodeType == XmlNodeType.Element)
                {
                    if (leser.LocalName == "Folder")
                    {
                        // Surrounding slashes are trimmed and backslashes turned into /, so
                        // "/A/B/" becomes "A/B".
                        var n = (leser.GetAttribute("Name") ?? "").Trim('/').Replace('\\', '/');
                        if (n.Length > 0) ordnerInsgesamt.Add(n);
                        if (!leser.IsEmptyElement) stapel.Push(n);
                    }
                    else if (leser.LocalName == "Project")
                    {
                        var relativ = leser.GetAttribute("Path");
                        // A Project counts only when its depth equals one plus the number of open
                        // folders. Directly under the root element it is at depth 1 with no
                        // folders; inside one Folder it is at depth 2. Projects nested in any
                        // other element are skipped.
                        if (relativ is null || !ElternSindBekannt(leser.Depth, stapel.Count)) continue;

                        // Reaching the limit stops the whole document, so folders that come later
                        // are not collected either.
                        if (projekte.Count >= MaxProjekte)
                        {
                            fehler.Add(pfad + $": mehr als {MaxProjekte} Projekte; weitere werden nicht gezeigt.");
                            break;
                        }

                        // The name comes from the file name, and the folder is the innermost stack
                        // entry used as it stands, not joined with the outer ones.
                        if (VollerPfad(ordner, relativ) is { } voll)
                            projekte.Add(new MappenProjekt(Path.GetFileNameWithoutExtension(voll), voll,
                                stapel.Count > 0 ? stapel.Peek() : ""));
                    }
                }
            }
        }
        catch (XmlException ex)
        {
            // Any XML error discards everything gathered so far, including projects already found.
            return new Mappe(pfad, name, [], [], [pfad + ": " + ex.Message]);
        }

        return new Mappe(pfad, name, projekte, ordnerInsgesamt.Distinct(StringComparer.Ordinal).ToList(), fehler);
    }

    /// <summary>Ein Projekt zählt nur, wenn es direkt unter der Wurzel oder dem innersten offenen Ordner steht.</summary>
    private static bool ElternSindBekannt(int tiefe, int offeneOrdner) => tiefe == 1 + offeneOrdner;

    // ==========================================================================================
    // Projektdatei
    // ==========================================================================================

    /// <summary>Liest eine csproj-Datei.</summary>
    public static ProjektInfo LiesProjekt(string pfad)
    {
        var name = Path.GetFileNameWithoutExtension(pfad);
        var inhalt = Inhalt(pfad, out var fehler);
        // Same early return as in Lies, with the read error as the only Fehler entry.
        if (inhalt is null) return new ProjektInfo(pfad, name, null, [], [], [fehler!]);

        var ordner = Path.GetDirectoryName(pfad) ?? "";
        string? ausgabe = null;
        var verweise = new List<string>();
        var pakete = new List<string>();

        try
        {
            using var leser = XmlReader.Create(new StringReader(inhalt), SichereEinstellungen());
            while (leser.Read())
            {
                if (leser.Depth > MaxTiefe) throw new XmlException("zu tief geschachtelt");
                if (leser.NodeType != XmlNodeType.Element) continue;

                switch (leser.LocalName)
                {
                    case "OutputType":
                        // ??= evaluates the right side only while ausgabe is null, so the first
                        // OutputType wins and later ones are not read.
                        ausgabe ??= leser.ReadElementContentAsString().Trim();
                        break;
                    case "ProjectReference":
                        // Include is resolved against the project's directory; unresolvable
                        // entries are dropped, and MaxProjekte also caps the number of references.
                        if (verweise.Count < MaxProjekte
                            && leser.GetAttribute("Include") is { } v
                            && VollerPfad(ordner, v) is { } voll)
                            verweise.Add(voll);
                        break;
                    case "PackageReference":
                        // The Version attribute is appended after a space, so "Foo" with "1.2"
                        // gives "Foo 1.2". Without the attribute only the id is kept.
                        if (pakete.Count < MaxProjekte && leser.GetAttribute("Include") is { Length: > 0 } p)
                            pakete.Add(leser.GetAttribute("Version") is { Length: > 0 } vv ? p + " " + vv : p);
                        break;
                }
            }
        }
        catch (XmlException ex)
        {
            // An XML error discards partial results, including any OutputType already read.
            return new ProjektInfo(pfad, name, null, [], [], [pfad + ": " + ex.Message]);
        }

        // On success Fehler stays empty, even when some references were dropped.
        return new ProjektInfo(pfad, name, ausgabe, verweise, pakete, []);
    }

    // ==========================================================================================
    // XML: harte Grenzen. XmlReader mit festgesetzten Einstellungen, getrennt von Dateimaßen.
    // ==========================================================================================

    private static XmlReaderSettings SichereEinstellungen() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersInDocument = MaxBytes,
        IgnoreComments = true,
        IgnoreWhitespace = true,
    };

    // ==========================================================================================
    // Dateien und Pfade
    // ==========================================================================================

    /// <summary>Der Text nach harter Grenze oder kein Wert mit ausgefüllter Fehlernachricht.</summary>
    private static string? Inhalt(string pfad, out string? fehler)
    {
        fehler = null;
        try
        {
            var info = new FileInfo(pfad);
            if (!info.Exists) { fehler = pfad + ": nicht gefunden."; return null; }
            // The size is checked in bytes before reading. The XML readers limit characters
            // separately through MaxCharactersInDocument.
            if (info.Length > MaxBytes)
            {
                // Integer division shows the limit as whole megabytes, which is 5 here.
                fehler = $"{pfad}: grösser als {MaxBytes / 1024 / 1024} MB, nicht gelesen.";
                return null;
            }
            return File.ReadAllText(pfad);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Only the listed exception types become messages; any other exception propagates to
            // the caller.
            fehler = pfad + ": " + ex.Message;
            return null;
        }
    }

    /// <summary>Löst einen Verweis relativ zum Ordner zu einem vollen Pfad auf; null, wenn er leer,
    /// zu lang oder kein gültiger Pfad ist.</summary>
    private static string? VollerPfad(string ordner, string relativ)
    {
        // Rejects blank input, more than 1024 characters, or an embedded NUL before any path API
        // is called.
        if (string.IsNullOrWhiteSpace(relativ) || relativ.Length > 1024
            || relativ.Contains('\0', StringComparison.Ordinal)) return null;
        try
        {
            // Both separator kinds become the platform separator, and GetFullPath collapses "..".
            // For example, "/src" with "..\Lib\L.csproj" gives "/Lib/L.csproj" on Unix.
            var ziel = Path.GetFullPath(Path.Combine(ordner, relativ.Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar)));
            return ziel;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved becomes null, and every caller drops that entry.
            return null;
        }
    }
}
