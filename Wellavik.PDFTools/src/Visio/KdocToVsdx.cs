/*
 * Converts a page layout into a Visio drawing description and hands it to VsdxWriter, which
 * produces the .vsdx bytes. ToDrawing walks each page and first resolves any connectors that are
 * not yet resolved against the page's objects. It then sends every object through Sammeln, which
 * recurses into groups, adds the group offsets, and dispatches by frame type to the builders for
 * shapes, paths, text, images, placed PDF pages and connectors. Each builder appends VsdxDrawShape
 * records to a shared list, and a later pass copies the frame's name, layers and styling onto the
 * shapes it added. Anything that cannot be represented is reported once through a shared
 * Anmerkungen collector, whose list travels with the returned drawing.
 */
using System.Globalization;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Office.DrawingMl;
using Wellavik.PDFTools.ImageConversion;
using Wellavik.PDFTools.Layout;
using Wellavik.PDFTools.Metafile;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Schreibt eine Darstellung — den formatneutralen Satz aus <see cref="LayoutDocument"/> —
/// als Visio-Zeichnung (.vsdx).
///
/// Die Formen kommen in derselben Reihenfolge wie auf der Seite (vorn zuletzt) und in ihren
/// eigenen Koordinaten. Was sich nicht abbilden laesst, wird als Hinweis gesammelt; die
/// Objekte einer Musterseite werden nicht aufgeloest.
/// </summary>
public static class KdocToVsdx
{
    /// <summary>
    /// Nesting limit for Sammeln: top-level objects start at depth 0, so items down to depth 32 are
    /// kept and anything deeper is dropped with one notice.
    /// </summary>
    private const int MaximaleTiefe = 32;

    /// <summary>
    /// Wandelt einen Entwurf in eine Visio-Zeichnung.
    /// </summary>
    /// <param name="kdoc">Der Entwurf — wieder gelesen oder hier entstanden.</param>
    /// <returns>Die fertige VSDX-Datei.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="kdoc"/> ist <see langword="null"/>.</exception>
    public static byte[] Convert(KdocDocument kdoc)
    {
        // The null check runs here because kdoc.Layout is read before ConvertLayout and ToDrawing
        // could run their own check.
        ArgumentNullException.ThrowIfNull(kdoc);
        // Only the resolved layout is used, so the converted result is the same as calling
        // ConvertLayout on kdoc.Layout directly.
        return ConvertLayout(kdoc.Layout);
    }

    /// <summary>
    /// Wandelt eine bereits aufgelöste Darstellung.
    /// </summary>
    /// <param name="layout">Die Darstellung.</param>
    /// <returns>Die fertige VSDX-Datei.</returns>
    public static byte[] ConvertLayout(LayoutDocument layout)
        => VsdxWriter.Write(ToDrawing(layout));

    /// <summary>
    /// Sammelt den Formsatz einer Darstellung, ohne zu schreiben — für Oberflächen, die die
    /// Fassung zuerst prüfen und die Hinweise anzeigen.
    /// </summary>
    /// <param name="layout">Die Darstellung.</param>
    /// <returns>Formsatz mit dem, was die Abbildung nicht mehr oder nur angenähert kennt.</returns>
    public static VsdxDrawing ToDrawing(LayoutDocument layout)
    {
        // Each ToDrawing call gets its own collector, so notices from separate conversions never
        // mix and duplicates are removed only within one drawing.
        ArgumentNullException.ThrowIfNull(layout);
        var anmerkungen = new Anmerkungen();

        var seiten = new List<VsdxDrawPage>();
        // Pages are numbered from 1 in their names, so index 0 becomes "Seite-1".
        for (var i = 0; i < layout.Pages.Count; i++)
        {
            var seite = layout.Pages[i];
            var formen = new List<VsdxDrawShape>();

            // Verbinder mit unvollständigen Angaben werden hier aufgelöst, nicht stillschweigend
            // weggelassen.
            foreach (var f in seite.Objects)
            {
                // Resolution must finish before the collection loop below, because Verbinder drops
                // any connector that is still unresolved or has fewer than two resolved points.
                // Resolve receives the whole page object list, including the connector itself.
                if (f is ConnectorFrame v && !v.IsResolved)
                {
                    v.Resolve(seite.Objects);
                }
            }

            foreach (var f in seite.Objects)
            {
                // Top-level objects start with offset (0, 0) and depth 0, because their
                // coordinates are already page coordinates.
                Sammeln(f, 0, 0, formen, anmerkungen, 0);
            }

            var muster = seite.MasterPageName;
            // The pattern skips both a null name and an empty one. The notice text contains the
            // name, so each distinct master page is reported once.
            if (muster is { Length: > 0 })
            {
                anmerkungen.Melden(
                    $"Die Musterseite '{muster}' wird nicht aufgeloest — es erscheinen nur die Objekte der Seite selbst.");
            }

            // Width and height are raised to at least 1 point, so a zero or negative page size
            // still gives a usable sheet.
            seiten.Add(new VsdxDrawPage(
                Math.Max(1, seite.SheetWidthPoints),
                Math.Max(1, seite.Size.HeightPoints),
                formen,
                $"Seite-{i + 1}")
            {
                Layers = layout.Layers.Count == 0
                    ? null
                    : layout.Layers
                        .Select((l, ix) => MitMerkmalen(
                            new VsdxLayer(ix, l.Name, l.Visible, l.Printable) { Locked = l.Locked },
                            seite))
                        .ToList(),
                Comments = Kommentare(seite)
            });
        }

        // The notice list is shared by all pages in the order each notice was first reported.
        return new VsdxDrawing(seiten, anmerkungen.Liste);
    }

    /// <summary>
    /// Sammelt die Formen eines Objekts in die Formenliste; Gruppen werden als Visio-Gruppe
    /// mit ihren Formen geschrieben.
    /// </summary>
    /// <param name="objekt">Das Objekt — auf einer Seitenebene schon in Seitenkoordinaten.</param>
    /// <param name="versatzX">Der Versatz der übergeordneten Gruppe in x.</param>
    /// <param name="versatzY">Der Versatz der übergeordneten Gruppe in y.</param>
    /// <param name="ziel">Die Formenliste des Blattes.</param>
    /// <param name="anmerkungen">Hinweise.</param>
    /// <param name="tiefe">Verschachtelungstiefe der Gruppen.</param>
    private static void Sammeln(
        LayoutObject objekt,
        double versatzX,
        double versatzY,
        List<VsdxDrawShape> ziel,
        Anmerkungen anmerkungen,
        int tiefe)
    {
        // Exceeding the limit drops this object and, for a group, its whole subtree. The rest of
        // the page still converts.
        if (tiefe > MaximaleTiefe)
        {
            anmerkungen.Melden("Die Gruppen-Verschachtelung ist zu tief — der Rest wurde uebergangen.");
            return;
        }

        // Positions add up through the nesting. A child at X 5 inside a group at X 10 on the page
        // ends at x 15, and that x is passed as the offset to the group's own children.
        var x = versatzX + objekt.X;
        var y = versatzY + objekt.Y;
        // NaN or infinity anywhere in the offset chain ends up here, so a bad group position
        // removes all of its children too.
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            anmerkungen.Melden("Ein Objekt hat keine brauchbare Stelle und wurde uebergangen.");
            return;
        }

        // Text, Bilder und platzierte PDF-Seiten tragen ihre Drehung selbst; bei anderen
        // Rahmen geht sie verloren.
        var gedreht = objekt.Rotation != 0 && double.IsFinite(objekt.Rotation)
                         && !(objekt is TextFrame || objekt is ImageFrame || objekt is PdfPageFrame);
        if (gedreht)
        {
            anmerkungen.Melden("Die Drehung einzelner Rahmen wird nicht uebernommen — sie erscheinen ungedreht.");
        }

        // Records where this object's shapes begin in the target list, so the pass at the end
        // touches only shapes created for this object.
        var ab = ziel.Count;
        switch (objekt)
        {
            // Children are collected into their own list with this group's absolute position as
            // the offset. An empty result adds no group shape at all, so a group whose children
            // were all skipped disappears.
            case ObjectGroup gruppe:
                var unter = new List<VsdxDrawShape>();
                foreach (var f in gruppe.Items)
                {
                    Sammeln(f, x, y, unter, anmerkungen, tiefe + 1);
                }

                if (unter.Count > 0)
                {
                    // The group shape has no points, no fill, no stroke and width 1. Its geometry
                    // comes from its Children only.
                    ziel.Add(new VsdxDrawShape(
                        VsdxShapeKind.Group,
                        [],
                        null,
                        null,
                        1)
                    { Children = unter });
                }

                break;

            case ShapeFrame form:
                Form(form, x, y, ziel, anmerkungen);
                break;

            case TextFrame text:
                Schrift(text, x, y, ziel);
                break;

            case ImageFrame bild:
                Bild(bild, x, y, ziel, anmerkungen);
                break;

            case PdfPageFrame fremd:
                Fremdseite(fremd, x, y, ziel, anmerkungen);
                break;

            // A connector receives only the parent offset, not x and y, so its own X and Y are not
            // added to its resolved points.
            case ConnectorFrame verbinder:
                Verbinder(verbinder, versatzX, versatzY, ziel, anmerkungen);
                break;

            // Frame types with no builder, such as tables, barcodes, charts or SVG, are listed by
            // name in the notice through Bezeichnung.
            default:
                anmerkungen.Melden(
                    $"{Bezeichnung(objekt)} wird nicht als Visio-Form abgebildet und fehlt in der Zeichnung.");
                break;
        }

