/*
 * Converts VSDX diagram data into a PDF. Convert reads the document, adds one page per Visio page
 * sized in PDF points, and hands each visible, printable shape to MaleShape. MaleShape draws the
 * shadow first, then either the image layers, the areas wrapped in DrawingML effects, or the plain
 * areas and outline, and finally the text. Geometry arrives in Visio inches and is scaled by 72
 * only when the path is built. The helpers round corners, shorten lines for end markers, sample
 * Béziers into polygons for effects and gradients, and map Visio dash, hatch and gradient codes.
 * Drawing steps that change colour, opacity, clip or mask are bracketed by Save/Restore on the
 * shared canvas, and all findings go into the shared read report.
 */
using System.Globalization;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Grafik;
using Wellavik.PDFTools.Metafile;
using AlnoTo.Layout.Office.DrawingMl;
using AlnoTo.Pdf.Colors;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// VSDX nach PDF. Jede Seite bekommt ihre eigene Groesse in PDF-Punkt
/// (1 Zoll = 72 Punkt); die Geometrie wird von Visio-Zoll in Punkt
/// umgerechnet.
/// </summary>
public static class VsdxToPdf
{
    /// <summary>
    /// Gekuerzter Linienpfad mit Spitze und Flanke je markiertem Ende.
    /// </summary>
    private sealed record EndenPlan(
        IReadOnlyList<VsdxPathSegment> Gekuerzt,
        (LineEnd Art, (double X, double Y) Spitze, (double X, double Y) Flanke)? Anfang,
        (LineEnd Art, (double X, double Y) Spitze, (double X, double Y) Flanke)? Schluss);

    /// <summary>
    /// Factor from inches to points applied to every coordinate, width and offset from the reader;
    /// for example 2.5 inches becomes 180 points.
    /// </summary>
    private const double ZollInPunkt = 72.0;
    /// <summary>
    /// Schutz vor Zeichenblaettern: eine Seite ist hoechstens 200 Zoll gross.
    /// </summary>
    private const double GroessteSeiteZoll = 200.0;
    /// <summary>
    /// Abtaststufen je Bezierabschnitt.
    /// </summary>
    private const int KurvenSchritte = 16;
    /// <summary>
    /// Paints an image shape in three layers: the fill alone, the image, then outline and text.
    /// Both inner MaleShape calls clear Image, so they take the non-image path and never come back
    /// here. The first call also clears Shadow, because the outer MaleShape has already drawn it.
    /// The second call keeps Shadow but clears Fill, and MaleSchatten does nothing without a fill,
    /// so the shadow is not drawn a second time.
    /// </summary>
    private static void MaleBildShape(PageCanvas leinwand, VsdxShape shape,
        VsdxReadReport bericht, VsdxTextFonts? schriften)
    {
        // Zuerst die Flaeche ohne Linie und Text: ein transparentes Bild
        // verdeckt nichts, und die Fuellung des Fremdobjekts gehoert unter
        // das Bild.
        MaleShape(leinwand, shape with { Image = null, Stroke = null, TextBody = null, Shadow = null }, bericht, schriften);
        // Image is non-null here because the only caller, MaleShape, enters this path only after
        // checking it.
        MaleBild(leinwand, shape.Image!, bericht);
        // Die Umrandung zuletzt: die Linie des OLE-Objekts gehoert ueber
        // das Bild, seine Fuellung bleibt unter ihm.
        MaleShape(leinwand, shape with { Image = null, Fill = null }, bericht, schriften);
    }

