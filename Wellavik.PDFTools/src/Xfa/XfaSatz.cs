/*
 * Lays out an XFA form tree onto pages and records where each measured box goes. Setzen picks the
 * first page template, opens the first page, and then does one of two things: it flows the root's
 * children from top to bottom for tb, lr-tb and rl-tb layouts, or it puts them at their anchors
 * for any other layout. Afterwards it reassigns the last page's template and places each page
 * template's own visible fields with page numbers filled in. Box, Container and Feld measure nodes
 * into XfaBox trees, while Platzieren drops boxes into the current content area, splitting them
 * through Teilen and moving to the next area or page through Ueberlaufen. The current page, area
 * index, cursor, occupied flag and the stack of open overflow leaders and trailers are shared
 * across all of these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Wellavik.PDFTools.Xfa;

/// <summary>
/// Setzt eine XFA-Form auf die Seiten ihrer Seitenvorlagen. Fließende Container werden mit Umbrüchen,
/// Teilung an Bereichsgrenzen und den Leadern und Trailern ihres overflow verteilt. Positionierte Knoten
/// kommen an ihren Anker.
/// </summary>
internal sealed partial class XfaSatz
{
    /// <summary>Höchstzahl der Seiten, die der Fluss anlegt.</summary>
    private const int MaxSeiten = 2000;
    /// <summary>Was bei Fließkommavergleichen noch als passend gilt.</summary>
    private const double Toleranz = 0.75;

    private readonly XfaFormular _formular;
    private readonly XfaSchriften _schriften;
    private readonly List<XfaSeite> _seiten = [];
    /// <summary>
    /// Current page, set by NeueSeite; Bereich, Ueberlauf and Platzieren all read it, so Setzen
    /// must call NeueSeite before anything is placed.
    /// </summary>
    private XfaSeite _seite;
    /// <summary>
    /// Index into the contentArea children of the current page's template; Bereich clamps it to the
    /// last one.
    /// </summary>
    private int _bereich;
    /// <summary>
    /// Vertical offset from the top of the current content area; placement adds the area's Y to it.
    /// </summary>
    private double _cursor;
    /// <summary>
    /// Whether anything has been placed in the current area; breaks and splits use it to avoid
    /// starting a new area while the current one is still empty.
    /// </summary>
    private bool _belegt;
    /// <summary>
    /// Stack with one entry per Fluss call whose container has an overflow leader or trailer; x is
    /// that container's left inner offset. Ueberlaufen writes the trailers innermost first and the
    /// leaders outermost first.
    /// </summary>
    private readonly List<(XfaBox leader, XfaBox trailer, double x)> _ueberlaeufe = [];

    internal XfaSatz(XfaFormular formular, XfaSchriften schriften)
    {
        _formular = formular;
        _schriften = schriften;
    }

    /// <summary>
    /// Read after Setzen; each page carries its template, its size and two lists of positioned
    /// boxes.
    /// </summary>
    internal IReadOnlyList<XfaSeite> Seiten => _seiten;

    /// <summary>
    /// Runs the whole layout once; the page list is only complete after this returns.
    /// </summary>
    internal void Setzen()
    {
        var erste = _formular.Seitenvorlagen.FirstOrDefault();
        if (erste != null && Paginiert(erste))
        {
            // For a paginated page set, page 1 takes the template with pagePosition first, then
            // any, then none; without a match it keeps the first template.
            erste = Waehlen(erste, 1) ?? erste;
        }
        NeueSeite(erste);
        var wurzel = _formular.Wurzel;
        // The layout is checked on the root element; a missing layout counts as position, so such
        // roots go to Positioniert.
        if (Layout(wurzel.Element) == "tb" || Layout(wurzel.Element) == "lr-tb" || Layout(wurzel.Element) == "rl-tb")
        {
            Fluss(wurzel, 0);
        }
        else
        {
            Positioniert(wurzel);
        }
        // The last page's template can only be chosen once the flow has produced every page,
        // because only then is the last page known.
        LetzteSeiteWaehlen();
        // Template content is measured after the flow, so the total page count is already final.
        // For example, on page 2 of 5 a page-number script yields "2" and a count script yields
        // "5".
        for (var i = 0; i < _seiten.Count; i++)
        {
            var seite = _seiten[i];
            var nummer = i + 1;
            foreach (var kind in XfaVorlage.Kinder(seite.Vorlage))
            {
                // Children whose local name gives no node kind, such as contentArea or medium, are
                // not drawn.
                if (XfaFormular.ArtVon(kind.LocalName) == null)
                {
                    continue;
                }
                // The node is built from the template element without bound data, so its value is
                // the template default until a page-number script overrides it.
                var ohne = XfaFormular.OhneDaten(kind);
                if (ohne.Verborgen)
                {
                    continue;
                }
                var skript = SeitenzahlSkript(kind);
                if (skript != null)
                {
                    ohne.Wert = skript == 'n'
                        ? nummer.ToString(CultureInfo.InvariantCulture)
                        : _seiten.Count.ToString(CultureInfo.InvariantCulture);
                }
                // Measured against the page width; embedded field references are resolved with
                // this page's number rather than 0.
                var box = Box(ohne, null, null, seite.Breite, id => EingebettetesFeld(id, nummer));
                // Anchored in page coordinates, not in a content area, and stored apart from the
                // flowed content.
                var (x, y) = Anker(kind, box);
                seite.Vorlageninhalt.Add((box, x, y));
            }
        }
    }

    /// <summary>
    /// Legt eine neue Seite in der Vorlage an (ohne Vorlage in der bisherigen) und beginnt in ihrem
    /// ersten Bereich.
    /// </summary>
    private void NeueSeite(System.Xml.XmlElement vorlage)
    {
        // Once MaxSeiten pages exist, no page is added and the current page, area and cursor stay
        // as they are, so later content keeps going onto the last page.
        if (_seiten.Count >= MaxSeiten)
        {
            return;
        }
        // Without an explicit template the new page repeats the current one's; on the very first
        // call with no template at all, Leer supplies an empty pageArea.
        vorlage ??= _seite?.Vorlage;
        var (breite, hoehe) = Medium(vorlage);
        _seite = new XfaSeite(vorlage ?? Leer(), breite, hoehe);
        _seiten.Add(_seite);
        // A fresh page always starts at its first content area with an empty cursor.
        _bereich = 0;
        _cursor = 0;
        _belegt = false;
    }

    private static XmlElement Leer() => (new XmlDocument()).CreateElement("pageArea");

    /// <summary>
    /// Reads the page size from the medium child, using 612 by 792 when the child or an attribute
    /// is missing. Landscape swaps the sides, so short 612 and long 792 give (792, 612).
    /// </summary>
    private static (double Breite, double Hoehe) Medium(XmlElement vorlage)
    {
        var medium = XfaVorlage.Kind(vorlage, "medium");
        if (medium == null)
        {
            return (612, 792);
        }
        var kurz = XfaVorlage.Mass(medium.GetAttribute("short"), 612);
        var lang = XfaVorlage.Mass(medium.GetAttribute("long"), 792);
        return medium.GetAttribute("orientation") == "landscape" ? (lang, kurz) : (kurz, lang);
    }

    /// <summary>Die Inhaltsfläche des aktuellen Bereichs in XFA-Koordinaten.</summary>
    private XfaRechteck Bereich()
    {
        // Built on every call from the current template, so a template swapped by Umbrechen or
        // LetzteSeiteWaehlen takes effect at once.
        var seite = _seite;
        var bereiche = XfaVorlage.Kinder(seite.Vorlage, "contentArea").ToList();
        if (bereiche.Count == 0)
        {
            // A template without contentArea uses the whole page as its single area.
            return new XfaRechteck(0, 0, seite.Breite, seite.Hoehe);
        }
        // An index past the last area falls back to the last one instead of failing.
        var element = bereiche[Math.Min(_bereich, bereiche.Count - 1)];
        var x = XfaVorlage.Mass(element.GetAttribute("x"), 0);
        var y = XfaVorlage.Mass(element.GetAttribute("y"), 0);
        // Missing w or h extend to the page edge from x or y; on a page 612 wide, x 36 without w
        // gives a width of 576.
        return new XfaRechteck(
            x,
            y,
            XfaVorlage.Mass(element.GetAttribute("w"), seite.Breite - x),
            XfaVorlage.Mass(element.GetAttribute("h"), seite.Hoehe - y));
    }

    /// <summary>Der Block passt nicht mehr: nächster Bereich oder neue Seite.</summary>
    private void Ueberlauf()
    {
        // Moves to the next content area on the same page if one exists; only after the last area
        // does it start a page with the template NaechsteVorlage picks.
        var bereiche = XfaVorlage.Kinder(_seite.Vorlage, "contentArea").Count();
        if (_bereich + 1 < bereiche)
        {
            _bereich++;
            _cursor = 0;
            _belegt = false;
            return;
        }
        NeueSeite(NaechsteVorlage(_seite.Vorlage));
    }

    /// <summary>
    /// Paginated only when the template sits directly in a pageSet whose relation is
    /// simplexPaginated or duplexPaginated.
    /// </summary>
    private static bool Paginiert(XmlElement vorlage) =>
        vorlage.ParentNode is XmlElement eltern && eltern.LocalName == "pageSet"
        && eltern.GetAttribute("relation") is "simplexPaginated" or "duplexPaginated";

    /// <summary>
    /// Die erste Seitenvorlage im pageSet, die auf die Nummer und eine der Lagen passt, in der Reihenfolge
    /// der Lagen; "" steht für eine Vorlage ohne pagePosition.
    /// </summary>
    private static XmlElement Waehlen(XmlElement vorlage, int nummer, params string[] lagen)
    {
        // A template without an element parent has no set to choose from.
        if (vorlage.ParentNode is not XmlElement eltern)
        {
            return null;
        }
        // Explicit positions override the defaults based on the page number. For duplex sets,
        // templates with empty or any oddOrEven always qualify, "odd" qualifies only for odd
        // numbers, and any other value only for even ones; on page 3, "odd" stays and "even" drops
        // out.
        var duplex = eltern.GetAttribute("relation") == "duplexPaginated";
        var lage = lagen.Length > 0 ? lagen : (nummer == 1 ? new[] { "first", "any", "" } : new[] { "rest", "any", "" });
        var passend = XfaVorlage.Kinder(eltern, "pageArea")
            .Where(p => !duplex || p.GetAttribute("oddOrEven") is "" or "any"
                                || (p.GetAttribute("oddOrEven") == "odd") == (nummer % 2 == 1))
            .ToList();
        // The order of positions is the priority: the first position with any matching template
        // wins, and within a position the first in document order wins.
        foreach (var l in lage)
        {
            var gefunden = passend.FirstOrDefault(p => p.GetAttribute("pagePosition") == l);
            if (gefunden != null)
            {
                return gefunden;
            }
        }
        return null;
    }

    /// <summary>
    /// Die letzte Seite einer paginierten Form bekommt, wenn vorhanden, die Vorlage für die letzte Seite,
    /// bei nur einer Seite zuerst die für die einzige.
    /// </summary>
    private void LetzteSeiteWaehlen()
    {
        if (_seiten.Count == 0 || !Paginiert(_seiten[^1].Vorlage))
        {
            return;
        }
        var seite = _seiten[^1];
        // A single page looks for only before last; with several pages, last is matched against
        // the final page number so duplex odd/even still applies.
        var gewaehlt = _seiten.Count == 1
            ? Waehlen(seite.Vorlage, 1, "only") ?? Waehlen(seite.Vorlage, 1, "last")
            : Waehlen(seite.Vorlage, _seiten.Count, "last");
        // A new template also brings its own medium size; boxes already placed on the page keep
        // the coordinates computed under the old template.
        if (gewaehlt != null && !ReferenceEquals(gewaehlt, seite.Vorlage))
        {
            var (breite, hoehe) = Medium(gewaehlt);
            seite.Vorlage = gewaehlt;
            seite.Breite = breite;
            seite.Hoehe = hoehe;
        }
    }

    /// <summary>
    /// Die Vorlage für eine neue Seite. Paginierte Formen zählen je Seite weiter, sonst folgt die Reihe
    /// der Seitenvorlagen und bleibt bei der letzten stehen.
    /// </summary>
    private XmlElement NaechsteVorlage(XmlElement aktuell)
    {
        // Paginated sets choose again for the next page number, staying on the current template if
        // nothing matches.
        if (Paginiert(aktuell))
        {
            return Waehlen(aktuell, _seiten.Count + 1) ?? aktuell;
        }
        var occur = XfaVorlage.Kind(aktuell, "occur");
        // Without occur the template repeats without limit (-1). With occur but an unparseable max
        // it may be used once, and a max of -1 is also unlimited.
        var maximum = occur == null ? -1 : (int.TryParse(occur.GetAttribute("max"), out var m) ? m : 1);
        if (maximum < 0)
        {
            return aktuell;
        }
        // Counts how many pages already use this template; with max 2 and two such pages, the next
        // template in order follows.
        if (_seiten.Count(s => ReferenceEquals(s.Vorlage, aktuell)) < maximum)
        {
            return aktuell;
        }
        var vorlagen = _formular.Seitenvorlagen;
        // The successor is the next entry of Seitenvorlagen; the last entry has none and is
        // reused.
        for (var i = 0; i < vorlagen.Count; i++)
        {
            if (ReferenceEquals(vorlagen[i], aktuell) && i + 1 < vorlagen.Count)
            {
                return vorlagen[i + 1];
            }
        }
        // occur.max begrenzt das Wiederholen: zählt die letzte Vorlage weiter (Folgeseiten eines langen Textes).
        return aktuell;
    }

    /// <summary>Die Seitenvorlage nach ihrem Namen; ohne Treffer gilt die nach der kennzeichnenden ID.</summary>
    private XmlElement Vorlage(string ziel)
    {
        // Strips whitespace and a leading '#'; an empty result names no template.
        var name = ziel.Trim().TrimStart('#');
        if (name.Length == 0)
        {
            return null;
        }
        var punkt = name.LastIndexOf('.');
        // For a path or som expression only the last segment counts, without a closing parenthesis
        // and index. For example, "som($template.form1.Page2[0])" becomes "Page2[0])", then
        // "Page2[0]", then "Page2".
        if (name.Contains("som(", StringComparison.Ordinal) || punkt >= 0)
        {
            name = name[(punkt + 1)..].TrimEnd(')');
            var klammer = name.IndexOf('[', StringComparison.Ordinal);
            if (klammer >= 0)
            {
                name = name[..klammer];
            }
        }
        // A match on name takes precedence over a match on id.
        return _formular.Seitenvorlagen.FirstOrDefault(p => p.GetAttribute("name") == name)
            ?? _formular.Seitenvorlagen.FirstOrDefault(p => p.GetAttribute("id") == name);
    }

    /// <summary>
    /// breakBefore/breakAfter und das break-Kind, davor oder dahinter.
    /// </summary>
    private void Umbruch(XmlElement element, bool davor)
    {
        // Each breakBefore or breakAfter child acts in document order, and the single break
        // child's before or after attribute is handled afterwards.
        foreach (var u in XfaVorlage.Kinder(element, davor ? "breakBefore" : "breakAfter"))
        {
            Umbrechen(u.GetAttribute("targetType"), u.GetAttribute("target"), u.GetAttribute("startNew") == "1");
        }
        if (XfaVorlage.Kind(element, "break") is { } brk)
        {
            var art = brk.GetAttribute(davor ? "before" : "after");
            // Only these four break kinds act; auto and other values do nothing.
            if (art is "pageArea" or "contentArea" or "pageEven" or "pageOdd")
            {
                Umbrechen(art, brk.GetAttribute(davor ? "beforeTarget" : "afterTarget"), brk.GetAttribute("startNew") == "1");
            }
        }
    }

    private void Umbrechen(string art, string ziel, bool neu)
    {
        if (art == "pageArea")
        {
            // An empty target resolves to null and means the next template in sequence.
            var ziele = Vorlage(ziel);
            // A named target that cannot be resolved is ignored entirely rather than breaking to
            // some other template.
            if (ziel.Length > 0 && ziele == null)
            {
                return;
            }
            // Nothing has been placed in the first area yet, so the page is reused instead of
            // leaving a blank page behind.
            if (!_belegt && _bereich == 0)
            {
                // Leerer Anfang: die aktuelle Seite trägt die gewünschte Vorlage.
                if (ziele != null && !ReferenceEquals(ziele, _seite.Vorlage))
                {
                    var (breite, hoehe) = Medium(ziele);
                    _seite.Vorlage = ziele;
                    _seite.Breite = breite;
                    _seite.Hoehe = hoehe;
                }
                return;
            }
            // Already on the requested template without startNew, so the content continues on the
            // current page.
            if (ziele != null && !neu && ReferenceEquals(ziele, _seite.Vorlage))
            {
                return;
            }
            // Unlike Ueberlaufen, this goes straight to NeueSeite, so no overflow trailers or
            // leaders are written at this break.
            NeueSeite(ziele ?? NaechsteVorlage(_seite.Vorlage));
            return;
        }
        // A contentArea break behaves like running out of room, but only when something already
        // occupies the area.
        if (art == "contentArea")
        {
            // Auf leerem Bereich nichts abzubrechen.
            if (_belegt)
            {
                Ueberlauf();
            }
            return;
        }
        if (art is not ("pageEven" or "pageOdd"))
        {
            return;
        }
        // pageEven/pageOdd: der nächste gerade, bzw. ungerade Seitenindex, bekommt eine Seite dazwischen.
        if (_belegt)
        {
            NeueSeite(NaechsteVorlage(_seite.Vorlage));
        }
        var gerade = _seiten.Count % 2 == 0;
        if (art == "pageEven" != gerade)
        {
            NeueSeite(NaechsteVorlage(_seite.Vorlage));
        }
    }

    /// <summary>Fließt die Kinder der container fortlaufend ab.</summary>
    private void Fluss(XfaKnoten container, double x)
    {
        // The container's breakBefore runs before its top margin is added, so the margin lands on
        // the page the break selects.
        Umbruch(container.Element, davor: true);
        var raender = XfaRaender.Aus(XfaVorlage.Kind(container.Element, "margin"));
        _cursor += raender.Oben;
        // Width for measuring this container's overflow leader and trailer, taken from the area
        // current before any child moves to another.
        var verfuegbar = Bereich().W - x - raender.Links - raender.Rechts;
        // Leader und Trailer des overflow gelten an jeder Bereichsgrenze innerhalb des Containers.
        var (leader, trailer) = UeberlaufBoxen(container.Element, container, verfuegbar);
        // One flag covers both boxes so that exactly one entry is pushed here and popped at the
        // end.
        var trailerGesetzt = leader != null || trailer != null;
        if (trailerGesetzt)
        {
            _ueberlaeufe.Add((leader, trailer, x + raender.Links));
        }
        // Hidden children take no space and trigger no breaks.
        var kinder = container.Kinder.Where(k => !k.Verborgen).ToList();
        // Über keep verbundene Nachbarn werden vorab gemessen und brechen gemeinsam um.
        var vorgemessen = new Dictionary<XfaKnoten, XfaBox>();
        for (var i = 0; i < kinder.Count; i++)
        {
            var k = kinder[i];
            // A splittable subform is not measured as one box; it flows recursively so its
            // children can move to later areas one by one.
            if (Teilbar(k))
            {
                Fluss(k, x + raender.Links);
                continue;
            }
            Umbruch(k.Element, davor: true);
            // The area is read again after the child's breakBefore, since that may have changed
            // the page or template.
            var rechteck = Bereich();
            var innenW = rechteck.W - x - raender.Links - raender.Rechts;
            if (!vorgemessen.Remove(k, out var box))
            {
                box = Box(k, null, null, innenW);
            }
            var gruppe = new List<XfaBox> { box };
            // The group grows while consecutive neighbours are linked by keep and the next one is
            // not itself flowed. For children A, B, C where only A has keep next, the group is A
            // and B.
            for (var j = i; j + 1 < kinder.Count && HaeltZusammen(kinder[j], kinder[j + 1]) && !Teilbar(kinder[j + 1]); j++)
            {
                var folger = Box(kinder[j + 1], null, null, innenW);
                vorgemessen[kinder[j + 1]] = folger;
                gruppe.Add(folger);
            }
            // Only the first box is placed in this pass; the followers come from vorgemessen in
            // later passes, so the group's heights decide only where it starts.
            var gruppenH = gruppe.Sum(b => b.H);
            // Passt die Gruppe nicht mehr in den Rest, wohl aber auf einen leeren Bereich, beginnt sie dort.
            if (gruppe.Count > 1 && _belegt && _cursor + gruppenH > NutzHoehe() + Toleranz && gruppenH <= rechteck.H - Reserve() + Toleranz)
            {
                Ueberlaufen(mitTrailern: true);
            }
            // Platzieren still handles a single box that overflows, including splitting it.
            Platzieren(box, x + raender.Links);
            Umbruch(k.Element, davor: false);
        }
        // Pops this container's entry so its leader and trailer stop applying outside it.
        if (trailerGesetzt)
        {
            _ueberlaeufe.RemoveAt(_ueberlaeufe.Count - 1);
        }
        // Bottom margin is added before breakAfter, mirroring the top margin and breakBefore.
        _cursor += raender.Unten;
        Umbruch(container.Element, davor: false);
    }

    /// <summary>Ein Attribut des keep-Kindes, sonst leer.</summary>
    private static string Halten(XmlElement e, string art) => XfaVorlage.Kind(e, "keep")?.GetAttribute(art) ?? "";

    /// <summary>
    /// Boxes whose keep intact is contentArea or pageArea are never split by Teilen.
    /// </summary>
    private static bool Unteilbar(XmlElement e) =>
        Halten(e, "intact") is "contentArea" or "pageArea";

    /// <summary>Steht einer der beiden unmittelbaren Nachbarn auf einem keep-Wert, der beide verbindet?</summary>
    private static bool HaeltZusammen(XfaKnoten a, XfaKnoten b) =>
        Halten(a.Element, "next") is "contentArea" or "pageArea"
        || Halten(b.Element, "previous") is "contentArea" or "pageArea";

    /// <summary>Die für die Trailer der offenen Überläufe vorgehaltene Höhe.</summary>
    private double Reserve() => _ueberlaeufe.Sum(u => u.trailer?.H ?? 0);

    /// <summary>
    /// Area height minus the trailers still pending, so a trailer always has room at the bottom. An
    /// area of 700 with open trailers of 20 and 30 leaves 650.
    /// </summary>
    private double NutzHoehe() => Bereich().H - Reserve();

    /// <summary>
    /// Bricht in den nächsten Bereich um: auf Wunsch zuvor die Trailer der offenen Überläufe am Ende des
    /// alten Bereichs, danach deren Leader am Anfang des neuen.
    /// </summary>
    private void Ueberlaufen(bool mitTrailern)
    {
        // Trailers are written at the current cursor, innermost container first, each below the
        // previous one.
        if (mitTrailern)
        {
            for (var i = _ueberlaeufe.Count - 1; i >= 0; i--)
            {
                if (_ueberlaeufe[i].trailer is { } boxTrailer)
                {
                    var ziel = Bereich();
                    _seite.Inhalt.Add((boxTrailer, ziel.X + _ueberlaeufe[i].x, ziel.Y + _cursor));
                    _cursor += boxTrailer.H;
                }
            }
        }
        // Ueberlauf resets _belegt, and the leaders below do not set it again, so an area holding
        // only leaders still counts as empty.
        Ueberlauf();
        // Leaders go in stack order, outermost first, at the top of the new area and offset by
        // each container's x.
        foreach (var (leader, _, x) in _ueberlaeufe)
        {
            if (leader is { } boxLeader)
            {
                var ziel = Bereich();
                _seite.Inhalt.Add((boxLeader, ziel.X + x, ziel.Y + _cursor));
                _cursor += boxLeader.H;
            }
        }
    }

    /// <summary>
    /// Die Leader- und die Trailer-Box des overflow-Kindes, gemessen auf die gegebene Breite.
    /// Ohne overflow gibt es keine; ein nicht auflösbarer Verweis ergibt keine Box.
    /// </summary>
    private (XfaBox leader, XfaBox trailer) UeberlaufBoxen(XmlElement e, XfaKnoten knoten, double breite)
    {
        // Either box may be null; without an overflow child both are.
        var overflow = XfaVorlage.Kind(e, "overflow");
        if (overflow == null)
        {
            return (null, null);
        }
        return (UeberlaufBox(overflow.GetAttribute("leader"), e, knoten, breite),
            UeberlaufBox(overflow.GetAttribute("trailer"), e, knoten, breite));
    }

    /// <summary>Misst das Ziel eines overflow-Verweises, mit Daten, wenn es unter dem Knoten liegt.</summary>
    private XfaBox UeberlaufBox(string verweis, XmlElement e, XfaKnoten knoten, double breite)
    {
        // An empty or unresolvable reference yields no box.
        var ziel = Ziel(verweis, e);
        if (ziel == null)
        {
            return null;
        }
        // If the target lies inside the given node's tree, that bound node is measured so it shows
        // its data; otherwise a data-free copy of the template element is used.
        var gefunden = knoten == null ? null : XfaFormular.Alle(knoten).FirstOrDefault(n => ReferenceEquals(n.Element, ziel));
        return Box(gefunden ?? XfaFormular.OhneDaten(ziel), null, null, breite);
    }

    /// <summary>
    /// Das Ziel eines overflow-Verweises: "#id" über die ID, sonst das letzte Glied des Pfads als Name,
    /// zuerst unter bei, dann im ganzen Dokument.
    /// </summary>
    private XmlElement Ziel(string verweis, XmlElement bei)
    {
        // "#id" goes through the form's id index; any other text is treated as a dotted path.
        var n = verweis.Trim();
        if (n.Length == 0)
        {
            return null;
        }
        if (n.StartsWith('#'))
        {
            return _formular.NachId.TryGetValue(n[1..], out var ziel) ? ziel : null;
        }
        // Only the last path segment without an index is kept, so "form1.Header[0]" looks up
        // "Header".
        var glied = n.Split('.')[^1];
        var klammer = glied.IndexOf('[', StringComparison.Ordinal);
        if (klammer >= 0)
        {
            glied = glied[..klammer];
        }
        // The first matching descendant of bei wins; only if there is none is the whole document
        // searched from its root.
        var gefunden = XfaVorlage.Nachkommen(bei).FirstOrDefault(x => PasstName(x, glied));
        if (gefunden == null)
        {
            var wurzel = bei.OwnerDocument?.DocumentElement;
            if (wurzel == null)
            {
                return null;
            }
            gefunden = XfaVorlage.Nachkommen(wurzel).FirstOrDefault(x => PasstName(x, glied));
        }
        return gefunden;
    }

    /// <summary>
    /// Only subform, field and draw elements can match, and only on an exact name.
    /// </summary>
    internal static bool PasstName(XmlElement x, string n) =>
        x.LocalName is "subform" or "field" or "draw" && x.GetAttribute("name") == n;

    /// <summary>Legt den Block im aktuellen Bereich ab, ggf. geteilt und mit Seitenwechsel.</summary>
    private void Platzieren(XfaBox box, double x)
    {
        // Nach der Höchstzahl an Seiten wird nicht mehr umgebrochen.
        while (_seiten.Count < MaxSeiten || _cursor + box.H <= NutzHoehe() + Toleranz)
        {
            // While the cap has not been reached the loop breaks and splits freely. At the cap it
            // is only entered if the box already fits, so from then on boxes are placed at the
            // cursor even when they overflow.
            var rechteck = Bereich();
            var nutzHoehe = NutzHoehe();
            var platz = nutzHoehe - _cursor;
            // Fits within the tolerance, so the box is placed below without a break.
            if (_cursor + box.H <= nutzHoehe + Toleranz)
            {
                break;
            }
            // Nur bei nennenswertem Restplatz wird der Block geteilt.
            if (platz > Toleranz)
            {
                // Teilen returns null for boxes that cannot be split; those fall through to the
                // whole-box break below.
                var geteilt = Teilen(box, platz);
                if (geteilt is (var oben, var unten))
                {
                    // The upper part fills the rest of the area, then trailers are written, the
                    // area changes and leaders are placed before the remainder is tried again.
                    _seite.Inhalt.Add((oben, rechteck.X + x, rechteck.Y + _cursor));
                    _cursor += oben.H;
                    _belegt = true;
                    int danach = _seiten.Count;
                    Ueberlaufen(mitTrailern: true);
                    // Kam wegen der Höchstzahl keine Seite mehr hinzu, endet das Teilen hier.
                    if (_seiten.Count == danach && _bereich == 0 && _seiten.Count >= MaxSeiten)
                    {
                        return;
                    }
                    box = unten;
                    continue;
                }
            }
            // A box that neither fits nor splits on an empty area is placed anyway, since a new
            // area would give it no more room.
            if (!_belegt)
            {
                break;
            }
            Ueberlaufen(mitTrailern: true);
            // At the cap the break may not have left the page, which stays occupied, so the box
            // goes where it is.
            if (_seiten.Count >= MaxSeiten && _belegt)
            {
                break;
            }
        }
        // The area is read again because the loop may have moved to another area or page.
        var ziel = Bereich();
        _seite.Inhalt.Add((box, ziel.X + x, ziel.Y + _cursor));
        _cursor += box.H;
        _belegt = true;
    }

    /// <summary>Teilt einen Block so, dass der obere Teil noch in den Rest des Bereichs passt.</summary>
    private (XfaBox oben, XfaBox unten)? Teilen(XfaBox box, double platz)
    {
        // Boxes without a node go to ContainerTeilen, as do all kinds other than field and
        // drawing.
        if (Unteilbar(box.Element))
        {
            return null;
        }
        return box.Knoten?.Art is XfaArt.Feld or XfaArt.Zeichnung
            ? FeldTeilen(box, platz)
            : ContainerTeilen(box, platz);
    }

    /// <summary>
    /// Teilt einen Container zwischen seinen Kindern: was in den Platz passt, bleibt im ersten Teil, der
    /// Rest folgt im zweiten, mit dem Trailer am Ende des ersten und dem Leader am Anfang des zweiten.
    /// </summary>
    private (XfaBox oben, XfaBox unten)? ContainerTeilen(XfaBox box, double platz)
    {
        var element = box.Element;
        var raender = XfaRaender.Aus(XfaVorlage.Kind(element, "margin"));
        // Nur tb- und table-Container ohne feste Höhe lassen sich teilen.
        if (Layout(element) is "tb" or "table")
        {
            if (XfaVorlage.MassOderNull(element, "h") != null)
            {
                return null;
            }
        }
        else
        {
            return null;
        }
        // The container's own overflow leader and trailer are measured at its inner width; its
        // trailer ends the first part and its leader starts the second.
        var (uLeader, uTrailer) = UeberlaufBoxen(element, box.Knoten, box.W - raender.Links - raender.Rechts);
        var trailerH = uTrailer?.H ?? 0;
        // Children in the first part must end by this y. With 300 of space, a bottom margin of 10
        // and a trailer of 20, they must end by 270.
        var innenUnten = platz - raender.Unten - trailerH;
        // The box called unten collects the part that stays in the current area and is returned
        // first; oben holds the continuation and is returned second.
        var unten = new XfaBox(element, box.Knoten) { W = box.W };
        var oben = new XfaBox(element, box.Knoten) { W = box.W };
        var yOben = raender.Oben;
        if (uLeader != null)
        {
            oben.Kinder.Add((uLeader, raender.Links, yOben));
            yOben += uLeader.H;
        }
        // Counted after the leader, so the check below can tell whether any real child moved on.
        var anzahlOben = oben.Kinder.Count;
        var innenOben = raender.Oben;
        var geteilt = false;
        // Children are visited by their y, which already includes the top margin.
        foreach (var (kind, kx, ky) in box.Kinder.OrderBy(t => t.Item3))
        {
            // Until the first split, every child that ends within the limit stays in the first
            // part.
            if (!geteilt && ky + kind.H <= innenUnten + Toleranz)
            {
                unten.Kinder.Add((kind, kx, ky));
                innenOben = Math.Max(innenOben, ky + kind.H);
            }
            else if (!geteilt && innenUnten - ky > Toleranz && Teilen(kind, innenUnten - ky) is (var kOben, var kUnten))
            {
                unten.Kinder.Add((kOben, kx, ky));
                innenOben = Math.Max(innenOben, ky + kOben.H);
                geteilt = true;
                oben.Kinder.Add((kUnten, kx, yOben));
                yOben += kUnten.H;
            }
            else
            {
                geteilt = true;
                oben.Kinder.Add((kind, kx, yOben));
                yOben += kind.H;
            }
        }
        // With nothing kept, or nothing moved past the leader, there is no real split, and
        // Platzieren moves the whole box instead.
        if (unten.Kinder.Count == 0 || oben.Kinder.Count == anzahlOben)
        {
            return null;
        }
        if (uTrailer != null)
        {
            // The trailer sits directly below the lowest kept child.
            unten.Kinder.Add((uTrailer, raender.Links, innenOben));
            innenOben += uTrailer.H;
        }
        // For example, kept children ending at 120, a trailer of 20 and a bottom margin of 5 give
        // a first part 145 high.
        unten.H = innenOben + raender.Unten;
        oben.H = yOben + raender.Unten;
        return (unten, oben);
    }

    /// <summary>
    /// Ein Subform, das im Fluss geteilt werden darf: tb-Layout, keine feste Höhe, kein Rahmen und kein
    /// keep intact.
    /// </summary>
    private static bool Teilbar(XfaKnoten k) =>
        k.Art is XfaArt.Unterformular && Layout(k.Element) == "tb" && !k.Element.HasAttribute("h")
        && XfaVorlage.Kind(k.Element, "border") == null && !Unteilbar(k.Element);

    /// <summary>
    /// Setzt die Kinder eines positionierten Wurzelcontainers an ihre Anker im aktuellen Bereich; teilbare
    /// Kinder fließen ab ihrer eigenen Lage.
    /// </summary>
    private void Positioniert(XfaKnoten wurzel)
    {
        // Only the root's breakBefore is applied here; its breakAfter is not.
        Umbruch(wurzel.Element, davor: true);
        foreach (var kind in wurzel.Kinder)
        {
            if (kind.Verborgen)
            {
                continue;
            }
            var bereich = Bereich();
            if (Teilbar(kind))
            {
                // A splittable child flows from its own y, which becomes the cursor relative to
                // the area top, and from its own x.
                _cursor = XfaVorlage.Mass(kind.Element.GetAttribute("y"), 0);
                Fluss(kind, XfaVorlage.Mass(kind.Element.GetAttribute("x"), 0));
                continue;
            }
            // Other children are measured against the area width and anchored; they do not move
            // the cursor, even though they mark the area as occupied.
            var box = Box(kind, null, null, bereich.W);
            var (x, y) = Anker(kind.Element, box);
            _seite.Inhalt.Add((box, bereich.X + x, bereich.Y + y));
            _belegt = true;
        }
    }

    /// <summary>
    /// A missing layout attribute counts as "position".
    /// </summary>
    private static string Layout(XmlElement e)
    {
        var lay = e.GetAttribute("layout");
        return lay.Length == 0 ? "position" : lay;
    }

    /// <summary>Die feste Lage eines Kindes: anchorType bezieht sich auf seine Außenkante, es gilt das Blattkoordinatensystem.</summary>
    private static (double X, double Y) Anker(XmlElement e, XfaBox box)
    {
        // The anchor point is the element's x and y; anchorType then shifts the box so that this
        // point lies on the named edge or centre.
        var x = XfaVorlage.Mass(e.GetAttribute("x"), 0);
        var y = XfaVorlage.Mass(e.GetAttribute("y"), 0);
        var anker = e.GetAttribute("anchorType");
        // For x 200, width 50 and bottomCenter, x becomes 175; with y 100 and height 20, y becomes
        // 80. The default topLeft leaves both unchanged.
        if (anker.EndsWith("Right", StringComparison.Ordinal))
        {
            x -= box.W;
        }
        else if (anker.EndsWith("Center", StringComparison.Ordinal))
        {
            x -= box.W / 2;
        }
        if (anker.StartsWith("bottom", StringComparison.Ordinal))
        {
            y -= box.H;
        }
        else if (anker.StartsWith("middle", StringComparison.Ordinal))
        {
            y -= box.H / 2;
        }
        return (x, y);
    }

    /// <summary>
    /// Misst einen Knoten: Felder und Zeichnungen als Feld, alles andere als Container.
    /// </summary>
    private XfaBox Box(XfaKnoten knoten, double? festW, double? festH, double verfuegbar, Func<string, string> einbettung = null,
        IReadOnlyList<double> spalten = null)
    {
        // Ohne einbettung gilt keine Seitennummer.
        einbettung ??= id => EingebettetesFeld(id, 0);
        // Only fields and drawings are measured as fields; subforms, groups and any other kind are
        // measured as containers.
        return knoten.Art is XfaArt.Feld or XfaArt.Zeichnung
            ? Feld(knoten, festW, festH, verfuegbar, einbettung)
            : Container(knoten, festW, festH, verfuegbar, einbettung, spalten);
    }

    private XfaBox Container(
        XfaKnoten knoten,
        double? festW,
        double? festH,
        double verfuegbar,
        Func<string, string> einbettung,
        IReadOnlyList<double> spalten)
    {
        var box = new XfaBox(knoten.Element, knoten);
        var raender = XfaRaender.Aus(XfaVorlage.Kind(knoten.Element, "margin"));
        // Sizes forced by the caller, such as table columns or stretched rows, win over the
        // element's own w and h.
        var w = festW ?? XfaVorlage.MassOderNull(knoten.Element, "w");
        var h = festH ?? XfaVorlage.MassOderNull(knoten.Element, "h");
        // Children are measured within the explicit width if there is one, otherwise within the
        // available width, both minus margins.
        var innenW = (w ?? verfuegbar) - raender.Links - raender.Rechts;
        var layout = Layout(knoten.Element);
        var kinder = knoten.Kinder.Where(k => !k.Verborgen).ToList();
        double breite = 0;
        double gesamtH = 0;
        switch (layout)
        {
            // Every child starts at the left margin; the height is the sum and the width the
            // widest child.
            case "tb":
                {
                    // Die Kinder werden untereinander gestapelt.
                    double y = 0;
                    foreach (var kind in kinder)
                    {
                        var kindBox = Box(kind, null, null, innenW, einbettung);
                        box.Kinder.Add((kindBox, raender.Links, raender.Oben + y));
                        y += kindBox.H;
                        breite = Math.Max(breite, kindBox.W);
                    }
                    gesamtH = y;
                    break;
                }
            case "lr-tb":
            case "rl-tb":
            case "row":
                {
                    // Die Kinder laufen zeilenweise von links nach rechts, bei rl-tb von rechts nach links.
                    var rechtsLinks = layout == "rl-tb";
                    // Nur lr-tb und rl-tb brechen um; eine row behält alle Zellen in einer Zeile.
                    var umbrechen = layout != "row";
                    double x = 0, y = 0, zeilenHoehe = 0;
                    var zeile = new List<(XfaBox box, double x)>();
                    for (int i = 0, spalte = 0; i < kinder.Count; i++)
                    {
                        var kind = kinder[i];
                        // In einer Tabellenzeile bekommt ein Kind die Breite seiner überspannten Spalten.
                        double? spaltenBreite = null;
                        // A cell covers colSpan columns starting at the current column, with 1
                        // when the attribute is missing or 0 and the rest of the columns when it
                        // is negative.
                        if (layout == "row" && spalten != null && spalten.Count > 0)
                        {
                            var span = int.TryParse(kind.Element.GetAttribute("colSpan"), out var s) ? s : 1;
                            var bis = span < 0 ? spalten.Count : Math.Min(spalten.Count, spalte + Math.Max(1, span));
                            double sum = 0;
                            for (var j = spalte; j < bis; j++)
                            {
                                // Eine Spalte -1 bekommt den Rest neben den gemessenen Spalten.
                                var breitenLes = spalten[j] < 0
                                    ? Math.Max(0, innenW - spalten.Where(v => v >= 0).Sum())
                                    : spalten[j];
                                sum += breitenLes;
                            }
                            spaltenBreite = sum;
                            spalte = bis;
                        }
                        // A spanned width serves both as the fixed width and as the available
                        // width; without columns the row's inner width applies.
                        var kindBox = Box(kind, spaltenBreite, null, spaltenBreite ?? innenW, einbettung);
                        // Passt das Kind nicht mehr in die Zeile, beginnt eine neue.
                        if (umbrechen && zeile.Count > 0 && x + kindBox.W > innenW + Toleranz)
                        {
                            Zeile();
                        }
                        zeile.Add((kindBox, x));
                        x += kindBox.W;
                        zeilenHoehe = Math.Max(zeilenHoehe, kindBox.H);
                    }
                    if (zeile.Count > 0)
                    {
                        Zeile();
                    }
                    gesamtH = y;
                    break;
                    // Flushes the collected row: places its cells, advances y by the tallest cell
                    // and resets x for the next row.
                    void Zeile()
                    {
                        foreach (var (kindBox, kx) in zeile)
                        {
                            // In a table row, a shorter cell is measured again at the row height,
                            // and its contents are copied into the same box object that the row
                            // list already holds.
                            if (layout == "row" && kindBox.H < zeilenHoehe && kindBox.Knoten != null)
                            {
                                // In einer Tabellenzeile wird jede Zelle auf die Höhe der höchsten gestreckt.
                                var gestreckt = Box(kindBox.Knoten, kindBox.W, zeilenHoehe, kindBox.W, einbettung);
                                kindBox.H = gestreckt.H;
                                kindBox.Inhalt = gestreckt.Inhalt;
                                kindBox.Kinder.Clear();
                                kindBox.Kinder.AddRange(gestreckt.Kinder);
                            }
                            // rl-tb mirrors x within the inner width, so a cell at x 0 and 100
                            // wide in a row 300 wide lands at 200.
                            box.Kinder.Add((kindBox, raender.Links + (rechtsLinks ? innenW - kx - kindBox.W : kx), raender.Oben + y));
                        }
                        breite = Math.Max(breite, x);
                        y += zeilenHoehe;
                        zeile.Clear();
                        x = 0;
                        zeilenHoehe = 0;
                    }
                }
            case "table":
                {
                    // Die Spaltenbreiten stammen aus columnWidths; -1 steht für eine Spalte, die den Rest
                    // bekommt. Tabellenzeilen (row) erhalten die Spalten, andere Kinder werden gestapelt.
                    var spaltenListe = knoten.Element.GetAttribute("columnWidths").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => t.Trim() == "-1" ? -1 : XfaVorlage.Mass(t, 0)).ToList();
                    double gesamtBreite = 0;
                    foreach (var kind in kinder)
                    {
                        // A row child gets a fixed width: the full inner width if any column is
                        // -1, otherwise the sum of the fixed columns, or no fixed width if there
                        // are no columns at all.
                        XfaBox kindBox = (kind.Art == XfaArt.Unterformular && Layout(kind.Element) == "row")
                            ? Box(kind, spaltenListe.Count > 0 ? (spaltenListe.Any(v => v < 0) ? innenW : spaltenListe.Where(v => v >= 0).Sum()) : null, null, innenW, einbettung, spaltenListe)
                            : Box(kind, null, null, innenW, einbettung);
                        // gesamtBreite accumulates the children's heights here, so rows stack from
                        // the top margin down.
                        box.Kinder.Add((kindBox, raender.Links, raender.Oben + gesamtBreite));
                        gesamtBreite += kindBox.H;
                        breite = Math.Max(breite, kindBox.W);
                    }
                    gesamtH = gesamtBreite;
                    break;
                }
            // Position layout: each child sits at its anchor inside the margins, and the size is
            // given by the furthest right and bottom edges.
            default:
                foreach (var kind in kinder)
                {
                    var kindBox = Box(kind, null, null, innenW, einbettung);
                    var (kx, ky) = Anker(kind.Element, kindBox);
                    box.Kinder.Add((kindBox, raender.Links + kx, raender.Oben + ky));
                    breite = Math.Max(breite, kx + kindBox.W);
                    gesamtH = Math.Max(gesamtH, ky + kindBox.H);
                }
                break;
        }
        // Explicit w and h are taken as they are; only sizes derived from the content are limited
        // by min and max.
        box.W = w ?? Begrenzt(breite + raender.Links + raender.Rechts, knoten.Element, "minW", "maxW");
        box.H = h ?? Begrenzt(gesamtH + raender.Oben + raender.Unten, knoten.Element, "minH", "maxH");
        return box;
    }

    private static double Begrenzt(double wert, XmlElement e, string min, string max)
    {
        // The minimum is applied before the maximum, so the maximum wins when they conflict; min
        // 50, max 40 and 30 give 40. A maximum of 0 counts as no limit.
        if (XfaVorlage.MassOderNull(e, min) is { } untergrenze)
        {
            wert = Math.Max(wert, untergrenze);
        }
        if (XfaVorlage.MassOderNull(e, max) is { } obergrenze and > 0)
        {
            wert = Math.Min(wert, obergrenze);
        }
        return wert;
    }

    /// <summary>Misst ein Feld oder eine Zeichnung: Platz für Wert und Beschriftung, Lage von Beschriftung und Widget.</summary>
    private XfaBox Feld(
        XfaKnoten knoten,
        double? festW,
        double? festH,
        double verfuegbar,
        Func<string, string> einbettung)
    {
        var e = knoten.Element;
        var box = new XfaBox(e, knoten);
        // Font and para fall back to defaults when the element has none; the caption inherits the
        // field's font below.
        var schrift = XfaSchrift.Aus(XfaVorlage.Kind(e, "font"), XfaSchrift.Vorgabe);
        var para = MitSprache(
            XfaPara.Aus(XfaVorlage.Kind(e, "para"),
                new XfaPara("left", "top", 0, 0, 0, 0, 0, 0)),
            e);
        var raender = XfaRaender.Aus(XfaVorlage.Kind(e, "margin"));
        var ui = UiArt(e, knoten.Art);
        // The widget is the ui child named by the ui type; it may be null, and its margins are
        // then read from nothing.
        var widget = XfaVorlage.Kind(XfaVorlage.Kind(e, "ui"), ui);
        var widgetRaender = XfaRaender.Aus(XfaVorlage.Kind(widget, "margin"));
        var w = festW ?? XfaVorlage.MassOderNull(e, "w");
        var h = festH ?? XfaVorlage.MassOderNull(e, "h");
        // Only fields have captions; drawings never do.
        var caption = knoten.Art == XfaArt.Feld ? XfaVorlage.Kind(e, "caption") : null;
        if (caption?.GetAttribute("presence") is "hidden" or "invisible" or "inactive")
        {
            caption = null;
        }
        List<XfaAbsatz> beschriftung = null;
        var schriftBesch = schrift;
        var paraBesch = new XfaPara("left", "top", 0, 0, 0, 0, 0, 0);
        var platzierung = caption?.GetAttribute("placement") is { Length: > 0 } plz ? plz : "left";
        // -1 means no reserved caption size; a positive reserve later replaces the measured
        // caption width or height.
        var reserve = caption == null ? -1 : XfaVorlage.Mass(caption.GetAttribute("reserve"), -1);
        var randBesch = XfaRaender.Aus(XfaVorlage.Kind(caption, "margin"));
        if (caption != null)
        {
            schriftBesch = XfaSchrift.Aus(XfaVorlage.Kind(caption, "font"), schrift);
            paraBesch = MitSprache(
                XfaPara.Aus(XfaVorlage.Kind(caption, "para"),
                    new XfaPara("left", "top", 0, 0, 0, 0, 0, 0)),
                e);
            beschriftung = TextVon(XfaVorlage.Kind(caption, "value"), schriftBesch, paraBesch);
            // Eine leere Beschriftung ohne reservierten Platz entfällt.
            if (beschriftung == null || beschriftung.All(a => a.Laeufe.All(l => l.Text.Length == 0)) && reserve <= 0)
            {
                beschriftung = null;
            }
        }
        var anzeige = Anzeige(knoten, ui);
        List<XfaAbsatz> wert = null;
        // A drawing's text comes from its value child; a field shows its display value unless the
        // widget draws no text.
        if (knoten.Art == XfaArt.Zeichnung)
        {
            // Zeichnungen tragen ihren Text im value-Kind.
            wert = TextVon(XfaVorlage.Kind(e, "value"), schrift, para);
        }
        else if (ui is not ("checkButton" or "imageEdit" or "signature" or "barcode") && anzeige.Length > 0)
        {
            wert = XfaText.AusText(anzeige, schrift, para);
        }
        // Drawings and multiLine widgets skip the width check in the size search below and are
        // typeset with this flag.
        var bildunterschrift = knoten.Art == XfaArt.Zeichnung || widget?.GetAttribute("multiLine") == "1";
        // Kammfelder zählen ihre Zellen; ohne Angabe eine je Zeichen des Werts.
        var kammite = int.TryParse(XfaVorlage.Kind(widget, "comb")?.GetAttribute("numberOfCells"), out var zellenRoh) ? zellenRoh : 0;
        if (XfaVorlage.Kind(widget, "comb") != null && kammite <= 0)
        {
            kammite = Math.Max(1, anzeige.Length);
        }
        double kopfH = 0;
        // Side and inline captions take a width from the value: the reserve if positive, otherwise
        // the caption's measured width plus its margins.
        if (beschriftung != null && platzierung is "left" or "right" or "inline")
        {
            kopfH = reserve > 0
                ? reserve
                : XfaText.Setzen(beschriftung, 1e6, _schriften, false, einbettung, null).Breite + randBesch.Links + randBesch.Rechts;
        }
        double breitenMinimum = 0;
        // Natural width without w: value width (or the checkbox size, 10 by default), caption
        // width, margins, widget margins and 1. For example, 80 + 40 + 2 + 2 + 1 + 1 + 1 = 127.
        if (w == null)
        {
            var wertBreite = wert == null ? 0 : XfaText.Setzen(wert, 1e6, _schriften, false, einbettung, null).Breite;
            if (ui == "checkButton")
            {
                wertBreite = XfaVorlage.Mass(widget?.GetAttribute("size"), 10);
            }
            breitenMinimum = wertBreite + kopfH + raender.Links + raender.Rechts + widgetRaender.Links + widgetRaender.Rechts + 1;
            w = Begrenzt(breitenMinimum, e, "minW", "maxW");
            // Eine Zeichnung ohne maxW wird auf den verfügbaren Platz begrenzt.
            if (knoten.Art == XfaArt.Zeichnung && XfaVorlage.MassOderNull(e, "maxW") is null
                && breitenMinimum > verfuegbar && verfuegbar > 0)
            {
                w = verfuegbar;
            }
        }
        var innenW = w.Value - raender.Links - raender.Rechts;
        // Eine Beschriftung links, rechts oder inline nimmt dem Wert ihre Breite.
        var kopfwidget = (kopfH > 0 && platzierung is "left" or "right" or "inline") ? kopfH : 0;
        // The text width is kept at no less than 1, however narrow the field is.
        var textW = Math.Max(1, innenW - kopfwidget - widgetRaender.Links - widgetRaender.Rechts);
        double schriftgroesseErmitteln = 0;
        double? kopfMin = null;
        // Size search only when there is a value and the font has no positive size; fixed fonts
        // are used as they are.
        if (wert != null && schrift.Groesse <= 0)
        {
            // Ohne Schriftgröße gilt die erste von 12 Punkt abwärts, mit der der Wert ins Feld passt,
            // sonst 4 Punkt.
            var kopfZiel = (h ?? 0) - raender.Oben - raender.Unten - widgetRaender.Oben - widgetRaender.Unten;
            kopfMin = 4;
            // Tries 12, 11.5, 11 and so on down to 4; if none fits, 4 is kept. The chosen size
            // also becomes the comb font.
            for (schriftgroesseErmitteln = 12; schriftgroesseErmitteln >= 4; schriftgroesseErmitteln -= 0.5)
            {
                var satz = XfaText.Setzen(
                    wert,
                    textW,
                    _schriften,
                    bildunterschrift,
                    einbettung,
                    schriftgroesseErmitteln);
                var passtBreite = bildunterschrift || satz.Breite <= textW + 0.01;
                var passtHoehe = h == null || satz.Hoehe <= kopfZiel + 0.01;
                if (passtBreite && passtHoehe)
                {
                    kopfMin = schriftgroesseErmitteln;
                    break;
                }
            }
        }
        // Comb fields get no typeset value, because their characters go into cells.
        var wertSatz = wert == null || kammite > 0
            ? null
            : XfaText.Setzen(
                wert,
                textW,
                _schriften,
                bildunterschrift,
                einbettung,
                kopfMin);
        List<XfaAbsatz> kopfText = beschriftung;
        // Top and bottom captions wrap across the inner width; side captions wrap within their own
        // width minus margins.
        var kopfSatz = beschriftung == null
            ? null
            : XfaText.Setzen(
                kopfText,
                platzierung is "top" or "bottom"
                    ? innenW - randBesch.Links - randBesch.Rechts
                    : Math.Max(1, kopfH - randBesch.Links - randBesch.Rechts),
                _schriften,
                true,
                einbettung,
                null);
        // Only top and bottom captions take a height band: the reserve if positive, otherwise the
        // text height without Nachlauf plus the caption margins.
        var kopfHoehe = kopfSatz != null && platzierung is "top" or "bottom"
            ? (reserve > 0 ? reserve : kopfSatz.Hoehe - kopfSatz.Nachlauf + randBesch.Oben + randBesch.Unten)
            : 0;
        // Bei einem Barcode steht eine Beschriftung unten außerhalb des Widgets.
        var barcodeMitText = knoten.Art == XfaArt.Feld && ui == "barcode";
        var kopfUnten = kopfSatz != null && platzierung == "bottom";
        var textUnten = barcodeMitText && kopfUnten;
        if (h == null)
        {
            // The natural inner height is the checkbox size, the typeset value without Nachlauf,
            // one line for combs, or 0 otherwise.
            double innenH;
            if (ui == "checkButton")
            {
                innenH = XfaVorlage.Mass(widget?.GetAttribute("size"), 10);
            }
            else if (wertSatz != null)
            {
                innenH = wertSatz.Hoehe - wertSatz.Nachlauf;
            }
            else if (kammite > 0)
            {
                innenH = ZeilenHoehe(schrift);
            }
            else
            {
                innenH = 0;
            }
            // Ein Feld ohne Wert behält die Höhe einer Zeile.
            if (wertSatz == null && wert == null && knoten.Art == XfaArt.Feld && ui != "checkButton")
            {
                innenH = ZeilenHoehe(schrift with { Groesse = schrift.Groesse <= 0 ? 10 : schrift.Groesse });
            }
            // Height is the larger of the widget content and a side caption, plus any top or
            // bottom caption band and the field margins.
            innenH = Math.Max(innenH + widgetRaender.Oben + widgetRaender.Unten,
                kopfSatz != null && platzierung is "left" or "right" or "inline"
                    ? kopfSatz.Hoehe + randBesch.Oben + randBesch.Unten
                    : 0) + kopfHoehe + raender.Oben + raender.Unten;
            h = Begrenzt(innenH, e, "minH", "maxH");
        }
        box.W = w.Value;
        box.H = h.Value;
        var innen = new XfaRechteck(0, 0, box.W, box.H).Innen(raender);
        XfaRechteck? kopfRechteck = null;
        var widgetRechteck = innen;
        if (kopfSatz != null)
        {
            switch (platzierung)
            {
                case "right":
                    // The caption takes kopfH from one side and the widget keeps the rest, never a
                    // negative width.
                    kopfRechteck = new XfaRechteck(innen.X + innen.W - kopfH, innen.Y, kopfH, innen.H);
                    widgetRechteck = innen with { W = Math.Max(0, innen.W - kopfH) };
                    break;
                case "top":
                    kopfRechteck = innen with { H = kopfHoehe };
                    widgetRechteck = innen with { Y = innen.Y + kopfHoehe, H = Math.Max(0, innen.H - kopfHoehe) };
                    break;
                case "bottom" when textUnten:
                    // This caption starts at the bottom edge of the inner area and leaves the
                    // widget rectangle unchanged.
                    kopfRechteck = innen with { Y = innen.Y + innen.H, H = kopfHoehe };
                    break;
                case "bottom":
                    kopfRechteck = innen with { Y = innen.Y + innen.H - kopfHoehe, H = kopfHoehe };
                    widgetRechteck = innen with { H = Math.Max(0, innen.H - kopfHoehe) };
                    break;
                // Left and inline placements, and any other value, put the caption on the left.
                default:
                    kopfRechteck = innen with { W = kopfH };
                    widgetRechteck = innen with { X = innen.X + kopfH, W = Math.Max(0, innen.W - kopfH) };
                    break;
            }
            // Caption margins are applied only after the caption rectangle has been cut from the
            // inner area.
            kopfRechteck = kopfRechteck.Value.Innen(randBesch);
        }
        // The text area is the widget rectangle minus the widget margins; KopfHoehe is set only
        // for captions placed on top.
        box.Inhalt = new XfaFeldInhalt
        {
            Ui = ui,
            KopfHoehe = kopfSatz != null && platzierung == "top" ? kopfHoehe : 0,
            Beschriftung = kopfRechteck,
            BeschriftungsText = kopfSatz,
            BeschriftungVAlign = paraBesch.VAlign,
            Widget = widgetRechteck,
            Textfeld = widgetRechteck.Innen(widgetRaender),
            WertText = wertSatz,
            VAlign = para.VAlign,
            Angekreuzt = Angekreuzt(knoten, ui),
            Kammzellen = kammite,
            KammText = kammite > 0 ? anzeige : null,
            KammSchrift = kammite <= 0 ? null : kopfMin is { } groesse ? schrift with { Groesse = groesse } : schrift,
        };
        return box;
    }

    /// <summary>Den Trennsprachencode des nächsten locale-Eintrags an den Absatz hängen.</summary>
    private static XfaPara MitSprache(XfaPara para, XmlElement e)
    {
        // Without hyphenation settings the para is returned unchanged.
        if (para.Trennung == null)
        {
            return para;
        }
        // Walks up from the element to the first ancestor with a locale other than ambient; for a
        // field without locale under a subform with de_DE, de_DE is used, and en_US if none is
        // found.
        for (XmlNode n = e; n is XmlElement x; n = x.ParentNode)
        {
            var locale = x.GetAttribute("locale");
            if (locale is { Length: > 0 } && locale != "ambient")
            {
                return para with { Trennung = para.Trennung with { Sprache = locale } };
            }
        }
        return para with { Trennung = para.Trennung with { Sprache = "en_US" } };
    }

    private double ZeilenHoehe(XfaSchrift s)
    {
        // Sum of the two values from Hoehen, times the font size, times 1.2; a sum of 1.0 at size
        // 10 gives 12.
        var (a, d) = _schriften.Hoehen(s);
        return (a + d) * s.Groesse * 1.2;
    }

    private List<XfaAbsatz> TextVon(XmlElement value, XfaSchrift schrift, XfaPara para)
    {
        if (value == null)
        {
            return null;
        }
        // The first exData or simple-typed child decides; exData with an html content type is read
        // as XHTML, and anything else as plain text.
        foreach (var kind in XfaVorlage.Kinder(value))
        {
            switch (kind.LocalName)
            {
                case "exData":
                    return kind.GetAttribute("contentType").Contains("html", StringComparison.OrdinalIgnoreCase)
                        ? XfaText.AusXhtml(kind, schrift, para)
                        : XfaText.AusText(kind.InnerText, schrift, para);
                case "text" or "date" or "time" or "integer" or "decimal" or "float" or "dateTime":
                    return XfaText.AusText(kind.InnerText, schrift, para);
            }
        }
        return null;
    }

    /// <summary>
    /// Die Oberflächenart eines Knotens: das erste bekannte Kind von ui, sonst checkButton unter einer
    /// exclGroup und textEdit.
    /// </summary>
    internal static string UiArt(XmlElement e, XfaArt art)
    {
        // Drawings always report "draw", whatever their ui child says.
        if (art == XfaArt.Zeichnung)
        {
            return "draw";
        }
        // The first ui child with a known type wins; unknown children are skipped.
        foreach (var kind in XfaVorlage.Kinder(XfaVorlage.Kind(e, "ui")))
        {
            switch (kind.LocalName)
            {
                case "textEdit" or "checkButton" or "numericEdit" or "choiceList" or "dateTimeEdit" or "passwordEdit"
                    or "imageEdit" or "signature" or "barcode" or "button":
                    return kind.LocalName;
            }
        }
        // A field inside an exclGroup without a known ui type is treated as a checkbox.
        return e.ParentNode is XmlElement eltern && eltern.LocalName == "exclGroup" ? "checkButton" : "textEdit";
    }

    private static bool Angekreuzt(XfaKnoten knoten, string ui)
    {
        if (ui != "checkButton")
        {
            return false;
        }
        // In einer exclGroup weiß der Knoten selbst, ob er gewählt ist.
        if (knoten.Element.ParentNode is XmlElement eltern && eltern.LocalName == "exclGroup")
        {
            return knoten.Gewaehlt;
        }
        // With an items list, only a non-empty value equal to the first item counts as checked;
        // with items 1 and 0, "1" is checked and "0" is not.
        var wert = knoten.Wert?.Trim() ?? "";
        // Mit items gilt der erste Eintrag als Wert für angekreuzt.
        var items = XfaVorlage.Kind(knoten.Element, "items");
        if (items != null)
        {
            var erste = XfaVorlage.Kinder(items).FirstOrDefault();
            if (erste != null)
            {
                return wert.Length > 0 && wert == erste.InnerText.Trim();
            }
        }
        // Without items, only these spellings count as checked; any other value does not.
        return wert is "1" or "true" or "TRUE" or "on" or "On" or "ON" or "yes" or "Yes" or "YES";
    }

    private static string Anzeige(XfaKnoten knoten, string ui)
    {
        // Values of non-fields and empty values are shown as they are.
        var wert = knoten.Wert ?? "";
        if (knoten.Art != XfaArt.Feld || wert.Length == 0)
        {
            return wert;
        }
        var e = knoten.Element;
        if (ui == "choiceList")
        {
            // Bei zwei Listen hält die mit save="1" (sonst die zweite) die gespeicherten Werte, die andere
            // die angezeigten.
            var listen = XfaVorlage.Kinder(e, "items").ToList();
            // With save list ["1","2"] and display list ["Red","Blue"], the value "2" shows as
            // "Blue"; an unknown value, or fewer than two lists, shows the raw value.
            if (listen.Count >= 2)
            {
                var speichern = listen.FirstOrDefault(l => l.GetAttribute("save") == "1") ?? listen[1];
                var anzeige = listen.FirstOrDefault(l => !ReferenceEquals(l, speichern)) ?? listen[0];
                var gesichert = XfaVorlage.Kinder(speichern).Select(x => x.InnerText.Trim()).ToList();
                var gesichtet = XfaVorlage.Kinder(anzeige).Select(x => x.InnerText.Trim()).ToList();
                var index = gesichert.IndexOf(wert.Trim());
                if (index >= 0 && index < gesichtet.Count)
                {
                    return gesichtet[index];
                }
            }
            return wert;
        }

        // Date formatting applies to dateTimeEdit fields and to fields whose format picture starts
        // with "date", using both the format and the bind pictures.
        var bild = XfaVorlage.Kind(XfaVorlage.Kind(e, "format"), "picture")?.InnerText.Trim();
        if (ui == "dateTimeEdit" || bild?.StartsWith("date", StringComparison.Ordinal) == true)
        {
            return XfaBild.Datum(wert, bild, XfaVorlage.Kind(XfaVorlage.Kind(e, "bind"), "picture")?.InnerText.Trim());
        }
        return wert;
    }

    /// <summary>
    /// Ob ein Skript des Elements die aktuelle Seitennummer ('n') oder die Gesamtzahl der Seiten ('g') liefert.
    /// </summary>
    private static char? SeitenzahlSkript(XmlElement e)
    {
        // All script descendants are checked in document order, and the first one that matches
        // decides; within a script, the count calls are tested before the page calls.
        foreach (var skript in XfaVorlage.Nachkommen(e).Where(x => x.LocalName == "script"))
        {
            var text = skript.InnerText;
            if (text.Contains("pageCount()", StringComparison.Ordinal)
                || text.Contains("NumPages()", StringComparison.Ordinal)
                || text.Contains("absPageCount()", StringComparison.Ordinal))
            {
                return 'g';
            }
            if (text.Contains("xfa.layout.page(", StringComparison.Ordinal)
                || text.Contains("absPage(", StringComparison.Ordinal)
                || text.Contains("Page()", StringComparison.Ordinal))
            {
                return 'n';
            }
        }
        return null;
    }

    /// <summary>
    /// Der Wert eines eingebetteten Feldverweises: bei einem Seitenzahlskript im Ziel die Seitennummer oder
    /// die Seitenanzahl (ohne bekannte Seite "0"), sonst der Vorgabewert des Ziels.
    /// </summary>
    private string EingebettetesFeld(string id, int seite)
    {
        // An unknown id yields null.
        if (!_formular.NachId.TryGetValue(id, out var ziel))
        {
            return null;
        }

        // A page of 0 means the position is not yet known and yields "0"; a total count uses the
        // pages laid out so far. Targets without such a script show their default value.
        return SeitenzahlSkript(ziel) is { } ziffer
            ? seite > 0 ? (ziffer == 'n' ? seite : _seiten.Count).ToString(CultureInfo.InvariantCulture) : "0"
            : XfaFormular.Vorgabewert(ziel);
    }
}
