/*
 * Removes overlaps from glyph outlines by cutting the Bezier curves at their mutual intersections
 * and keeping only the edges that lie on the boundary of the filled area under the nonzero winding
 * rule. The path overload checks its input and hands it to a fresh Rechnung, whose Rechne runs a
 * fixed pipeline over shared per-run state. That pipeline splits the source curves into monotone
 * pieces, finds crossings by subdivision and Newton refinement, and cuts the pieces into edges. It
 * then snaps edge ends to shared nodes, merges coincident edges, keeps boundary edges, chains them
 * into loops and rebuilds contours from the original curves. The font overload edits simple glyphs
 * first, writes them, then re-parses the font so composite glyphs are read with their edited
 * components.
 */
namespace AlnoTo.Fonts;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Entfernt in Vektorumrissen die Ueberlappungen: an jeder Stelle, an der sich
/// zwei Bezierkurven schneiden, wird der Umriss aufgeschnitten. Nur die Kanten auf
/// dem Rand der gefuellten Flaeche bleiben und werden zu neuen Konturen verbunden.
/// </summary>
/// <remarks>
/// Das Verfahren arbeitet nicht mit Vielecken, sondern auf den Kurven selbst.
/// Die Durchlaeufe kapseln ihren Zustand in einer privat geschachtelten
/// Rechnungsklasse; der oeffentliche Einstieg prueft nur die Parameter und waehlt
/// Richtung bzw. Font. Variable Schriften werden abgewiesen.
/// </remarks>
public static class GlyphOverlapRemover
{
    /// <summary>Obergrenze fuer die monotonen Kurvenstuecke eines Umrisses.</summary>
    private const int MaxStuecke = 20000;
    /// <summary>Obergrenze fuer die Rekursionsschritte der Schnittpunktsuche.</summary>
    private const long MaxSchnittSchritte = 20000000;