        // Der Name eines Rahmens geht an die erste Form, die aus ihm entstand.
        for (var i = ab; i < ziel.Count; i++)
        {
            ziel[i] = ziel[i] with
            {
                GroupResize = objekt.GroupResize,
                Name = i == ab && !string.IsNullOrEmpty(objekt.FrameName) ? objekt.FrameName : ziel[i].Name
            };

            // Ohne eigene Ebenen behält die Form die ihren.
            ziel[i] = ziel[i] with
            {
                Layers = objekt.LayerNames.Count > 0
                    ? objekt.LayerNames.ToArray()
                    : ziel[i].Layers,
                VisioInfo = i == ab ? objekt.VisioInfo : ziel[i].VisioInfo
            };
        }
    }

    private static void Form(ShapeFrame form, double x, double y, List<VsdxDrawShape> ziel, Anmerkungen anmerkungen)
    {
        // Only non-finite sizes are rejected here. Zero or negative width and height pass through
        // and produce a degenerate or reversed rectangle.
        var breite = form.FrameSize.Width;
        var hoehe = form.FrameSize.Height;
        if (!double.IsFinite(breite) || !double.IsFinite(hoehe))
        {
            anmerkungen.Melden("Eine Form hat keine brauchbare Groesse und wurde uebergangen.");
            return;
        }

        // Fill falls back in order: the fill colour, then the hatch line colour, then the first
        // gradient stop. For example, a shape with only a gradient from red to blue is filled red
        // at this stage, and UebertrageStil may later attach the full gradient as a fill style.
        var fuellung = Farbe(form.FillColor)
                       ?? SchraffurFarbe(form)
                       ?? (form.FillGradient is { Stops.Count: > 0 } fv ? Farbe(fv.Stops[0].Components) : null);
        var kontur = Farbe(form.StrokeColor);
        var ab = ziel.Count;
        // A non-finite line width becomes 1 and a negative one becomes 0.
        var staerke = double.IsFinite(form.LineWidth) ? Math.Max(0, form.LineWidth) : 1;
        // The value 1 means solid. It is also the result when custom dash lengths match none of
        // the patterns 2 to 23, which is why the check below also looks at DashLengths.
        var muster = Linienmuster(form);
        // A pattern of 1 together with a non-solid dash style or custom lengths means the dashes
        // could not be mapped. The line is then written solid and a notice is added.
        if (muster == 1 && (form.Dash != TableLineDash.Solid || form.DashLengths is { Count: > 0 }))
        {
            anmerkungen.Melden(
                "Ein Strichmuster, das keinem Visio-Muster entspricht, wird nicht uebernommen — die Linie erscheint durchgezogen.");
        }

        // Line-end numbers come from VsdxLineEnds.Nummer. Zero, meaning no end, is used when the
        // frame has none, and only lines and open polygons or paths use these values.
        var anfang = form.StartLineEnd is { } startEnde ? VsdxLineEnds.Nummer(startEnde) : 0;
        var schluss = form.EndLineEnd is { } endEnde ? VsdxLineEnds.Nummer(endEnde) : 0;

        // Only the presence of a special colour space is checked; the fill still uses the device
        // colour already chosen.
        if (form.FillColorSpace != null)
        {
            anmerkungen.Melden(
                "Ein Sonderfarbraum wird nicht uebernommen — die Flaeche erscheint in ihrer Geraetefarbe.");
        }

        switch (form.Kind)
        {
            // Rectangles and ellipses are stored by two corners: the anchor point and the point
            // opposite it at anchor plus size.
            case ShapeKind.Rectangle:
                ziel.Add(new VsdxDrawShape(
                    VsdxShapeKind.Rectangle,
                    [new VsdxDrawPoint(x, y), new VsdxDrawPoint(x + breite, y + hoehe)],
                    fuellung,
                    kontur,
                    staerke)
                { LinePattern = muster });
                break;

            case ShapeKind.Ellipse:
                ziel.Add(new VsdxDrawShape(
                    VsdxShapeKind.Ellipse,
                    [new VsdxDrawPoint(x, y), new VsdxDrawPoint(x + breite, y + hoehe)],
                    fuellung,
                    kontur,
                    staerke)
                { LinePattern = muster });
                break;

            // A missing stroke colour becomes black [0, 0, 0] here so that the line stays visible.
            case ShapeKind.Line:
                // Eine Linie hat keine Flaeche — sie wird als zweipunktiger Streckenzug auf der
                // Diagonale des Feldes geschrieben.
                ziel.Add(new VsdxDrawShape(
                    VsdxShapeKind.Polyline,
                    [new VsdxDrawPoint(x, y), new VsdxDrawPoint(x + breite, y + hoehe)],
                    null,
                    kontur ?? [0, 0, 0],
                    staerke)
                { LinePattern = muster, BeginArrow = anfang, EndArrow = schluss });
                break;

            case ShapeKind.Polygon:
                // The count is saved because Zug may add nothing. The with-patch below then
                // applies only when a polygon was actually appended, which is the last element.
                var weite = ziel.Count;
                Zug(form.Points, x, y, form.Closed, fuellung, kontur, staerke, ziel, anmerkungen);
                if (ziel.Count > weite)
                {
                    // A closed polygon gets no arrowheads even if the frame has line ends, since
                    // it has no start or end point.
                    ziel[^1] = ziel[^1] with
                    {
                        LinePattern = muster,
                        BeginArrow = form.Closed ? 0 : anfang,
                        EndArrow = form.Closed ? 0 : schluss
                    };
                }

                break;

            case ShapeKind.CompoundPath:
                Verbund(form, x, y, fuellung, kontur, staerke, ziel, anmerkungen);
                break;

            case ShapeKind.Path:
                Pfad(form, x, y, fuellung, kontur, staerke, muster, anfang, schluss, ziel, anmerkungen);
                break;

            default:
                anmerkungen.Melden($"Die Formart {form.Kind} wird nicht abgebildet und fehlt in der Zeichnung.");
                break;
        }

        // Both passes run for every shape kind, including when nothing was added. They work only
        // on the shapes from index ab onward, which are those created by this frame.
        UebertrageStil(form, ziel, ab, anmerkungen);
        UebertrageEffekte(form, ziel, ab, anmerkungen);
    }

    /// <summary>
    /// Ein freier Pfad: die Abschnitte werden um den Anker der Form verschoben; die
    /// abgeflachten Punkte (<see cref="ShapePathGeometry"/>) spannen das Feld, geschrieben
    /// wird der Weg selbst.
    /// </summary>
    private static void Pfad(
        ShapeFrame form,
        double x,
        double y,
        double[]? fuellung,
        double[]? kontur,
        double staerke,
        int muster,
        int anfang,
        int schluss,
        List<VsdxDrawShape> ziel,
        Anmerkungen anmerkungen)
    {
        // A path that is null or has zero segments produces no shape and a notice. The pattern
        // binding also gives the non-null list to the code below.
        if (form.PathSegments is not { Count: > 0 } segmente)
        {
            anmerkungen.Melden("Ein freier Pfad ohne Abschnitte wurde uebergangen.");
            return;
        }

        // Die Abschnitte werden um den Anker der Form verschoben.
        var verschoben = segmente
            .Where(s => s.IsFinite)
            .Select(s => s.Operation switch
            {
                ShapePathOperation.CurveTo => ShapePathSegment.Curve(
                    s.C1X + x,
                    s.C1Y + y,
                    s.C2X + x,
                    s.C2Y + y,
                    s.X + x,
                    s.Y + y),
                ShapePathOperation.Close => s,
                _ => new ShapePathSegment(s.Operation, s.X + x, s.Y + y, 0, 0, 0, 0)
            })
            .ToList();

        // Flatten returns one point list per subpath, and they are joined into one sequence, so
        // the shape's points cover every subpath. The stored points bound the shape, while Path
        // holds the real segments written out.
        var punkte = ShapePathGeometry.Flatten(verschoben)
            .SelectMany(t => t.Item1)
            .Select(p => new VsdxDrawPoint(p.Item1, p.Item2))
            .ToList();
        // At least two flattened points are needed, so a path of a single MoveTo is dropped with a
        // notice.
        if (punkte.Count < 2)
        {
            anmerkungen.Melden("Ein freier Pfad ohne genuegend Punkte wurde uebergangen.");
            return;
        }

        // The notice appears only for even-odd paths with more than one MoveTo. A nonzero-filled
        // multi-subpath path is written the same way but without a notice.
        if (form.EvenOdd
            && verschoben.Count(s => s.Operation == ShapePathOperation.MoveTo) > 1)
        {
            // Visio füllt nach seiner eigenen Regel — Löcher der Gerade-Ungerade-Regel können
            // verloren gehen.
            anmerkungen.Melden(
                "Ein Pfad mit mehreren Teilpfaden wird als EIN Geometrie-Abschnitt geschrieben; Visio fuellt ihn nach seiner eigenen Regel.");
        }

        // Pfeilenden nur an einem einzigen, nicht geschlossenen Teilpfad.
        var einfach = verschoben.All(s => s.Operation != ShapePathOperation.Close)
                      && verschoben.Count(s => s.Operation == ShapePathOperation.MoveTo) == 1;
        ziel.Add(new VsdxDrawShape(
            VsdxShapeKind.Path,
            punkte,
            fuellung,
            kontur,
            staerke)
        {
            Path = verschoben,
            LinePattern = muster,
            BeginArrow = einfach ? anfang : 0,
            EndArrow = einfach ? schluss : 0
        });
    }

    /// <summary>
    /// Ein zusammengesetzter Pfad aus mehreren Konturen (<see cref="ShapeFrame.Contours"/>).
    /// Konturen ohne mindestens drei brauchbare Eckpunkte werden übergangen.
    /// </summary>
    private static void Verbund(
        ShapeFrame form,
        double x,
        double y,
        double[]? fuellung,
        double[]? kontur,
        double staerke,
        List<VsdxDrawShape> ziel,
        Anmerkungen anmerkungen)
    {
        // A missing or empty contour list produces no shape and a notice.
        if (form.Contours is not { Count: > 0 } umrisse)
        {
            anmerkungen.Melden("Ein zusammengesetzter Pfad ohne Konturen wurde uebergangen.");
            return;
        }

        var konturen = new List<IReadOnlyList<VsdxDrawPoint>>();
        foreach (var umriss in umrisse)
        {
            // Each contour is checked on its own. A contour with fewer than three points or any
            // non-finite point is skipped with a notice, and the remaining contours are kept.
            if (umriss is not { Count: >= 3 } || umriss.Any(p => !double.IsFinite(p.Item1) || !double.IsFinite(p.Item2)))
            {
                anmerkungen.Melden(
                    "Eine Kontur eines zusammengesetzten Pfades ohne brauchbare Eckpunkte wurde uebergangen.");
                continue;
            }

            // Contour points are relative to the frame, so each is shifted by the anchor x and y.
            konturen.Add(umriss.Select(p => new VsdxDrawPoint(x + p.Item1, y + p.Item2)).ToList());
        }

        // The notices for each skipped contour have already been added, so no extra message is
        // needed when none remain.
        if (konturen.Count == 0)
        {
            return;
        }

        // The flat point list is every contour joined end to end, which gives the shape its
        // extent. Contours keeps the separate rings.
        ziel.Add(new VsdxDrawShape(
            VsdxShapeKind.CompoundPath,
            [.. konturen.SelectMany(r => r)],
            fuellung,
            kontur,
            staerke)
        { Contours = konturen });
    }

    /// <summary>
    /// Ein Streckenzug — zwei oder mehr Eckpunkte, offen oder geschlossen; gefüllt wird nur
    /// ein geschlossener.
    /// </summary>
    private static void Zug(
        IReadOnlyList<(double X, double Y)>? punkte,
        double x,
        double y,
        bool geschlossen,
        double[]? fuellung,
        double[]? kontur,
        double staerke,
        List<VsdxDrawShape> ziel,
        Anmerkungen anmerkungen)
    {
        // Fewer than two points, or no point list, ends without a shape. The notice suggests the
        // separate Line type for a straight segment.
        if (punkte is not { Count: >= 2 })
        {
            anmerkungen.Melden(
                "Ein Vieleck ohne genuegend Eckpunkte wurde uebergangen. " +
                "Fuer eine gerade Strecke kennt das .kdoc den eigenen Typ \"Line\" " +
                "(zwei Punkte genuegen dafuer, siehe docs/kdoc-format.md).");
            return;
        }

        var absolut = new List<VsdxDrawPoint>(punkte.Count);
        foreach (var (px, py) in punkte)
        {
            // One non-finite vertex drops the whole polygon instead of just that point.
            if (!double.IsFinite(px) || !double.IsFinite(py))
            {
                anmerkungen.Melden("Ein Vieleck mit einem unbrauchbaren Eckpunkt wurde uebergangen.");
                return;
            }

            absolut.Add(new VsdxDrawPoint(x + px, y + py));
        }

        // An open polyline is never filled, even if the frame has a fill colour.
        ziel.Add(new VsdxDrawShape(
            geschlossen ? VsdxShapeKind.Polygon : VsdxShapeKind.Polyline,
            absolut,
            geschlossen ? fuellung : null,
            kontur,
            staerke));
    }

    /// <summary>
    /// Text als Visio-Textform — mit Schriftgrad an der Form und der Gestaltung in
    /// <see cref="VsdxDrawTextFormat"/>. Ohne brauchbare Rahmengröße wird sie aus Textlänge
    /// und Schriftgrad geschätzt.
    /// </summary>
    private static void Schrift(TextFrame text, double x, double y, List<VsdxDrawShape> ziel)
    {
        // Empty frame text falls back to joining all run texts, so the shape text and the
        // run-based format built in Textformat hold the same characters.
        var inhalt = text.Text;
        if (inhalt is not { Length: > 0 } && text.Runs.Count > 0)
        {
            inhalt = string.Concat(text.Runs.Select(r => r.Text));
        }

        // A missing, non-finite or non-positive font size falls back to 12 points for both the
        // estimate and the shape.
        var grad = double.IsFinite(text.Style.FontSize) && text.Style.FontSize > 0
            ? text.Style.FontSize
            : 12;
        // Without a usable frame size the box is estimated. For example, 5 characters at 12 points
        // give 5 × 12 × 0.5 = 30 points of width and 12 × 1.2 = 14.4 points of height. Empty text
        // still gets a width of 1.
        var breite = double.IsFinite(text.FrameSize.Width) && text.FrameSize.Width > 0
            ? text.FrameSize.Width
            : Math.Max(1, inhalt.Length * grad * 0.5);
        var hoehe = double.IsFinite(text.FrameSize.Height) && text.FrameSize.Height > 0
            ? text.FrameSize.Height
            : grad * 1.2;

        // The text shape gets no fill or stroke and width 1. Rotation is applied through the text
        // format and not the shape.
        ziel.Add(new VsdxDrawShape(
            VsdxShapeKind.Text,
            [new VsdxDrawPoint(x, y), new VsdxDrawPoint(x + breite, y + hoehe)],
            null,
            null,
            1,
            inhalt,
            grad)
        { TextFormat = Textformat(text) });
    }

    /// <summary>
    /// Die Gestaltung eines <see cref="TextFrame"/> als Visio-Textformat — ein Absatz je
    /// Zeilenumbruch. Ein Rahmen ohne Läufe gilt als ein einziger Lauf im
    /// <see cref="TextFrame.Style"/>; ein Rahmen ohne jeden Text liefert kein Format
    /// (<c>null</c>).
    /// </summary>
    private static VsdxDrawTextFormat? Textformat(TextFrame text)
    {
        // A frame without runs is treated as one run in the frame style, so both paths below
        // handle text the same way.
        IReadOnlyList<StyledRun> laeufe = text.Runs.Count > 0
            ? text.Runs
            : [new StyledRun(text.Text, text.Style)];

        var stil = text.Style;
        var absaetze = new List<VsdxDrawParagraph>();
        // aktuell holds the runs of the paragraph being built. ersterStil is the style of its
        // first non-empty piece and is reset after each paragraph. letzterStil is the style of the
        // most recent run, used for empty paragraphs.
        var aktuell = new List<VsdxDrawRun>();
        TextStyle? letzterStil = null;
        TextStyle? ersterStil = null;

        // Schliesse closes the current paragraph. With auchLeer false it does nothing if the
        // paragraph has no runs, which is how a trailing newline avoids leaving an empty last
        // paragraph.
        void Schliesse(bool auchLeer)
        {
            if (aktuell.Count == 0 && !auchLeer)
            {
                return;
            }

            // An empty paragraph still needs one run, so an empty run in the latest run style is
            // added. That style is also used for the paragraph's line height.
            if (aktuell.Count == 0)
            {
                aktuell.Add(Lauf(string.Empty, letzterStil ?? stil));
                ersterStil = letzterStil ?? stil;
            }

            absaetze.Add(Absatz(aktuell, stil, ersterStil ?? stil));
            aktuell = [];
            ersterStil = null;
        }

        foreach (var run in laeufe)
        {
            var laufStil = run.Style ?? stil;
            letzterStil = laufStil;
            // CRLF is normalised first so each line break splits exactly once. For example, "A\nB"
            // gives pieces "A" and "B": the second piece closes the paragraph holding A before B
            // starts a new one.
            var stuecke = run.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
            for (var i = 0; i < stuecke.Length; i++)
            {
                // Every piece after the first begins a new paragraph, even an empty one. This way
                // "A\n\nB" yields three paragraphs, the middle one empty.
                if (i > 0)
                {
                    Schliesse(auchLeer: true);
                }

                // Empty pieces add no run. A run that begins with a newline therefore only closes
                // the paragraph before it.
                if (stuecke[i].Length > 0)
                {
                    ersterStil ??= laufStil;
                    aktuell.Add(Lauf(stuecke[i], laufStil));
                }
            }
        }

        // The last open paragraph is closed only if it has runs. For example, "A\n" ends with one
        // paragraph, not two.
        Schliesse(auchLeer: false);

        // Null is returned when nothing was collected at all, which happens when the frame has no
        // text in any run.
        if (absaetze.Count == 0)
        {
            return null;
        }

        // Padding becomes the text margins. Any vertical alignment other than middle or bottom
        // maps to top, and a non-finite rotation becomes 0.
        var innen = text.Padding;
        return new VsdxDrawTextFormat(absaetze)
        {
            MarginLeft = innen.Left,
            MarginRight = innen.Right,
            MarginTop = innen.Top,
            MarginBottom = innen.Bottom,
            VerticalAlign = text.VerticalAlignment switch
            {
                VerticalAlignment.Middle => VsdxTextVerticalAlign.Middle,
                VerticalAlignment.Bottom => VsdxTextVerticalAlign.Bottom,
                _ => VsdxTextVerticalAlign.Top
            },
            Rotation = double.IsFinite(text.Rotation) ? text.Rotation : 0,
            Background = stil.ParagraphBackgroundColor
        };
    }

    /// <summary>
    /// Ein <see cref="TextStyle"/> als Textlauf — Schriftgrad und Farbe, der Schnitt der
    /// Standardschrift (<see cref="WindowsSchrift"/>) und ein eigener Name
    /// (<see cref="TextStyle.FontName"/>).
    /// </summary>
    private static VsdxDrawRun Lauf(string text, TextStyle stil)
    {
        // The standard font fixes the family and the bold and italic flags. A non-blank FontName
        // replaces only the family, so a bold Helvetica renamed to another font stays bold.
        var (schrift, fett, kursiv) = WindowsSchrift(stil.Font);
        if (!string.IsNullOrWhiteSpace(stil.FontName))
        {
            schrift = stil.FontName;
        }

        // The run keeps the style's font size as it is, even zero. Absatz falls back to 12 for a
        // non-positive size of the first run.
        return new VsdxDrawRun(text, schrift, stil.FontSize, stil.Color)
        {
            Bold = fett,
            Italic = kursiv,
            Underline = stil.Underline,
            Strikethrough = stil.LineThrough,
            SmallCaps = stil.Casing == TextCase.SmallCaps,
            AllCaps = stil.Casing == TextCase.Uppercase
        };
    }

    /// <summary>
    /// Ein Absatz: Ausrichtung, Einzüge und Absatzabstand kommen aus dem Stil, der
    /// Zeilenabstand wird als Vielfaches der natürlichen Zeile des ersten Laufs angegeben.
    /// </summary>
    /// <param name="laeufe">Die Läufe — nie leer.</param>
    /// <param name="stil">Der Rahmenstil — Quelle für Ausrichtung, Einzüge und Abstände sowie
    /// den <c>LineHeight</c>-Rückfall, wenn der erste Lauf keinen hat.</param>
    /// <param name="ersterLaufStil">Der Stil des ersten Laufs — Quelle für den
    /// <c>LineHeight</c> des Absatzes selbst.</param>
    private static VsdxDrawParagraph Absatz(
        IReadOnlyList<VsdxDrawRun> laeufe,
        TextStyle stil,
        TextStyle ersterLaufStil)
    {
        // The first run sets the natural line height of the whole paragraph. The laeufe parameter
        // must not be empty, which Schliesse guarantees by adding an empty run first.
        var ersterLauf = laeufe[0];
        var grad = ersterLauf.FontSize > 0 ? ersterLauf.FontSize : 12;
        var natuerlich = VsdxTextLayout.NatuerlicheZeile(ersterLauf.FontName) * grad;
        // The line height comes from the first run's style, then from the frame style, and
        // otherwise is 1.2 times the font size.
        var zeile = ersterLaufStil.LineHeight > 0
            ? ersterLaufStil.LineHeight
            : stil.LineHeight > 0
                ? stil.LineHeight
                : 1.2 * grad;
        // The spacing is the ratio of the chosen line height to the natural line, rounded to four
        // places. For instance, a natural line of 11.5 points and a line height of 14 give 1.2174.
        var zeilenabstand = natuerlich > 0
            ? Math.Round(zeile / natuerlich, 4)
            : 1.2;

        // Left, right and justify map directly. Any other alignment, including centre, becomes
        // centred.
        return new VsdxDrawParagraph(laeufe)
        {
            Align = stil.Alignment switch
            {
                TextAlignment.Left => VsdxTextAlign.Left,
                TextAlignment.Right => VsdxTextAlign.Right,
                TextAlignment.Justify => VsdxTextAlign.Justify,
                _ => VsdxTextAlign.Center
            },
            IndentFirst = stil.TextIndent,
            IndentLeft = stil.LeftIndent,
            IndentRight = stil.RightIndent,
            SpaceAfter = stil.ParagraphSpacing,
            LineSpacing = double.IsFinite(zeilenabstand) && zeilenabstand > 0 ? -zeilenabstand : -1.2
        };
    }

    /// <summary>
    /// Die Windows-Schrift zu einer Standardschrift, mit Fett und Kursiv.
    /// </summary>
    private static (string Schrift, bool Fett, bool Kursiv) WindowsSchrift(StandardFont schrift)
        => schrift switch
        {
            StandardFont.HelveticaBold => ("Arial", true, false),
            StandardFont.HelveticaOblique => ("Arial", false, true),
            StandardFont.HelveticaBoldOblique => ("Arial", true, true),
            StandardFont.TimesRoman => ("Times New Roman", false, false),
            StandardFont.TimesBold => ("Times New Roman", true, false),
            StandardFont.TimesItalic => ("Times New Roman", false, true),
            StandardFont.TimesBoldItalic => ("Times New Roman", true, true),
            StandardFont.Courier => ("Courier New", false, false),
            StandardFont.CourierBold => ("Courier New", true, false),
            StandardFont.CourierOblique => ("Courier New", false, true),
            StandardFont.CourierBoldOblique => ("Courier New", true, true),
            _ => ("Arial", false, false)
        };

    /// <summary>
    /// Ein aufgelöster Verbinder als Streckenzug mit Pfeilenden und den Namen der verbundenen
    /// Formen; eine Kurve aus vier Steuerpunkten wird abgeflacht (<see cref="Kurve"/>).
    /// </summary>
    private static void Verbinder(
        ConnectorFrame verbinder,
        double x,
        double y,
        List<VsdxDrawShape> ziel,
        Anmerkungen anmerkungen)
    {
        // Connectors that ToDrawing could not resolve end here. The notice includes the unresolved
        // reason when it has one, so different reasons appear as separate notices.
        if (!verbinder.IsResolved || verbinder.ResolvedPoints.Count < 2)
        {
            anmerkungen.Melden(
                "Ein Verbinder liess sich nicht aufloesen und fehlt in der Zeichnung"
                + (verbinder.UnresolvedReason.Length > 0 ? " (" + verbinder.UnresolvedReason + ")." : "."));
            return;
        }

        var punkte = new List<VsdxDrawPoint>();
        // The resolved points are shifted only by the parent offset. Any non-finite point drops
        // the whole connector.
        foreach (var (px, py) in verbinder.ResolvedPoints)
        {
            if (!double.IsFinite(px) || !double.IsFinite(py))
            {
                anmerkungen.Melden("Ein Verbinder mit einem unbrauchbaren Stuetzpunkt wurde uebergangen.");
                return;
            }

            punkte.Add(new VsdxDrawPoint(x + px, y + py));
        }

        // Only a curve with exactly four points is flattened. A curve flagged with any other point
        // count is written as a straight polyline through its points.
        if (verbinder.ResolvedIsCurve && punkte.Count == 4)
        {
            punkte = Kurve(punkte);
        }

        // Stroke falls back to black and width to 1 when not finite. Source and target names and
        // connection point names are passed on so the writer can record what the ends attach to.
        ziel.Add(new VsdxDrawShape(
            VsdxShapeKind.Polyline,
            punkte,
            null,
            Farbe(verbinder.StrokeColor) ?? [0, 0, 0],
            double.IsFinite(verbinder.LineWidth) ? Math.Max(0, verbinder.LineWidth) : 1)
        {
            BeginArrow = VerbinderEnde(verbinder.SourceEnd, verbinder.ArrowAtSource, verbinder.ArrowSize),
            EndArrow = VerbinderEnde(verbinder.TargetEnd, verbinder.ArrowAtTarget, verbinder.ArrowSize),
            Name = string.IsNullOrEmpty(verbinder.FrameName) ? null : verbinder.FrameName,
            BeginConnectedTo = verbinder.SourceName,
            EndConnectedTo = verbinder.TargetName,
            EndConnectionPoint = verbinder.TargetConnectionPointName,
            BeginConnectionPoint = verbinder.SourceConnectionPointName
        });
    }

    /// <summary>
    /// Das Visio-Linienende eines Verbinders: ein eigenes Ende, sonst ein Pfeil der gegebenen
    /// Größe, sonst keins.
    /// </summary>
    private static int VerbinderEnde(LineEnd? ende, bool pfeil, double groesse)
    {
        // An explicit line end always wins, even when the arrow flag is off.
        if (ende is { } wert)
        {
            return VsdxLineEnds.Nummer(wert);
        }

        // No explicit end, the arrow flag off, or a size that is not a finite positive number
        // gives 0, meaning no line end.
        if (!pfeil || !double.IsFinite(groesse) || !(groesse > 0))
        {
            return 0;
        }

        // The fallback arrow is a filled arrow whose second dimension is 0.4 of its size. For
        // example, size 10 gives FilledArrow(10, 4).
        return VsdxLineEnds.Nummer(new LineEnd(LineEndKind.FilledArrow, groesse, groesse * 0.4));
    }

    /// <summary>
    /// Das Visio-Linienmuster einer Form: eigene Strichlängen gegen die Visio-Muster 2 bis 23,
    /// sonst nach der Strichart; 1 ist durchgezogen.
    /// </summary>
    private static int Linienmuster(ShapeFrame form)
    {
        var laengen = form.DashLengths;
        if (laengen is { Count: > 0 })
        {
            // Custom lengths are compared with the dash lengths VsdxToPdf.Strichmuster returns for
            // numbers 2 to 23. The first pattern with the same count and every length within 1e-6
            // wins.
            for (var nummer = 2; nummer <= 23; nummer++)
            {
                var vorlage = VsdxToPdf.Strichmuster(nummer);
                if (vorlage != null && vorlage.Count == laengen.Count
                    && vorlage.Zip(laengen).All(p => Math.Abs(p.First - p.Second) < 1e-6))
                {
                    return nummer;
                }
            }

            // Custom lengths that match no pattern give solid. The Dash style is then ignored,
            // even if it is Dashed or Dotted.
            return 1;
        }

        // Without custom lengths, Dashed maps to 9 and Dotted to 10. Solid and every other style
        // map to 1.
        return form.Dash switch
        {
            TableLineDash.Dashed => 9,
            TableLineDash.Dotted => 10,
            _ => 1
        };
    }

    /// <summary>
    /// Eine kubische Bézierkurve aus vier Steuerpunkten, in 16 Schritten abgeflacht.
    /// </summary>
    private static List<VsdxDrawPoint> Kurve(List<VsdxDrawPoint> steuerpunkte)
    {
        // The curve starts at the first control point. Steps 1 to 16 follow, so 17 points are
        // produced, and t = 1 lands exactly on the fourth control point.
        var punkte = new List<VsdxDrawPoint>(17) { steuerpunkte[0] };
        for (var schritt = 1; schritt <= 16; schritt++)
        {
            var t = schritt / 16d;
            var u = 1 - t;
            // This is the standard cubic Bernstein form. At t = 0.5 every weight pair is 0.125,
            // 0.375, 0.375, 0.125, so the midpoint is a weighted mean of the four points.
            var px = u * u * u * steuerpunkte[0].X + 3 * u * u * t * steuerpunkte[1].X
                     + 3 * u * t * t * steuerpunkte[2].X + t * t * t * steuerpunkte[3].X;
            var py = u * u * u * steuerpunkte[0].Y + 3 * u * u * t * steuerpunkte[1].Y
                     + 3 * u * t * t * steuerpunkte[2].Y + t * t * t * steuerpunkte[3].Y;
            punkte.Add(new VsdxDrawPoint(px, py));
        }

        return punkte;
    }

    /// <summary>
    /// Farbwerte als RGB zwischen 0 und 1 — Grau, RGB oder CMYK; <c>null</c> ohne Werte.
    /// </summary>
    private static double[]? Farbe(IReadOnlyList<double>? werte)
    {
        // Each channel is clamped to the range 0 to 1, and NaN or infinity becomes 0.
        static double Kanal(double wert) => double.IsFinite(wert) ? Math.Clamp(wert, 0, 1) : 0;

        if (werte is not { Count: > 0 })
        {
            return null;
        }

        // One value is grey and is copied to all three channels, three values are RGB, and four
        // are CMYK. For example, C 0.2, M 0, Y 1, K 0.5 gives R 0.8 × 0.5 = 0.4, G 0.5, B 0. Any
        // other count gives three zeros, which is black.
        return werte.Count switch
        {
            1 => new[] { Kanal(werte[0]), Kanal(werte[0]), Kanal(werte[0]) },
            3 => new[] { Kanal(werte[0]), Kanal(werte[1]), Kanal(werte[2]) },
            4 => new[]
            {
                Kanal((1 - werte[0]) * (1 - werte[3])),
                Kanal((1 - werte[1]) * (1 - werte[3])),
                Kanal((1 - werte[2]) * (1 - werte[3]))
            },
            _ => new double[3]
        };
    }

    /// <summary>
    /// Eine platzierte Pixeldatei: eingepasst und beschnitten wie auf der Seite. PNG und JPEG
    /// gehen unverändert ins Blatt, ein anderes Format wird nach PNG gewandelt
    /// (<see cref="AlsPng"/>); was sich nicht wandeln lässt, fehlt mit einer Bemerkung.
    /// </summary>
    private static void Bild(
        ImageFrame rahmen,
        double x,
        double y,
        List<VsdxDrawShape> ziel,
        Anmerkungen anmerkungen)
    {
        // The frame needs a finite positive size and the image needs positive pixel dimensions,
        // because the aspect ratio below divides by PixelHeight.
        var breite = rahmen.FrameSize.Width;
        var hoehe = rahmen.FrameSize.Height;
        if (!double.IsFinite(breite) || !double.IsFinite(hoehe) || breite <= 0 || hoehe <= 0
            || rahmen.PixelWidth <= 0 || rahmen.PixelHeight <= 0)
        {
            anmerkungen.Melden("Ein Bild hat keine brauchbare Groesse und wurde uebergangen.");
            return;
        }

        // Placement applies the fit mode and the anchor, and crop is added only for a positive
        // crop scale. ImageGeometry then returns the drawn rectangle in page coordinates from the
        // image aspect ratio.
        var place = ImagePlacement.Frame(x, y, breite, hoehe)
            .WithFit(rahmen.Fit)
            .WithAnchor(rahmen.Alignment);
        if (rahmen.CropScale > 0)
        {
            place = place.Crop(rahmen.CropScale, rahmen.CropOffsetX, rahmen.CropOffsetY);
        }

        var (drawX, drawY, drawWidth, drawHeight) = ImageGeometry.Compute(
            place,
            (double)rahmen.PixelWidth / rahmen.PixelHeight);
        // A non-finite origin or a drawn size that is not positive, NaN included, drops the image.
        if (!double.IsFinite(drawX) || !double.IsFinite(drawY) || !(drawWidth > 0) || !(drawHeight > 0))
        {
            anmerkungen.Melden("Ein Bild hat keine brauchbare Einpassung und wurde uebergangen.");
            return;
        }

        var daten = rahmen.ImageBytes.ToArray();
        // Only the byte content decides the format. PNG and JPEG bytes are used as they are, and
        // anything else goes through AlsPng.
        var format = VsdxBildformat.Endung(daten);
        VsdxDrawImage? bild = format switch
        {
            ".png" => new VsdxDrawImage(daten, "Bitmap", "PNG", ".png",
                drawX - x, drawY - y, drawWidth, drawHeight),
            ".jpg" => new VsdxDrawImage(daten, "Bitmap", "JPEG", ".jpeg",
                drawX - x, drawY - y, drawWidth, drawHeight),
            _ => AlsPng(daten) is { } png
                ? new VsdxDrawImage(png, "Bitmap", "PNG", ".png", drawX - x, drawY - y, drawWidth, drawHeight)
                : null
        };

        if (bild is null)
        {
            anmerkungen.Melden(
                "Ein Bild in einem Format, das sich nicht nach PNG wandeln laesst, wurde uebergangen.");
            return;
        }

        // The check relies on the PNG and JPEG branches passing daten itself, while the conversion
        // branch passes a new array from AlsPng. A different reference therefore marks a converted
        // image.
        if (!ReferenceEquals(bild.Data, daten))
        {
            anmerkungen.Melden(
                "Ein Bild in einem Format, das Visio nicht oeffnet, wurde als PNG geschrieben.");
        }

        MeldeNichtUebernommenes(rahmen, anmerkungen);
        // The shape covers the whole frame, and the fitted picture sits inside it at the offsets
        // computed above. Rotation is kept on the shape, and a non-finite rotation becomes 0.
        ziel.Add(new VsdxDrawShape(
            VsdxShapeKind.Image,
            [new VsdxDrawPoint(x, y), new VsdxDrawPoint(x + breite, y + hoehe)],
            null,
            null,
            1)
        {
            Image = bild,
            Rotation = double.IsFinite(rahmen.Rotation) ? rahmen.Rotation : 0
        });
    }

    /// <summary>
    /// Eine platzierte PDF-Seite: als Metadatei (EMF, <see cref="MetafileWriter.WriteEmf"/>)
    /// geschrieben und in das Feld eingepasst — mittig, wenn das Seitenverhältnis erhalten
    /// bleibt.
    /// </summary>
    private static void Fremdseite(
        PdfPageFrame rahmen,
        double x,
        double y,
        List<VsdxDrawShape> ziel,
        Anmerkungen anmerkungen)
    {
        var breite = rahmen.FrameSize.Width;
        var hoehe = rahmen.FrameSize.Height;
        // Both the frame size and the source page size must be positive and finite, because the
        // aspect-ratio scale divides by the source size.
        if (!double.IsFinite(breite) || !double.IsFinite(hoehe) || breite <= 0 || hoehe <= 0
            || !(rahmen.SourceWidth > 0) || !(rahmen.SourceHeight > 0))
        {
            anmerkungen.Melden("Eine platzierte PDF-Seite hat keine brauchbare Groesse und wurde uebergangen.");
            return;
        }

        // The selected page of the embedded PDF is converted to a metafile and written as EMF. The
        // notice below is added for every placed page that reaches this point.
        var metafile = PdfToMetafile.Convert(
            rahmen.PdfBytes,
            new PdfToMetafileOptions(rahmen.PageIndex, 16, true));
        var daten = MetafileWriter.WriteEmf(metafile);
        anmerkungen.Melden(
            "Eine platzierte PDF-Seite wurde als Metadatei (EMF) geschrieben - Bilder, " +
            "Verlaeufe, Beschnitt und Transparenz darin gehen dabei verloren.");

        var darstellung = breite;
        var darstellungHoehe = hoehe;
        // With the aspect ratio kept, the smaller scale factor is used. For example, a 200 × 100
        // frame and a 100 × 100 source give scale 1, a drawn size of 100 × 100, and offsets of 50
        // and 0 that centre it.
        if (rahmen.PreserveAspectRatio)
        {
            var massstab = Math.Min(breite / rahmen.SourceWidth, hoehe / rahmen.SourceHeight);
            darstellung = rahmen.SourceWidth * massstab;
            darstellungHoehe = rahmen.SourceHeight * massstab;
        }

        // Opacity and drop shadow are reported only after the page has been converted, so a
        // skipped page adds no such notice.
        MeldeNichtUebernommenes(rahmen, anmerkungen);
        ziel.Add(new VsdxDrawShape(
            VsdxShapeKind.Image,
            [new VsdxDrawPoint(x, y), new VsdxDrawPoint(x + breite, y + hoehe)],
            null,
            null,
            1)
        {
            Image = new VsdxDrawImage(
                daten,
                "EnhMetaFile",
                null,
                ".emf",
                (breite - darstellung) / 2,
                (hoehe - darstellungHoehe) / 2,
                darstellung,
                darstellungHoehe),
            Rotation = double.IsFinite(rahmen.Rotation) ? rahmen.Rotation : 0
        });
    }

    /// <summary>
    /// Meldet die Deckkraft und den Schlagschatten eines Bildrahmens — die Bildform trägt
    /// beides nicht.
    /// </summary>
    private static void MeldeNichtUebernommenes(LayoutObject rahmen, Anmerkungen anmerkungen)
    {
        // Any finite opacity other than 1 is reported. A NaN opacity is silently ignored.
        if (double.IsFinite(rahmen.Opacity) && rahmen.Opacity != 1)
        {
            anmerkungen.Melden("Die Deckkraft eines Bildes wird nicht uebernommen - es erscheint deckend.");
        }

        if (rahmen.DropShadow is not null)
        {
            anmerkungen.Melden("Der Schatten eines Bildes wird nicht uebernommen.");
        }
    }

    /// <summary>
    /// Ein Bildinhalt als PNG mit Alphakanal; <c>null</c>, wo er sich nicht lesen lässt.
    /// </summary>
    private static byte[]? AlsPng(byte[] daten)
    {
        try
        {
            // ToRgba decodes to 4 bytes per pixel. The loop splits them into interleaved RGB and a
            // separate alpha plane; pixel 2, for example, reads bytes 8 to 11.
            RgbaImage bild = ImageConverter.ToRgba(daten);
            ReadOnlySpan<byte> p = bild.Pixels;
            var rgb = new byte[bild.Width * bild.Height * 3];
            var alpha = new byte[bild.Width * bild.Height];
            for (var i = 0; i < alpha.Length; i++)
            {
                rgb[i * 3] = p[i * 4];
                rgb[i * 3 + 1] = p[i * 4 + 1];
                rgb[i * 3 + 2] = p[i * 4 + 2];
                alpha[i] = p[i * 4 + 3];
            }

            // The encoder receives 3 channels plus the alpha array, so transparency survives the
            // conversion.
            return PngEncoder.WriteTrueColor(bild.Width, bild.Height, rgb, 3, alpha);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Die Bezeichnung eines Objekts für die Meldung, dass es fehlt.
    /// </summary>
    private static string Bezeichnung(LayoutObject objekt) => objekt switch
    {
        ImageFrame => "Ein Bild",
        TableFrame => "Eine Tabelle",
        BarcodeFrame => "Ein Barcode",
        SvgFrame => "Eine SVG-Grafik",
        ChartFrame => "Ein Diagramm",
        FormFieldFrame => "Ein Formularfeld",
        _ => $"Ein Objekt der Art {objekt.GetType().Name}"
    };

    /// <summary>
    /// Übernimmt die Visio-Merkmale einer Ebene aus den Seitenangaben
    /// (<see cref="VisioPageInfo.Layers"/>), wenn sie dort unter ihrem Namen steht; sonst
    /// bleibt die Ebene unverändert.
    /// </summary>
    private static VsdxLayer MitMerkmalen(VsdxLayer ebene, LayoutPage seite)
    {
        // Without page Visio info the layer stays as built, with only name, visibility,
        // printability and lock state.
        var vms = seite.VisioInfo;
        if (vms is null)
        {
            return ebene;
        }

        // The first entry whose name matches exactly, with case significant, supplies colour,
        // transparency, active, snap and glue. Later entries with the same name are ignored.
        foreach (var merkmal in vms.Layers)
        {
            if (string.Equals(merkmal.Name, ebene.Name, StringComparison.Ordinal))
            {
                return ebene with
                {
                    Color = merkmal.Color,
                    ColorTransparency = merkmal.ColorTransparency,
                    Active = merkmal.Active,
                    Snap = merkmal.Snap,
                    Glue = merkmal.Glue
                };
            }
        }

        return ebene;
    }

    /// <summary>
    /// Die Textkommentare einer Seite (<see cref="LayoutAnnotationKind.Text"/>) mit Inhalt;
    /// <c>null</c>, wenn es keine gibt.
    /// </summary>
    private static IReadOnlyList<VsdxDrawComment>? Kommentare(LayoutPage seite)
    {
        // The list is created only when the first matching note appears, so a page without notes
        // gives null rather than an empty list.
        List<VsdxDrawComment>? liste = null;
        foreach (var anmerkung in seite.Annotations)
        {
            // Only notes with non-empty contents become comments, placed at the note's X0 and Y0
            // with its author.
            if (anmerkung.Kind != LayoutAnnotationKind.Note || string.IsNullOrEmpty(anmerkung.Contents))
            {
                continue;
            }

            (liste ??= []).Add(new VsdxDrawComment(anmerkung.Contents, anmerkung.X0, anmerkung.Y0)
            {
                Author = anmerkung.Author
            });
        }

        return liste;
    }

    /// <summary>
    /// Äußerer Schein, Weichzeichnen und Schrägung einer Form als DrawingML-Effekte an ihren
    /// gefüllten Formen. Innenschatten, Innen-Schein und Satin werden nur gemeldet.
    /// </summary>
    private static void UebertrageEffekte(ShapeFrame form, List<VsdxDrawShape> ziel, int ab, Anmerkungen anmerkungen)
    {
        DrawingMlGlow? glanz = null;
        var glasiert = form.Glow;
        // Only an outer glow with a positive radius whose colour converts becomes a DrawingML
        // glow, with the colour written as an RRGGBB string by HexFarbe; for example, RGB 1, 0.5,
        // 0 becomes FF8000. An inner glow is only reported below.
        if (glasiert is { Inner: false, Radius: > 0 })
        {
            var farbe = Farbe(glasiert.Color);
            if (farbe is not null)
            {
                glanz = new DrawingMlGlow(glasiert.Radius, HexFarbe(farbe), glasiert.Opacity);
            }
        }

        // A missing feather counts as radius 0, which means no blur.
        var weichzeichnen = form.Feather?.Radius ?? 0;
        DrawingMlShape3D? schaetzung = null;
        var wulst = form.Bevel;
        // A bevel is mapped only when its Blur value is positive. That value becomes the first
        // bevel argument, and Depth the second.
        if (wulst is { Blur: > 0 })
        {
            schaetzung = new DrawingMlShape3D("orthographicFront", new DrawingMlBevel(wulst.Blur, wulst.Depth, "circle"), null!, 0, null, 0, null);
        }

        if (form.InnerShadow is not null
            || form.Glow is { Inner: true }
            || form.Satin is not null)
        {
            anmerkungen.Melden(
                "Ein Innenschatten, Innen-Schein oder Satin hat keine Visio-Zelle und wird nicht uebernommen.");
        }

        // Without glow, feather or bevel nothing is attached, and the shapes keep Effects unset.
        if (glanz is null && weichzeichnen <= 0 && schaetzung is null)
        {
            return;
        }

        var effekte = new DrawingMlEffects(null, null, glanz, weichzeichnen, null, schaetzung);
        // Effects go only to the filled shapes this frame created, so an unfilled line or open
        // polyline never receives them.
        for (var i = ab; i < ziel.Count; i++)
        {
            if (ziel[i].Fill is not null)
            {
                ziel[i] = ziel[i] with { Effects = effekte };
            }
        }
    }

    /// <summary>Die RGB-Farbwerte als DrawingML-RRGGBB-Zeichenkette.</summary>
    private static string HexFarbe(double[] rgb) => string.Concat(rgb.Take(3).Select(
        v => ((int)Math.Round(Math.Clamp(double.IsFinite(v) ? v : 0, 0, 1) * 255)).ToString(
            "X2",
            CultureInfo.InvariantCulture)));

    /// <summary>
    /// Die Visio-Füllmuster für Schraffuren: Nummer, Strichwinkel und Abstand.
    /// </summary>
    private static readonly (int Nummer, double[] Winkel, double Zollweite)[] Schraffuren =
    [
        (2, [45], 7.2d),
        (3, [0, 90], 7.2d),
        (4, [45, 135], 7.2d),
        (5, [135], 7.2d),
        (6, [0], 7.2d),
        (7, [90], 7.2d),
        (8, [0, 45, 90], 3.6d),
        (13, [0], 3.6d),
        (14, [90], 3.6d),
        (15, [135], 3.6d),
        (16, [45], 3.6d),
        (23, [0, 90], 3.6d)
    ];

    /// <summary>
    /// Die Strichfarbe der Schraffur einer Form (<see cref="ShapeFrame.FillHatch"/>);
    /// <c>null</c> ohne Schraffur.
    /// </summary>
    private static double[]? SchraffurFarbe(ShapeFrame form)
        => form.FillHatch is { } schraffur ? Farbe(schraffur.LineColor) : null;

    /// <summary>
    /// Füllstil (<see cref="Fuellstil"/>), Konturdeckkraft und Schlagschatten einer Form;
    /// Füllstil und Schatten nur an gefüllten Formen. Kachelmuster und Bildfüllung werden
    /// gemeldet.
    /// </summary>
    private static void UebertrageStil(ShapeFrame form, List<VsdxDrawShape> ziel, int ab, Anmerkungen anmerkungen)
    {
        // The fill style is computed first because it can add notices for hatches and gradients,
        // even when it is later not applied.
        var flaechenstil = Fuellstil(form, anmerkungen);

        // Opacity is turned into transparency. For example, a stroke opacity of 0.25 gives a
        // LineTransparency of 0.75, and no or a non-finite opacity gives 0.
        var konturDeckkraft = form.StrokeOpacity is double okd && double.IsFinite(okd)
            ? 1 - Math.Clamp(okd, 0, 1)
            : 0;

        // A shadow is built only if the shadow colour converts. Its transparency is 1 minus the
        // shadow opacity, and its offsets and blur are copied as they are.
        VsdxDrawShadow? schlagschatten = form.DropShadow is { } sichtbar && Farbe(sichtbar.Color) is { } paket
            ? new VsdxDrawShadow(paket, sichtbar.OffsetX, sichtbar.OffsetY) { Transparency = 1 - sichtbar.Opacity, Blur = sichtbar.Blur }
            : null;

        if (form.FillPattern is not null || form.FillImage is not null)
        {
            anmerkungen.Melden(
                "Ein Kachelmuster oder eine Bildfuellung wird nicht uebernommen — die Flaeche erscheint in ihrer Grundfarbe.");
        }

        // With no fill style, an opaque stroke and no shadow, the shapes are left untouched.
        if (flaechenstil is null && konturDeckkraft <= 0 && schlagschatten is null)
        {
            return;
        }

        // LineTransparency goes to every shape from this frame. The fill style and the shadow go
        // only to filled shapes, so an open polyline keeps neither.
        for (var i = ab; i < ziel.Count; i++)
        {
            ziel[i] = ziel[i] with
            {
                FillStyle = ziel[i].Fill is null ? null : flaechenstil,
                LineTransparency = konturDeckkraft,
                Shadow = ziel[i].Fill is null ? null : schlagschatten
            };
        }
    }

    /// <summary>
    /// Die Visio-Flächenform einer Form: eine Schraffur (<see cref="ShapeFrame.FillHatch"/>)
    /// hat Vorrang, ein Verlauf (<see cref="ShapeFrame.FillGradient"/>) kommt danach; eine
    /// Vollfläche (<see cref="ShapeFrame.FillColor"/>) braucht nur bei einer Deckkraft unter 1
    /// einen eigenen Stil.
    /// </summary>
    private static VsdxFill? Fuellstil(ShapeFrame form, Anmerkungen anmerkungen)
    {
        // Fill opacity is clamped to the range 0 to 1. A missing or non-finite value counts as
        // fully opaque.
        var deckkraft = form.FillOpacity is double okf && double.IsFinite(okf) ? Math.Clamp(okf, 0, 1) : 1;

        // A hatch takes precedence over a gradient and a plain fill. The stroke falls back to
        // black and the background to white.
        if (form.FillHatch is { } schraffur)
        {
            var strich = Farbe(schraffur.LineColor) ?? [0, 0, 0];
            var grund = Farbe(schraffur.Background) ?? [1, 1, 1];
            // The hatch matches a table entry when its angle set is equal modulo 180° and its
            // spacing is within 0.05. No match returns the default tuple, whose Nummer is 0.
            var muster = Schraffuren.FirstOrDefault(
                m => Gleich(m.Winkel, schraffur.Angles) && Math.Abs(m.Zollweite - schraffur.Spacing) < 0.05);
            if (muster.Nummer == 0)
            {
                anmerkungen.Melden(
                    "Eine Schraffur, die keinem Visio-Fuellmuster entspricht, wird nicht uebernommen — " +
                    "die Flaeche erscheint in ihrer Hintergrundfarbe.");
                // An unmatched hatch becomes a solid pattern 1 in the background colour. For
                // example, a background opacity of 0.5 with fill opacity 1 gives a transparency of
                // 0.5.
                return new VsdxFill(1, grund, grund) { ForegroundTransparency = 1 - schraffur.BackgroundOpacity * deckkraft };
            }

            // Transparencies combine the hatch and fill opacities. For example, a line opacity of
            // 0.8 at fill opacity 0.5 gives 1 - 0.4 = 0.6, and a missing background is fully
            // transparent.
            return new VsdxFill(muster.Nummer, strich, grund)
            {
                ForegroundTransparency = 1 - schraffur.LineOpacity * deckkraft,
                BackgroundTransparency = schraffur.Background is null ? 1 : 1 - schraffur.BackgroundOpacity * deckkraft
            };
        }

        if (form.FillGradient is { } verlauf)
        {
            return Verlaufsstil(form, verlauf, deckkraft, anmerkungen);
        }

        // A plain colour needs its own style only when partly transparent. For example, opacity
        // 0.7 gives ForegroundTransparency 0.3, and full opacity returns null so the fill stays
        // plain.
        return deckkraft < 1 && Farbe(form.FillColor) is { } flaeche
            ? new VsdxFill(1, flaeche, [1, 1, 1]) { ForegroundTransparency = 1 - deckkraft }
            : null;
    }

    /// <summary>
    /// Die Visio-Umsetzung eines Verlaufs: Pfadverläufe als Rechteck-, Umriss-, Kreis- oder
    /// Formverlauf, lineare Verläufe mit ihrem Winkel, Kreisverläufe mit zwei Stopps an einer
    /// der bekannten Mitten (<see cref="Kreisverlaeufe"/>). Was keiner Visio-Verlaufsart
    /// entspricht, erscheint in der Farbe des ersten Stopps und wird gemeldet.
    /// </summary>
    private static VsdxFill? Verlaufsstil(
        ShapeFrame form,
        FrameGradient verlauf,
        double deckkraft,
        Anmerkungen anmerkungen)
    {
        // Each stop keeps its clamped position. Its transparency combines the fill opacity and the
        // gradient's own opacity at that position. Stops whose colour does not convert are
        // dropped.
        var stops = verlauf.Stops
            .Select(s =>
            {
                var paket = Farbe(s.Components);
                return paket is null
                    ? null
                    : new VsdxGradientStop(
                        Math.Clamp(s.Position, 0, 1),
                        paket,
                        1 - deckkraft * verlauf.DeckkraftBei(s.Position));
            })
            .OfType<VsdxGradientStop>()
            .ToList();
        var breite = form.FrameSize.Width;
        var hoehe = form.FrameSize.Height;
        // Fewer than two usable stops or a non-positive frame size returns null without a notice.
        // The shape then keeps only the fill colour chosen in Form, normally the first stop's
        // colour.
        if (stops.Count < 2 || !(breite > 0) || !(hoehe > 0))
        {
            return null;
        }

        // strich is the transparency for the whole fill, used by the styles that do not set
        // per-stop transparencies.
        var strich = 1 - deckkraft;
        // Vorder- und Hintergrundfarbe: erster und letzter Stopp.
        var anfang = stops[0].Color;
        // The first and last stop colours become the foreground and background of the fill.
        var ende = stops[^1].Color;
        var platzierung = verlauf.Placement;
        // A rotation counts only when it is not a multiple of 360° (within 1e-6), and a mirror
        // always counts. The value matters only for path gradients here.
        var gedrehtOderGespiegelt = platzierung is not null
            && (Math.Abs(platzierung.RotationDegrees % 360) > 1e-6 || platzierung.Mirrored);
        if (verlauf.IsPath)
        {
            if (gedrehtOderGespiegelt)
            {
                anmerkungen.Melden(
                    "Ein mit der Form gedrehter Pfadverlauf wird in Visio ungedreht geschrieben - die Form " +
                    "selbst liegt in Seitenlage vor, eine gedrehte Ring-Lage laesst sich dort nicht " +
                    "ausdruecken.");
            }

            // A plain path gradient with exactly two stops and its end within 0.01 of the centre
            // maps to fill pattern 35, with per-stop transparencies.
            if (!verlauf.IsCirclePath && !verlauf.IsOutlinePath && !verlauf.PathLinearLight
                && stops.Count == 2
                && Math.Abs(verlauf.EndX - 0.5) < 0.01 && Math.Abs(verlauf.EndY - 0.5) < 0.01)
            {
                // Zwei Stopps mit mittigem Ende: als Rechteckverlauf.
                return new VsdxFill(35, anfang, ende)
                {
                    ForegroundTransparency = stops[0].Transparency,
                    BackgroundTransparency = stops[1].Transparency,
                    Gradient = new VsdxGradient(VsdxGradientKind.Rectangle, stops)
                };
            }

            var art = verlauf.IsOutlinePath
                ? VsdxGradientKind.Shape
                : verlauf.IsCirclePath
                    ? VsdxGradientKind.Radial
                    : VsdxGradientKind.Shape;
            // The gradient is written only if VsdxVerlaufsArten.Richtung accepts the kind and end
            // point. Otherwise the path gradient falls through to the fallback at the end.
            if (VsdxVerlaufsArten.Richtung(art, verlauf.EndX, verlauf.EndY) is not null)
            {
                return new VsdxFill(1, anfang, ende)
                {
                    ForegroundTransparency = strich,
                    Gradient = new VsdxGradient(art, stops)
                    {
                        CenterX = art == VsdxGradientKind.Shape ? 0.5 : verlauf.EndX,
                        CenterY = art == VsdxGradientKind.Shape ? 0.5 : verlauf.EndY,
                        OfficeRings = true
                    }
                };
            }
        }
        else if (!verlauf.IsRadial)
        {
            // Die Richtung aus den Anteilen der Rahmenbreite und -höhe, nach der Platzierung
            // gespiegelt, gestreckt und gedreht.
            var dx = (verlauf.EndX - verlauf.StartX) * breite;
            var dy = (verlauf.EndY - verlauf.StartY) * hoehe;
            // With a placement, the direction is scaled by its width and height, the x part is
            // negated when mirrored, and the result is rotated by its angle in degrees.
            if (platzierung is not null)
            {
                dx = (verlauf.EndX - verlauf.StartX) * breite * platzierung.Width
                     * (platzierung.Mirrored ? -1 : 1);
                dy = (verlauf.EndY - verlauf.StartY) * hoehe * platzierung.Height;
                var angel = platzierung.RotationDegrees * Math.PI / 180;
                (dx, dy) = (
                    dx * Math.Cos(angel) - dy * Math.Sin(angel),
                    dx * Math.Sin(angel) + dy * Math.Cos(angel));
            }

            // A zero-length direction is not turned into a linear gradient and falls through to
            // the fallback.
            if (Math.Abs(dx) + Math.Abs(dy) > 1e-9)
            {
                // Atan2 gives an angle from -180 to 180, which is shifted to the range 0 to 360.
                // For example, dx 0 and dy -100 give -90, stored as 270.
                var winkelGrad = Math.Atan2(dy, dx) * 180 / Math.PI;
                var gradient = new VsdxGradient(VsdxGradientKind.Linear, stops)
                {
                    AngleDegrees = winkelGrad < 0 ? winkelGrad + 360 : winkelGrad
                };
                // Visio spannt den Verlauf über die ganze Projektion der Form in seiner
                // Richtung; weicht die Spannweite davon ab, wird das gemeldet.
                var cos = dx / Math.Sqrt(dx * dx + dy * dy);
                // The projection is the width of the frame measured along the gradient direction.
                // For example, a 200 × 100 frame with a horizontal direction gives 200.
                var sin = dy / Math.Sqrt(dx * dx + dy * dy);
                var projektion = (Math.Abs(cos) * breite) + (Math.Abs(sin) * hoehe);
                // A direction length more than 2% away from the projection adds a notice. For
                // example, a gradient that ends halfway across that frame gives dx 100 against
                // 200.
                if (Math.Abs(Math.Sqrt(dx * dx + dy * dy) - projektion) > projektion * 0.02)
                {
                    anmerkungen.Melden(
                        "Ein Verlauf, der nicht ueber die ganze Form reicht, wird in Visio ueber die ganze " +
                        "Form gespannt — Richtung und Farben bleiben, die Ausdehnung nicht.");
                }

                return new VsdxFill(1, anfang, ende)
                {
                    ForegroundTransparency = strich,
                    Gradient = gradient
                };
            }
        }
        else
        {
            // Ein Kreisverlauf mit bekannter Mitte, zwei Stopps und dem Radius bis in die Ecken.
            var halb = Math.Sqrt((breite * breite) + (hoehe * hoehe)) / 2 / Math.Min(breite, hoehe);
            // The radius is measured in units of the shorter side, so halb is half the diagonal
            // over that side. For example, 200 × 100 gives 223.6 / 2 / 100 ≈ 1.118. The centre
            // must match a table entry within 0.01; the default tuple with Nummer 0 means none
            // matched.
            var art = Kreisverlaeufe.FirstOrDefault(
                k => Math.Abs(k.x - verlauf.StartX) < 0.01 && Math.Abs(k.y - verlauf.StartY) < 0.01);
            // Besides a known centre, the radial fill needs exactly two stops and a radius within
            // 5% of halb. Otherwise it falls through to the fallback.
            if (art.Nummer != 0 && stops.Count == 2
                && Math.Abs(verlauf.Radius - halb) <= halb * 0.05)
            {
                var gradient = new VsdxGradient(VsdxGradientKind.Radial, stops)
                {
                    CenterX = art.x,
                    CenterY = art.y
                };
                return new VsdxFill(art.Nummer, anfang, ende)
                {
                    ForegroundTransparency = stops[0].Transparency,
                    BackgroundTransparency = stops[1].Transparency,
                    Gradient = gradient
                };
            }
        }

        // The fallback is reached by unsupported path gradients, zero-length linear gradients and
        // unmatched radial ones. Each gets the same notice and a solid fill in the first stop's
        // colour with the overall transparency.
        anmerkungen.Melden(
            "Ein Verlauf, der keiner Visio-Verlaufsart entspricht (ein Kreis mit anderer Mitte oder " +
            "anderem Radius, ein Pfadverlauf mit einem anderen Ausgangspunkt), wird nicht uebernommen — " +
            "die Flaeche erscheint in der Farbe seines ersten Stopps.");
        return new VsdxFill(1, anfang, anfang) { ForegroundTransparency = strich };
    }

    // Visio-Füllmuster der Kreisverläufe und ihre Mitte (StartX, StartY) als Anteil der Form.
    private static readonly (int Nummer, double x, double y)[] Kreisverlaeufe =
    [
        (36, 0, 1),
        (37, 1, 1),
        (38, 0, 0),
        (39, 1, 0),
        (40, 0.5, 0.5)
    ];

    /// <summary>
    /// Vergleicht zwei Mengen von Strichwinkeln modulo 180°, unabhängig von ihrer Reihenfolge.
    /// </summary>
    private static bool Gleich(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        // Angles are wrapped into the range 0 to 180 and sorted, so the order does not matter. For
        // example, -45 becomes 135 and 225 becomes 45.
        static IEnumerable<double> Norm(IReadOnlyList<double> w) => w
            .Select(x => ((x % 180) + 180) % 180)
            .Order();

        // Sets of different sizes never match. Otherwise each sorted pair must lie within 0.5°.
        return a.Count == b.Count
               && Norm(a).Zip(Norm(b)).All(p => Math.Abs(p.First - p.Second) < 0.5);
    }

    /// <summary>
    /// Sammelt die Hinweise einer Umwandlung, jeden nur einmal.
    /// </summary>
    private sealed class Anmerkungen
    {
        /// <summary>
        /// The list keeps notices in the order they were first reported.
        /// </summary>
        private readonly List<string> _liste = [];

        public IReadOnlyList<string> Liste => _liste;

        public void Melden(string text)
        {
            // The duplicate check scans the list with exact, case-sensitive comparison, so texts
            // that differ only in an inserted name or reason count as separate notices.
            if (!_liste.Contains(text, StringComparer.Ordinal))
            {
                _liste.Add(text);
            }
        }
    }
}
