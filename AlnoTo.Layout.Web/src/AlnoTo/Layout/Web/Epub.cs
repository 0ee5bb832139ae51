using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace AlnoTo.Layout.Web;

/// <summary>Kopf des EPUB.</summary>
public sealed record EpubOptionen
{
    /// <summary>Buchtitel.</summary>
    public string Titel { get; init; } = "Katalog";

    /// <summary>Sprache (BCP 47).</summary>
    public string Sprache { get; init; } = "de";

    /// <summary>Autor.</summary>
    public string? Autor { get; init; }

    /// <summary>Buchkennung; Vorgabe: aus Titel, Autor und Änderungsdatum.</summary>
    public string? Kennung { get; init; }

    /// <summary>Änderungsdatum (UTC); Vorgabe: die Zeit des Aufrufs.</summary>
    public DateTimeOffset? Geaendert { get; init; }

    /// <summary>Je Seite zwei Flächen – der Inhalt reflowt je Fläche.</summary>
    public bool Doppelseiten { get; init; } = true;

    /// <summary>Die Titelseite liegt allein auf der ersten Fläche.</summary>
    public bool TitelseiteEinzeln { get; init; } = true;
}

/// <summary>Ein EPUB mit den Funden beim Bau.</summary>
public sealed record EpubAusgabe(byte[] Datei, IReadOnlyList<string> Funde);

/// <summary>
/// Webschriften der Seiten im Paket – je Schrift einmal, als <c>.woff2</c>.
/// </summary>
internal sealed class SchriftAblage
{
    /// <summary>
    /// Compared by reference, so the program of a font object already seen is not hashed again.
    /// </summary>
    private readonly Dictionary<Fonts.PhysicalFont, Eintrag> _nachSchrift = new(
        ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Keyed by a SHA-256 of the font program, so different font objects with identical bytes share
    /// one entry, one name and one file.
    /// </summary>
    private readonly Dictionary<string, Eintrag> _nachHash = new(StringComparer.Ordinal);

    private readonly List<Eintrag> _eintraege = [];

    /// <summary>Registriert die Nutzung und liefert die Familie für CSS.</summary>
    internal string Familie(Fonts.PhysicalFont schrift, string text)
    {
        var programm = schrift.Program;
        if (!_nachSchrift.TryGetValue(schrift, out var eintrag))
        {
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(programm.Bytes.Span));
            if (!_nachHash.TryGetValue(hash, out eintrag))
            {
                // Names count distinct programs in order of first use, so the first becomes
                // "wellavik-schrift-1".
                eintrag = new Eintrag($"wellavik-schrift-{_eintraege.Count + 1}",
                    programm);
                _nachHash[hash] = eintrag;
                _eintraege.Add(eintrag);
            }

            _nachSchrift[schrift] = eintrag;
        }

        // Glyphs gather over every call for this entry, so the subset covers all text set in that
        // font on any page.
        foreach (var zeichen in text.EnumerateRunes())
        {
            // 0 ist .notdef.
            var gid = programm.GidForCodepoint(zeichen.Value);
            if (gid > 0) eintrag.Glyphen.Add(gid);
        }

        return $"'{eintrag.Name}', sans-serif";
    }