    /// <summary>Entfernt die Ueberlappungen in einem Umriss.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> ist null.</exception>
    /// <exception cref="ArgumentException">Eine Koordinate ist nicht endlich.</exception>
    public static GlyphOverlapResult RemoveOverlaps(GlyphPath path, GlyphContourDirection direction)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Non-finite coordinates are rejected before the Rechnung constructor derives its scale
        // and tolerances from Bounds, which a NaN or infinity would otherwise carry into every
        // later comparison.
        PruefeEndlich(path);
        // Each call gets its own Rechnung, so node lists, edges and the subdivision step counter
        // are never shared between calls or glyphs.
        return new Rechnung(path).Rechne(direction);
    }

    /// <summary>
    /// Entfernt die Ueberlappungen einer festen Schrift glyphenweise und ersetzt den gezeichneten Umriss.
    /// </summary>
    /// <remarks>
    /// Eine <b>variable</b> Schrift wird abgewiesen: ihre Abweichungen haengen an Punktnummern, und
    /// jeder Schnitt fuegt Punkte ein. Stattdessen zuerst einen festen Schnitt erzeugen
    /// (<c>VariableFont.Instantiate</c>), dann die Ueberlappungen entfernen.
    /// </remarks>
    /// <exception cref="NotSupportedException">Die Schrift ist variabel.</exception>
    public static FontOverlapResult RemoveOverlaps(byte[] font, IReadOnlyCollection<int>? glyphIds = null)
    {
        ArgumentNullException.ThrowIfNull(font);

        TrueTypeFont parsed = GlyphOutlineEditor.Parse(font);
        // The variability check runs on the parsed font before any glyph is touched, so a variable
        // font leaves the call with no work done.
        if (VariableFont.IsVariable(parsed))
        {
            throw new NotSupportedException(
                "Ueberlappungen lassen sich in einer variablen Schrift nicht entfernen: die gvar-/CFF2-Abweichungen haengen "
                + "an den Punktnummern, und jeder Schnitt schneidet seine Kurven an anderen Stellen. Zuerst einen festen "
                + "Schnitt erzeugen (VariableFont.Instantiate), dann entfernen.");
        }
        // Null means every glyph ID from 0 to GlyphCount-1; a given collection is deduplicated and
        // sorted ascending, so {5, 2, 5} becomes [2, 5].
        List<int> ziele = glyphIds is null ? [.. Enumerable.Range(0, parsed.GlyphCount)] : [.. glyphIds.Distinct().Order()];
        foreach (int g in ziele)
        {
            // All IDs are range-checked before any processing, so an out-of-range ID throws
            // without partial edits; an empty collection processes nothing and returns the input
            // array itself.
            if (g < 0 || g >= parsed.GlyphCount)
            {
                throw new ArgumentOutOfRangeException(nameof(glyphIds), $"Die Glyph-ID {g} liegt ausserhalb der Schrift.");
            }
        }

        // Einfache Glyphen zuerst als Umriss setzen. Erst danach werden zusammengesetzte Glyphen aus der
        // neu geschriebenen Schrift gelesen, damit ihre Teile schon die bearbeiteten Umrisse enthalten.
        GlyphContourDirection richtung = parsed.HasCffOutlines ? GlyphContourDirection.CounterClockwise : GlyphContourDirection.Clockwise;
        // The direction chosen just above is counterclockwise for CFF outlines and clockwise
        // otherwise, and it applies to both the simple and the composite pass.
        List<int> geaendert = [];
        List<int> zusammen = [];
        List<SkippedGlyph> ausgelassen = [];
        int schnitte = 0;
        // With CFF outlines every target counts as simple and CompositeParts is not consulted;
        // otherwise a glyph is simple when it has no composite parts.
        List<int> einfach = [.. ziele.Where(g => parsed.HasCffOutlines || parsed.CompositeParts(g).Count == 0)];
        // Except keeps the ascending order of ziele, so composite glyphs are processed in ID
        // order.
        List<int> zusammengesetzt = [.. ziele.Except(einfach)];
        // Until something is written, the output is the caller's own array, not a copy.
        byte[] ausgabe = font;

        // For simple glyphs any change counts, including a pure direction flip or dropped
        // degenerate segments, because nurBeiUeberlappung is false.
        Dictionary<int, GlyphPath> einfachNeu = Bearbeite(parsed, einfach, richtung, false, geaendert, ausgelassen, ref schnitte);
        if (einfachNeu.Count > 0)
        {
            // SetOutlines is only called when at least one simple glyph changed, so an untouched
            // font skips the rewrite.
            ausgabe = GlyphOutlineEditor.SetOutlines(font, einfachNeu, 0.5);
        }

        if (zusammengesetzt.Count > 0)
        {
            // The composite pass reads from the rewritten bytes, so ReadOutline sees components
            // that already have their overlaps removed.
            TrueTypeFont aktualisiert = GlyphOutlineEditor.Parse(ausgabe);
            // Passing true means a composite glyph is only replaced when overlaps were actually
            // removed, not when only its direction or degenerate segments differ.
            Dictionary<int, GlyphPath> zusammengesetztNeu = Bearbeite(
                aktualisiert,
                zusammengesetzt,
                richtung,
                true,
                geaendert,
                ausgelassen,
                ref schnitte);
            if (zusammengesetztNeu.Count > 0)
            {
                ausgabe = GlyphOutlineEditor.SetOutlines(ausgabe, zusammengesetztNeu, 0.5);
                // zusammen lists only the composite glyphs that were replaced, in ascending order.
                zusammen.AddRange(zusammengesetztNeu.Keys.Order());
            }
        }

        // geaendert holds the simple IDs followed by the composite IDs; sorting makes the whole
        // list ascending.
        geaendert.Sort();
        return new FontOverlapResult(ausgabe, geaendert, zusammen, ausgelassen, schnitte);
    }

    /// <summary>
    /// Processes each glyph independently and collects its new outline in the returned map, its ID
    /// in geaendert and any reason for leaving it alone in ausgelassen. NotSupportedException
    /// (including the piece and step caps) and InvalidDataException turn into skipped entries; any
    /// other exception propagates and aborts the whole font call.
    /// </summary>
    private static Dictionary<int, GlyphPath> Bearbeite(
        TrueTypeFont font,
        List<int> glyphen,
        GlyphContourDirection richtung,
        bool nurBeiUeberlappung,
        List<int> geaendert,
        List<SkippedGlyph> ausgelassen,
        ref int schnitte)
    {
        Dictionary<int, GlyphPath> neue = [];
        foreach (int g in glyphen)
        {
            GlyphOverlapResult ergebnis;
            try
            {
                ergebnis = RemoveOverlaps(GlyphOutlineEditor.ReadOutline(font, g), richtung);
            }
            catch (Exception ex) when (ex is NotSupportedException or InvalidDataException)
            {
                ausgelassen.Add(new(g, ex.Message));
                continue;
            }
            // Intersections are added before the skip checks, so the total also counts crossings
            // of glyphs that stay unchanged or are skipped for unclosed chains.
            schnitte += ergebnis.Intersections;
            // A glyph with any chain that could not be closed keeps its original outline, because
            // writing the partial result would lose part of the shape.
            if (ergebnis.UnclosedChains > 0)
            {
                ausgelassen.Add(new(g, ergebnis.UnclosedChains + " Kantenzug/-zuege liessen sich nicht schliessen; die Glyphe bleibt, wie sie war."));
            }
            else if (ergebnis.Changed && (!nurBeiUeberlappung || ergebnis.OverlapsRemoved))
            {
                neue[g] = ergebnis.Path;
                geaendert.Add(g);
            }
        }
        return neue;
    }

    /// <summary>Windungszahl eines Punktes, gezaehlt mit einem Strahl nach +x ueber die in y monotonen Kurvenstuecke.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> ist null.</exception>
    public static int WindingNumber(GlyphPath path, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Curves are only dropped when their extent does not exceed double.Epsilon, so practically
        // every segment and the implicit closing line take part.
        List<BezierKurve> kurven = [];
        foreach (var (k, _, _) in Quellen(path, double.Epsilon))
        {
            List<double> stellen = k.Extremstellen();
            double vorher = 0;
            foreach (double t in stellen.Append(1))
            {
                // The check t > vorher skips a zero-length piece at t = 0 and repeated split
                // parameters, so no piece is added twice.
                if (t > vorher)
                {
                    kurven.Add(k.Stueck(vorher, t));
                }
                vorher = t;
            }
        }

        // Example: for the counterclockwise square (0,0)-(1,0)-(1,1)-(0,1) and the point
        // (0.5,0.5), the rising right side adds +1, the falling left side lies left of the point
        // and adds 0, the horizontal sides add 0, so the result is 1.
        int wicklung = 0;
        foreach (BezierKurve k in kurven)
        {
            wicklung += Kreuzung(in k, x, y);
        }

        return wicklung;
    }

    /// <summary>Beitrag eines in y monotonen Kurvenstuecks zum Strahl nach +x; das halboffene y-Intervall verhindert Doppelzaehlungen an gemeinsamen Endpunkten.</summary>
    private static int Kreuzung(in BezierKurve k, double x, double y)
    {
        double y0 = k.P0.Y, y1 = k.Ende.Y;
        // Horizontal pieces cannot cross a horizontal ray and contribute nothing.
        if (y0 == y1)
        {
            return 0;
        }

        bool steigt = y1 > y0;
        double yMin = steigt ? y0 : y1, yMax = steigt ? y1 : y0;
        // The interval is closed at the bottom and open at the top, so at a vertex where one piece
        // ends and the next begins, the ray is counted only by the piece whose lower end it is.
        if (y < yMin || y >= yMax)
        {
            return 0;
        }

        (double xMin, _, double xMax, _) = k.Huelle();
        // A piece entirely to the left of the point, or ending exactly at its x, is not crossed by
        // a ray going to +x.
        if (x >= xMax)
        {
            return 0;
        }

        int richtung = steigt ? 1 : -1;
        // Because the piece is monotone in y and spans the ray's height, a point left of its whole
        // hull is certain to be crossed, with sign +1 for rising and -1 for falling pieces.
        if (x < xMin)
        {
            return richtung;
        }

        // x liegt im Huellkasten: die Stelle der Kurve auf Hoehe y durch Bisektion suchen.
        double lo = 0, hi = 1;
        // The comparison keeps lo on the side the curve has not yet reached the ray's height, for
        // rising and falling pieces alike; 64 halvings or an interval below 1e-16 end the search.
        for (int i = 0; i < 64 && hi - lo > 1e-16; i++)
        {
            double t = 0.5 * (lo + hi);
            if ((k.Punkt(t).Y < y) == steigt)
            {
                lo = t;
            }
            else
            {
                hi = t;
            }
        }

        // Only a crossing strictly right of the point counts, matching the x >= xMax rule above.
        return k.Punkt(0.5 * (lo + hi)).X > x ? richtung : 0;
    }

    // --- vorbereiteter Zustand eines Durchlaufs ---------------------------------

    private sealed class Kante
    {
        /// <summary>
        /// Quelle indexes _quellen (a source curve, not a contour). Ordnung numbers the edges of
        /// one source curve consecutively in parameter order, and T0/T1 are the edge's parameter
        /// range on that source curve. Von and Nach are node indices set in RasteKnoten. Klasse is
        /// the index of the representative edge among coincident ones and equals the edge's own
        /// index when it is the representative. Huelle caches the bounding box.
        /// </summary>
        public required int Quelle { get; init; }

        public required int Ordnung { get; init; }

        public required double T0 { get; init; }

        public required double T1 { get; init; }

        public required BezierKurve Kurve { get; set; }

        public int Von { get; set; }

        public int Nach { get; set; }

        public int Klasse { get; set; }

        public (double X0, double Y0, double X1, double Y1) Huelle { get; set; }
    }

    /// <summary>
    /// Eine Kante einer Kantenschleife in der Ablaufrichtung: 
    /// <c>Rueckwaerts</c> = <c>false</c> laeuft die Kante von <c>Von</c> nach
    /// <c>Nach</c>, <c>true</c> von <c>Nach</c> nach <c>Von</c>.
    /// </summary>
    private readonly record struct Gerichtet(int Kante, bool Rueckwaerts);

    /// <summary>Kapselt den Zustand eines Durchlaufs: Zerlegen, Schneiden, Knoten und Kanten, Umrissaufbau.</summary>
    private sealed class Rechnung
    {
        /// <summary>
        /// Every field is filled once per Rechnung; the pipeline in Rechne reads and appends to
        /// them in a fixed order.
        /// </summary>
        private readonly GlyphPath _eingang;
        /// <summary>
        /// _geo is the distance below which points count as equal; _flach is the tighter flatness
        /// and box tolerance used during subdivision.
        /// </summary>
        private readonly double _geo;
        private readonly double _flach;
        private readonly double _skala;
        /// <summary>
        /// Each entry holds a source curve, its contour index and its segment ordinal; the closing
        /// line gets the ordinal Segments.Count.
        /// </summary>
        private readonly List<(BezierKurve Kurve, int Quelle, int Ordnung)> _quellen;
        /// <summary>
        /// Monotone pieces with the parameter interval they cover on their source curve, indexed by
        /// the source's position in _quellen.
        /// </summary>
        private readonly List<(int Quelle, double T0, double T1, BezierKurve Kurve)> _stuecke = [];
        private readonly List<GlyphPoint> _knoten = [];
        private readonly List<Kante> _kanten = [];
        /// <summary>
        /// Counts Halbiere calls across all pairs of the run, so the cap limits the whole
        /// intersection search, not one pair.
        /// </summary>
        private long _schritte;
        /// <summary>
        /// True when a real segment was dropped for having no extent, which changes the outline
        /// even if no overlap is removed.
        /// </summary>
        private bool _entartet;

        public Rechnung(GlyphPath eingang)
        {
            _eingang = eingang;
            (double xMin, double yMin, double xMax, double yMax) = eingang.Bounds();
            // The scale is the larger bounding-box side but at least 1, and at least a thousandth
            // of the largest absolute coordinate. Example: a box from 0 to 1000 in both axes gives
            // 1000, so _geo = 1e-4 and _flach = 1e-5; a 10-unit glyph near x = 1e6 also gets 1000,
            // so tolerances grow with coordinate magnitude.
            _skala = Math.Max(1, Math.Max(xMax - xMin, yMax - yMin));
            _skala = Math.Max(_skala, Math.Max(Math.Max(Math.Abs(xMin), Math.Abs(xMax)), Math.Max(Math.Abs(yMin), Math.Abs(yMax))) * 1e-3);

            // Toleranzen relativ zur Groesse des Umrisses.
            _geo = 1e-7 * _skala;
            _flach = 1e-8 * _skala;
            _quellen = [.. Quellen(eingang, _geo)];
            // Counts every stored segment so it can be compared with the source curves that
            // survived the extent filter.
            int segmente = 0;
            foreach (GlyphContour c in eingang.Contours)
            {
                segmente += c.Segments.Count;
            }
            int nichtDegeneriert = 0;
            foreach ((_, int quelle, int segment) in _quellen)
            {
                // The closing line carries ordinal Segments.Count and is excluded here, so only
                // dropped real segments make the counts differ; one collapsed segment in a
                // four-segment contour gives 3 against 4.
                if (segment < eingang.Contours[quelle].Segments.Count)
                {
                    nichtDegeneriert++;
                }
            }

            // Fehlen Segmente, weil sie auf einen Punkt zusammenfallen, aendert sich der Umriss in jedem Fall.
            _entartet = nichtDegeneriert != segmente;
        }

        public GlyphOverlapResult Rechne(GlyphContourDirection richtung)
        {
            // No source curves means every contour was empty or collapsed to a point.
            if (_quellen.Count == 0)
            {
                // Nur entartete Konturen: der Umriss wird leer; ein schon leerer Eingang bleibt unveraendert.
                if (!_eingang.IsEmpty)
                {
                    // A non-empty input consisting only of degenerate contours becomes an empty
                    // outline that keeps the advance width and is reported as changed.
                    return new(new GlyphPath { AdvanceWidth = _eingang.AdvanceWidth }, true, 0, 0);
                }
                return new GlyphOverlapResult(Kopie(_eingang), false, 0, 0);
            }

            // The steps must run in this order: pieces feed the intersection search, whose splits
            // feed edge building, whose edge ends are snapped to nodes before coincidence
            // grouping, classification and chaining use them.
            ZerlegeMonoton();
            // One split list per monotone piece, indexed like _stuecke, so Schneide can record
            // splits for both pieces of a pair.
            var teilungen = new List<(double T, GlyphPoint P)>[_stuecke.Count];
            for (int i = 0; i < teilungen.Length; i++)
            {
                teilungen[i] = [];
            }
            int schnitte = Schneide(teilungen);
            BaueKanten(teilungen);
            RasteKnoten();
            FasseDeckungsgleicheZusammen();
            List<Gerichtet> gerichtet = Klassifiziere(out bool verwirrt);
            List<List<Gerichtet>> schleifen = Verkette(gerichtet, out int offen);
            // Loops come out with the filled area to the left of every edge; for clockwise output
            // each loop's edge order is reversed and every edge's direction flipped.
            if (richtung == GlyphContourDirection.Clockwise)
            {
                for (int s = 0; s < schleifen.Count; s++)
                {
                    List<Gerichtet> umgedreht = new(schleifen[s].Count);
                    for (int i = schleifen[s].Count - 1; i >= 0; i--)
                    {
                        umgedreht.Add(schleifen[s][i] with { Rueckwaerts = !schleifen[s][i].Rueckwaerts });
                    }
                    schleifen[s] = umgedreht;
                }
            }

            (GlyphPath umriss, bool deckungsgleich, bool rueckwaerts) = BaueUmriss(schleifen);
            // veraendert marks a real topological change: edges were discarded, chains stayed
            // open, or the rebuilt outline does not match the input curve for curve. Degenerate
            // input and reversed curves only count as changed, and an unchanged result returns a
            // copy of the input rather than the rebuilt outline.
            bool veraendert = verwirrt || offen > 0 || !deckungsgleich;
            bool geaendert = _entartet || veraendert || rueckwaerts;
            return new GlyphOverlapResult(geaendert ? umriss : Kopie(_eingang), geaendert, schnitte, offen) { OverlapsRemoved = veraendert };
        }

        private static GlyphPath Kopie(GlyphPath p)
        {
            // Builds new path and contour objects with the same start points and segments, so the
            // result's contour lists are separate from the input's lists.
            GlyphPath kopie = new() { AdvanceWidth = p.AdvanceWidth };
            foreach (GlyphContour c in p.Contours)
            {
                GlyphContour d = new(c.Start);
                d.Segments.AddRange(c.Segments);
                kopie.Contours.Add(d);
            }
            return kopie;
        }

        /// <summary>Zerlegt jede Quellkurve an ihren Extremstellen in monotone Stuecke.</summary>
        private void ZerlegeMonoton()
        {
            for (int q = 0; q < _quellen.Count; q++)
            {
                BezierKurve k = _quellen[q].Kurve;
                double vorher = 0;
                foreach (double t in k.Extremstellen().Append(1))
                {
                    // A split parameter within 1e-9 of the previous one is skipped, except the
                    // final 1, so near-identical extrema do not create sliver pieces.
                    if (t - vorher <= 1e-9 && t < 1)
                    {
                        continue;
                    }

                    BezierKurve stück = k.Stueck(vorher, t);
                    // A piece no larger than _geo is skipped without advancing vorher, so its span
                    // joins the next piece; the final piece is always kept so the pieces cover the
                    // source up to t = 1.
                    if (stück.Ausdehnung() <= _geo && t < 1)
                    {
                        continue;
                    }

                    _stuecke.Add((q, vorher, t, stück));
                    vorher = t;
                }

                // The cap is checked after each source curve; the NotSupportedException it throws
                // makes the font overload skip the glyph.
                if (_stuecke.Count > MaxStuecke)
                {
                    throw new NotSupportedException($"Der Umriss hat mehr als {MaxStuecke} monotone Kurvenstuecke; der Rechendeckel greift.");
                }
            }
        }

        // --- Schnitte finden (aufteilende Rekursion) ----------------------------

        private int Schneide(List<(double T, GlyphPoint P)>[] teilungen)
        {
            // Die achsenparallelen Huellen einmal vorab berechnen.
            var huellen = _stuecke.Select(s => s.Kurve.Huelle()).ToArray();
            // Distinct intersection points found so far; their count is the Intersections figure
            // returned to the caller.
            List<GlyphPoint> sammel = [];
            List<(double S, double U)> treffer = [];
            // Every pair of pieces is tested once, with the cheap box test first; adjacent pieces
            // of one curve pass it but get no splits because NimmTeilung ignores points at piece
            // ends.
            for (int i = 0; i < _stuecke.Count; i++)
            {
                for (int jj = i + 1; jj < _stuecke.Count; jj++)
                {
                    if (!Ueberlappen(huellen[i], huellen[jj], _geo))
                    {
                        continue;
                    }
                    BezierKurve a = _stuecke[i].Kurve, b = _stuecke[jj].Kurve;
                    // Partially coincident pieces are skipped here; their shared stretch is
                    // handled later when coincident edges are grouped into one class.
                    if (TeilweiseDeckungsgleich(in a, in b))
                    {
                        // Stuecke mit gemeinsamem Abschnitt schneiden sich nicht, sie decken sich.
                        continue;
                    }

                    treffer.Clear();
                    // Halbiere may report one crossing several times from neighbouring
                    // subdivisions; the deduplication below keeps it from being counted twice.
                    Halbiere(a, 0, 1, b, 0, 1, 0, treffer);
                    foreach ((double s, double u) in treffer)
                    {
                        (double s0, double u0, bool gefunden) = Newton(a, b, s, u);
                        if (!gefunden)
                        {
                            continue;
                        }
                        GlyphPoint p = a.Punkt(s0), q = b.Punkt(u0);
                        // Both pieces are split at the same midpoint, so the edges cut from either
                        // piece end at identical coordinates and meet at one node.
                        GlyphPoint mitte = new(0.5 * (p.X + q.X), 0.5 * (p.Y + q.Y));
                        // Both NimmTeilung calls run before the test, so each piece records the
                        // split even when the other one already had it.
                        bool neuA = NimmTeilung(a, s0, mitte, teilungen[i]);
                        bool neuB = NimmTeilung(b, u0, mitte, teilungen[jj]);
                        // A crossing is counted when it created a split on either piece and lies
                        // farther than 10*_geo from every counted point.
                        if ((neuA || neuB)
                            && !sammel.Exists(x => BezierKurve.Abstand(x, mitte) <= _geo * 10))
                        {
                            sammel.Add(mitte);
                        }
                    }
                }
            }
            return sammel.Count;
        }

        /// <summary>Prueft, ob zwei Stuecke einen gemeinsamen Abschnitt haben: mindestens zwei gemeinsame Punkte, dazwischen deckungsgleich.</summary>
        private bool TeilweiseDeckungsgleich(in BezierKurve a, in BezierKurve b)
        {
            // Example: a from (0,0) to (10,0) and b from (5,0) to (15,0) share (10,0) and (5,0);
            // sampling a at 87.5%, 75% and 62.5% gives x = 8.75, 7.5 and 6.25, all on b, so the
            // result is true. Pieces touching only at one end collect a single shared point and
            // return false.
            double toleranz = _geo * 10;
            List<GlyphPoint> gemeinsam = new(4);
            foreach (GlyphPoint p in new[] { a.P0, a.Ende })
            {
                if (b.Naechster(p).Abstand <= toleranz)
                {
                    gemeinsam.Add(p);
                }
            }
            foreach (GlyphPoint p in new[] { b.P0, b.Ende })
            {
                // An end of b is only added when it is not already one of a's shared ends, so two
                // pieces with a common endpoint do not count that point twice.
                if (a.Naechster(p).Abstand <= toleranz && !gemeinsam.Exists(q => BezierKurve.Abstand(q, p) <= toleranz))
                {
                    gemeinsam.Add(p);
                }
            }

            if (gemeinsam.Count < 2)
            {
                return false;
            }

            // Zwischen den beiden gemeinsamen Punkten muss a auf b liegen.
            double s0 = a.Naechster(gemeinsam[0]).T, s1 = a.Naechster(gemeinsam[1]).T;
            foreach (double frac in new[] { 0.25, 0.5, 0.75 })
            {
                GlyphPoint p = a.Punkt(s0 + frac * (s1 - s0));
                if (b.Naechster(p).Abstand > toleranz)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns whether a split was added. The local parameter is stored alongside the point so
        /// BaueKanten can sort the splits along the piece.
        /// </summary>
        private bool NimmTeilung(in BezierKurve k, double t, GlyphPoint p, List<(double T, GlyphPoint P)> liste)
        {
            // Nahe an einem Endpunkt oder an einer schon vorhandenen Teilung entsteht keine neue Teilung.
            if (BezierKurve.Abstand(p, k.P0) <= _geo || BezierKurve.Abstand(p, k.Ende) <= _geo)
            {
                return false;
            }

            foreach ((_, GlyphPoint q) in liste)
            {
                if (BezierKurve.Abstand(q, p) <= _geo)
                {
                    return false;
                }
            }

            liste.Add((t, p));
            return true;
        }

        /// <summary>
        /// Boxes are (min x, min y, max x, max y); boxes that touch or lie within tol of each other
        /// count as overlapping.
        /// </summary>
        private static bool Ueberlappen((double X0, double Y0, double X1, double Y1) a, (double X0, double Y0, double X1, double Y1) b, double tol)
            => a.X0 <= b.X1 + tol && b.X0 <= a.X1 + tol && a.Y0 <= b.Y1 + tol && b.Y0 <= a.Y1 + tol;

        private void Halbiere(BezierKurve a, double a0, double a1, BezierKurve b, double b0, double b1, int tiefe, List<(double S, double U)> treffer)
        {
            // Exceeding the step cap throws, which the font overload turns into a skipped glyph
            // instead of an unbounded search.
            if (++_schritte > MaxSchnittSchritte)
            {
                throw new NotSupportedException("Die Schnittpunktsuche ueberschreitet den Rechendeckel.");
            }

            // Disjoint boxes mean these two sub-curves cannot cross, which prunes most of the
            // recursion.
            if (!Ueberlappen(a.Huelle(), b.Huelle(), _flach))
            {
                return;
            }

            // Depth above 60 forces flatness so the recursion always ends even when IstFlach never
            // succeeds.
            bool aFlach = tiefe > 60 || a.IstFlach(_flach);
            bool bFlach = tiefe > 60 || b.IstFlach(_flach);
            if (aFlach && bFlach)
            {
                if (SehnenSchnitt(in a, in b, out double s, out double u))
                {
                    // Chord parameters are mapped back into the original piece's range: with a0 =
                    // 0.5, a1 = 0.75 and s = 0.4 the stored parameter is 0.6.
                    treffer.Add((a0 + s * (a1 - a0), b0 + u * (b1 - b0)));
                }
                return;
            }

            // Only a non-flat curve is halved; when both are non-flat the one with the larger
            // extent is split, keeping the two sizes comparable.
            if (!aFlach && (bFlach || a.Ausdehnung() >= b.Ausdehnung()))
            {
                (BezierKurve a1T, BezierKurve a2T) = a.Teile(0.5);
                double m = 0.5 * (a0 + a1);
                Halbiere(a1T, a0, m, b, b0, b1, tiefe + 1, treffer);
                Halbiere(a2T, m, a1, b, b0, b1, tiefe + 1, treffer);
            }
            else
            {
                (BezierKurve b1T, BezierKurve b2T) = b.Teile(0.5);
                double m = 0.5 * (b0 + b1);
                Halbiere(a, a0, a1, b1T, b0, m, tiefe + 1, treffer);
                Halbiere(a, a0, a1, b2T, m, b1, tiefe + 1, treffer);
            }
        }

        /// <summary>Leitet den Schnitt zweier flacher Kurven aus ihren Sehnen her (lineare Ersatzrechnung).</summary>
        private static bool SehnenSchnitt(in BezierKurve a, in BezierKurve b, out double s, out double u)
        {
            double rx = a.Ende.X - a.P0.X, ry = a.Ende.Y - a.P0.Y;
            double cx = b.Ende.X - b.P0.X, cy = b.Ende.Y - b.P0.Y;
            // Cross product of the two chord directions; zero means parallel chords.
            double nenner = rx * cy - ry * cx;
            double betragA = Math.Sqrt(rx * rx + ry * ry), betragB = Math.Sqrt(cx * cx + cy * cy);
            s = u = 0;
            // The threshold is relative to both chord lengths, so parallelism is judged by angle
            // and not by absolute size.
            if (Math.Abs(nenner) <= 1e-12 * betragA * betragB)
            {
                return false; // parallele Sehnen; kollinear ueberlappende Stuecke sind vorab ausgeschlossen worden
            }
            double dx = b.P0.X - a.P0.X, dy = b.P0.Y - a.P0.Y;
            // Solves a.P0 + s*r = b.P0 + u*c by Cramer's rule. Example: chords (0,0)-(2,0) and
            // (1,-1)-(1,1) give nenner = 4, s = 0.5 and u = 0.5.
            s = (dx * cy - dy * cx) / nenner;
            u = (dx * ry - dy * rx) / nenner;
            // A slight overshoot of 1e-9 is accepted so crossings exactly at chord ends are not
            // lost to rounding.
            return s is >= -1e-9 and <= 1 + 1e-9 && u is >= -1e-9 and <= 1 + 1e-9;
        }

        /// <summary>Verfeinert einen Schnittpunkt nach Newton; gefunden, wenn der Restabstand innerhalb der Toleranz liegt.</summary>
        private (double S, double U, bool Gefunden) Newton(BezierKurve a, BezierKurve b, double s, double u)
        {
            static double rest(BezierKurve a, BezierKurve b, double s, double u) => BezierKurve.Abstand(a.Punkt(s), b.Punkt(u));
            // The seed parameters from the chord step may lie slightly outside [0,1] and are
            // clamped first.
            s = Math.Clamp(s, 0, 1);
            u = Math.Clamp(u, 0, 1);
            double sBest = s, uBest = u, restBest = rest(a, b, s, u);
            // At most 16 steps, stopping early once the residual is below 1e-13 of the scale.
            for (int i = 0; i < 16 && restBest > 1e-13 * _skala; i++)
            {
                GlyphPoint p = a.Punkt(s), q = b.Punkt(u);
                GlyphPoint pd = a.Ableitung(s), qd = b.Ableitung(u);
                double rx = p.X - q.X, ry = p.Y - q.Y;
                // Jacobi der Differenz nach (s,u)
                double dXds = pd.X, dXdu = -qd.X, dYds = pd.Y, dYdu = -qd.Y;
                double det = dXds * dYdu - dXdu * dYds;
                if (Math.Abs(det) <= 1e-300)
                {
                    break; // singulaere Jacobi-Matrix
                }
                // Solves J*(ds,du) = -(rx,ry) by Cramer's rule, where J is the Jacobian of a(s) -
                // b(u).
                double ds = (-rx * dYdu - -ry * dXdu) / det;
                double du = (dXds * -ry - dYds * -rx) / det;
                s = Math.Clamp(s + ds, 0, 1);
                u = Math.Clamp(u + du, 0, 1);
                double neu = rest(a, b, s, u);
                // Only an improving step replaces the best estimate, so an overshooting iteration
                // cannot lose an earlier, closer result.
                if (neu < restBest)
                {
                    restBest = neu; sBest = s; uBest = u;
                }
            }
            return (sBest, uBest, restBest <= _geo);
        }

        // --- Knoten, Kanten und Filter ------------------------------------------

        private void BaueKanten(List<(double T, GlyphPoint P)>[] teilungen)
        {
            // Counts edges per source curve; since pieces of one source come in increasing
            // parameter order, its edges get consecutive Ordnung values, which Anschluss relies
            // on.
            int[] ordnung = new int[_quellen.Count];
            for (int i = 0; i < _stuecke.Count; i++)
            {
                (int q, double t0, double t1, BezierKurve k) = _stuecke[i];
                List<(double T, GlyphPoint P)> teil = teilungen[i];
                // Splits are recorded in discovery order and must be sorted by local parameter
                // before cutting.
                teil.Sort((x, y) => x.T.CompareTo(y.T));
                double vorher = 0;
                GlyphPoint anfang = k.P0;
                foreach ((double t, GlyphPoint p) in teil.Append((1, k.Ende)))
                {
                    // A repeated or out-of-order parameter would produce an empty or reversed edge
                    // and is skipped.
                    if (t <= vorher)
                    {
                        continue;
                    }
                    // The sub-curve's ends are replaced by the stored split points, so this edge
                    // and the edge cut from the crossing piece share exact coordinates.
                    var seg = k.Stueck(vorher, t).MitEnden(anfang, p);
                    // Local parameters are mapped onto the source curve: a piece covering [0.5, 1]
                    // split at local 0.4 yields edges [0.5, 0.7] and [0.7, 1].
                    _kanten.Add(new Kante { Kurve = seg, Quelle = q, Ordnung = ordnung[q]++, T0 = t0 + vorher * (t1 - t0), T1 = t0 + t * (t1 - t0) });
                    vorher = t;
                    anfang = p;
                }
            }
        }

        /// <summary>Rastert alle Kurvenenden und Teilungspunkte auf einem Gitter der Zellweite vierfacher Toleranz &#8212; gleiche Knotennummern fuer Fast-Gleiches.</summary>
        private void RasteKnoten()
        {
            // The merge radius 2*_geo is smaller than the cell width 4*_geo, so any point within
            // the radius lies in one of the 3x3 neighbouring cells searched below.
            double zelle = _geo * 4;
            Dictionary<(long, long), List<int>> raster = [];
            int Knoten(GlyphPoint p)
            {
                long cx = (long)Math.Floor(p.X / zelle), cy = (long)Math.Floor(p.Y / zelle);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (!raster.TryGetValue((cx + dx, cy + dy), out List<int>? alt))
                        {
                            continue;
                        }
                        foreach (int a in alt)
                        {
                            // The first stored node within the radius is taken, not the nearest
                            // one, and the node keeps the position of the point that created it.
                            if (BezierKurve.Abstand(_knoten[a], p) <= _geo * 2)
                            {
                                return a;
                            }
                        }
                    }
                }
                _knoten.Add(p);
                if (!raster.TryGetValue((cx, cy), out List<int>? liste))
                {
                    raster[(cx, cy)] = liste = [];
                }
                liste.Add(_knoten.Count - 1);
                return _knoten.Count - 1;
            }

            // Die Enden der Quellkurven werden zuerst gerastert, damit sie die Knotenpositionen bestimmen.
            foreach ((BezierKurve kurve, _, _) in _quellen)
            {
                // Rastering the source endpoints first lets the original contour vertices define
                // node positions, so later split points near them snap onto them.
                Knoten(kurve.P0);
                Knoten(kurve.Ende);
            }

            foreach (Kante k in _kanten)
            {
                k.Von = Knoten(k.Kurve.P0);
                k.Nach = Knoten(k.Kurve.Ende);
                // Edge ends are moved onto their node positions so consecutive edges and crossing
                // edges meet exactly.
                k.Kurve = k.Kurve.MitEnden(_knoten[k.Von], _knoten[k.Nach]);
                k.Huelle = k.Kurve.Huelle();
            }

            // Winzige Kanten, die an ihrem eigenen Anfangsknoten enden, werden verworfen.
            _kanten.RemoveAll(k => k.Von == k.Nach && k.Kurve.Ausdehnung() <= _geo * 10);
        }

        /// <summary>Legt deckungsgleiche Kurven oder Kurvenstuecke in eine Klasse.</summary>
        private void FasseDeckungsgleicheZusammen()
        {
            // Edges are grouped by unordered node pair, so edges running between the same two
            // nodes in either direction are compared.
            Dictionary<(int, int), List<int>> gruppen = [];
            for (int i = 0; i < _kanten.Count; i++)
            {
                Kante k = _kanten[i];
                k.Klasse = i;
                (int, int) pfad = (Math.Min(k.Von, k.Nach), Math.Max(k.Von, k.Nach));
                if (!gruppen.TryGetValue(pfad, out List<int>? liste))
                {
                    gruppen[pfad] = liste = [];
                }
                foreach (int alt in liste)
                {
                    // Only representatives are compared against, so every edge in a class points
                    // at the same first edge.
                    if (_kanten[alt].Klasse != alt)
                    {
                        continue;
                    }
                    BezierKurve a = _kanten[alt].Kurve, b = k.Kurve;
                    if (Deckungsgleich(in a, in b))
                    {
                        k.Klasse = alt;
                        break;
                    }
                }
                liste.Add(i);
            }
        }

        private bool Deckungsgleich(in BezierKurve a, in BezierKurve b)
        {
            double toleranz = _geo * 10;
            // Three sample points are checked in both directions within 10*_geo; two contours
            // sharing a side in opposite directions produce a pair that ends up in one class.
            foreach (double frac in new[] { 0.25, 0.5, 0.75 })
            {
                if (b.Naechster(a.Punkt(frac)).Abstand > toleranz || a.Naechster(b.Punkt(frac)).Abstand > toleranz)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Behaelt nur die Kanten auf dem Rand der gefuellten Flaeche und richtet sie so aus, dass die
        /// Flaeche links liegt. Duplikate und Kanten mit gleicher Fuellung auf beiden Seiten werden verworfen.
        /// </summary>
        private List<Gerichtet> Klassifiziere(out bool verworfen)
        {
            List<Gerichtet> kanten = [];
            verworfen = false;
            for (int i = 0; i < _kanten.Count; i++)
            {
                Kante k = _kanten[i];
                // Only the representative of a class is classified; the other members are dropped,
                // though Windung still counts them so a shared side contributes for both contours.
                if (k.Klasse != i)
                {
                    verworfen = true;
                    continue;
                }
                GlyphPoint m = k.Kurve.Punkt(0.5);
                GlyphPoint t = k.Kurve.Ableitung(0.5);
                double len = Math.Sqrt(t.X * t.X + t.Y * t.Y);
                // A vanishing derivative at the midpoint can occur when control points coincide;
                // the chord then gives the direction.
                if (len <= 1e-300)
                {
                    // Verschwindet die Ableitung in der Mitte, dient die Sehne als Richtung.
                    t = new GlyphPoint(k.Kurve.Ende.X - k.Kurve.P0.X, k.Kurve.Ende.Y - k.Kurve.P0.Y);
                    len = Math.Sqrt(t.X * t.X + t.Y * t.Y);
                    if (len <= 1e-300)
                    {
                        verworfen = true;
                        continue;
                    }
                }
                // Unit normal pointing to the left of the edge's direction.
                double nx = -t.Y / len, ny = t.X / len;
                // The probe offset is at most 1e-4 of the scale and a quarter of the distance to
                // the nearest foreign edge, so the probes cannot jump over another edge; with
                // scale 1000 and a foreign edge 0.2 away the offset is 0.05.
                double d = Math.Min(1e-4 * _skala, 0.25 * FremdAbstand(i, m));
                d = Math.Max(d, 1e-12 * _skala);
                // Probes on both sides of the midpoint decide whether the edge separates filled
                // from empty area.
                int wicklungLinks = Windung(m.X + d * nx, m.Y + d * ny);
                int wicklungRechts = Windung(m.X - d * nx, m.Y - d * ny);
                // Sind beide Seiten gefuellt oder beide leer, liegt die Kante nicht auf dem Rand.
                if ((wicklungLinks != 0) == (wicklungRechts != 0))
                {
                    verworfen = true;
                }
                else
                {
                    // Rueckwaerts is set when the left side is empty, so the edge, walked
                    // backwards, has the fill on its left.
                    kanten.Add(new(i, wicklungLinks == 0));
                }
            }
            return kanten;
        }

        /// <summary>Kleinster Abstand des Punktes zu Kanten anderer Klassen; die Huellen dienen als Vorfilter.</summary>
        private double FremdAbstand(int kante, GlyphPoint m)
        {
            // Edges of the same class, including the edge itself, are skipped; with no other edges
            // the result stays double.MaxValue and the scale-based bound decides the offset.
            int klasse = _kanten[kante].Klasse;
            double best = double.MaxValue;
            for (int i = 0; i < _kanten.Count; i++)
            {
                Kante o = _kanten[i];
                if (o.Klasse == klasse)
                {
                    continue;
                }
                double dx = Math.Max(0, Math.Max(o.Huelle.X0 - m.X, m.X - o.Huelle.X1));
                double dy = Math.Max(0, Math.Max(o.Huelle.Y0 - m.Y, m.Y - o.Huelle.Y1));
                // The box distance is a lower bound on the curve distance, so a box no closer than
                // the best so far cannot improve it.
                if (dx * dx + dy * dy >= best * best)
                {
                    continue;
                }
                best = Math.Min(best, o.Kurve.Naechster(m).Abstand);
            }
            return best;
        }

        /// <summary>Windungszahl eines Punktes bezogen auf alle Kanten.</summary>
        private int Windung(double x, double y)
        {
            int wicklung = 0;
            foreach (Kante k in _kanten)
            {
                wicklung += GlyphOverlapRemover.Kreuzung(k.Kurve, x, y);
            }
            return wicklung;
        }

        /// <summary>Verkettet die gerichteten Kanten zu geschlossenen Schleifen.</summary>
        private List<List<Gerichtet>> Verkette(List<Gerichtet> kanten, out int offen)
        {
            offen = 0;
            // Indexes the directed edges by start node for the chaining search.
            Dictionary<int, List<int>> nachAnfang = [];
            for (int i = 0; i < kanten.Count; i++)
            {
                int anfang = Anfang(kanten[i]);
                if (!nachAnfang.TryGetValue(anfang, out List<int>? liste))
                {
                    nachAnfang[anfang] = liste = [];
                }
                liste.Add(i);
            }

            // frei[i] becomes true once edge i has been taken into a chain, closed or not.
            bool[] frei = new bool[kanten.Count];
            List<List<Gerichtet>> schleifen = [];
            for (int start = 0; start < kanten.Count; start++)
            {
                if (frei[start])
                {
                    continue;
                }

                List<Gerichtet> schleife = [kanten[start]];
                frei[start] = true;
                // A chain starts at the lowest untaken edge and follows ends to starts until it
                // returns to its starting node.
                int knoten = Anfang(kanten[start]), aktuell = start;
                bool geschlossen = false;
                while (true)
                {
                    int ende = Ende(kanten[aktuell]);
                    if (ende == knoten)
                    {
                        geschlossen = true;
                        break;
                    }
                    int folge = -1;
                    double best = double.MaxValue;
                    if (nachAnfang.TryGetValue(ende, out List<int>? kandidaten))
                    {
                        GlyphPoint eintreffend = Richtung(kanten[aktuell], true);
                        foreach (int c in kandidaten)
                        {
                            if (frei[c])
                            {
                                continue;
                            }
                            GlyphPoint weiter = Richtung(kanten[c], false);
                            // The angle is measured from the back direction of the arriving edge
                            // to the candidate, normalized into (0, 2π]; the smallest value is the
                            // sharpest left turn. Example: arriving eastward, a northward edge
                            // scores π/2, straight on π, southward 3π/2.
                            double winkel = Math.Atan2(eintreffend.Y, eintreffend.X) - Math.Atan2(weiter.Y, weiter.X);
                            while (winkel <= 0) winkel += 2 * Math.PI;
                            while (winkel > 2 * Math.PI) winkel -= 2 * Math.PI;
                            if (winkel < best)
                            {
                                best = winkel; folge = c;
                            }
                        }
                    }
                    if (folge < 0)
                    {
                        break; // keine freie Anschlusskante: der Kantenzug bleibt offen
                    }
                    frei[folge] = true;
                    schleife.Add(kanten[folge]);
                    aktuell = folge;
                }
                if (!geschlossen)
                {
                    // Edges of an open chain stay marked as taken and appear in no loop.
                    offen++;
                    continue;
                }
                schleifen.Add(schleife);
            }
            return schleifen;
        }

        private int Anfang(Gerichtet g) => g.Rueckwaerts ? _kanten[g.Kante].Nach : _kanten[g.Kante].Von;

        private int Ende(Gerichtet g) => g.Rueckwaerts ? _kanten[g.Kante].Von : _kanten[g.Kante].Nach;

        private GlyphPoint Richtung(Gerichtet g, bool amEnde)
        {
            BezierKurve k = _kanten[g.Kante].Kurve;
            // Yields the direction from the edge's node at the requested end into the curve,
            // taking the stored orientation into account.
            bool anderesEnde = amEnde == g.Rueckwaerts;
            GlyphPoint knoten = anderesEnde ? k.P0 : k.Ende;
            // A point just inside the curve is used instead of the derivative, so a control point
            // lying on the end point still gives a direction.
            GlyphPoint innen = k.Punkt(anderesEnde ? 1e-3 : 1 - 1e-3);
            return new GlyphPoint(innen.X - knoten.X, innen.Y - knoten.Y);
        }

        /// <summary>Baut den Umriss aus den Schleifen und prueft, ob er dem Eingang entspricht und ob Kurven umgedreht wurden.</summary>
        private (GlyphPath Umriss, bool Deckungsgleich, bool Rueckwaerts) BaueUmriss(List<List<Gerichtet>> schleifen)
        {
            // Each output contour carries its sort key and the set of source contours it draws on.
            List<(double VonT, GlyphContour K, HashSet<int> Quellen)> ausgabe = [];
            bool deckungsgleich = true;
            bool rueckwaerts = false;
            foreach (List<Gerichtet> schleife in schleifen)
            {
                int n = schleife.Count;
                int brucheM = -1;
                // Looks for the first edge that does not continue its predecessor; runs are then
                // collected starting there so no run wraps across a break.
                for (int i = 0; i < n; i++)
                {
                    if (!Anschluss(schleife[(i + n - 1) % n], schleife[i]))
                    {
                        brucheM = i; break;
                    }
                }
                List<(int ab, int bis)> laeufe = [];
                if (brucheM < 0)
                {
                    laeufe.Add((0, n - 1)); // die ganze Schleife ist ein einziger zusammenhaengender Lauf
                }
                else
                {
                    for (int i = 0; i < n;)
                    {
                        int anfang = (brucheM + i) % n;
                        int laenge = 1;
                        // Extends the run while each next edge continues the previous one.
                        // Example: four edges with breaks before edges 1 and 3 give the runs (1,2)
                        // and (3,0).
                        while (i + laenge < n && Anschluss(schleife[(brucheM + i + laenge - 1) % n], schleife[(brucheM + i + laenge) % n]))
                        {
                            laenge++;
                        }
                        laeufe.Add((anfang, (anfang + laenge - 1) % n));
                        i += laenge;
                    }
                }

                List<(GlyphPoint Anfang, GlyphSegment Segment, double Sort)> segmente = [];
                HashSet<int> quellen = [];
                foreach ((int ab, int bis) in laeufe)
                {
                    Gerichtet erster = schleife[ab], letzter = schleife[bis];
                    Kante a = _kanten[erster.Kante], e = _kanten[letzter.Kante];
                    (BezierKurve quelle, int quellenIndex, int ordnungVorne) = _quellen[a.Quelle];
                    quellen.Add(quellenIndex);
                    BezierKurve kurve;
                    double sortT;
                    if (!erster.Rueckwaerts)
                    {
                        // The run becomes one segment cut from the original source curve between
                        // the first edge's start and the last edge's end, so runs without splits
                        // reproduce the source segment.
                        sortT = a.T0; kurve = quelle.Stueck(a.T0, e.T1);
                        deckungsgleich &= a.T0 <= 0 && e.T1 >= 1; // unveraendert nur, wenn der Lauf die ganze Quellkurve abdeckt
                    }
                    else
                    {
                        // For a backward run the parameter range runs from the last edge's T0 to
                        // the first edge's T1 and the cut curve is reversed.
                        sortT = a.T1; kurve = quelle.Stueck(e.T0, a.T1).Umgekehrt();
                        deckungsgleich &= e.T0 <= 0 && a.T1 >= 1; rueckwaerts = true;
                    }
                    GlyphPoint anfang = _knoten[Anfang(erster)], endePunkt = _knoten[Ende(letzter)];
                    // Ends are replaced by the node positions so consecutive segments of the
                    // contour join exactly.
                    kurve = kurve.MitEnden(anfang, endePunkt);
                    GlyphSegment segment = kurve.Grad == 1
                        ? GlyphSegment.Line(endePunkt)
                        : kurve.Grad == 2
                            ? GlyphSegment.Quadratic(kurve.P1, endePunkt)
                            : GlyphSegment.Cubic(kurve.P1, kurve.P2, endePunkt);
                    // The key orders by contour index, then segment ordinal, then parameter:
                    // contour 2, segment 5, parameter 0.3 gives 2000005.3.
                    segmente.Add((anfang, segment, quellenIndex * 1e6 + ordnungVorne + sortT));
                }
                deckungsgleich &= quellen.Count == 1; // unveraendert nur, wenn die Schleife aus einer einzigen Quellkontur stammt
                // Die Kontur beginnt beim Segment mit dem kleinsten Sortierschluessel.
                int best = 0;
                for (int i = 1; i < segmente.Count; i++)
                {
                    if (segmente[i].Sort < segmente[best].Sort) best = i;
                }
                // The contour is rotated to start at the segment with the smallest key, i.e. at
                // the earliest point of the input it derives from.
                GlyphContour zyklus = new(segmente[best].Anfang);
                for (int i = 0; i < segmente.Count; i++)
                {
                    zyklus.Segments.Add(segmente[(best + i) % segmente.Count].Segment);
                }
                ausgabe.Add((segmente[best].Sort, zyklus, quellen));
            }
            int quellKonturen = _quellen.Select(q => q.Quelle).Distinct().Count();
            // The outline matches the input only when there is one loop per source contour and
            // every source contour is represented.
            deckungsgleich &= ausgabe.Count == quellKonturen && ausgabe.SelectMany(k => k.Quellen).Distinct().Count() == quellKonturen;

            // Zwei Kanten schliessen aneinander an, wenn sie in derselben Quellkurve in gleicher Richtung aufeinander folgen.
            bool Anschluss(Gerichtet vor, Gerichtet nach1)
            {
                // Two edges continue each other when they come from the same source curve, run in
                // the same direction and their Ordnung values are adjacent in that direction.
                Kante b = _kanten[vor.Kante], c = _kanten[nach1.Kante];
                if (b.Quelle != c.Quelle || vor.Rueckwaerts != nach1.Rueckwaerts)
                {
                    return false;
                }
                return vor.Rueckwaerts ? c.Ordnung == b.Ordnung - 1 : c.Ordnung == b.Ordnung + 1;
            }
            GlyphPath umriss = new() { AdvanceWidth = _eingang.AdvanceWidth };
            // Contours are emitted in the order of their start keys, following the contour order
            // of the input.
            foreach ((_, GlyphContour k, _) in ausgabe.OrderBy(k => k.VonT))
            {
                umriss.Contours.Add(k);
            }
            return (umriss, deckungsgleich, rueckwaerts);
        }
    }

    // --- Quellkurven eines Umrisses ------------------------------------------------

    private static IEnumerable<(BezierKurve Kurve, int Quelle, int Ordnung)> Quellen(GlyphPath path, double toleranz)
    {
        for (int qi = 0; qi < path.Contours.Count; qi++)
        {
            GlyphContour k = path.Contours[qi];
            // Empty contours are skipped but qi still advances, so contour indices stay those of
            // the input.
            if (k.Segments.Count == 0)
            {
                continue;
            }
            GlyphPoint start = k.Start;
            for (int i = 0; i < k.Segments.Count; i++)
            {
                GlyphSegment s = k.Segments[i];
                // Quadratic curves are stored with the end point repeated as the unused fourth
                // point.
                BezierKurve f = s.Kind switch
                {
                    GlyphSegmentKind.Line => BezierKurve.Gerade(start, s.End),
                    GlyphSegmentKind.Quadratic => new BezierKurve(2, start, s.Control1, s.End, s.End),
                    _ => new BezierKurve(3, start, s.Control1, s.Control2, s.End),
                };
                // A curve not larger than the tolerance is dropped, but start still moves to its
                // end so the next curve begins there.
                if (f.Ausdehnung() > toleranz)
                {
                    yield return (f, qi, i);
                }
                start = s.End;
            }
            // An implicit closing line is added when the contour does not end at its start; it
            // gets ordinal Segments.Count, which the constructor's segment count excludes.
            if (BezierKurve.Abstand(start, k.Start) > toleranz)
            {
                yield return (BezierKurve.Gerade(start, k.Start), qi, k.Segments.Count);
            }
        }
    }

    /// <summary>
    /// Control1 and Control2 are checked for every segment, whatever its kind, along with each
    /// contour start and segment end.
    /// </summary>
    private static void PruefeEndlich(GlyphPath path)
    {
        void Pruefe(GlyphPoint p)
        {
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y))
            {
                throw new ArgumentException("Der Umriss enthaelt eine nicht endliche Koordinate.", nameof(path));
            }
        }
        foreach (GlyphContour k in path.Contours)
        {
            Pruefe(k.Start);
            foreach (GlyphSegment s in k.Segments)
            {
                Pruefe(s.Control1);
                Pruefe(s.Control2);
                Pruefe(s.End);
            }
        }
    }
}
