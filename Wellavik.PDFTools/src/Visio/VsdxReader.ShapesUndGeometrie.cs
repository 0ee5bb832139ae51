/*
 * Turns the Shape elements of a Visio page into VsdxShape records and attaches connector endpoints
 * to them. SammleShapes and LiesShape walk the Shape elements depth-first and append to one shared
 * result list and one shared report. As a result, a group's member shapes land before the group
 * sheet itself, and the shape cap counts all nesting levels together. For each shape, the geometry
 * sections of its master and of its own sheet are merged by IX. Each row then becomes path
 * segments mapped through the shape's world frame, with arcs and quadratic curves rewritten as
 * cubic Beziers. VerbindeEnden works on the collected list: each connector whose sheet ID appears
 * in a Connect element is replaced by a copy carrying its begin and end targets and its inner
 * points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using AlnoTo.Layout;
using AlnoTo.Layout.Office;
using AlnoTo.Layout.Office.DrawingMl;

namespace Wellavik.PDFTools.Visio;

public static partial class VsdxReader
{
    /// <summary>
    /// Trägt die Verbindungen (<c>Connect</c>) in die Verbinder-Shapes ein: Ziel-Shape und Zelle an Beginn
    /// und Ende sowie die Zwischenpunkte der Kante.
    /// </summary>
    private static void VerbindeEnden(XmlElement? verbindungen, List<VsdxShape> shapes)
    {
        // Without a Connects section, no shape in the list is changed.
        if (verbindungen is null)
            return;
        // All four maps are keyed by the connector's own sheet ID (FromSheet); the first two hold
        // the target sheet at the begin and end, the last two the target cell named in ToCell.
        var anPfeilspitze = new Dictionary<string, string>(StringComparer.Ordinal);
        var anDornende = new Dictionary<string, string>(StringComparer.Ordinal);
        var punkteUrsprungskante = new Dictionary<string, string>(StringComparer.Ordinal);
        var punkteZielkante = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var verbindung in KinderMitNamen(verbindungen, "Connect"))
        {
            var vonForm = verbindung.GetAttribute("FromSheet");
            var nachForm = verbindung.GetAttribute("ToSheet");
            var vonZelle = verbindung.GetAttribute("FromCell");
            var nachZelle = verbindung.GetAttribute("ToCell");
            // A Connect element that lacks either sheet ID is skipped entirely.
            if (vonForm.Length == 0 || nachForm.Length == 0)
                continue;
            switch (vonZelle)
            {
                // TryAdd keeps only the first Connect for a connector's begin, so later duplicates
                // fail the guard and are ignored. TryAdd runs before the ToCell check, so a first
                // entry with an empty ToCell still records the target shape but no cell. FromCell
                // values other than BeginX and EndX match no case.
                case "BeginX" when anPfeilspitze.TryAdd(vonForm, nachForm) && nachZelle.Length > 0:
                    punkteUrsprungskante[vonForm] = nachZelle;
                    break;
                case "EndX" when anDornende.TryAdd(vonForm, nachForm) && nachZelle.Length > 0:
                    punkteZielkante[vonForm] = nachZelle;
                    break;
            }
        }
        // An index loop is used because each affected entry is replaced by a new record rather
        // than changed in place.
        for (var i = 0; i < shapes.Count; i++)
        {
            var id = shapes[i].Id;
            var von = anPfeilspitze.GetValueOrDefault(id);
            var nach = anDornende.GetValueOrDefault(id);
            // Shapes that no Connect element names as FromSheet keep their record unchanged.
            if (von is null && nach is null)
                continue;
            // The inner points come from the connector's own geometry as already read by
            // LiesShape.
            var waypoints = Wegpunkte(shapes[i]);
            // The with-expression builds a copy that replaces the list entry; shapes from other
            // lists holding the old record do not see the change.
            shapes[i] = shapes[i] with
            {
                BeginConnectedTo = von,
                EndConnectedTo = nach,
                Connector = new VsdxConnectorInfo
                {
                    BeginShapeId = von,
                    BeginCell = punkteUrsprungskante.GetValueOrDefault(id),
                    EndShapeId = nach,
                    EndCell = punkteZielkante.GetValueOrDefault(id),
                    Waypoints = waypoints,
                },
            };
        }
    }

    /// <summary>
    /// Die Zwischenpunkte einer gezogenen Kante, in der Reihenfolge Beginn → Ende, ohne den ersten
    /// und den letzten Punkt.
    /// </summary>
    private static IReadOnlyList<VsdxPoint> Wegpunkte(VsdxShape shape)
    {
        // Flattens every point of every segment of every geometry in order, so a CurveTo
        // contributes its two control points as well as its end point.
        var alle = new List<VsdxPoint>();
        foreach (var geometry in shape.Geometries)
            foreach (var segment in geometry.Segments)
                foreach (var punkt in segment.Points)
                    alle.Add(punkt);
        // Drops only the very first and very last point; for MoveTo(a), LineTo(b), LineTo(c) the
        // result is [b], and with two or fewer points it is empty.
        return alle.Count > 2 ? alle.GetRange(1, alle.Count - 2) : [];
    }

    /// <summary>
    /// Reads each Shape child of a Shapes node into the shared list ziel. The cap ShapeDeckel is
    /// checked against the whole list, including shapes added at outer or inner group levels. Once
    /// it is reached, a warning is added and the rest of this node's shapes are skipped.
    /// </summary>
    private static void SammleShapes(
        XmlElement? shapesKnoten,
        Rahmen eltern,
        Dictionary<string, MasterInhalt> master,
        string masterZusammenhang,
        Stilvorrat stile,
        List<VsdxShape> ziel,
        VsdxReadReport bericht,
        int tiefe,
        SeitenKontext seite,
        GruppenKontext? gruppe)
    {
        // KinderMitNamen yields nothing for a null node, so a missing Shapes element collects no
        // shapes.
        foreach (var shape in KinderMitNamen(shapesKnoten, "Shape"))
        {
            if (ziel.Count >= ShapeDeckel)
            {
                bericht.Add(
                    VsdxFindingSeverity.Warning,
                    "VSDX_ZU_VIELE_SHAPES",
                    $"Die Seite enthaelt mehr als {ShapeDeckel} Shapes; die uebrigen wurden uebergangen.");
                return;
            }
            LiesShape(shape, eltern, master, masterZusammenhang, stile, ziel, bericht, tiefe, seite, gruppe);
        }
    }

    /// <summary>
    /// Reads one Shape: it resolves the effective sheet against its master, recurses into group
    /// members, then assembles geometry, text, image and style into a VsdxShape appended to ziel.
    /// The parent frame eltern is chained with the shape's own frame, so every coordinate written
    /// here is already in page space.
    /// </summary>
    private static void LiesShape(
        XmlElement shape,
        Rahmen eltern,
        Dictionary<string, MasterInhalt> master,
        string masterZusammenhang,
        Stilvorrat stile,
        List<VsdxShape> ziel,
        VsdxReadReport bericht,
        int tiefe,
        SeitenKontext seite,
        GruppenKontext? gruppe)
    {
        // The Master attribute is taken from the page element before shape is replaced by the
        // effective sheet below.
        var masterNr = shape.GetAttribute("Master");
        // WirksamesBlatt yields the sheet whose cells are read from here on and the master context
        // handed down to nested shapes.
        var (wirksam, masterQuelle) = WirksamesBlatt(shape, master, masterZusammenhang, bericht);
        // The nested Shapes element is taken from the page element, before the switch to the
        // effective sheet, so group members come from the page's own markup.
        var untergruppen = KinderMitNamen(shape, "Shapes").FirstOrDefault();
        shape = wirksam;
        List<XmlElement>? masterShape = null;
        var einträge = new Zellenvorrat(shape, masterShape);
        // The local frame comes from the shape's cells; welt chains it onto the parent's frame,
        // and nested shapes receive welt as their parent.
        var rahmen = Rahmen.Aus(einträge);
        var welt = eltern.Verkette(rahmen);
        var verhalten = Verhalten(shape, gruppe, bericht);
        var (schichten, sichtbar, druckbar) = Mitgliedschaft(shape, seite);
        GruppenKontext? untergruppe = null;
        // Group members are read before this shape's own record is added, so they precede the
        // group sheet in ziel. When tiefe has reached zero, the members are skipped with a
        // warning, but the group shape itself is still read and is not marked as a group sheet.
        if (untergruppen is not null)
            if (tiefe <= 0)
                bericht.Add(
                    VsdxFindingSeverity.Warning,
                    "VSDX_GRUPPE_ZU_TIEF",
                    "Die Gruppen sind tiefer verschachtelt als unterstuetzt; die innersten wurden uebergangen.");
            else
            {
                untergruppe = NeueGruppe(shape, gruppe, verhalten, seite);
                SammleShapes(untergruppen, welt, master, masterQuelle, stile, ziel, bericht, tiefe - 1, seite, untergruppe);
            }
        var geometrien = LiesGeometrien(shape, masterShape, welt, rahmen, bericht);
        var text = LiesText(shape, masterShape);
        var bild = LiesBild(shape, einträge, welt, rahmen, seite, bericht);
        // A shape with no geometry, no text and no image adds no record; group members collected
        // above stay in the list all the same.
        if (geometrien.Count == 0 && text.Length == 0 && bild is null)
            return;
        // A missing pattern counts as 1; pattern 0 turns the fill or line off, leaving Fill or
        // Stroke null.
        var füllMuster = stile.Zahl(einträge, shape, "FillPattern", "FillStyle") ?? 1;
        var umrissMuster = stile.Zahl(einträge, shape, "LinePattern", "LineStyle") ?? 1;
        var füllung = füllMuster is 0 ? null : stile.Farbe(einträge, shape, "FillForegnd", "FillStyle", "QuickStyleFillColor", bericht);
        // When the line is on but no colour resolves, a three-element array of zeros is used as
        // the stroke colour.
        var umriss = umrissMuster is 0 ? null : stile.Farbe(einträge, shape, "LineColor", "LineStyle", "QuickStyleLineColor", bericht) ?? new double[3];
        // Line width comes from the theme first, then the LineWeight cell or line style, then
        // 0.01; it is clamped to 0..1 when the record is built.
        var strichstärke = stile.ThemenStrichstaerke(einträge, shape)
                        ?? stile.Zahl(einträge, shape, "LineWeight", "LineStyle") ?? 0.01;
        var (effekte, effekteSchatten) = stile.LiesEffekte(einträge, shape, bericht);
        var eckenrundung = stile.Zahl(einträge, shape, "Rounding", "LineStyle") ?? 0;
        // Font size comes from the character Size cell, then the text style, then 1/6; it is
        // clamped to 1/72..4 below.
        var textKonstante = ZeichenZelle(shape, "Size") ?? stile.Zahl(einträge, shape, "Size", "TextStyle")
                         ?? 1d / 6;
        var textKörper = LiesTextKoerper(shape, masterShape, einträge, welt, rahmen, stile, bericht, out var textFelder);
        // Without TxtPinX/TxtPinY cells, the text anchor falls back to the shape's LocPin, and is
        // then mapped into page space.
        var txtpinX = einträge.Zahl("TxtPinX") ?? rahmen.LocPinX;
        var txtpinY = einträge.Zahl("TxtPinY") ?? rahmen.LocPinY;
        var textanker = welt.Wandle(txtpinX, txtpinY);
        ziel.Add(new VsdxShape(
            Id: shape.GetAttribute("ID"),
            Name: shape.GetAttribute("NameU"),
            Text: text,
            Geometries: geometrien,
            Fill: füllung,
            Stroke: umriss,
            LineWidth: Math.Clamp(strichstärke, 0, 1),
            TextAnchor: textanker,
            FontSize: Math.Clamp(textKonstante, 1d / 72, 4))
        {
            LinePattern = Math.Clamp((int)umrissMuster, 0, 255),
            Rounding = double.IsFinite(eckenrundung) ? Math.Clamp(eckenrundung, 0, 100) : 0,
            BeginArrow = Ganzzahl(stile.Zahl(einträge, shape, "BeginArrow", "LineStyle"), 0, 0, 255),
            EndArrow = Ganzzahl(stile.Zahl(einträge, shape, "EndArrow", "LineStyle"), 0, 0, 255),
            BeginArrowSize = Ganzzahl(stile.Zahl(einträge, shape, "BeginArrowSize", "LineStyle"), 2, 0, 6),
            EndArrowSize = Ganzzahl(stile.Zahl(einträge, shape, "EndArrowSize", "LineStyle"), 2, 0, 6),
            IsOneDimensional = ZelleMitNamen(shape, "BeginX") is not null && ZelleMitNamen(shape, "EndX") is not null,
            TextBody = textKörper,
            GroupId = gruppe?.Id,
            IsGroupSheet = untergruppe is not null,
            GroupResize = verhalten,
            Layers = schichten,
            Visible = sichtbar,
            Printable = druckbar,
            Image = bild,
            FillStyle = LiesFuellstil(einträge, shape, stile, Ganzzahl(füllMuster, 1, 0, 255), füllung, bericht, welt, rahmen),
            LineTransparency = umriss is null ? 0 : LiesLinienTransparenz(einträge, shape, stile),
            Shadow = LiesSchatten(einträge, shape, stile, bericht) ?? effekteSchatten,
            Effects = effekte,
            ShapeData = LiesShapeDaten(shape),
            Hyperlinks = LiesHyperlinks(shape),
            ConnectionPoints = LiesVerbindungspunkte(shape, welt),
            TextFields = textFelder,
            MasterId = masterNr.Length > 0 ? masterNr : null,
            MasterName = masterNr.Length > 0 && master.TryGetValue(masterNr, out var m) && m.Name.Length > 0 ? m.Name : null,
            QuickStyle = LiesQuickStyle(einträge, shape, stile),
        });
        // Only shapes that produced a record reach this report of skipped sections; shapes
        // returned early above are not checked.
        MeldeUebergangeneAbschnitte(shape, bericht);
    }

    /// <summary>
    /// Rundet einen Zellwert auf eine ganze Zahl im Bereich <paramref name="min"/> bis <paramref name="max"/>;
    /// fehlt der Wert oder ist er nicht endlich, gilt der Vorgabewert.
    /// </summary>
    private static int Ganzzahl(double? wert, int vorgabe, int min, int max)
        => wert is { } Wert && double.IsFinite(Wert)
            ? (int)Math.Clamp(Math.Round(Wert), min, max)
            : vorgabe;

    /// <summary>
    /// Der Text einer Form: zuerst das eigene <c>&lt;Text&gt;</c>-Element, sonst das des Masters;
    /// Zeilenumbrüche werden zu Leerzeichen.
    /// </summary>
    private static string LiesText(XmlElement shape, List<XmlElement>? masterShape)
    {
        // The shape's own first Text child wins; the master's first element is consulted only when
        // the shape has none.
        var elemens = KinderMitNamen(shape, "Text").FirstOrDefault()
        ?? (masterShape is { Count: > 0 } ? KinderMitNamen(masterShape[0], "Text").FirstOrDefault() : null);
        if (elemens is null)
            return string.Empty;
        // CRLF is replaced before the single characters so it becomes one space, not two; "A\r\nB"
        // becomes "A B", and outer spaces are trimmed.
        return elemens.InnerText.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    // Geometrie
    /// <summary>
    /// Alle <c>Geometry</c>-Abschnitte einer Form, nach IX geordnet: die Abschnitte des Masters liegen
    /// darunter, ein eigener Abschnitt mit demselben IX wird mit dem des Masters verschmolzen.
    /// </summary>
    private static List<VsdxGeometry> LiesGeometrien(XmlElement shape, List<XmlElement>? masterShape, Rahmen rahmen, Rahmen eigen, VsdxReadReport bericht)
    {
        // Here rahmen is the page-space frame used for mapping points, and eigen is the shape's
        // local frame, whose size scales Rel rows.
        var ergebnis = new List<VsdxGeometry>();
        // The sorted dictionary keyed by IX makes geometries come out in ascending IX order,
        // whatever order the sections have in the XML.
        var zeichenregeln = new SortedDictionary<int, (XmlElement? Figur, XmlElement? Blatt)>();
        if (masterShape is { Count: > 0 })
            foreach (var abschnitt in GeometrieAbschnitte(masterShape[0]))
                zeichenregeln[IndexVon(abschnitt)] = (null, abschnitt);
        foreach (var abschnitt in GeometrieAbschnitte(shape))
        {
            var id = IndexVon(abschnitt);
            // An own section keeps the master section of the same IX as its fallback; an own
            // section with no matching IX has none.
            zeichenregeln[id] = (abschnitt, zeichenregeln.TryGetValue(id, out var vorher) ? vorher.Blatt : null);
        }

        // Sections that are hidden or yield no segments come back null and are left out.
        foreach (var (id, (figurAbschnitt, blatt)) in zeichenregeln)
        {
            var figur = BaueGeometrie(figurAbschnitt, blatt, rahmen, eigen, bericht);
            if (figur is not null)
                ergebnis.Add(figur);
        }
        return ergebnis;
    }

    private static IEnumerable<XmlElement> GeometrieAbschnitte(XmlElement shape)
        => KinderMitNamen(shape, "Section").Where(s => s.GetAttribute("N") == "Geometry");

    /// <summary>
    /// A missing or unparsable IX counts as 0, so it shares the slot of section 0.
    /// </summary>
    private static int IndexVon(XmlElement knoten)
        => int.TryParse(knoten.GetAttribute("IX"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ix) ? ix : 0;

    /// <summary>
    /// Builds one path from a geometry section, where the own section's cells override the
    /// master's. It returns null when NoShow is non-zero, when no rows remain after merging, or
    /// when no row produced a segment.
    /// </summary>
    private static VsdxGeometry? BaueGeometrie(XmlElement? eigen, XmlElement? vomMuster, Rahmen rahmen, Rahmen masse, VsdxReadReport bericht)
    {
        var noShow = ZelleAlsZahl(eigen, "NoShow") ?? ZelleAlsZahl(vomMuster, "NoShow");
        if ((noShow ?? 0) != 0)
            return null;
        // Rows are merged by IX as well, so own rows replace master rows one row at a time.
        var zeilen = VerschmelzeZeilen(eigen, vomMuster);
        if (zeilen.Count == 0)
            return null;
        var segmente = new List<VsdxPathSegment>();
        // The current point starts at the local origin and is carried across rows, because arcs
        // and quadratic curves need their start point.
        double lokalX = 0, lokalY = 0;
        // A SplineStart row hands the following rows to ZeichneSpline, which returns the index of
        // the last row it used; the loop increment then resumes after it.
        for (var zähl = 0; zähl < zeilen.Count; zähl++)
            if (zeilen[zähl].GetAttribute("T") == "SplineStart")
                zähl = ZeichneSpline(zeilen, zähl, rahmen, segmente, ref lokalX, ref lokalY, bericht);
            else
                ZeichneZeile(zeilen[zähl], rahmen, masse, segmente, ref lokalX, ref lokalY, bericht);
        if (segmente.Count == 0)
            return null;
        // NoFill and NoLine follow the same precedence as NoShow: own cell, then master cell, then
        // 0.
        bool ohneFüllung = (ZelleAlsZahl(eigen, "NoFill") ?? ZelleAlsZahl(vomMuster, "NoFill") ?? 0) != 0,
             ohneUmriss = (ZelleAlsZahl(eigen, "NoLine") ?? ZelleAlsZahl(vomMuster, "NoLine") ?? 0) != 0;
        return new VsdxGeometry(segmente, ohneFüllung, ohneUmriss)
        {
            IsInfiniteLine = zeilen.Any(z => z.GetAttribute("T") == "InfiniteLine"),
        };
    }

    /// <summary>
    /// Die wirksamen Zeilen eines Geometrie-Abschnitts nach IX geordnet: die Zeilen des Masters, darüber
    /// die eigenen; eine eigene Zeile mit <c>Del="1"</c> entfernt die Zeile desselben IX.
    /// </summary>
    private static List<XmlElement> VerschmelzeZeilen(XmlElement? eigen, XmlElement? vomMuster)
    {
        // Keyed by IX, so the merged rows come out in ascending IX order.
        var nachIndex = new SortedDictionary<int, XmlElement>();
        var geloescht = new HashSet<int>();
        // Master rows go in first so that own rows of the same IX can replace them.
        if (vomMuster is not null)
            foreach (var zeile in KinderMitNamen(vomMuster, "Row"))
                nachIndex[IndexVon(zeile)] = zeile;
        if (eigen is not null)
            foreach (var zeile in KinderMitNamen(eigen, "Row"))
            {
                int i = IndexVon(zeile);
                // An own row with Del="1" removes the master row of that IX. Its index is also
                // remembered, so the final filter drops any other own row with the same IX
                // regardless of order.
                if (zeile.GetAttribute("Del") == "1")
                {
                    geloescht.Add(i);
                    nachIndex.Remove(i);
                }
                else
                    nachIndex[i] = zeile;
            }
        return nachIndex.Where(p => !geloescht.Contains(p.Key)).Select(p => p.Value).ToList();
    }

    /// <summary>
    /// Setzt eine Geometrie-Zeile in Pfadabschnitte um; <c>Rel…</c>-Zeilen werden mit Breite und Höhe
    /// der Form skaliert.
    /// </summary>
    private static void ZeichneZeile(
        XmlElement zeile,
        Rahmen rahmen,
        Rahmen masse,
        List<VsdxPathSegment> ziel,
        ref double lokalX,
        ref double lokalY,
        VsdxReadReport bericht)
    {
        // Rows whose type starts with Rel are stored as fractions of the shape size; for example,
        // RelLineTo with X=0.5 on a shape of width 2 gives a local X of 1.
        var typ = zeile.GetAttribute("T");
        var relativ = typ.StartsWith("Rel", StringComparison.Ordinal);
        var grund = relativ ? typ[3..] : typ;
        var skalaX = relativ ? masse.Width : 1;
        var skalaY = relativ ? masse.Height : 1;

        // A missing cell counts as 0 before scaling. The current point is kept in scaled local
        // units, and only the emitted points pass through rahmen.
        double ZahlX(string name, double vorgabe) => (ZelleAlsZahl(zeile, name) ?? vorgabe) * skalaX;
        double ZahlY(string name, double vorgabe) => (ZelleAlsZahl(zeile, name) ?? vorgabe) * skalaY;

        switch (grund)
        {
            case "MoveTo":
                // MoveTo starts a new subpath and resets the current point that later rows build
                // on.
                lokalX = ZahlX("X", 0); lokalY = ZahlY("Y", 0);
                ziel.Add(new VsdxPathSegment(VsdxSegmentKind.MoveTo, [rahmen.Wandle(lokalX, lokalY)]));
                break;
            case "LineTo":
                lokalX = ZahlX("X", 0); lokalY = ZahlY("Y", 0);
                ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, [rahmen.Wandle(lokalX, lokalY)]));
                break;
            case "CubBezTo":
            {
                var x1 = ZahlX("A", 0); var y1 = ZahlY("B", 0);
                var x2 = ZahlX("C", 0); var y2 = ZahlY("D", 0);
                lokalX = ZahlX("X", 0); lokalY = ZahlY("Y", 0);
                ziel.Add(new VsdxPathSegment(VsdxSegmentKind.CurveTo, [rahmen.Wandle(x1, y1), rahmen.Wandle(x2, y2), rahmen.Wandle(lokalX, lokalY)]));
                break;
            }
            case "QuadBezTo":
            {
                // quadratisch -> kubisch (Kontrollpunkte bei 2/3 zum quadratischen Kontrollpunkt)
                var x1 = ZahlX("A", 0); var y1 = ZahlY("B", 0);
                // The start of the quadratic curve is the current point before it is moved to the
                // end point.
                var vonX = lokalX; var vonY = lokalY;
                lokalX = ZahlX("X", 0); lokalY = ZahlY("Y", 0);
                // Degree elevation: start (0,0), control (3,3), end (6,0) give cubic control
                // points (2,2) and (4,2).
                ziel.Add(new VsdxPathSegment(VsdxSegmentKind.CurveTo, [
                    rahmen.Wandle(vonX + (2d / 3) * (x1 - vonX), vonY + (2d / 3) * (y1 - vonY)),
                    rahmen.Wandle(lokalX + (2d / 3) * (x1 - lokalX), lokalY + (2d / 3) * (y1 - lokalY)),
                    rahmen.Wandle(lokalX, lokalY),
                ]));
                break;
            }
            case "ArcTo":
            {
                var aufX = ZahlX("X", 0); var aufY = ZahlY("Y", 0);
                // A is the bulge distance; in a Rel row it is scaled by the shape height only, not
                // by the width.
                var bogenlänge = (ZelleAlsZahl(zeile, "A") ?? 0) * (relativ ? masse.Height : 1);
                ZeichneKreisbogen(lokalX, lokalY, aufX, aufY, bogenlänge, rahmen, ziel);
                lokalX = aufX; lokalY = aufY;
                break;
            }
            case "EllipticalArcTo":
            {
                // Only X, Y, A and B are read here; the arc drawn is the circle through the
                // current point, (A,B) and (X,Y).
                var aufX = ZahlX("X", 0); var aufY = ZahlY("Y", 0);
                var durchX = ZahlX("A", 0); var durchY = ZahlY("B", 0);
                ZeichneBogenDurch(lokalX, lokalY, durchX, durchY, aufX, aufY, rahmen, ziel);
                lokalX = aufX; lokalY = aufY;
                break;
            }
            case "Ellipse":
            {
                // X,Y is the centre, the radii come from cell A and cell D; for centre (1,1), A=3
                // and D=2, rx is 2 and ry is 1.
                var mx = ZahlX("X", 0); var my = ZahlY("Y", 0);
                var rx = Math.Abs(ZahlX("A", 0) - mx);
                var ry = Math.Abs(ZahlY("D", 0) - my);
                // A zero radius draws nothing and leaves the current point unchanged.
                if (rx <= 0 || ry <= 0)
                    break;
                ZeichneEllipse(mx, my, rx, ry, rahmen, ziel);
                // The current point is set to the right vertex, where the closed ellipse starts
                // and ends.
                lokalX = mx + rx; lokalY = my;
                break;
            }
            case "NURBSTo":
                // The full type, prefix included, is passed on so these helpers can apply Rel
                // scaling themselves.
                ZeichneNurbs(zeile, typ, rahmen, masse, ziel, ref lokalX, ref lokalY, bericht);
                break;
            case "PolylineTo":
                ZeichnePolylinie(zeile, typ, rahmen, masse, ziel, ref lokalX, ref lokalY, bericht);
                break;
            case "InfiniteLine":
                ZeichneUnendlicheLinie(zeile, rahmen, ziel);
                break;
            case "SplineStart":
                // BaueGeometrie sends plain SplineStart rows to ZeichneSpline itself; a row
                // arriving here is passed alone, with no following knots.
                ZeichneSpline([zeile], 0, rahmen, ziel, ref lokalX, ref lokalY, bericht);
                break;
            case "SplineKnot":
                // A knot outside a spline becomes a straight segment to its point, and a warning
                // is reported.
                lokalX = ZahlX("X", 0); lokalY = ZahlY("Y", 0);
                ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, [rahmen.Wandle(lokalX, lokalY)]));
                bericht.Add(VsdxFindingSeverity.Warning, "VSDX_GEOMETRIE_GENAEHERT",
                    $"Die Geometrie-Art '{typ}' steht ohne vorangehendes SplineStart; sie wurde durch eine gerade Strecke zum Endpunkt ersetzt.");
                break;
            default:
                // A row with no type is skipped silently; any other unknown type is skipped with a
                // warning.
                if (typ.Length > 0)
                    bericht.Add(VsdxFindingSeverity.Warning, "VSDX_GEOMETRIE_UNBEKANNT",
                        $"Die Geometrie-Art '{typ}' ist unbekannt und wurde uebergangen.");
                break;
        }
    }

    /// <summary>
    /// Ein Kreisbogen vom Start- zum Endpunkt; <paramref name="bogen"/> ist der Abstand der Bogenmitte
    /// von der Mitte der Sehne.
    /// </summary>
    private static void ZeichneKreisbogen(double vonX, double vonY, double zuX, double zuY, double bogen, Rahmen rahmen, List<VsdxPathSegment> ziel)
    {
        // A bulge of almost zero means a straight segment.
        if (Math.Abs(bogen) < 1e-9)
        {
            ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, [rahmen.Wandle(zuX, zuY)]));
            return;
        }
        var mx0 = (vonX + zuX) / 2;
        var my0 = (vonY + zuY) / 2;
        double dx = zuX - vonX, dy = zuY - vonY;
        var länge = Math.Sqrt(dx * dx + dy * dy);
        // Start and end points that coincide give no chord direction, so a straight segment is
        // drawn instead.
        if (länge < 1e-12)
        {
            ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, [rahmen.Wandle(zuX, zuY)]));
            return;
        }
        // The through point sits on the chord's left perpendicular at distance bogen. From (0,0)
        // to (2,0) with bulge 1, it is (1,1), giving a half circle around (1,0).
        var durchX = mx0 - dy / länge * bogen;
        var durchY = my0 + dx / länge * bogen;
        ZeichneBogenDurch(vonX, vonY, durchX, durchY, zuX, zuY, rahmen, ziel);
    }

    /// <summary>
    /// Ein Kreisbogen durch drei Punkte, aufgeteilt in Stücke von höchstens einem Viertelkreis; liegen
    /// die Punkte auf einer Geraden, entsteht eine Strecke zum Endpunkt.
    /// </summary>
    private static void ZeichneBogenDurch(
        double von1X, double von1Y, double aufX, double aufY, double bis1X, double bis1Y,
        Rahmen rahmen, List<VsdxPathSegment> ziel)
    {
        // d is zero exactly when the three points are collinear or two of them coincide, and then
        // no circle exists.
        var d = 2 * (von1X * (aufY - bis1Y) + aufX * (bis1Y - von1Y) + bis1X * (von1Y - aufY));
        if (Math.Abs(d) < 1e-12)
        {
            ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, [rahmen.Wandle(bis1X, bis1Y)]));
            return;
        }
        var von1 = von1X * von1X + von1Y * von1Y;
        var auf = aufX * aufX + aufY * aufY;
        var bis1 = bis1X * bis1X + bis1Y * bis1Y;
        // These are the circumcentre formulas; for (0,0), (1,1), (2,0) they give d = -4, centre
        // (1,0) and r = 1.
        var mx = (von1 * (aufY - bis1Y) + auf * (bis1Y - von1Y) + bis1 * (von1Y - aufY)) / d;
        var my = (von1 * (bis1X - aufX) + auf * (von1X - bis1X) + bis1 * (aufX - von1X)) / d;
        var r = Math.Sqrt((von1X - mx) * (von1X - mx) + (von1Y - my) * (von1Y - my));
        // A radius that overflows or is zero falls back to a straight segment.
        if (!double.IsFinite(r) || r <= 0)
        {
            ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, [rahmen.Wandle(bis1X, bis1Y)]));
            return;
        }
        // The angles of all three points around the centre decide the sweep direction.
        var winkelVon = Math.Atan2(von1Y - my, von1X - mx);
        var winkelAuf = Math.Atan2(aufY - my, aufX - mx);
        var winkelBis = Math.Atan2(bis1Y - my, bis1X - mx);
        // liegt der Durchgangspunkt gegen den Uhrzeigersinn vor dem Endpunkt, ist die Bogenweite positiv
        var weitAuf = Normiert(winkelAuf - winkelVon);
        // If the through point is reached counterclockwise before the end, the sweep is
        // counterclockwise; otherwise it is the clockwise complement. For the example, weitAuf is
        // 3π/2 and the end lies at π, so the sweep is -π.
        var bogenweite = weitAuf <= Normiert(winkelBis - winkelVon) ? Normiert(winkelBis - winkelVon)
                                                                    : -(2 * Math.PI - Normiert(winkelBis - winkelVon));
        // The sweep is split into equal pieces of at most a quarter circle each, at least one; a
        // sweep of -π gives two pieces of -π/2.
        var stücke = Math.Max(1, (int)Math.Ceiling(Math.Abs(bogenweite) / (Math.PI / 2)));
        var schritt = bogenweite / stücke;
        var winkel = winkelVon;
        for (var i = 0; i < stücke; i++)
        {
            BogenStueck(mx, my, r, winkel, winkel + schritt, rahmen, ziel);
            winkel += schritt;
        }
    }

    /// <summary>
    /// Bringt einen Winkel in den Bereich <c>[0; 2π)</c>.
    /// </summary>
    private static double Normiert(double winkel)
    {
        // C#'s % keeps the sign of the dividend, so negative remainders are shifted up; -π/2
        // becomes 3π/2.
        var rest = winkel % (2 * Math.PI);
        return rest < 0 ? rest + 2 * Math.PI : rest;
    }

    /// <summary>
    /// Ein Bogenstück von höchstens einem Viertelkreis als kubisches Bezier; das Vorzeichen der
    /// Winkeldifferenz gibt die Drehrichtung.
    /// </summary>
    private static void BogenStueck(double mx, double my, double r, double von, double bis, Rahmen rahmen, List<VsdxPathSegment> ziel)
    {
        // A negative difference gives a negative k, which flips the tangent directions and so
        // draws clockwise.
        var winkel = bis - von;
        // The control points lie along the tangents at distance k·r. For a quarter circle, k =
        // 4/3·tan(π/8), which is about 0.5523.
        var k = (4.0 / 3) * Math.Tan(winkel / 4);
        var vonX = mx + r * Math.Cos(von);
        var vonY = my + r * Math.Sin(von);
        var aufX = mx + r * Math.Cos(bis);
        var aufY = my + r * Math.Sin(bis);
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.CurveTo, [
            rahmen.Wandle(vonX - k * r * Math.Sin(von), vonY + k * r * Math.Cos(von)),
            rahmen.Wandle(aufX + k * r * Math.Sin(bis), aufY - k * r * Math.Cos(bis)),
            rahmen.Wandle(aufX, aufY),
        ]));
    }

    /// <summary>
    /// Eine achsparallele Ellipse um (<paramref name="mx"/>, <paramref name="my"/>) aus vier kubischen
    /// Bezier-Stücken, beginnend am rechten Scheitel, geschlossen.
    /// </summary>
    private static void ZeichneEllipse(double mx, double my, double rx, double ry, Rahmen rahmen, List<VsdxPathSegment> ziel)
    {
        // The control-point offsets are Kappa times each radius.
        var kx = VsdxReader.Kappa * rx;
        var ky = VsdxReader.Kappa * ry;
        // MoveTo starts a separate subpath, so the ellipse is not joined to earlier segments.
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.MoveTo, [rahmen.Wandle(mx + rx, my)]));
        // The four pieces run from the right vertex through +y, the left vertex and -y back to the
        // right vertex.
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.CurveTo, [
            rahmen.Wandle(mx + rx, my + ky),
            rahmen.Wandle(mx + kx, my + ry),
            rahmen.Wandle(mx, my + ry),
        ]));
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.CurveTo, [
            rahmen.Wandle(mx - kx, my + ry),
            rahmen.Wandle(mx - rx, my + ky),
            rahmen.Wandle(mx - rx, my),
        ]));
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.CurveTo, [
            rahmen.Wandle(mx - rx, my - ky),
            rahmen.Wandle(mx - kx, my - ry),
            rahmen.Wandle(mx, my - ry),
        ]));
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.CurveTo, [
            rahmen.Wandle(mx + kx, my - ry),
            rahmen.Wandle(mx + rx, my - ky),
            rahmen.Wandle(mx + rx, my),
        ]));
        // Close ends the subpath at the right vertex, where it began.
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.Close, []));
    }

    /// <summary>
    /// Die Beziehungskennung (<c>r:id</c>) des ersten <c>Rel</c>-Kindes eines Knotens oder <c>null</c>.
    /// </summary>
    private static string? RelKennung(XmlElement eltern)
    {
        // Only the first Rel child is considered, even if there are several.
        var verweis = KinderMitNamen(eltern, "Rel").FirstOrDefault();
        // The id is read in the relationships namespace; a missing attribute yields an empty
        // string, which is then returned as null.
        var id = verweis?.GetAttribute("id", InhaltBeziehungsNs);
        return string.IsNullOrEmpty(id) ? null : id;
    }

    private static IEnumerable<XmlElement> KinderMitNamen(XmlElement? eltern, string name)
    {
        // A null parent yields an empty sequence, so callers can pass optional nodes directly.
        if (eltern is null)
            yield break;
        // Only direct children are checked, and non-element nodes such as text are skipped. The
        // local name is compared, so any namespace prefix is ignored.
        foreach (var kind in eltern.ChildNodes)
            if (kind is XmlElement kindElement && kindElement.LocalName == name)
                yield return kindElement;
    }
}