    /// <summary>Legt die Webschriften in die Pakete – WOFF2, samt ihrer Blätter.</summary>
    internal bool Abschliessen(IDictionary<string, byte[]> dateien, IDictionary<string, int> funde)
    {
        if (_eintraege.Count == 0) return false;

        var css = new StringBuilder();
        for (var i = 0; i < _eintraege.Count; i++)
        {
            var eintrag = _eintraege[i];
            byte[] daten;
            string dateiendung;
            try
            {
                var untersatz = Fonts.TrueTypeSubsetter.Subset(eintrag.Programm, eintrag.Glyphen);
                try
                {
                    daten = Fonts.FontConverter.Convert(untersatz, Fonts.FontFormat.Woff2, 0.5);
                    dateiendung = "woff2";
                }
                catch (NotSupportedException)
                {
                    // Ohne WOFF2 liegt die Schrift als WOFF bei.
                    daten = Fonts.FontConverter.Convert(untersatz, Fonts.FontFormat.Woff, 0.5);
                    dateiendung = "woff";
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // Eine Schrift, die nicht als Webschrift ablegbar ist, fällt auf
                // die Ersatzschrift zurück – und steht im Fundbericht.
                var fund = "Schrift nicht als Webschrift ablegbar, Ersatzschrift: " + ex.GetType().Name;
                funde[fund] = funde.TryGetValue(fund, out var n) ? n + 1 : 1;
                continue;
            }

            // The file number uses the same index as the entry name, so a skipped font leaves a
            // gap, such as schrift-1 and schrift-3. Its family gets no @font-face, and readers
            // fall back to sans-serif.
            var datei = $"schriften/schrift-{i + 1}.{dateiendung}";
            dateien[datei] = daten;
            css.Append("@font-face {\n  font-family: '").Append(eintrag.Name)
                .Append("';\n  src: url(\"").Append(datei)
                .Append("\") format(\"").Append(dateiendung).Append("\");\n")
                // Nicht `swap`: die Ersatzschrift hat andere Disposition als die Rolle
                // und würde unser Rasterbild verrücken, sobald die Webschrift lädt.
                .Append("  font-display: block;\n}\n");
        }

        dateien["schriften.css"] = Encoding.UTF8.GetBytes(css.ToString());
        return true;
    }

    private sealed class Eintrag(string name, Fonts.TrueTypeFont programm)
    {
        internal string Name { get; } = name;
        internal Fonts.TrueTypeFont Programm { get; } = programm;
        internal SortedSet<int> Glyphen { get; } = [];
    }
}

/// <summary>
/// Satz des EPUB: was alle Seiten gemeinsam haben – Bilder, Ziele, Schrifttabelle und
/// Gliederung.
/// </summary>
internal sealed class SeitenSatz
{
    /// <summary>
    /// Compared by reference, so two bookmarks with equal values still get separate ids.
    /// </summary>
    private readonly Dictionary<SzenenLesezeichen, string> _ids =
        new(ReferenceEqualityComparer.Instance);

    private readonly Dictionary<int, List<(string Id, double X, double Oben)>> _marken = [];

    internal SeitenSatz(IReadOnlyList<Seitenszene> szenen, bool dateiJeSeite)
    {
        Ziele = new Sprungziele(szenen, dateiJeSeite);
        // Only a SzenenFolge carries bookmarks; any other scene list gives an empty contents list.
        Lesezeichen = szenen is SzenenFolge folge ? folge.Lesezeichen : [];
        Nummeriere(Lesezeichen);
    }

    internal Export.ImageAssetCache Bilder { get; } = new();

    internal SchriftAblage Schriften { get; } = new();

    internal Sprungziele Ziele { get; }

    /// <summary>
    /// Sorted ordinally, so the report comes out in the same order on every build.
    /// </summary>
    internal SortedDictionary<string, int> Funde { get; } = new(StringComparer.Ordinal);

    internal IReadOnlyList<SzenenLesezeichen> Lesezeichen { get; }

    /// <summary>Die Marken je Seite.</summary>
    internal IReadOnlyList<(string Id, double X, double Oben)> Marken(int seite) =>
        _marken.TryGetValue(seite, out var marken) ? marken : [];

    internal string Id(SzenenLesezeichen eintrag) => _ids[eintrag];

    internal void Inhaltsliste(StringBuilder html, Func<SzenenLesezeichen, string> adresse) =>
        Liste(html, Lesezeichen, adresse);

    private static void Liste(StringBuilder html, IReadOnlyList<SzenenLesezeichen> eintraege,
        Func<SzenenLesezeichen, string> adresse)
    {
        html.Append("<ol>");
        foreach (var eintrag in eintraege)
        {
            html.Append("<li><a href=\"").Append(Svg.Attr(adresse(eintrag))).Append("\">")
                .Append(Svg.Text(eintrag.Titel)).Append("</a>");
            if (eintrag.Kinder.Count > 0) Liste(html, eintrag.Kinder, adresse);
            html.Append("</li>");
        }

        html.Append("</ol>");
    }