    /// <summary>
    /// Zeichnet das Bild einer Form durch deren Lagematrix.
    /// </summary>
    private static void MaleBild(PageCanvas leinwand, VsdxImage bild, VsdxReadReport bericht)
    {
        // The transform maps the shape frame to the page in inches; the values below fold in the
        // image size and offset so that a unit image square lands on the picture area.
        var m = bild.Transform;
        // Die Raumeinheiten der Matrix sind Zoll je Einheit Bildbreite/-hoehe.
        double sx = ZollInPunkt * m.A * bild.Width;
        // Worked example: an identity matrix, Width 2, Height 1 and offset (0.5, 0.25) give sx =
        // 144, sy = 72, e = 36 and f = 18, that is, a 144 by 72 point image placed 36 and 18
        // points into the frame.
        double ky = ZollInPunkt * m.B * bild.Width;
        double kx = ZollInPunkt * m.C * bild.Height;
        double sy = ZollInPunkt * m.D * bild.Height;
        double e = ZollInPunkt * (m.A * bild.OffsetX + m.C * bild.OffsetY + m.E);
        double f = ZollInPunkt * (m.B * bild.OffsetX + m.D * bild.OffsetY + m.F);
        // A non-finite entry or a near-zero determinant (sx·sy − ky·kx) would squash the image
        // into a line or a point, so the image is reported and skipped instead.
        if (!new[] { sx, ky, kx, sy, e, f }.All(double.IsFinite) || Math.Abs(sx * sy - ky * kx) < 1e-12)
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VSDX_BILD_LAGE",
                "Ein Fremdobjekt nennt keine brauchbare Bildlage; das Bild wird nicht gezeichnet.");
            return;
        }
        // Der Bildbereich ist der Form-Zeichenbereich — auf ihn geklammert.
        leinwand.Save();
        try
        {
            // The shape's own rectangle (ShapeWidth by ShapeHeight inches), passed through the
            // same matrix but without the image offset, so any part of the image reaching past the
            // shape is clipped away.
            var ecken = new[]
            {
                m.Apply(0, 0), m.Apply(bild.ShapeWidth, 0),
                m.Apply(bild.ShapeWidth, bild.ShapeHeight), m.Apply(0, bild.ShapeHeight),
            };
            leinwand.MoveTo(Punkt(ecken[0].X), Punkt(ecken[0].Y));
            for (var i = 1; i < ecken.Length; i++)
            {
                leinwand.LineTo(Punkt(ecken[i].X), Punkt(ecken[i].Y));
            }
            leinwand.ClosePath();
            leinwand.ClipPath();
            // A raster image is placed with the combined matrix directly. Any other kind is first
            // turned into a one-page PDF by MetafileToPdf and then drawn as a page.
            if (bild.Kind == VsdxImageKind.Raster)
            {
                leinwand.DrawImageDeviceMatrix(bild.Data, sx, ky, kx, sy, e, f);
            }
            else
            {
                // Wiedergabevorlage: die EMF-Seite auf den Einheitsbereich,
                // den die Matrix umrechnet.
                var einzelseite = MetafileToPdf.Convert(bild.Data);
                // Concatenating the matrix onto the current transform lets the page drawn into the
                // unit square at the origin come out stretched over the image area.
                leinwand.ConcatMatrix(sx, ky, kx, sy, e, f);
                leinwand.DrawPdfPage(einzelseite, 0, 0, 0, 1, 1, PdfPageBox.Media);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or NotSupportedException)
        {
            // Only these three exception types become a warning with a missing image; any other
            // exception propagates out of Convert.
            bericht.Add(VsdxFindingSeverity.Warning, "VSDX_BILD_UNLESBAR",
                "Ein eingebettetes Bild liess sich nicht ins PDF uebernehmen; es fehlt dort.");
        }
        finally
        {
            leinwand.Restore();
        }
    }

    /// <summary>
    /// VSDX-Daten nach PDF, ohne Optionen. Ein seitenloses Diagramm ergibt
    /// eine leere A4-Seite.
    /// </summary>
    public static VsdxToPdfResult Convert(ReadOnlyMemory<byte> vsdx)
        => Convert(vsdx, null);

    /// <summary>
    /// VSDX nach PDF. Die Optionen bestimmen die Schriften der Beschriftung.
    /// </summary>
    public static VsdxToPdfResult Convert(ReadOnlyMemory<byte> vsdx, VsdxConversionOptions? options)
    {
        // Reading problems are already gathered in the report; the drawing steps below append
        // their own findings to the same report, and it is returned with the PDF.
        VsdxReadResult gelesen = VsdxReader.Read(vsdx);
        VsdxReadReport bericht = gelesen.Report;
        var baukasten = new PdfDocumentBuilder();
        // Fonts may be null. In that case no font library is attached to the builder, and text
        // drawing receives null.
        VsdxTextFonts? schriften = VsdxTextFonts.Build(gelesen.Document, options, bericht);
        if (schriften is not null)
        {
            baukasten.UseFonts(schriften.Library);
        }
        // A document without pages still yields a one-page PDF: a blank A4 page.
        if (gelesen.Document.Pages.Count == 0)
        {
            baukasten.AddPage(PageSize.A4, 0);
            return new VsdxToPdfResult(baukasten.Build(), bericht);
        }
        foreach (VsdxPage seite in gelesen.Document.Pages)
        {
            // Seitengroesse auf 0,1 bis 200 Zoll begrenzt.
            double breitePunkt = Math.Clamp(seite.Width, 0.1, GroessteSeiteZoll) * ZollInPunkt;
            // Example: a page of 0.05 by 300 inches is clamped to 0.1 by 200 and becomes 7.2 by
            // 14400 points.
            double hoehePunkt = Math.Clamp(seite.Height, 0.1, GroessteSeiteZoll) * ZollInPunkt;
            PageCanvas leinwand = baukasten.AddPage(new PageSize(breitePunkt, hoehePunkt), 0);
            // Shapes are drawn in list order, so later shapes paint over earlier ones on the same
            // page.
            foreach (VsdxShape form in seite.Shapes)
            {
                // Hidden or non-printable shapes are skipped whole, including their shadow and
                // text.
                if (ImPdfSichtbar(form, bericht))
                {
                    MaleShape(leinwand, form, bericht, schriften);
                }
            }
        }
        return new VsdxToPdfResult(baukasten.Build(), bericht);
    }

    /// <summary>
    /// Jeder Umrisspfad einer gefuellten Form, aus dem ihre Effekte gebildet
    /// werden, in PDF-Punkt; Kurven auf Strecken abgetastet. Geometrien ohne
    /// Fuellung und unendliche Linien fehlen, eine Form ohne Fuellung liefert
    /// nichts.
    /// </summary>
    internal static List<IReadOnlyList<(double X, double Y)>> EffektUmriss(VsdxShape shape)
    {
        // Callers receive an empty list both for unfilled shapes and for shapes whose paths yield
        // no usable polygon; MaleMitEffekten treats either as "no effects".
        var ergebnis = new List<IReadOnlyList<(double X, double Y)>>();
        if (shape.Fill is null)
        {
            return ergebnis;
        }
        // NoFill geometries and infinite lines enclose no area, so they cannot shape a shadow or
        // glow. Rounding is applied exactly as when drawing, so the effect outline matches the
        // painted fill.
        foreach (VsdxGeometry geometrie in shape.Geometries.Where(g => !g.NoFill && !g.IsInfiniteLine))
        {
            IReadOnlyList<VsdxPathSegment> pfad = shape.Rounding > 0
                ? RundeEcken(geometrie.Segments, shape.Rounding)
                : geometrie.Segments;
            // The polygon stays null until the first MoveTo, so LineTo and CurveTo segments before
            // any MoveTo are dropped.
            List<(double X, double Y)>? zug = null;
            foreach (VsdxPathSegment ab in pfad)
            {
                switch (ab.Kind)
                {
                    case VsdxSegmentKind.MoveTo:
                        if (ab.Points.Count >= 1)
                        {
                            // A new MoveTo finishes the previous subpath before it starts a fresh
                            // one.
                            SchreibeUmriss(zug, ergebnis);
                            zug = [(ab.Points[0].X * ZollInPunkt, ab.Points[0].Y * ZollInPunkt)];
                        }
                        break;
                    case VsdxSegmentKind.LineTo:
                        if (ab.Points.Count >= 1 && zug is not null)
                        {
                            zug.Add((ab.Points[0].X * ZollInPunkt, ab.Points[0].Y * ZollInPunkt));
                        }
                        break;
                    case VsdxSegmentKind.CurveTo:
                        // The curve starts at the polygon's last point, so the start is not added
                        // again. Sixteen samples follow, from t = 1/16 to t = 1. At t = 0.5 the
                        // sample is (a + 3·k1 + 3·k2 + e) / 8.
                        if (ab.Points.Count >= 3 && zug is not null)
                        {
                            (double x, double y) a = zug[^1];
                            (double x, double y) k1 = (ab.Points[0].X * ZollInPunkt, ab.Points[0].Y * ZollInPunkt);
                            (double x, double y) k2 = (ab.Points[1].X * ZollInPunkt, ab.Points[1].Y * ZollInPunkt);
                            (double x, double y) e = (ab.Points[2].X * ZollInPunkt, ab.Points[2].Y * ZollInPunkt);
                            for (var s = 1; s <= KurvenSchritte; s++)
                            {
                                double t = s / (double)KurvenSchritte;
                                double u = 1 - t;
                                zug.Add((u*u*u*a.x + 3*u*u*t*k1.x + 3*u*t*t*k2.x + t*t*t*e.x,
                                         u*u*u*a.y + 3*u*u*t*k1.y + 3*u*t*t*k2.y + t*t*t*e.y));
                            }
                        }
                        break;
                    case VsdxSegmentKind.Close:
                        // Close only ends the polygon; no closing point is added, because
                        // consumers treat each polygon as a ring.
                        SchreibeUmriss(zug, ergebnis);
                        zug = null;
                        break;
                }
            }
            // Flushes a last subpath that ended without Close.
            SchreibeUmriss(zug, ergebnis);
        }
        return ergebnis;
    }

    /// <summary>
    /// Zeichenrahmen einer Umrissmenge: Ecke links oben, Breite und Hoehe.
    /// </summary>
    private static (double X, double Y, double W, double H) Rahmen(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> umriss)
    {
        // Min and Max throw on an empty sequence. The only caller returns earlier for an empty
        // set, and each outline holds at least three points. The result's corner is the smallest X
        // and Y.
        List<(double X, double Y)> alle = umriss.SelectMany(k => k).ToList();
        double x0 = alle.Min(p => p.X);
        double y0 = alle.Min(p => p.Y);
        return (x0, y0, alle.Max(p => p.X) - x0, alle.Max(p => p.Y) - y0);
    }

    /// <summary>
    /// Farbe als sechsstelliger RGB-Hexwert.
    /// </summary>
    private static string Hex(double[] rgb)
        => string.Concat(rgb.Take(3).Select(v =>
            ((int)Math.Round(Math.Clamp(double.IsFinite(v) ? v : 0, 0, 1) * 255))
                .ToString("X2", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Visibility is checked before printability, so a shape that is both hidden and non-printable
    /// reports only the invisible finding.
    /// </summary>
    private static bool ImPdfSichtbar(VsdxShape shape, VsdxReadReport bericht)
    {
        if (!shape.Visible)
        {
            bericht.Add(VsdxFindingSeverity.Info, "VSDX_EBENE_UNSICHTBAR",
                "Shapes auf unsichtbaren Ebenen wurden nicht gezeichnet.");
            return false;
        }
        if (!shape.Printable)
        {
            // Nicht druckbar: im PDF ausgelassen.
            bericht.Add(VsdxFindingSeverity.Info, "VSDX_EBENE_NICHT_DRUCKBAR",
                "Shapes auf nicht druckbaren Ebenen wurden nicht ins PDF uebernommen.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Zeichnet eine Form: Schatten, dann Bild oder Flaechen (mit Effekten),
    /// zuletzt die Beschriftung.
    /// </summary>
    private static void MaleShape(PageCanvas leinwand, VsdxShape shape,
        VsdxReadReport bericht, VsdxTextFonts? schriften)
    {
        // The shadow comes first so that everything else of the shape covers it.
        VsdxShadow? schatten = shape.Shadow;
        if (schatten is not null)
        {
            MaleSchatten(leinwand, shape, schatten, bericht);
        }
        // Image shapes are finished by MaleBildShape, text included. The return keeps the effect
        // and plain paths below from drawing the shape again.
        if (shape.Image is not null)
        {
            MaleBildShape(leinwand, shape, bericht, schriften);
            return;
        }
        // MaleMitEffekten returns false when there is no usable outline or no effect. Drawing then
        // falls through to the plain path below. The lambda lets it paint the areas under a soft
        // mask and again mirrored.
        if (shape.Effects is { } effekte
            && MaleMitEffekten(leinwand, shape, effekte,
                l => MaleFlaechen(l, shape, bericht)))
        {
            // After effects, the text is drawn once, unmasked and unmirrored, on top of
            // everything.
            if (shape.TextBody is { } text)
            {
                VsdxTextLayout.Zeichne(leinwand, text, bericht, schriften);
            }
            return;
        }
        MaleFlaechen(leinwand, shape, bericht);
        if (shape.TextBody is { } satz)
        {
            VsdxTextLayout.Zeichne(leinwand, satz, bericht, schriften);
        }
    }

    private static void MaleFlaechen(PageCanvas leinwand, VsdxShape shape, VsdxReadReport bericht)
    {
        // BrauchtStil decides once for the whole shape whether opacity, a gradient or a hatch
        // route is needed, or the plain fill-and-stroke route.
        bool stilReich = BrauchtStil(shape);
        // Im Verbund werden die Unterpfade wie Loecher gefuellt — die Lueckung
        // ergibt sich dann von allein (gerade/ungerade).
        var verbund = VsdxGeometrien.Verbund(shape);
        // Verbund returns either one combined geometry or null. With a combined geometry, a single
        // even-odd pass turns the inner subpaths into holes.
        if (verbund is not null)
        {
            if (stilReich) MaleMitStil(leinwand, shape, verbund, geradeUngerade: true, bericht);
            else MaleGeometrie(leinwand, shape, verbund, geradeUngerade: true);
            return;
        }
        // Without a combined geometry, each geometry is drawn separately with the nonzero rule, so
        // overlapping geometries paint over one another.
        foreach (VsdxGeometry geometrie in shape.Geometries)
        {
            // Ohne Verlauf, Schraffur oder Deckkraft der einfache Weg (MaleGeometrie).
            if (stilReich) MaleMitStil(leinwand, shape, geometrie, geradeUngerade: false, bericht);
            else MaleGeometrie(leinwand, shape, geometrie, geradeUngerade: false);
        }
    }
    private static void MaleGeometrie(PageCanvas leinwand, VsdxShape shape,
        VsdxGeometry geometrie, bool geradeUngerade = false)
    {
        // A geometry can opt out of fill or line on its own, and a missing shape colour switches
        // that part off for all geometries.
        bool fuellen = !geometrie.NoFill && shape.Fill is not null;
        bool umranden = !geometrie.NoLine && shape.Stroke is not null;
        // With nothing to paint, the method returns before Save, so the canvas state is untouched.
        if (!fuellen && !umranden)
        {
            return;
        }
        // Colour, width, dash and cap changes below stay inside this Save. The early return when
        // no MoveTo was seen still reaches Restore in finally.
        leinwand.Save();
        try
        {
            if (fuellen)
            {
                leinwand.SetFillColor(shape.Fill!);
            }
            if (umranden)
            {
                leinwand.SetStrokeColor(shape.Stroke!);
                // Visio line width in inches, floored at 0.1 point so the stroke stays visible.
                // For example, 0.01 inch gives 0.72 point, while 0.001 inch (0.072 point) is
                // raised to 0.1.
                double breite = Math.Max(0.1, shape.LineWidth * ZollInPunkt);
                leinwand.SetLineWidth(breite);
                // Patterns are given for width 1 and scaled here. Pattern 2 at a 2-point line
                // becomes dashes of 12 and gaps of 6.
                IReadOnlyList<double>? muster = Strichmuster(shape.LinePattern);
                if (muster is not null)
                {
                    leinwand.SetDashPattern(
                        muster.Select(m => m * breite).ToArray(), 0);
                    // Butt caps keep each dash exactly as long as the pattern says; round or
                    // square caps would stretch dashes into the gaps.
                    leinwand.SetLineCap(LineCap.Butt);
                }
            }
            bool offen = false;
            IReadOnlyList<VsdxPathSegment> pfad = shape.Rounding > 0
                ? RundeEcken(geometrie.Segments, shape.Rounding)
                : geometrie.Segments;
            // Line ends are planned only when stroking, and only on the rounded path, so the
            // shortening works on the same points that are drawn.
            EndenPlan? enden = umranden ? LinienEnden(shape, pfad) : null;
            if (enden is not null)
            {
                // Der Pfad endet im Schaft, dickenabhaengig gekuerzt. Die
                // Markierung selbst liegt am Original-Endpunkt (unten).
                pfad = enden.Gekuerzt;
            }
            // Segments before the first MoveTo are ignored; offen records whether a path has been
            // started at all.
            foreach (VsdxPathSegment ab in pfad)
            {
                switch (ab.Kind)
                {
                    case VsdxSegmentKind.MoveTo:
                        if (ab.Points.Count >= 1)
                        {
                            leinwand.MoveTo(Punkt(ab.Points[0].X), Punkt(ab.Points[0].Y));
                            offen = true;
                        }
                        break;
                    case VsdxSegmentKind.LineTo:
                        if (ab.Points.Count >= 1 && offen)
                        {
                            leinwand.LineTo(Punkt(ab.Points[0].X), Punkt(ab.Points[0].Y));
                        }
                        break;
                    case VsdxSegmentKind.CurveTo:
                        if (ab.Points.Count >= 3 && offen)
                        {
                            leinwand.CurveTo(
                                Punkt(ab.Points[0].X), Punkt(ab.Points[0].Y),
                                Punkt(ab.Points[1].X), Punkt(ab.Points[1].Y),
                                Punkt(ab.Points[2].X), Punkt(ab.Points[2].Y));
                        }
                        break;
                    case VsdxSegmentKind.Close:
                        if (offen)
                        {
                            leinwand.ClosePath();
                        }
                        break;
                }
            }
            // Without a MoveTo there is no path to paint. Calling a paint operator now would have
            // nothing to act on.
            if (!offen)
            {
                return;
            }
            // Fill and stroke are painted with one operator on the same path, and the fill rule
            // follows the combined-geometry flag.
            if (fuellen && umranden)
            {
                if (geradeUngerade) leinwand.FillThenStrokePathEvenOdd();
                else leinwand.FillThenStrokePath();
            }
            else if (fuellen)
            {
                if (geradeUngerade) leinwand.FillPathEvenOdd();
                else leinwand.FillPath();
            }
            else
            {
                leinwand.StrokePath();
            }
            // Markers are drawn after the stroke so they sit on top. They are placed at the
            // original end points, while the stroked shaft stops at the shortened points.
            if (enden is not null)
            {
                // Die Markierung ohne Strichmuster.
                leinwand.SetDashPattern([], 0);
                // The marker outline width comes from VsdxLineEnds.Strich, derived from the line
                // width in points, not from the floored stroke width above.
                double hk = VsdxLineEnds.Strich(shape.LineWidth * ZollInPunkt);
                if (enden.Anfang is { } a0)
                {
                    LineEndRenderer.Draw(leinwand, a0.Spitze, a0.Flanke, a0.Art, shape.Stroke!, hk);
                }
                if (enden.Schluss is { } a1)
                {
                    LineEndRenderer.Draw(leinwand, a1.Spitze, a1.Flanke, a1.Art, shape.Stroke!, hk);
                }
            }
        }
        finally
        {
            leinwand.Restore();
        }
    }

    /// <summary>
    /// Linienenden einer Form. Greift nur bei einer offenen Linie (genau ein
    /// MoveTo, kein Close) mit mindestens einem markierten Ende
    /// (<see cref="VsdxLineEnds"/>). Liefert den gekuerzten Pfad (der Schaft
    /// endet an der Markierungsbasis) sowie Spitze und Flanke je markiertem
    /// Ende — null ohne Markierung, bei anderer Pfadform oder wenn Anfang
    /// und Ende zusammenfallen.
    /// </summary>
    private static EndenPlan? LinienEnden(
        VsdxShape shape,
        IReadOnlyList<VsdxPathSegment> abschnitte)
    {
        // The marker type and size are looked up from the arrow codes and the line width in
        // points.
        double breitePt = shape.LineWidth * ZollInPunkt;
        LineEnd? anfang = VsdxLineEnds.Aus(shape.BeginArrow, breitePt);
        LineEnd? schluss = VsdxLineEnds.Aus(shape.EndArrow, breitePt);
        // Checking that every segment has at least one point guarantees that the indexed reads
        // below (first, second and last segment points) exist.
        if ((anfang is null && schluss is null)
            || abschnitte.Count < 2
            || abschnitte[0].Kind != VsdxSegmentKind.MoveTo || abschnitte[0].Points.Count < 1
            || abschnitte.Count(a => a.Kind == VsdxSegmentKind.MoveTo) != 1
            || abschnitte.Any(a => a.Kind == VsdxSegmentKind.Close || a.Points.Count < 1))
        {
            return null;
        }
        // A copy, so the caller's segment list is never changed; only the first and last entries
        // may be replaced.
        List<VsdxPathSegment> neu = [.. abschnitte];
        // s1 gives the direction at the start. For a second segment that is a CurveTo, this is its
        // first control point, which is the curve's start tangent.
        VsdxPoint s0 = abschnitte[0].Points[0];
        VsdxPoint s1 = abschnitte[1].Points[0];
        IReadOnlyList<VsdxPoint> letzte = abschnitte[^1].Points;
        VsdxPoint se = letzte[^1];
        // For a closing curve, the second control point gives the end tangent. Otherwise the
        // previous segment's last point gives the direction of the final straight edge.
        VsdxPoint se1 = abschnitte[^1].Kind == VsdxSegmentKind.CurveTo && abschnitte[^1].Points.Count >= 3
            ? abschnitte[^1].Points[1]
            : abschnitte[^2].Points[^1];
        // A line that comes back to its start has no free ends; markers would sit on top of each
        // other, so none are planned.
        if (Math.Abs(s0.X - se.X) < 1e-9 && Math.Abs(s0.Y - se.Y) < 1e-9)
        {
            return null;
        }
        if (anfang is { } a0)
        {
            double setz = LineEndRenderer.Retreat(a0);
            if (setz > 0)
            {
                // The marker's setback is in points and is converted back to inches. For example,
                // 7.2 points is 0.1 inch, which moves a start at (0,0) towards (1,0) to (0.1,0).
                neu[0] = new VsdxPathSegment(VsdxSegmentKind.MoveTo, [Zurueck(s0, s1, setz / ZollInPunkt)]);
            }
        }
        if (schluss is { } c1)
        {
            double setz = LineEndRenderer.Retreat(c1);
            if (setz > 0)
            {
                // Only the end point of the last segment moves; a curve keeps its control points,
                // so its shape near the end stays almost the same.
                var endpunkte = abschnitte[^1].Points.ToList();
                endpunkte[^1] = Zurueck(se, se1, setz / ZollInPunkt);
                neu[^1] = new VsdxPathSegment(abschnitte[^1].Kind, endpunkte);
            }
        }
        // Tip and flank are converted to points. The flank is the neighbour point, and the marker
        // renderer takes the marker's direction from it.
        return new EndenPlan(neu,
            anfang is { } sa ? (sa, (s0.X * ZollInPunkt, s0.Y * ZollInPunkt), (s1.X * ZollInPunkt, s1.Y * ZollInPunkt)) : null,
            schluss is { } sc ? (sc, (se.X * ZollInPunkt, se.Y * ZollInPunkt), (se1.X * ZollInPunkt, se1.Y * ZollInPunkt)) : null);
    }

    /// <summary>
    /// Zieht einen Endpunkt auf der unveraenderten Richtung zum Nachbarn
    /// hin um eine Tiefe, hoechstens bis zum Nachbarn.
    /// </summary>
    private static VsdxPoint Zurueck(VsdxPoint ende, VsdxPoint nachbar, double um)
    {
        // Example: ende (1,0), nachbar (0,0), um 0.25 gives f = 0.25 and the point (0.75,0). With
        // um = 3, f is capped at 1 and the point lands on the neighbour.
        double dx = ende.X - nachbar.X, dy = ende.Y - nachbar.Y;
        double laenge = Math.Sqrt(dx * dx + dy * dy);
        // A zero or non-finite distance gives no direction, so the end point is returned
        // unchanged.
        if (!double.IsFinite(laenge) || laenge < 1e-12)
        {
            return ende;
        }
        double f = Math.Min(um, laenge) / laenge;
        return new VsdxPoint(ende.X - dx * f, ende.Y - dy * f);
    }

    private static (double X, double Y) InPunkt(VsdxPoint p)
        => (Punkt(p.X), Punkt(p.Y));

    /// <summary>
    /// Visio-Strichmuster als Folge bei Strichbreite 1 — der Aufrufer
    /// multipliziert mit der Breite.
    /// </summary>
    internal static IReadOnlyList<double>? Strichmuster(int muster) => muster switch
    {
        2 => [6, 3],
        3 => [1, 3],
        4 => [6, 3, 1, 3],
        5 => [6, 3, 1, 3, 1, 3],
        6 => [6, 3, 6, 3, 1, 3],
        7 => [14, 2, 6, 2],
        8 => [14, 2, 6, 2, 6, 2],
        9 => [3, 2],
        10 => [1, 2],
        11 => [3, 2, 1, 2],
        12 => [3, 2, 1, 2, 1, 2],
        13 => [3, 2, 3, 2, 1, 2],
        14 => [7, 2, 3, 2],
        15 => [7, 2, 3, 2, 3, 2],
        16 => [11, 5],
        17 => [1, 5],
        18 => [11, 5, 1, 5],
        19 => [11, 5, 1, 5, 1, 5],
        20 => [11, 5, 11, 5, 1, 5],
        21 => [27, 5, 11, 5],
        22 => [27, 5, 11, 5, 11, 5],
        23 => [2, 2],
        _ => null,
    };

    /// <summary>
    /// Visio-Eckenrundung: jede Ecke eines Linienzugs wird auf beiden
    /// Anschlussseiten bis zum Radius verkuerzt und durch einen Bezierbogen
    /// ersetzt. Zuege mit Kurven oder weniger als drei Punkten gehen
    /// unveraendert hindurch.
    /// </summary>
    internal static IReadOnlyList<VsdxPathSegment> RundeEcken(
        IReadOnlyList<VsdxPathSegment> abschnitte, double radius)
    {
        // Capacity is twice the input because each rounded corner turns one LineTo into a LineTo
        // plus a CurveTo.
        var ergebnis = new List<VsdxPathSegment>(abschnitte.Count * 2);
        var i = 0;
        // Each pass consumes one whole straight-edged subpath, or a single segment that does not
        // start a subpath.
        while (i < abschnitte.Count)
        {
            // This also copies, one by one, the CurveTo segments and anything after them in a
            // subpath that contains curves, so such subpaths pass through unchanged.
            if (abschnitte[i].Kind != VsdxSegmentKind.MoveTo || abschnitte[i].Points.Count < 1)
            {
                ergebnis.Add(abschnitte[i++]); // Close oder leerer Abschnitt: unveraendert
                continue;
            }
            var punkte = new List<VsdxPoint> { abschnitte[i].Points[0] };
            var j = i + 1;
            // Collects the run of straight segments that follows the MoveTo; the run stops at the
            // first Close, CurveTo or empty segment.
            while (j < abschnitte.Count && abschnitte[j].Kind == VsdxSegmentKind.LineTo
                   && abschnitte[j].Points.Count >= 1)
            {
                punkte.Add(abschnitte[j].Points[0]);
                j++;
            }
            bool geschlossen = j < abschnitte.Count && abschnitte[j].Kind == VsdxSegmentKind.Close;
            // && binds tighter than ||. The subpath is left as it is when the run stops at a curve
            // or has fewer than three points. A Close after a short run is copied on the next
            // pass.
            if (j < abschnitte.Count && abschnitte[j].Kind == VsdxSegmentKind.CurveTo
                || punkte.Count < 3)
            {
                for (var k = i; k < j; k++)
                {
                    ergebnis.Add(abschnitte[k]); // Bogen oder kurzer Linienzug unveraendert
                }
                i = j;
                continue;
            }
            // A polyline that returns to its start is treated as a ring, so it is also written out
            // with a Close segment.
            bool doppelt = geschlossen || Gleich(punkte[0], punkte[^1]);
            // Dropping the repeated last point avoids a zero-length edge, which would make Ecke
            // skip the rounding of the starting corner.
            if (doppelt && Gleich(punkte[0], punkte[^1]))
            {
                punkte.RemoveAt(punkte.Count - 1);
            }
            SchreibeGerundet(punkte, doppelt, radius, ergebnis);
            // An existing Close is skipped because SchreibeGerundet writes its own.
            i = geschlossen ? j + 1 : j;
        }
        return ergebnis;
    }

    private static void SchreibeGerundet(List<VsdxPoint> p, bool geschlossen, double radius,
        List<VsdxPathSegment> ziel)
    {
        // For an open run, corner 0 and corner n−1 are never requested, so the wrap-around indices
        // in Ecke matter only for rings.
        int n = p.Count;
        // Je Ecke k: (v1, ck1, ck2, v2) oder null bei durchgehendem Winkel bzw.
        // gar keiner Verkuerzung — dann bleibt die Ecke eine harte.
        (VsdxPoint V1, VsdxPoint C1, VsdxPoint C2, VsdxPoint V2)? Ecke(int k)
        {
            VsdxPoint a = p[(k - 1 + n) % n], b = p[k], c = p[(k + 1) % n];
            // Vectors from the corner b to its previous neighbour a and its next neighbour c; they
            // are normalised after the length check.
            double ex = a.X - b.X, ey = a.Y - b.Y, fx = c.X - b.X, fy = c.Y - b.Y;
            double la = Math.Sqrt(ex * ex + ey * ey), lf = Math.Sqrt(fx * fx + fy * fy);
            if (la < 1e-9 || lf < 1e-9)
            {
                return null;
            }
            ex /= la; ey /= la; fx /= lf; fy /= lf;
            // Winkel zwischen den herausgehenden Richtungen.
            double phi = Math.Acos(Math.Clamp(ex * fx + ey * fy, -1, 1));
            // An angle near 0 means the path doubles back on itself, and an angle near π means it
            // runs straight on; neither has a corner to round.
            if (phi < 1e-6 || Math.PI - phi < 1e-6)
            {
                return null; // kein Knick, nichts zu runden
            }
            // Tangent length l = r / tan(φ/2). For a right angle, h = 1 and l equals the radius.
            double h = Math.Tan(phi / 2);
            // Je Anschlussseite hoechstens die halbe Strecke — zwei nahe Ecken
            // teilen denselben Raum zu gleichen Teilen.
            double l = Math.Min(radius / h, Math.Min(la, lf) / 2);
            // d is the radius actually achieved after the cap. It is smaller than the requested
            // radius when the edges are short.
            double d = l * h;
            // Handle length of the usual cubic arc approximation, where π − φ is the turning
            // angle. For 90° this is about 0.5523·d.
            double strich = 4.0 / 3.0 * Math.Tan((Math.PI - phi) / 4) * d;
            // Example: b = (0,0), a = (1,0), c = (0,1), radius 0.2 gives v1 = (0.2,0), C1 ≈
            // (0.0895,0), C2 ≈ (0,0.0895) and v2 = (0,0.2).
            var v1 = new VsdxPoint(b.X + ex * l, b.Y + ey * l);
            var v2 = new VsdxPoint(b.X + fx * l, b.Y + fy * l);
            return (v1, new VsdxPoint(v1.X - ex * strich, v1.Y - ey * strich),
                    new VsdxPoint(v2.X - fx * strich, v2.Y - fy * strich), v2);
        }

        (VsdxPoint V1, VsdxPoint C1, VsdxPoint C2, VsdxPoint V2)? e0 = geschlossen ? Ecke(0) : null;
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.MoveTo, [e0?.V2 ?? p[0]]));
        for (var i = 1; i < n; i++)
        {
            // The last point of an open run is an end point, not a corner, so it is written as a
            // plain LineTo.
            var ei = i < n - 1 || geschlossen ? Ecke(i) : null;
            if (ei is { } e)
            {
                ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, [e.V1]));
                ziel.Add(new VsdxPathSegment(VsdxSegmentKind.CurveTo, [e.C1, e.C2, e.V2]));
            }
            else
            {
                ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, [p[i]]));
            }
        }
        if (geschlossen)
        {
            if (e0 is { } e)
            {
                ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, [e.V1]));
                ziel.Add(new VsdxPathSegment(VsdxSegmentKind.CurveTo, [e.C1, e.C2, e.V2]));
            }
            ziel.Add(new VsdxPathSegment(VsdxSegmentKind.Close, []));
        }
    }

    /// <summary>
    /// Points closer than 1e-9 inch on both axes count as the same point.
    /// </summary>
    private static bool Gleich(VsdxPoint a, VsdxPoint b)
        => Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9;

    /// <summary>Visio-Zoll auf PDF-Punkt.</summary>
    private static double Punkt(double zoll) => zoll * ZollInPunkt;

    /// <summary>
    /// Effekte einer Form um ihre Flaechen nach dem DrawingML-Satz
    /// (DrawingMlEffectPainter): Schatten dahinter, Weichkante, vordere
    /// Ebene und Spiegelung. false: kein Umriss oder keine Effekte — die
    /// Flaechen zeichnet dann der normale Weg selbst.
    /// </summary>
    private static bool MaleMitEffekten(PageCanvas leinwand, VsdxShape shape,
                                        AlnoTo.Layout.Office.DrawingMl.DrawingMlEffects effekte,
                                        Action<PageCanvas> flaechen)
    {
        // The outline is in page points and contains only filled geometries, with curves sampled.
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> umriss = EffektUmriss(shape);
        if (umriss.Count == 0 || effekte == DrawingMlEffects.None)
        {
            return false;
        }
        (double x0, double y0, double breite, double hoehe) = Rahmen(umriss);
        // The negated comparisons also reject NaN; a frame with no width or no height cannot hold
        // a mask.
        if (!(breite > 0) || !(hoehe > 0))
        {
            return false;
        }
        // The effect painter takes the fill as a hex string and the effect set in DrawingML shape
        // properties.
        var eigen = new DrawingMlShapeProperties
        {
            Effects = effekte,
            FillHex = shape.Fill is { } fl ? Hex(fl) : null,
        };
        // 1. Vor den Flaechen: nur der Versatz-Schatten.
        DrawingMlEffectPainter.DrawBehind(leinwand, eigen, umriss, 0);
        // 2. Die Flaechen, deren Umriss fuer die Weichkante verschoben bleibt.
        var lokal = umriss
            .Select(k => (IReadOnlyList<(double X, double Y)>)k
                .Select(p => (X: p.X - x0, Y: p.Y - y0)).ToList()).ToList();
        // The soft-edge mask is built from outlines shifted to start at (0,0). It is null when no
        // mask can be built; in that case the unmasked branch below runs.
        if (effekte.SoftEdgePt > 0
            && DrawingMlEffectPainter.SoftEdgeMask(lokal, effekte.SoftEdgePt, breite, hoehe)
                is { } weichkante)
        {
            // The translations set the mask at the frame's corner, return to page coordinates for
            // the area drawing, and then shift again so DrawFront can use the local outline.
            // Restore undoes all of them.
            leinwand.Save();
            leinwand.Translate(x0, y0);
            leinwand.SetSoftMask(weichkante);
            leinwand.Translate(-x0, -y0);
            flaechen(leinwand);
            leinwand.Translate(x0, y0);
            DrawingMlEffectPainter.DrawFront(leinwand, eigen, lokal, 0);
            leinwand.ClearSoftMask();
            leinwand.Restore();
        }
        else
        {
            // Without a soft edge, the areas and the front effects are drawn directly in page
            // coordinates.
            flaechen(leinwand);
            DrawingMlEffectPainter.DrawFront(leinwand, eigen, umriss, 0);
        }
        if (effekte.Reflection is { } spiegel)
        {
            // Gespiegelt am Zeichenrahmen im Abstand der Spiegelung, durch
            // die Spiegelungsmaske ausgeblendet. Die Beschriftung malt der
            // Aufrufer ungespiegelt.
            double offen = spiegel.DistancePt;
            // The mask sits in the band of the frame's height that ends the reflection distance
            // below the frame's smallest y.
            double oy = y0 - offen - hoehe;
            leinwand.Save();
            leinwand.Translate(x0, oy);
            leinwand.SetSoftMask(DrawingMlEffectPainter.ReflectionMask(spiegel, breite, hoehe));
            leinwand.Translate(-x0, -oy);
            // Together with the flip, y maps to 2·y0 − distance − y. Example: y0 = 100, height 50,
            // distance 10 sends y = 100 to 90 and y = 150 to 40, which is exactly the masked band
            // starting at oy = 40.
            leinwand.Translate(0, 2 * y0 - offen);
            leinwand.Scale(1, -1);
            flaechen(leinwand);
            leinwand.ClearSoftMask();
            leinwand.Restore();
        }
        // true tells MaleShape that the areas are done, so it draws only the text.
        return true;
    }

    /// <summary>
    /// Schraffur aus einem Visio-Fuellmuster; null ohne Schraffur oder bei
    /// unbekanntem Muster.
    /// </summary>
    internal static ShapeHatch? Schraffur(VsdxFill fuellung)
    {
        // Without a known hatch, null makes MaleFlaeche fall back to a gradient or a solid fill.
        if (!fuellung.IsHatch || !Schraffuren.TryGetValue(fuellung.Pattern, out var angaben))
        {
            return null;
        }
        // The angles and spacing come from the pattern table. The opacities turn the foreground
        // and background transparency into coverage, for example transparency 0.25 into opacity
        // 0.75.
        return new ShapeHatch(angaben.Winkel, angaben.Abstand, fuellung.Foreground,
                              fuellung.Background, 0.1)
        {
            LineOpacity = 1 - fuellung.ForegroundTransparency,
            BackgroundOpacity = 1 - fuellung.BackgroundTransparency,
        };
    }

    // Visio-Fuellmuster auf Schraffurwinkel in Grad und Linienabstand in Punkt.
    private static readonly Dictionary<int, (double[] Winkel, double Abstand)> Schraffuren = new()
    {
        [2] = ([45], 7.2), [3] = ([0, 90], 7.2), [4] = ([45, 135], 7.2), [5] = ([135], 7.2),
        [6] = ([0], 7.2), [7] = ([90], 7.2),
        [8] = ([0, 45, 90], 3.6), [9] = ([0, 45, 90], 3.6), [10] = ([0, 45, 90], 3.6),
        [11] = ([0, 45, 90], 3.6), [12] = ([0, 45, 90], 3.6), [13] = ([0], 3.6),
        [14] = ([90], 3.6), [15] = ([135], 3.6), [16] = ([45], 3.6), [17] = ([0, 45, 90], 3.6),
        [18] = ([0, 45, 90], 3.6), [19] = ([0], 3.6), [20] = ([90], 3.6), [21] = ([135], 3.6),
        [22] = ([45], 3.6), [23] = ([0, 90], 3.6), [24] = ([0, 45, 90], 3.6),
    };

    /// <summary>
    /// Visio-Verlauf auf einen PDF-Verlauf in der Huelle (x, y, breite,
    /// hoehe, PDF-Punkt). Zweite Zahl: die Deckung der Flaeche — 1, wenn die
    /// Stopps eigene Deckungen tragen. Kein Verlauf bei leerer Huelle oder
    /// weniger als zwei Stopps.
    /// </summary>
    internal static (FrameGradient? Verlauf, double Sichtbestand) Verlauf(
        VsdxGradient verlauf, double x, double y, double breite, double hoehe)
    {
        // The stops count as transparent only when their transparencies differ. Only then does
        // each stop carry its own opacity.
        bool transparent = verlauf.Stops.Count > 0
            && verlauf.Stops.Max(s => s.Transparency) - verlauf.Stops.Min(s => s.Transparency) > 1e-9;
        // Example: stops at 0.2 and 0.2 give a uniform opacity of 0.8 for the area. Stops at 0 and
        // 0.5 give area opacity 1, and the per-stop opacities are applied below.
        double sichtbestand = transparent || verlauf.Stops.Count == 0
            ? 1 : 1 - verlauf.Stops[0].Transparency;
        // The area opacity is returned even without a gradient; MaleFlaeche then uses it for its
        // solid-fill fallback.
        if (!(breite > 0) || !(hoehe > 0) || !double.IsFinite(breite) || !double.IsFinite(hoehe)
            || !double.IsFinite(x) || !double.IsFinite(y) || verlauf.Stops.Count < 2)
        {
            // Null, negativ, unendlich oder nur ein Stopp: nichts zu fuellen
            return (null, sichtbestand);
        }
        // Mit Formmatrix rechnen die Skalen auf die Groesse der Form.
        VsdxMatrix? lage = verlauf.ShapeTransform is { } m && verlauf.ShapeWidth > 0 && verlauf.ShapeHeight > 0
            ? m : null;
        // With a shape matrix, the gradient is sized from the shape itself rather than from the
        // path's bounding box.
        double lw = lage is null ? breite : verlauf.ShapeWidth * ZollInPunkt;
        double lh = lage is null ? hoehe : verlauf.ShapeHeight * ZollInPunkt;
        if (!(lw > 0) || !(lh > 0) || !double.IsFinite(lw) || !double.IsFinite(lh))
        {
            return (null, sichtbestand);
        }
        var stopps = verlauf.Stops
            .Select(s => new ColorStop(s.Position, s.Color)).ToList();
        FrameGradient grund = Grundverlauf(verlauf, stopps, lw, lh);
        if (transparent)
        {
            // Per-stop opacity is the complement of each stop's transparency, at the same
            // positions as the colour stops.
            grund = grund.WithOpacityStops(
                [.. verlauf.Stops.Select(s => new OpacityStop(s.Position, 1 - s.Transparency))]);
        }
        if (lage is { } matrix)
        {
            // The placement is relative to the box passed in, so the gradient follows the rotated
            // or mirrored shape inside that box.
            grund = grund.WithPlacement(Lage(matrix, verlauf.ShapeWidth, verlauf.ShapeHeight, x, y, breite, hoehe));
        }
        return (grund, sichtbestand);
    }

    /// <summary>
    /// Visio-Verlaufsart auf die PDF-Form: Umriss, Rechteck als Pfadverlauf,
    /// strahlig (mit Office-Ringen als Pfadverlauf) und sonst linear im
    /// Winkel des Verlaufs.
    /// </summary>
    private static FrameGradient Grundverlauf(VsdxGradient verlauf,
                                              List<ColorStop> stopps, double lw, double lh)
    {
        // The case order matters: radial with Office rings must be tested before plain radial.
        switch (verlauf.Kind)
        {
            case VsdxGradientKind.Shape:
                return FrameGradient.Outline(verlauf.CenterX, verlauf.CenterY, stopps, true);
            case VsdxGradientKind.Rectangle:
                // Rectangle maps to a rectangular path gradient, and the Office ring flag is
                // passed through.
                return FrameGradient.Path(verlauf.CenterX, verlauf.CenterY, false, stopps, verlauf.OfficeRings, 0, true);
            case VsdxGradientKind.Radial when verlauf.OfficeRings:
                return FrameGradient.Path(verlauf.CenterX, verlauf.CenterY, true, stopps, true, 0, true);
            // The radius reaches the box corner. Example: 200 by 100 gives a half diagonal of
            // 111.8, divided by 100, so 1.118 of the shorter side.
            case VsdxGradientKind.Radial:
                // Radius bis zur Ecke, gemessen an der kuerzeren Seite.
                return FrameGradient.Radial(verlauf.CenterX, verlauf.CenterY,
                    (Math.Sqrt(lw * lw + lh * lh) / 2) / Math.Min(lw, lh),
                    (Farbraum)PdfColorSpace.DeviceRgb, stopps, true, true, null);
            default:
                // A non-finite angle falls back to 0, a left-to-right gradient.
                double richtung = double.IsFinite(verlauf.AngleDegrees) ? verlauf.AngleDegrees * Math.PI / 180 : 0;
                double ux = Math.Cos(richtung), uy = Math.Sin(richtung);
                // Half the box's extent along the gradient direction, so the gradient line exactly
                // spans the box. At 0° with a box of 200 by 100, half = 100 and the line runs from
                // (0,0.5) to (1,0.5).
                double half = (Math.Abs(ux) * lw + Math.Abs(uy) * lh) / 2;
                // Example at 45° on a 100 by 100 box: ux = uy ≈ 0.7071 and half ≈ 70.71, so the
                // line runs from (0,0) to (1,1) corner to corner.
                return FrameGradient.Linear(0.5 - ux * half / lw, 0.5 - uy * half / lh,
                                            0.5 + ux * half / lw, 0.5 + uy * half / lh,
                                            (Farbraum)PdfColorSpace.DeviceRgb, stopps, true, true, null);
        }
    }

    /// <summary>
    /// Lage eines Verlaufs aus der Formmatrix: Mittelpunkt als Anteil der
    /// Huelle, Skalen je Achse, Drehwinkel und Spiegelung.
    /// </summary>
    internal static GradientPlacement Lage(VsdxMatrix m, double breiteZoll, double hoeheZoll,
                                           double x, double y, double breite, double hoehe)
    {
        // The shape's centre in its own frame, taken through the matrix to page inches.
        var c = m.Apply(breiteZoll / 2, hoeheZoll / 2);
        bool gespiegelt = m.IsMirrored;
        // For a mirrored matrix both terms are negated, so the angle refers to the flipped x axis
        // and the flag carries the flip.
        double drehung = gespiegelt ? Math.Atan2(-m.B, -m.A) : Math.Atan2(m.B, m.A);
        // Column lengths are the axis scales; a zero length falls back to 1 so the placement does
        // not collapse.
        double a = Math.Sqrt(m.A * m.A + m.B * m.B), d = Math.Sqrt(m.C * m.C + m.D * m.D);
        // Example: a centre at (3,2) inches is (216,144) points. With a box at x 144, y 108, 144
        // wide and 72 high, the centre lies at (0.5,0.5).
        return new GradientPlacement(
            (c.X * ZollInPunkt - x) / breite, (c.Y * ZollInPunkt - y) / hoehe,
            breiteZoll * ZollInPunkt * (a > 0 ? a : 1) / breite,
            hoeheZoll * ZollInPunkt * (d > 0 ? d : 1) / hoehe,
            drehung * 180 / Math.PI, gespiegelt);
    }

    /// <summary>
    /// Umrisspfade als Polygone in PDF-Punkt, kurvige Abschnitte auf
    /// Strecken abgetastet; Zuege unter drei Punkten fallen weg.
    /// </summary>
    internal static List<IReadOnlyList<(double X, double Y)>> Konturen(
        IReadOnlyList<VsdxPathSegment> abschnitte)
    {
        // Unlike EffektUmriss, this takes any segment list and keeps non-finite points; Close is
        // ignored because every polygon is treated as a ring.
        var ziel = new List<IReadOnlyList<(double X, double Y)>>();
        List<(double X, double Y)>? zug = null;
        foreach (VsdxPathSegment ab in abschnitte)
        {
            switch (ab.Kind)
            {
                case VsdxSegmentKind.MoveTo:
                    if (ab.Points.Count >= 1)
                    {
                        // A subpath with fewer than three points encloses no area and is dropped
                        // when the next MoveTo starts.
                        if (zug is { Count: >= 3 })
                        {
                            ziel.Add(zug);
                        }
                        zug = [Punktwert(ab.Points[0])];
                    }
                    break;
                case VsdxSegmentKind.LineTo:
                    if (ab.Points.Count >= 1 && zug is not null)
                    {
                        zug.Add(Punktwert(ab.Points[0]));
                    }
                    break;
                case VsdxSegmentKind.CurveTo:
                    if (ab.Points.Count >= 3 && zug is { Count: > 0 })
                    {
                        // Bezierabschnitt mit fester Stufenzahl abgetastet.
                        (double x, double y) a = zug[^1];
                        (double x, double y) c1 = Punktwert(ab.Points[0]);
                        (double x, double y) c2 = Punktwert(ab.Points[1]);
                        (double x, double y) e = Punktwert(ab.Points[2]);
                        for (int s = 1; s <= KurvenSchritte; s++)
                        {
                            double t = s / (double)KurvenSchritte, u = 1 - t;
                            zug.Add((u * u * u * a.x + 3 * u * u * t * c1.x
                                     + 3 * u * t * t * c2.x + t * t * t * e.x,
                                     u * u * u * a.y + 3 * u * u * t * c1.y
                                     + 3 * u * t * t * c2.y + t * t * t * e.y));
                        }
                    }
                    break;
            }
        }
        // Flushes the last subpath under the same three-point rule.
        if (zug is { Count: >= 3 })
        {
            ziel.Add(zug);
        }
        return ziel;
    }

    /// <summary>
    /// Uebernimmt einen Zug mit mindestens drei endlichen Punkten in die
    /// Umrissmenge.
    /// </summary>
    internal static void SchreibeUmriss(List<(double X, double Y)>? zug,
        List<IReadOnlyList<(double X, double Y)>> ziel)
    {
        // A polygon with a NaN or infinite point would spoil every bounding box and mask built
        // from the set, so it is dropped whole.
        if (zug is { Count: >= 3 } && zug.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)))
        {
            ziel.Add(zug);
        }
    }

    /// <summary>Visio-Punkt auf PDF-Punkt.</summary>
    internal static (double X, double Y) Punktwert(VsdxPoint punkt)
        => (punkt.X * ZollInPunkt, punkt.Y * ZollInPunkt);

    /// <summary>
    /// true, wenn Linie oder Fuellung Deckkraft, Verlauf oder Schraffur
    /// brauchen.
    /// </summary>
    private static bool BrauchtStil(VsdxShape shape)
        => shape.LineTransparency > 0
           || shape.FillStyle is { } f && (f.Gradient is not null || f.IsHatch || f.ForegroundTransparency > 0);

    /// <summary>
    /// Fill and stroke get separate Save/Restore passes, so the fill's clip or opacity never
    /// reaches the outline.
    /// </summary>
    private static void MaleMitStil(PageCanvas leinwand, VsdxShape shape,
                                    VsdxGeometry geometrie, bool geradeUngerade, VsdxReadReport bericht)
    {
        bool fuellen = !geometrie.NoFill && shape.Fill is not null;
        IReadOnlyList<VsdxPathSegment> abschnitte = shape.Rounding > 0
            ? RundeEcken(geometrie.Segments, shape.Rounding) : geometrie.Segments;
        // Huelle returns null when the segments hold no points; the fill is then skipped and only
        // the line may be drawn.
        if (fuellen && Huelle(abschnitte) is { } huelle)
        {
            leinwand.Save();
            try
            {
                MaleFlaeche(leinwand, shape, abschnitte, huelle, geradeUngerade, bericht);
            }
            finally
            {
                leinwand.Restore();
            }
        }
        // The line reuses MaleGeometrie with the fill removed, so dashes, rounding and line ends
        // behave as on the plain route.
        if (!geometrie.NoLine && shape.Stroke is not null)
        {
            leinwand.Save();
            try
            {
                // Line opacity is set only below 1, so an opaque line leaves the graphics state
                // alone.
                double deckung = 1 - shape.LineTransparency;
                if (deckung < 1)
                {
                    leinwand.SetOpacity(deckung);
                }
                MaleGeometrie(leinwand, shape with { Fill = null }, geometrie, geradeUngerade);
            }
            finally
            {
                leinwand.Restore();
            }
        }
    }

    /// <summary>
    /// Precedence: hatch first, then gradient, then a solid colour. It runs inside the caller's
    /// Save, so clips and opacities set here end with it.
    /// </summary>
    private static void MaleFlaeche(PageCanvas leinwand, VsdxShape shape,
                                    IReadOnlyList<VsdxPathSegment> abschnitte,
                                    (double X, double Y, double Breite, double Hoehe) huelle,
                                    bool geradeUngerade, VsdxReadReport bericht)
    {
        VsdxFill? fuellung = shape.FillStyle;
        if (fuellung is not null && Schraffur(fuellung) is { } schraffur)
        {
            // Without a MoveTo there is no path to clip to, and drawing the hatch would cover the
            // whole box.
            if (!Pfad(leinwand, abschnitte, 0, 0))
            {
                return;
            }
            if (geradeUngerade) leinwand.ClipPathEvenOdd(); else leinwand.ClipPath();
            // The hatch is drawn across the whole bounding box; the clip above limits it to the
            // shape.
            schraffur.Draw(leinwand, huelle.X, huelle.Y, huelle.Breite, huelle.Hoehe, 1);
            return;
        }
        // The default opacity comes from the foreground transparency and applies to the solid fill
        // at the end.
        double deckung = 1 - (fuellung?.ForegroundTransparency ?? 0);
        // The is var pattern always matches, so this branch runs whenever the fill has a gradient,
        // even when no gradient object results.
        if (fuellung?.Gradient is { } verlauf
            && Verlauf(verlauf, huelle.X, huelle.Y, huelle.Breite, huelle.Hoehe) is var (zug, sichtbestand))
        {
            // The gradient's own area opacity replaces the foreground value, also for the solid
            // fallback below.
            deckung = sichtbestand;
            // A gradient that must paint itself gets the clip and the sampled contours, for
            // example for outline-following shading.
            if (zug is not null && zug.NeedsPaint)
            {
                if (!Pfad(leinwand, abschnitte, 0, 0))
                {
                    return;
                }
                if (geradeUngerade) leinwand.ClipPathEvenOdd(); else leinwand.ClipPath();
                if (sichtbestand < 1)
                {
                    leinwand.SetOpacity(sichtbestand);
                }
                zug.Paint(leinwand, huelle.X, huelle.Y, huelle.Breite, huelle.Hoehe, Konturen(abschnitte));
                return;
            }
            // Otherwise the gradient is turned into a shading for the bounding box and used as the
            // fill colour of the path.
            AlnoTo.Grafik.Verlauf? gemalt = zug?.ForBox(huelle.X, huelle.Y, huelle.Breite, huelle.Hoehe);
            if (gemalt is not null)
            {
                if (sichtbestand < 1)
                {
                    leinwand.SetOpacity(sichtbestand);
                }
                leinwand.SetFillShading(AlnoTo.Pdf.Colors.PdfShading.Aus(gemalt));
                if (Pfad(leinwand, abschnitte, 0, 0))
                {
                    Fuelle(leinwand, geradeUngerade);
                }
                return;
            }
        }
        // Reached when there is no gradient, or when the gradient produced neither a painted form
        // nor a shading.
        if (deckung < 1)
        {
            leinwand.SetOpacity(deckung);
        }
        // Fill is non-null because MaleMitStil calls this only when filling.
        leinwand.SetFillColor(shape.Fill!);
        if (Pfad(leinwand, abschnitte, 0, 0))
        {
            Fuelle(leinwand, geradeUngerade);
        }
    }

    /// <summary>
    /// Schlagschatten einer gefuellten Form: ihre gefuellten Umrisse, um den
    /// Versatz verschoben, in der Schattenfarbe und -deckung; mit
    /// Weichzeichnung als weiche Silhouette.
    /// </summary>
    private static void MaleSchatten(PageCanvas leinwand, VsdxShape shape,
                                     VsdxShadow schatten, VsdxReadReport bericht)
    {
        // Only filled shapes cast a shadow; a pure line gets none.
        if (shape.Fill is null)
        {
            // Keine Fuellung: kein Schatten
            return;
        }
        // Example: transparency 0.6 gives opacity 0.4; transparency 1 or more means nothing to
        // draw.
        double deckung = 1 - schatten.Transparency;
        if (deckung <= 0)
        {
            // Voll transparent: nichts zu zeichnen
            return;
        }
        // The offset is converted to points and added to every path coordinate.
        double versatzX = schatten.OffsetX * ZollInPunkt, versatzY = schatten.OffsetY * ZollInPunkt;
        // The same combined geometry as the fill is used, so holes stay open in the shadow too.
        VsdxGeometry? verbund = VsdxGeometrien.Verbund(shape);
        IEnumerable<VsdxGeometry> geometrien = verbund is null
            ? shape.Geometries : new[] { verbund };
        // With blur, the filled outlines become polygons and are drawn as one soft silhouette. The
        // even-odd flag follows the combined geometry.
        if (schatten.Blur > 0)
        {
            // Weichkante: alle gefuellten Umrisse als eine Silhouette.
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> umrissmenge = geometrien
                .Where(g => !g.NoFill)
                .SelectMany(g => Konturen(shape.Rounding > 0
                    ? RundeEcken(g.Segments, shape.Rounding) : g.Segments))
                .ToList();
            // The blur radius is converted from inches to points like the offset.
            SilhouetteShadow.Draw(leinwand, umrissmenge, verbund is not null,
                                   versatzX, versatzY, schatten.Color, deckung,
                                   schatten.Blur * ZollInPunkt);
            return;
        }
        // The sharp shadow is the shape's own filled paths, shifted and painted in the shadow
        // colour at the shadow opacity.
        leinwand.Save();
        try
        {
            if (deckung < 1)
            {
                leinwand.SetOpacity(deckung);
            }
            leinwand.SetFillColor(schatten.Color);
            foreach (VsdxGeometry geometrie in geometrien.Where(g => !g.NoFill))
            {
                IReadOnlyList<VsdxPathSegment> regel = shape.Rounding > 0
                    ? RundeEcken(geometrie.Segments, shape.Rounding) : geometrie.Segments;
                // Only geometries that produced a path are filled, so an empty geometry does not
                // trigger a paint operator.
                if (Pfad(leinwand, regel, versatzX, versatzY))
                {
                    Fuelle(leinwand, verbund is not null);
                }
            }
        }
        finally
        {
            leinwand.Restore();
        }
    }

    /// <summary>
    /// Chooses the fill rule: even-odd makes the inner subpaths of a combined geometry into holes.
    /// </summary>
    private static void Fuelle(PageCanvas leinwand, bool geradeUngerade)
    {
        if (geradeUngerade)
        {
            leinwand.FillPathEvenOdd();
        }
        else
        {
            leinwand.FillPath();
        }
    }

    /// <summary>
    /// Builds the path in points shifted by dx and dy. Segments before the first MoveTo are
    /// dropped. The result says whether a path was started, and callers paint or clip only then.
    /// </summary>
    private static bool Pfad(PageCanvas leinwand, IReadOnlyList<VsdxPathSegment> abschnitte,
                            double dx, double dy)
    {
        bool offen = false;
        foreach (VsdxPathSegment ab in abschnitte)
        {
            switch (ab.Kind)
            {
                case VsdxSegmentKind.MoveTo:
                    if (ab.Points.Count >= 1)
                    {
                        leinwand.MoveTo(Punkt(ab.Points[0].X) + dx, Punkt(ab.Points[0].Y) + dy);
                        offen = true;
                    }
                    break;
                case VsdxSegmentKind.LineTo:
                    if (ab.Points.Count >= 1 && offen)
                    {
                        leinwand.LineTo(Punkt(ab.Points[0].X) + dx, Punkt(ab.Points[0].Y) + dy);
                    }
                    break;
                case VsdxSegmentKind.CurveTo:
                    if (ab.Points.Count >= 3 && offen)
                    {
                        leinwand.CurveTo(
                            Punkt(ab.Points[0].X) + dx, Punkt(ab.Points[0].Y) + dy,
                            Punkt(ab.Points[1].X) + dx, Punkt(ab.Points[1].Y) + dy,
                            Punkt(ab.Points[2].X) + dx, Punkt(ab.Points[2].Y) + dy);
                    }
                    break;
                case VsdxSegmentKind.Close:
                    if (offen)
                    {
                        leinwand.ClosePath();
                    }
                    break;
            }
        }
        return offen;
    }

    /// <summary>
    /// The box covers all stored points, including Bézier control points, so around curves it may
    /// be larger than the drawn shape.
    /// </summary>
    private static (double X, double Y, double Breite, double Hoehe)? Huelle(
        IReadOnlyList<VsdxPathSegment> abschnitte)
    {
        double xmin = double.PositiveInfinity, ymin = double.PositiveInfinity;
        double xmax = double.NegativeInfinity, ymax = double.NegativeInfinity;
        foreach (VsdxPoint punkt in abschnitte.SelectMany(a => a.Points))
        {
            xmin = Math.Min(xmin, punkt.X);
            ymin = Math.Min(ymin, punkt.Y);
            xmax = Math.Max(xmax, punkt.X);
            ymax = Math.Max(ymax, punkt.Y);
        }
        // With no points, the starting infinities remain and no box is returned.
        if (!double.IsFinite(xmin) || !double.IsFinite(ymin)
            || !double.IsFinite(xmax) || !double.IsFinite(ymax))
        {
            return null;
        }
        // Example: points (1,1) and (3,2) give a box at (72,72), 144 wide and 72 high.
        return (Punkt(xmin), Punkt(ymin), Punkt(xmax - xmin), Punkt(ymax - ymin));
    }

}
