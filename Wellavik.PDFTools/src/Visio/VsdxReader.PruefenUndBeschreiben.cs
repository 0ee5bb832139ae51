/*
 * Checks a Visio file for layout and wiring problems and also turns it into plain descriptive
 * records. Pruefe reads the document with Read and checks each built shape for text-block
 * coverage, page overflow and expected text overflow. When format detection reports VSDX, it also
 * opens the ZIP package and walks the raw page XML for missing masters, formula error values,
 * orphaned or out-of-order text rows, foreign-shape glue and unglued line ends. Every check
 * appends to one shared findings list that is passed down the call chain. Beschreibe reads the
 * document the same way and maps each shape, and each page's glue, to data records.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;

namespace Wellavik.PDFTools.Visio;

public static partial class VsdxReader
{
    /// <summary>
    /// Absolute tolerance of 1e-06, so 1.0000005 and 1 count as equal but 1.00001 and 1 do not.
    /// </summary>
    private static bool Gleich(double a, double b)
    {
        return Math.Abs(a - b) < 1e-06;
    }

    /// <summary>
    /// Returns vorgabe when the named cell is missing. When the cell has no formula, the value cell
    /// becomes a Form with its first two components zero. Otherwise the formula is parsed.
    /// </summary>
    private static Form? Linear(XmlElement blatt, string zelle, string achsGroesse, GruppenKontext eltern, Form? vorgabe = null)
    {
        XmlElement? roh = ZelleMitNamen(blatt, zelle);
        if (roh == null)
        {
            return vorgabe;
        }

        // Zelle ohne Formel - die Wertzelle gilt.
        string formel = roh.GetAttribute("F");
        if (formel.Length == 0 || formel.Equals("No Formula", StringComparison.OrdinalIgnoreCase))
        {
            // A missing number or a non-finite value (NaN, infinity) falls back to vorgabe instead
            // of producing a Form.
            return ZelleAlsZahl(blatt, zelle) is { } wert && double.IsFinite(wert)
                ? new(0, 0, wert) : vorgabe;
        }

        // The formula is parsed against the given axis-size name and the parent group's
        // references, so the same formula can give different Forms in different groups.
        return FormelLeser.Lies(formel, achsGroesse, eltern.Bezuege);
    }

    /// <summary>
    /// Prüft ein <c>.vsdx</c> auf Fehler, die das Lesen nicht meldet: an den
    /// gebauten Formen und, bei einem VSDX-Paket, an den rohen Zellen.
    /// </summary>
    internal static VsdxInspectionResult Pruefe(ReadOnlyMemory<byte> vsdx)
    {
        // Built-shape checks run on whatever Read produces, so they cover every format Read
        // accepts. The raw-cell checks below need the ZIP package.
        VsdxReadResult gelesen = Read(vsdx);
        List<VsdxInspectionFinding> befunde = new();
        foreach (VsdxPage seite in gelesen.Document.Pages)
        {
            foreach (VsdxShape shape in seite.Shapes)
            {
                PruefeGebautesShape(seite, shape, befunde);
            }
        }

        // Only a package detected as VSDX is opened as a ZIP. For other formats the result carries
        // just the built-shape findings.
        if (VisioFormatErkennung.Erkenne(vsdx.Span) == VisioDateiFormat.Vsdx)
        {
            PruefeRoheZellen(vsdx, befunde);
        }

        return new VsdxInspectionResult(befunde);
    }

    /// <summary>
    /// Absolute Flächensumme der Überlappung zweier achsenparalleler Rechtecke;
    /// 0, wenn sie sich nur berühren oder gar nicht schneiden.
    /// </summary>
    private static double Ueberlappflaeche(
        double aMinX, double aMaxX, double aMinY, double aMaxY,
        double bMinX, double bMaxX, double bMinY, double bMaxY)
    {
        // Each axis takes the smaller maximum minus the larger minimum, clamped at 0. For example,
        // a = 0..2 and b = 1..3 give dx = 2 - 1 = 1, while disjoint or merely touching ranges give
        // 0.
        double dx = Math.Max(0, Math.Min(aMaxX, bMaxX) - Math.Max(aMinX, bMinX));
        double dy = Math.Max(0, Math.Min(aMaxY, bMaxY) - Math.Max(aMinY, bMinY));
        return dx * dy;
    }

    /// <summary>
    /// Geometrie-, Seiten- und Textprüfung an den <em>gebauten</em> Formen.
    /// </summary>
    private static void PruefeGebautesShape(VsdxPage seite, VsdxShape shape, List<VsdxInspectionFinding> ziel)
    {
        // Runs three independent checks, each of which may add at most one finding: text-block
        // coverage, page overflow and expected text overflow.
        IReadOnlyList<VsdxGeometry> geometrie = shape.Geometries;
        (double MinX, double MaxX, double MinY, double MaxY, double Breit, double Hoch)? geo =
            UmschliessendesRechteck(geometrie);
        VsdxTextBlock? tb = shape.TextBody;
        // Coverage is only judged when there is a text block and a bounding rectangle with real
        // width and height; a flat line or a single point is skipped.
        if (tb != null && geo != null
            && geo.Value.Breit > 1e-06 && geo.Value.Hoch > 1e-06)
        {
            (double MinX, double MaxX, double MinY, double MaxY) tx = (
                tb.Center.X - tb.Width / 2,
                tb.Center.X + tb.Width / 2,
                tb.Center.Y - tb.Height / 2,
                tb.Center.Y + tb.Height / 2);
            // VSDX_TEXTBLOCK_PASST_NICHT: Verdacht bei <50% Überdeckung.
            if (tb.Width > 1e-06 && tb.Height > 1e-06)
            {
                // The tb.Width/tb.Height guard above keeps this area above zero, so the division
                // below cannot divide by zero.
                double flaeche = tb.Width * tb.Height;
                double ue = Ueberlappflaeche(
                    geo.Value.MinX, geo.Value.MaxX, geo.Value.MinY, geo.Value.MaxY,
                    tx.MinX, tx.MaxX, tx.MinY, tx.MaxY) / flaeche;
                // ue is the share of the text block lying inside the shape rectangle. Example: a
                // 2" x 1" block (area 2) overlapping the shape by 0.8 square inches gives ue =
                // 0.4, which triggers the warning.
                if (ue < 0.5)
                {
                    ziel.Add(new(seite.Name, shape.Id, shape.Name,
                        VsdxFindingSeverity.Warning, "VSDX_TEXTBLOCK_PASST_NICHT",
                        $"Der Textblock (TxtWidth={tb.Width:0.###}\", TxtHeight={tb.Height:0.###}\", um " +
                        $"({tb.Center.X:0.###}\"/{tb.Center.Y:0.###}\")) ueberdeckt nur {ue * 100:0.#}% seiner Flaeche mit dem Shape (Rechteck {geo.Value.Breit:0.###}\" x {geo.Value.Hoch:0.###}\" bei ({geo.Value.MinX:0.###}\"/{geo.Value.MinY:0.###}\")) " +
                        "- vermutlich wurden TxtWidth/TxtHeight/TxtPinX/TxtPinY beim Kopieren nicht angepasst."));
                }
            }
        }

        // VSDX_SHAPE_AUSSERHALB_SEITE: Die Geometrie ragt über die Seite hinaus.
        List<(double MinX, double MaxX, double MinY, double MaxY)> osse = new List<(double, double, double, double)>();
        // The list holds at most the one bounding rectangle, and is empty when the shape has no
        // finite geometry points.
        if (geo is { } gt)
        {
            osse.Add((gt.MinX, gt.MaxX, gt.MinY, gt.MaxY));
        }

        // A tolerance of 0.02" applies on every side. On an 8.5" wide page, MaxX = 8.51 passes but
        // MaxX = 8.53 is reported.
        if (osse.Count > 0 && (osse.Min(t => t.MinX) < -0.02
            || osse.Max(t => t.MaxX) > seite.Width + 0.02
            || osse.Min(t => t.MinY) < -0.02
            || osse.Max(t => t.MaxY) > seite.Height + 0.02))
        {
            ziel.Add(new(seite.Name, shape.Id, shape.Name,
                VsdxFindingSeverity.Warning, "VSDX_SHAPE_AUSSERHALB_SEITE",
                $"Das Shape (Rechteck {osse.Min(t => t.MinX):0.###}\"..{osse.Max(t => t.MaxX):0.###}\" x {osse.Min(t => t.MinY):0.###}\"..{osse.Max(t => t.MaxY):0.###}\") ragt " +
                $"ueber die Seite ({seite.Width:0.###}\" x {seite.Height:0.###}\") hinaus."));
        }

        // VSDX_TEXT_UEBERLAUF_VORAUSSICHTLICH: Die gemessenen Textzeilen passen
        // nicht in den Textblock - nur ein Hinweis, kein Fehler.
        if (shape.TextBody is { } tb2 && tb2.Width > 1d / 72 && tb2.Height > 1d / 72)
        {
            // The measured height is compared in points. The guard above skips text blocks smaller
            // than one point (1/72") in either direction.
            double textHoehe = VsdxTextLayout.GemesseneGesamthoehe(tb2, null, null);
            double boxHoehe = tb2.Height * 72; // Zoll -> Punkt
            // A 0.5 pt slack avoids noise: TxtHeight 0.5" gives 36 pt, so text measured at 36.4 pt
            // passes but 37 pt yields an Info finding.
            if (textHoehe > boxHoehe + 0.5)
            {
                ziel.Add(new(seite.Name, shape.Id, shape.Name,
                    VsdxFindingSeverity.Info, "VSDX_TEXT_UEBERLAUF_VORAUSSICHTLICH",
                    $"Der Text ist voraussichtlich {textHoehe:0.#} pt hoch, der Textblock aber nur {boxHoehe:0.#} pt (TxtHeight={tb2.Height:0.###}\") - er wird voraussichtlich ueberlaufen."));
            }
        }
    }

    /// <summary>
    /// Umschließendes Rechteck aller Geometriepunkte einer Form (Zoll-Welt, x
    /// nach rechts, y nach oben); <c>null</c>, wenn die Form gar keine
    /// Geometriepunkte hat.
    /// </summary>
    private static (double MinX, double MaxX, double MinY, double MaxY, double Breit, double Hoch)? UmschliessendesRechteck(
        IReadOnlyList<VsdxGeometry> geometrien)
    {
        // The nullable accumulators stay null until the first finite point, so no sentinel such as
        // double.MaxValue leaks into the result.
        double? minX = null, maxX = null, minY = null, maxY = null;
        foreach (VsdxGeometry geo in geometrien)
        {
            foreach (VsdxPathSegment seg in geo.Segments)
            {
                foreach (VsdxPoint pt in seg.Points)
                {
                    // Points with a NaN or infinite coordinate are ignored rather than poisoning
                    // the min/max.
                    if (!double.IsFinite(pt.X) || !double.IsFinite(pt.Y))
                    {
                        continue;
                    }

                    minX = minX is { } a ? Math.Min(a, pt.X) : pt.X;
                    maxX = maxX is { } b ? Math.Max(b, pt.X) : pt.X;
                    minY = minY is { } c ? Math.Min(c, pt.Y) : pt.Y;
                    maxY = maxY is { } d ? Math.Max(d, pt.Y) : pt.Y;
                }
            }
        }

        // All four accumulators are set together, so they are either all null (no finite point) or
        // all set. A single point yields a rectangle with zero width and height.
        if (minX is not { } x1 || maxX is not { } x2 || minY is not { } y1 || maxY is not { } y2)
        {
            return null;
        }

        return (x1, x2, y1, y2, x2 - x1, y2 - y1);
    }

    #region Rohe Zellen: Verweise ins Leere, wiederholte Textzeilen, Fehlerwerte

    /// <summary>
    /// Rohe Zellen-Prüfung: Name-Verweise ins Leere, wiederholte
    /// Marker-Folgen und Fehlerwerte.
    /// </summary>
    private static void PruefeRoheZellen(ReadOnlyMemory<byte> vsdx, List<VsdxInspectionFinding> ziel)
    {
        // Read problems go into this report, which is never inspected, so the raw check adds
        // findings only for content problems.
        VsdxReadReport ignorierer = new();
        // A damaged ZIP or I/O failure ends the raw check quietly, keeping findings already added.
        // Only the three listed exception types are swallowed.
        try
        {
            using ZipArchive zip = new(new MemoryStream(vsdx.ToArray()), ZipArchiveMode.Read);
            string? document = FindeDokument(zip, ignorierer);
            if (document == null)
            {
                return;
            }

            Dictionary<string, string> docRels = LiesBeziehungen(zip, document, ignorierer);
            // The page list is the first document relationship target whose path ends in
            // "pages.xml", compared case-insensitively. If none exists, no raw page is checked.
            string? pages = docRels.Values.FirstOrDefault(p => p.EndsWith("pages.xml", StringComparison.OrdinalIgnoreCase));
            if (pages == null)
            {
                return;
            }

            XmlDocument? seitenLister = Lade(zip, pages, ignorierer);
            if (seitenLister == null)
            {
                return;
            }

            // The master factor comes from the page list and is applied while the masters are
            // loaded, before any shape is compared against them.
            double masterFaktor = MasterFaktor(seitenLister);
            Dictionary<string, MasterInhalt> master = LiesMaster(zip, docRels, masterFaktor, ignorierer);

            Dictionary<string, string> pageRels = LiesBeziehungen(zip, pages, ignorierer);
            foreach (XmlElement seiteKnoten in KinderMitNamen(seitenLister.DocumentElement, "Page"))
            {
                // NameU is preferred for the page name in findings; Name is used only when NameU
                // is empty.
                string seitenName = seiteKnoten.GetAttribute("NameU");
                if (seitenName.Length == 0)
                {
                    seitenName = seiteKnoten.GetAttribute("Name");
                }

                // Pages without a relationship id, or whose id has no entry in the page
                // relationships, are skipped without a finding.
                string? id = RelKennung(seiteKnoten);
                if (id == null || !pageRels.TryGetValue(id, out string? pfad))
                {
                    continue;
                }

                XmlDocument? inhalt = Lade(zip, pfad, ignorierer);
                // The page content is passed through RechneUm with a factor taken from the page's
                // first PageSheet before any of its cells are checked.
                double seitenFaktor = SeitenFaktor(KinderMitNamen(seiteKnoten, "PageSheet").FirstOrDefault());
                RechneUm(inhalt?.DocumentElement, seitenFaktor);
                // A missing part or a page without a Shapes element is skipped. A non-null shapes
                // element can only come from inhalt's root, which the null-forgiving operators
                // below rely on.
                XmlElement? shapes = KinderMitNamen(inhalt?.DocumentElement, "Shapes").FirstOrDefault();
                if (shapes == null)
                {
                    continue;
                }

                // Top-level shapes start with no master context; nested shapes receive the context
                // of their effective sheet.
                PruefeRoheShapes(shapes, master, null, seitenName, ziel);
                PruefeKlebungen(inhalt!.DocumentElement!, shapes, seitenName, ziel);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Connect-Modell-Befunde je Seite: die Klebungen und Auslöser prüfen und
    /// Linienenden ohne <c>&lt;Connect&gt;</c> melden (<c>VSDX_LINIE_FREI</c>).
    /// </summary>
    private static void PruefeKlebungen(
        XmlElement seitenWurzel,
        XmlElement shapes,
        string seitenName,
        List<VsdxInspectionFinding> ziel)
    {
        // Shapes are keyed by their ID with ordinal comparison, and each carries its master name.
        // The map is filled from the page's whole Shapes tree.
        Dictionary<string, (XmlElement Shape, string MasterName)> formen =
            new(StringComparer.Ordinal);
        SammleFormkupplungsformen(shapes, null, 0, formen);

        // Formal über <Connect> verdrahtete Enden (Form, Zelle).
        HashSet<(string Form, string Zelle)> formaleVerdrahtungen = new();
        // Each Connect under the page's first Connects element records its (FromSheet, FromCell)
        // pair for the free-end test below. Its ToSheet is checked as a glue target.
        foreach (XmlElement verbindung in KinderMitNamen(
                     KinderMitNamen(seitenWurzel, "Connects").FirstOrDefault(), "Connect"))
        {
            string form = verbindung.GetAttribute("FromSheet");
            string zelle = verbindung.GetAttribute("FromCell");
            formaleVerdrahtungen.Add((form, zelle));
            PruefeFremdFoermige(form, verbindung.GetAttribute("ToSheet"), $"Die Klebung von {zelle}", formen, seitenName, ziel);
        }

        // Cells are indexed by their N attribute so that triggers, BeginX/EndX and ObjType can be
        // looked up directly.
        foreach ((string form, (XmlElement shape, string masterName)) in formen)
        {
            Dictionary<string, XmlElement> zellen = KinderMitNamen(shape, "Cell")
                .ToDictionary(z => z.GetAttribute("N"), z => z, StringComparer.Ordinal);

            // Only the first "Sheet.<digits>!" reference in a trigger formula is taken; its digits
            // are treated as the target shape ID.
            foreach (string name in new[] { "BegTrigger", "EndTrigger" })
            {
                if (zellen.TryGetValue(name, out XmlElement? zelle)
                    && Regex.Match(zelle.GetAttribute("F"), @"Sheet\.(\d+)!") is { Success: true } m)
                {
                    PruefeFremdFoermige(form, m.Groups[1].Value, $"Der Ausloeser {name}", formen, seitenName, ziel);
                }
            }

            // Als Verbinder gilt eine Linie mit ObjType=2 oder mit einer Formel
            // in BeginX/EndX.
            if (!zellen.TryGetValue("BeginX", out XmlElement? b)
                || !zellen.TryGetValue("EndX", out XmlElement? e))
            {
                // Shapes lacking either a BeginX or an EndX cell are not treated as lines and get
                // no free-end check.
                continue;
            }

            // && binds tighter than ||, so ObjType V = "2" alone, or any formula in BeginX or
            // EndX, marks the line as a connector.
            bool verbinder = zellen.TryGetValue("ObjType", out XmlElement? ot) && ot.GetAttribute("V") == "2"
                             || b.GetAttribute("F").Length > 0
                             || e.GetAttribute("F").Length > 0;
            // An end counts as free when no Connect pairs this shape ID with that end's cell. For
            // example, only BeginX glued gives the message "Ende der Linie klebt an keiner Form".
            List<string> frei = new();
            if (!formaleVerdrahtungen.Contains((form, "BeginX")))
            {
                frei.Add("Anfang");
            }
            if (!formaleVerdrahtungen.Contains((form, "EndX")))
            {
                frei.Add("Ende");
            }

            if (frei.Count > 0)
            {
                // A free end of a connector is a Warning because the line will not follow moved
                // shapes. A free end of a plain line is only Info.
                ziel.Add(new(seitenName, form, FormName(form, formen), verbinder
                        ? VsdxFindingSeverity.Warning : VsdxFindingSeverity.Info,
                    "VSDX_LINIE_FREI", string.Join(" und ", frei) + " der Linie klebt an keiner Form (kein <Connect>)" +
                                       (verbinder ? " - die Linie ist ein Verbinder und bleibt beim Verschieben der Formen stehen." : ".")));
            }
        }
    }

    /// <summary>
    /// Visits only the direct Shape children; deeper levels are reached because PruefeRohesShape
    /// calls back here for its own Shapes element.
    /// </summary>
    private static void PruefeRoheShapes(
        XmlElement shapesKnoten,
        Dictionary<string, MasterInhalt> master,
        string? masterZusammenhang,
        string seitenName,
        List<VsdxInspectionFinding> ziel)
    {
        foreach (XmlElement shape in KinderMitNamen(shapesKnoten, "Shape"))
        {
            PruefeRohesShape(shape, master, masterZusammenhang, seitenName, ziel);
        }
    }

    private static void PruefeRohesShape(
        XmlElement shapeKnoten,
        Dictionary<string, MasterInhalt> master,
        string? masterZusammenhang,
        string seitenName,
        List<VsdxInspectionFinding> ziel)
    {
        // The missing-master warning does not stop the shape: its cells, rows and text are still
        // checked below.
        string id = shapeKnoten.GetAttribute("ID");
        string masterId = shapeKnoten.GetAttribute("Master");
        if (masterId.Length > 0 && !master.ContainsKey(masterId))
        {
            ziel.Add(new(seitenName, id, shapeKnoten.GetAttribute("NameU"),
                VsdxFindingSeverity.Warning, "VSDX_MASTER_FEHLT_AM_SHAPE",
                $"Das Shape verweist auf die Formvorlage '{masterId}', die das Paket nicht fuehrt; es bleibt ohne geerbte Geometrie/Zellen."));
        }

        // The report is local and discarded, so problems in resolving the effective sheet do not
        // become findings.
        VsdxReadReport ignorierer = new();

        (XmlElement Knoten, string Zusammenhang) wirksam = WirksamesBlatt(shapeKnoten, master, masterZusammenhang, ignorierer);
        XmlElement blatt = wirksam.Knoten;
        string zusammenhang = wirksam.Zusammenhang;
        // The finding ID comes from the raw shape node, while the name comes from the effective
        // sheet.
        string name = blatt.GetAttribute("NameU");

        // VSDX_ZELLE_FEHLERWERT: Fehlerwert im E-Attribut; das V-Attribut
        // bleibt der zuletzt berechnete Wert.
        foreach (XmlElement z in ZellenOhneVerschachtelteShapes(blatt))
        {
            // Any E attribute starting with '#' counts as an error value. Cells of nested shapes
            // are excluded by ZellenOhneVerschachtelteShapes.
            string fehler = z.GetAttribute("E");
            if (fehler.Length > 0 && fehler.StartsWith('#'))
            {
                ziel.Add(new(seitenName, id, name,
                    VsdxFindingSeverity.Warning, "VSDX_ZELLE_FEHLERWERT",
                    $"Die Zelle '{z.GetAttribute("N")}' traegt einen Formelfehler ('{fehler}'); " +
                    $"der zuletzt berechnete Wert (V='{z.GetAttribute("V")}') wird verwendet."));
            }
        }

        // VSDX_ZEILE_VERWAIST: Angelegte, aber nirgends referenzierte
        // Text-Zeile.
        foreach ((string Abschnitt, string MarkerLocalName) in VerwaisungsAbschnitte)
        {
            // Each configured pair names a text-row section and the marker element that references
            // its rows. Every unreferenced row yields its own Info finding.
            foreach (int nichtReferenziert in VerwaisteZeilen(blatt, Abschnitt, MarkerLocalName))
            {
                ziel.Add(new(seitenName, id, name,
                    VsdxFindingSeverity.Info, "VSDX_ZEILE_VERWAIST",
                    $"Die Zeile {nichtReferenziert} des Abschnitts '{Abschnitt}' wird von keinem <{MarkerLocalName} IX='{nichtReferenziert}'/> " +
                    "im Text referenziert."));
            }
        }

        // VSDX_ZEICHENLAUF_REIHENFOLGE: Die Marker-Folge im Text springt auf
        // eine schon benutzte Zeile zurück.
        XmlElement? text = KinderMitNamen(blatt, "Text").FirstOrDefault();
        // Only the first Text child of the effective sheet is examined for marker order.
        if (text != null)
        {
            foreach ((string Abschnitt, string MarkerLocalName) in LaufAbschnitte)
            {
                List<int> folge = new();
                // The marker indexes are collected in document order, then checked for a return.
                // For example, 1,1,2,1 returns position 3, so the message names row folge[3] = 1.
                SammleMarkerFolge(text, MarkerLocalName, folge);
                if (Ruecksprung(folge) is { } stelle)
                {
                    ziel.Add(new(seitenName, id, name,
                        VsdxFindingSeverity.Warning, "VSDX_ZEICHENLAUF_REIHENFOLGE",
                        $"Die <{MarkerLocalName} IX>-Folge im Text springt auf die Zeile {folge[stelle]} des Abschnitts " +
                        $"'{Abschnitt}' zurueck, die vor einem anderen Lauf schon benutzt war " +
                        $"({string.Join(",", folge)}); Visio setzt den Text ab dort Zeichen fuer Zeichen " +
                        "uebereinander. Je Lauf eine eigene, fortlaufende Zeile verwenden."));
                }
            }
        }

        // Verschachtelte Shapes
        XmlElement? unterShapes = KinderMitNamen(shapeKnoten, "Shapes").FirstOrDefault();
        // Nested shapes are taken from the raw shape node rather than the effective sheet, and are
        // checked with this shape's context.
        if (unterShapes != null)
        {
            PruefeRoheShapes(unterShapes, master, zusammenhang, seitenName, ziel);
        }
    }

    /// <summary>
    /// Alle <c>&lt;Cell&gt;</c>-Knoten eines Shapes (inklusive der seiner
    /// <c>&lt;Section&gt;</c>-Unterknoten/Zeilen), ohne verschachtelte
    /// <c>&lt;Shapes&gt;</c>-Kindknoten zu betreten.
    /// </summary>
    private static IEnumerable<XmlElement> ZellenOhneVerschachtelteShapes(XmlElement wurzel)
    {
        // Walks depth-first and skips every Shapes subtree. A Cell is yielded before anything
        // beneath it, and Cell elements are themselves descended into.
        foreach (XmlElement kind in wurzel.ChildNodes.OfType<XmlNode>().OfType<XmlElement>())
        {
            if (kind.LocalName == "Shapes")
            {
                continue;
            }

            if (kind.LocalName == "Cell")
            {
                yield return kind;
            }

            foreach (XmlElement z in ZellenOhneVerschachtelteShapes(kind))
            {
                yield return z;
            }
        }
    }

    /// <summary>
    /// Zeilen (Index ungleich 0) eines Text-Zeilen-Abschnitts, die kein
    /// <c>&lt;marker IX&gt;</c> im Text referenziert.
    /// </summary>
    private static IEnumerable<int> VerwaisteZeilen(
        XmlElement blatt,
        string abschnittsName,
        string markerLocalName)
    {
        // Only the first Section with a matching N attribute is examined; if there is none,
        // nothing is reported.
        XmlElement? abschnitt = KinderMitNamen(blatt, "Section")
            .FirstOrDefault(s => s.GetAttribute("N") == abschnittsName);
        if (abschnitt == null)
        {
            yield break;
        }

        XmlElement? text = KinderMitNamen(blatt, "Text").FirstOrDefault();
        HashSet<int> referenziert = [];
        // Without a Text element no index is referenced, so every row with a non-zero index is
        // reported as orphaned.
        if (text != null)
        {
            SammleMarkerIndizes(text, markerLocalName, referenziert);
        }

        foreach (XmlElement zeile in KinderMitNamen(abschnitt, "Row"))
        {
            int index = IndexVon(zeile);
            // Row 0 is never reported, even when no marker refers to it.
            if (index != 0 && !referenziert.Contains(index))
            {
                yield return index;
            }
        }
    }

    /// <summary>
    /// <c>marker</c>-Indizes in Dokument-Reihenfolge sammeln.
    /// </summary>
    private static void SammleMarkerFolge(XmlElement knoten, string markerLocalName, List<int> ziel)
    {
        // Pre-order, depth-first traversal: a marker is added before any markers nested inside it,
        // which keeps the document order Ruecksprung depends on.
        foreach (XmlElement k in knoten.ChildNodes.OfType<XmlNode>().OfType<XmlElement>())
        {
            if (k.LocalName == markerLocalName)
            {
                ziel.Add(IndexVon(k));
            }

            SammleMarkerFolge(k, markerLocalName, ziel);
        }
    }

    /// <summary>
    /// Index des ersten Rücksprungs auf einen schon benutzten Wert;
    /// <c>null</c>, wenn keiner vorkommt.
    /// </summary>
    internal static int? Ruecksprung(IReadOnlyList<int> folge)
    {
        // Repeating the immediately preceding value is allowed, so [0,0,1,1,2] gives null. Going
        // back to an earlier, different value is not, so [1,2,1] gives 2. Position 0 can never be
        // a return.
        HashSet<int> bisher = [];
        for (int i = 0; i < folge.Count; i++)
        {
            if (i > 0 && folge[i] != folge[i - 1] && bisher.Contains(folge[i]))
            {
                return i;
            }

            bisher.Add(folge[i]);
        }

        return null;
    }

    /// <summary>
    /// Alle <c>marker</c>-Indizes im Knotenbaum sammeln.
    /// </summary>
    private static void SammleMarkerIndizes(XmlElement knoten, string markerLocalName, HashSet<int> ziel)
    {
        // Same traversal as SammleMarkerFolge, but the result is a set, so order and duplicates
        // are lost.
        foreach (XmlElement k in knoten.ChildNodes.OfType<XmlNode>().OfType<XmlElement>())
        {
            if (k.LocalName == markerLocalName)
            {
                ziel.Add(IndexVon(k));
            }

            SammleMarkerIndizes(k, markerLocalName, ziel);
        }
    }
    #endregion

    /// <summary>
    /// Beschreibt die gelesenen Seiten, Formen und Klebungen als reine Daten.
    /// </summary>
    internal static VsdxDescribeResult Beschreibe(ReadOnlyMemory<byte> vsdx)
    {
        // Uses the same Read as Pruefe, so the description reflects the built shapes rather than
        // raw XML. List capacities are preset from the page and shape counts.
        VsdxReadResult gelesen = Read(vsdx);
        List<VsdxDescribedPage> seiten = new(gelesen.Document.Pages.Count);
        foreach (VsdxPage seite in gelesen.Document.Pages)
        {
            List<VsdxDescribedShape> shapes = new(seite.Shapes.Count);
            foreach (VsdxShape shape in seite.Shapes)
            {
                shapes.Add(BeschreibeShape(shape));
            }

            // Page glue is resolved against both the page's shapes and its groups, so a group can
            // be named as a glue target.
            seiten.Add(new VsdxDescribedPage(seite.Name, shapes) { Connects = Klebungen(seite.Shapes, seite.Groups) });
        }

        return new VsdxDescribeResult(seiten);
    }

    private static VsdxDescribedShape BeschreibeShape(VsdxShape shape)
    {
        // With a text block, each paragraph becomes one line of its concatenated run texts.
        // Without one, Text is split on '\n', and empty text gives an empty list.
        List<string> zeilen = shape.TextBody?.Paragraphs
            .Select(p => string.Concat(p.Runs.Select(r => r.Text)))
            .ToList()
            ?? (shape.Text.Length > 0
                ? shape.Text.Split('\n').ToList()
                : []);

        // The bounds stay null when the shape has no finite geometry point.
        VsdxDescribedRect? begrenzung = null;
        if (UmschliessendesRechteck(shape.Geometries) is { } r)
        {
            begrenzung = new(r.MinX, r.MinY, r.Breit, r.Hoch);
        }

        // The text box is converted from the block's center and size to its lower-left corner.
        // Example: center (2, 1) with size 1 x 0.5 gives corner (1.5, 0.75).
        VsdxDescribedRect? textbox = null;
        if (shape.TextBody is { } tb)
        {
            textbox = new(tb.Center.X - tb.Width / 2, tb.Center.Y - tb.Height / 2,
                tb.Width, tb.Height);
        }

        // Font, size, color and style come from the first run found across all paragraphs. Without
        // any run they stay null or false.
        VsdxTextRun? projektion = shape.TextBody?.Paragraphs.SelectMany(p => p.Runs).FirstOrDefault();
        // Inch values are turned into points by multiplying by 72 and rounding to four decimals.
        // The line width is given only when Stroke has at least three components.
        return new(shape.Id, shape.Name, shape.MasterName, zeilen, begrenzung, textbox)
        {
            FillColor = HexOderNull(shape.Fill),
            LineColor = HexOderNull(shape.Stroke),
            LineWidthPt = shape.Stroke is { Length: >= 3 }
                ? Math.Round(shape.LineWidth * 72, 4) : null,
            LinePattern = shape.LinePattern,
            BeginArrow = shape.BeginArrow,
            EndArrow = shape.EndArrow,
            BeginArrowSize = shape.BeginArrowSize,
            EndArrowSize = shape.EndArrowSize,
            Font = projektion?.FontName,
            FontSizePt = projektion != null ? Math.Round(projektion.FontSize * 72, 4) : null,
            FontColor = projektion == null ? null : HexOderNull(projektion.Color.ToArray()),
            Bold = projektion?.Bold ?? false,
            Italic = projektion?.Italic ?? false,
            BeginConnectedTo = shape.Connector?.BeginShapeId ?? shape.BeginConnectedTo,
            EndConnectedTo = shape.Connector?.EndShapeId ?? shape.EndConnectedTo,
        };
    }

    /// <summary>
    /// Klebungen der Shapes einer Seite mit dem Namen der Zielform (leer, wenn
    /// sie nicht auf der Seite liegt).
    /// </summary>
    private static List<VsdxDescribedConnect> Klebungen(
        IReadOnlyList<VsdxShape> shapes,
        IReadOnlyList<VsdxGroup> gruppen)
    {
        // Namen der zur Seite gehörenden Shapes/Gruppen nach Kennung.
        Dictionary<string, string> position = shapes.Select(s => (s.Id, s.Name))
            .Concat(gruppen.Select(g => (g.Id, g.Name)))
            .GroupBy(p => p.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);
        // The name map above resolves duplicate IDs to the first entry, and shapes are listed
        // before groups, so a shape's name wins over a group with the same ID.
        List<VsdxDescribedConnect> ergebnis = [];
        foreach (VsdxShape shape in shapes)
        {
            // The connector's IDs take precedence; BeginConnectedTo/EndConnectedTo serve when
            // there is no connector or it has no ID for that end.
            string? zielA = shape.Connector?.BeginShapeId ?? shape.BeginConnectedTo;
            string? zielB = shape.Connector?.EndShapeId ?? shape.EndConnectedTo;
            if (zielA != null)
            {
                // The target name is empty when the ID is not on this page. The cell falls back to
                // "PinX" when no connector supplies one.
                ergebnis.Add(new(shape.Id, shape.Name, "Begin", zielA,
                    position.GetValueOrDefault(zielA) ?? string.Empty,
                    shape.Connector?.BeginCell ?? "PinX"));
            }

            if (zielB != null)
            {
                ergebnis.Add(new(shape.Id, shape.Name, "End", zielB,
                    position.GetValueOrDefault(zielB) ?? string.Empty,
                    shape.Connector?.EndCell ?? "PinX"));
            }
        }

        return ergebnis;
    }

    /// <summary>
    /// Farbe aus RGB-Anteilen (0..1) als <c>#rrggbb</c>; <c>null</c> ohne drei Anteile.
    /// </summary>
    private static string? HexOderNull(double[]? rgb)
    {
        // Components beyond the third are ignored.
        if (rgb == null || rgb.Length < 3)
        {
            return null;
        }

        return $"#{Kanal(rgb[0])}{Kanal(rgb[1])}{Kanal(rgb[2])}";
    }

    private static string Kanal(double wert)
    {
        // Non-finite values become 0, then are clamped to 0..1, scaled by 255 and rounded to even
        // on a tie. For example, 0.5 gives 127.5, which rounds to 128 = "80"; 1.2 gives "ff"; NaN
        // gives "00".
        return ((int)Math.Round(Math.Clamp(double.IsFinite(wert) ? wert : 0d, 0d, 1d) * 255d))
            .ToString("x2", CultureInfo.InvariantCulture);
    }
}