    internal bool Abschliessen(IDictionary<string, byte[]> dateien)
    {
        foreach (var datei in Bilder.Files) dateien[datei.Key] = datei.Value;
        Ziele.Abschliessen(Funde);
        return Schriften.Abschliessen(dateien, Funde);
    }

    /// <summary>
    /// A finding counted once is listed as is; one counted three times ends in " (3×)".
    /// </summary>
    internal IReadOnlyList<string> FundListe() =>
    [
        .. Funde.Select(f => f.Value == 1 ? f.Key : $"{f.Key} ({f.Value}×)"),
    ];

    private void Nummeriere(IReadOnlyList<SzenenLesezeichen> eintraege)
    {
        foreach (var eintrag in eintraege)
        {
            // Numbering is depth-first with each parent before its children. A with children B and
            // C, then D, gives lesezeichen-1 to lesezeichen-4.
            var id = "lesezeichen-" + (_ids.Count + 1).ToString(CultureInfo.InvariantCulture);
            _ids[eintrag] = id;
            if (!_marken.TryGetValue(eintrag.Seite, out var marken)) _marken[eintrag.Seite] = marken = [];
            marken.Add((id, eintrag.X, eintrag.Oben));
            Nummeriere(eintrag.Kinder);
        }
    }
}

/// <summary>
/// Die Ziele der Seiten: benannte Lesezeichen.
/// </summary>
internal sealed class Sprungziele
{
    private readonly bool _dateiJeSeite;
    private readonly HashSet<string> _ziele = new(StringComparer.Ordinal);
    private readonly HashSet<string> _verlangt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _seiteVon = new(StringComparer.Ordinal);

    internal Sprungziele(IReadOnlyList<Seitenszene> szenen, bool dateiJeSeite)
    {
        _dateiJeSeite = dateiJeSeite;
        for (var i = 0; i < szenen.Count; i++)
        {
            foreach (var befehl in szenen[i].Befehle)
            {
                if (befehl is null || befehl.Befehl != "Sprungziel") continue;
                // TryAdd keeps the first page that declares a name; later pages declaring it again
                // are ignored, and commands whose first argument is not a string are skipped.
                if (befehl.Argumente is [string n, ..]) _seiteVon.TryAdd(n, i);
            }
        }
    }

    /// <summary>Anker-Kennung eines Sprungziels (fester Prefix → kein ID-Start-Problem).</summary>
    internal static string Id(string name)
    {
        // The capacity adds the five characters of the prefix. "Teil 2" becomes "ziel-Teil_2".
        var kernel = new StringBuilder("ziel-", name.Length + 5);
        foreach (var c in name) kernel.Append(char.IsWhiteSpace(c) ? '_' : c);
        return kernel.ToString();
    }

    /// <summary>Datei einer Seite.</summary>
    internal static string Datei(int seite) =>
        $"seite-{seite + 1}.xhtml";

    /// <summary>Nennt ein Sprungziel der Seite; false, wenn es schon genannt war.</summary>
    internal bool Ziel(string name) => _ziele.Add(name);

    /// <summary>Löst ein Sprungziel auf (<c>#name</c>). Dateiübergreifend: die Datei seiner Seite.</summary>
    internal string Adresse(string adresse)
    {
        // Only "#" addresses are resolved and recorded; all others pass through unchanged.
        if (!adresse.StartsWith('#')) return adresse;
        var name = adresse[1..];
        _verlangt.Add(name);
        var anker = "#" + Uri.EscapeDataString(Id(name));
        // With a single file, or a name no page declares, the bare fragment is returned. The
        // unknown name is reported when finishing.
        return _dateiJeSeite && _seiteVon.TryGetValue(name, out var seite)
            ? Datei(seite) + anker
            : anker;
    }

    internal void Abschliessen(IDictionary<string, int> funde)
    {
        // Each missing name is reported once, in ordinal order, with a count of 1 however often it
        // was requested.
        foreach (var name in _verlangt.Where(n => !_seiteVon.ContainsKey(n)).Order(StringComparer.Ordinal))
            funde["Sprungziel nicht gefunden: " + name] = 1;
    }
}
