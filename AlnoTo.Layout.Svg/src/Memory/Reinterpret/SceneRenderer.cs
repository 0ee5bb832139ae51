/*
 * Replays a sequence of scene commands onto a PatternCell, which keeps the transform, path, clip
 * and line width, while fill colour, stroke colour and alpha live in a GraphicsState record held
 * on a local stack. Each command is matched by its name from StringTable and by the exact shape of
 * its argument list; a command whose arguments fit no case is skipped. Colour components with one,
 * three or four entries become RGB, and each fill or stroke is preceded by setting that colour,
 * scaled by alpha or replaced by gray in grayscale mode. Axial and radial gradients are drawn as
 * 64 flat-coloured bands, plus optional extension areas reaching randweite beyond the gradient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using AlnoTo.Grafik;
using AlnoTo.Layout;

namespace Memory.Reinterpret;

internal static class SceneRenderer
{
    private const int abstufungen = 64;
    /// <summary>
    /// Half-size, in user units, of the areas painted by gradient extensions; for an axial gradient
    /// of length 100 it becomes 100 local units after the gradient transform.
    /// </summary>
    private const double randweite = 10_000d;

    public static void RenderCommands(
        IEnumerable<SzenenBefehl> szenenbefehle,
        PatternCell patterncell,
        bool darstellung,
        Action<string> nichtUnterstuetzterBefehl)
    {
        // Only colours and alpha are pushed here; transform, path, clip and line width are saved
        // by patterncell.Save, so the two stacks must be pushed and popped together.
        Stack<GraphicsState> zustaende = new();
        // Initial state: black fill, black stroke, full alpha.
        GraphicsState zustand = new(new double[3], new double[3], 1d);
        foreach (SzenenBefehl szenenbefehl in szenenbefehle)
        {
            switch (szenenbefehl.Befehl)
            {
                case string befehl when befehl == StringTable.bn() && szenenbefehl.Argumente is { Count: 0 }:
                    // The record is immutable and changed only through with, so the pushed
                    // instance keeps its values after later colour changes.
                    zustaende.Push(zustand);
                    patterncell.Save();
                    break;
                case string befehl when befehl == StringTable.bO() && szenenbefehl.Argumente is { Count: 0 }:
                    // A restore with nothing saved is ignored, which also keeps patterncell's own
                    // save/restore calls balanced with this stack.
                    if (zustaende.Count == 0)
                    {
                        break;
                    }

                    zustand = zustaende.Pop();
                    patterncell.Restore();
                    break;
                case string befehl when befehl == StringTable.bP()
                    && szenenbefehl.Argumente is [double m1, double n1, double o1, double p1, double q1, double r1]:
                    patterncell.Transform(m1, n1, o1, p1, q1, r1);
                    break;
                case string befehl when befehl == StringTable.bR()
                    && szenenbefehl.Argumente is [double x1, double y1]:
                    patterncell.Transform(1, 0, 0, 1, x1, y1);
                    break;
                case string befehl when befehl == StringTable.bs()
                    && szenenbefehl.Argumente is [double a2, double b2]:
                    patterncell.Transform(a2, 0, 0, b2, 0, 0);
                    break;
                case string befehl when befehl == StringTable.bT()
                    && szenenbefehl.Argumente is [double c1]:
                    (double Sin1, double Cos1) = double.SinCos(c1 * double.Pi / 180d);
                    patterncell.Transform(Cos1, Sin1, -Sin1, Cos1, 0, 0);
                    break;
                // A double[] argument also matches this IReadOnlyList<double> pattern; the next
                // case only catches the two-element form whose first entry is a Farbraum.
                case string befehl when befehl == StringTable.bp()
                    && szenenbefehl.Argumente is [IReadOnlyList<double> komponenten]:
                    zustand = zustand with { FillColor = gebeAus(komponenten) };
                    break;
                case string befehl when befehl == StringTable.bp()
                    && szenenbefehl.Argumente is [Farbraum, double[] components]:
                    zustand = zustand with { FillColor = gebeAus(components) };
                    break;
                case string befehl when befehl == StringTable.bu()
                    && szenenbefehl.Argumente is [IReadOnlyList<double> komponenten2]:
                    zustand = zustand with { StrokeColor = gebeAus(komponenten2) };
                    break;
                case string befehl when befehl == StringTable.bu()
                    && szenenbefehl.Argumente is [Farbraum, double[] components2]:
                    zustand = zustand with { StrokeColor = gebeAus(components2) };
                    break;
                case string befehl when befehl == StringTable.bv()
                    && szenenbefehl.Argumente is [double alpha]:
                    zustand = zustand with { Alpha = Math.Clamp(double.IsFinite(alpha) ? alpha : 1, 0, 1) };
                    break;
                case string befehl when befehl == StringTable.bQ()
                    && szenenbefehl.Argumente is [double breite]:
                    patterncell.SetLineWidth(breite);
                    break;
                case string befehl when befehl == StringTable.bt()
                    && szenenbefehl.Argumente is [double m, double n]:
                    patterncell.MoveTo(m, n);
                    break;
                case string befehl when befehl == StringTable.bU()
                    && szenenbefehl.Argumente is [double c, double d]:
                    patterncell.LineTo(c, d);
                    break;
                case string befehl when befehl == StringTable.bo()
                    && szenenbefehl.Argumente is [double x, double y, double x2, double y2, double x3, double y3]:
                    patterncell.CurveTo(x, y, x2, y2, x3, y3);
                    break;
                case string befehl when befehl == StringTable.br() && szenenbefehl.Argumente is { Count: 0 }:
                    patterncell.ClosePath();
                    break;
                case string befehl when befehl == StringTable.bX() && szenenbefehl.Argumente is { Count: 0 }:
                    // The fill colour is set on each paint operation from the current state, since
                    // patterncell does not track alpha or the saved colours.
                    GebePinselAus(patterncell, zustand, darstellung).Fill();
                    break;
                case string befehl when befehl == StringTable.bZ() && szenenbefehl.Argumente is { Count: 0 }:
                    GebePinselAus(patterncell, zustand, darstellung).FillEvenOdd();
                    break;
                case string befehl when befehl == StringTable.bW() && szenenbefehl.Argumente is { Count: 0 }:
                    GebeUmrissAus(patterncell, zustand, darstellung).Stroke();
                    break;
                // Both command names paint the current path with fill first and stroke second,
                // setting both colours beforehand.
                case string befehl when (befehl == StringTable.Ca() || befehl == StringTable.CB())
                    && szenenbefehl.Argumente is { Count: 0 }:
                    GebeUmrissAus(GebePinselAus(patterncell, zustand, darstellung), zustand, darstellung)
                        .FillThenStroke();
                    break;
                case string befehl when befehl == StringTable.bx() && szenenbefehl.Argumente is { Count: 0 }:
                    patterncell.Clip();
                    break;
                case string befehl when befehl == StringTable.CA() && szenenbefehl.Argumente is { Count: 0 }:
                    patterncell.ClipEvenOdd();
                    break;
                case string befehl when befehl == StringTable.Cb()
                    && szenenbefehl.Argumente is [double x4, double y4, double breite4, double hoehe4]:
                    patterncell.Rectangle(x4, y4, breite4, hoehe4).Clip();
                    break;
                case string befehl when befehl == StringTable.CC()
                    && szenenbefehl.Argumente is [
                    double links,
                    double oben,
                    double breite2,
                    double hoehe2,
                    bool fuellen,
                    bool umranden]:
                    if (!(fuellen || umranden))
                    {
                        break;
                    }

                    GebeUmrissAus(
                        patterncell.Rectangle(links, oben, breite2, hoehe2),
                        zustand,
                        darstellung,
                        fuellen,
                        umranden);
                    break;
                case string befehl when befehl == StringTable.Cc()
                    && szenenbefehl.Argumente is [
                    double x5,
                    double y5,
                    double breite5,
                    double hoehe5,
                    bool fuellen2,
                    bool umranden2]:
                    if (!(fuellen2 || umranden2))
                    {
                        break;
                    }

                    // The bounding box is turned into centre and radii: x=10, width=20 gives
                    // centre x 20 and radius 10.
                    GebeEllipseAus(patterncell, x5 + (breite5 / 2d), y5 + (hoehe5 / 2d), breite5 / 2d, hoehe5 / 2d);
                    GebeUmrissAus(patterncell, zustand, darstellung, fuellen2, umranden2);
                    break;
                case string befehl when befehl == StringTable.bY()
                    && szenenbefehl.Argumente is [double x6, double y6, double x7, double y7]:
                    GebeUmrissAus(patterncell.MoveTo(x6, y6).LineTo(x7, y7), zustand, darstellung)
                        .Stroke();
                    break;
                // A gradient argument is painted using only the current alpha, not the fill
                // colour.
                case string befehl when befehl == StringTable.bz()
                    && szenenbefehl.Argumente is [AchsenVerlauf achsenVerlauf]:
                    GebeAchsenVerlaufAus(patterncell, achsenVerlauf, zustand.Alpha, darstellung);
                    break;
                case string befehl when befehl == StringTable.bz()
                    && szenenbefehl.Argumente is [KreisVerlauf kreisVerlauf]:
                    GebeKreisVerlaufAus(patterncell, kreisVerlauf, zustand.Alpha, darstellung);
                    break;
                // These commands are accepted and ignored without a report.
                case string befehl when befehl == StringTable.bq()
                    || befehl == StringTable.bV()
                    || befehl == StringTable.bw()
                    || befehl == StringTable.CD():
                    break;
                // These commands go to the caller's callback by name; the name checked first in
                // the gradient cases lands here when its argument is neither gradient type.
                case string befehl when befehl == StringTable.bz()
                    || befehl == StringTable.Cd()
                    || befehl == StringTable.bS()
                    || befehl == StringTable.by():
                    nichtUnterstuetzterBefehl(szenenbefehl.Befehl);
                    break;
            }
        }
    }

    /// <summary>
    /// Sets the fill colour from the state's fill colour and alpha, returning the cell so a paint
    /// call can be chained.
    /// </summary>
    private static PatternCell GebePinselAus(PatternCell zelle, GraphicsState zustand, bool graustufen)
    {
        (double r, double g, double b) = GebeFarbeAus(zustand.FillColor, zustand.Alpha, graustufen);
        return zelle.SetFillRgb(r, g, b);
    }

    private static PatternCell GebeUmrissAus(PatternCell zelle, GraphicsState zustand, bool graustufen)
    {
        (double r, double g, double b) = GebeFarbeAus(zustand.StrokeColor, zustand.Alpha, graustufen);
        return zelle.SetStrokeRgb(r, g, b);
    }

    /// <summary>
    /// Callers return early when both flags are false, so the final branch is only reached for
    /// stroke-only drawing.
    /// </summary>
    private static void GebeUmrissAus(PatternCell zelle, GraphicsState zustand, bool graustufen, bool fuellen, bool umranden)
    {
        if (fuellen && umranden)
        {
            GebeUmrissAus(GebePinselAus(zelle, zustand, graustufen), zustand, graustufen).FillThenStroke();
        }
        else if (fuellen)
        {
            GebePinselAus(zelle, zustand, graustufen).Fill();
        }
        else
        {
            GebeUmrissAus(zelle, zustand, graustufen).Stroke();
        }
    }

    /// <summary>
    /// In grayscale mode the colour is ignored and alpha alone becomes the gray level; otherwise
    /// alpha darkens each component, so (1, 0.5, 0) at alpha 0.5 gives (0.5, 0.25, 0).
    /// </summary>
    private static (double R, double G, double B) GebeFarbeAus(double[] rgb, double dv, bool dw)
    {
        return dw ? (dv, dv, dv) : (rgb[0] * dv, rgb[1] * dv, rgb[2] * dv);
    }

    /// <summary>
    /// Null or any count other than 1, 3 or 4 yields black; each input is clamped to 0..1 with
    /// non-finite values turned into 0.
    /// </summary>
    private static double[] gebeAus(IReadOnlyList<double>? komponenten)
    {
        double[] result;
        switch (komponenten?.Count)
        {
            case 1:
                double grau = komponenten[0];
                result = [ClampUnit(grau), ClampUnit(grau), ClampUnit(grau)];
                break;
            case 3:
                result = [ClampUnit(komponenten[0]), ClampUnit(komponenten[1]), ClampUnit(komponenten[2])];
                break;
            case 4:
                double cyan = komponenten[0];
                double magenta = komponenten[1];
                double gelb = komponenten[2];
                double schwarz = komponenten[3];
                // Four components are treated as CMYK: each channel is (1 - colour)(1 - black), so
                // cyan 0.2 with black 0.5 gives red 0.8 * 0.5 = 0.4.
                result =
                [
                    (1 - ClampUnit(cyan)) * (1 - ClampUnit(schwarz)),
                    (1 - ClampUnit(magenta)) * (1 - ClampUnit(schwarz)),
                    (1 - ClampUnit(gelb)) * (1 - ClampUnit(schwarz))
                ];
                break;
            default:
                result = new double[3];
                break;
        }

        return result;
    }

    /// <summary>
    /// Requires at least one stop and stops sorted by position; each later stop needs at least as
    /// many components as the one before it.
    /// </summary>
    private static double[] gebeAus(IReadOnlyList<ColorStop> stopps, double position)
    {
        if (position <= stopps[0].Position)
        {
            return gebeAus(stopps[0].Components);
        }

        for (int i = 1; i < stopps.Count; i++)
        {
            // Finds the first stop at or beyond the position; a NaN position matches none and ends
            // with the last stop.
            if (!(position <= stopps[i].Position))
            {
                continue;
            }

            ColorStop colorStop = stopps[i - 1];
            ColorStop km = stopps[i];
            // Two stops at the same position give factor 1, so the later stop's colour wins;
            // between stops at 0 and 1 holding [0] and [1], position 0.25 yields gray 0.25.
            double faktor = km.Position > colorStop.Position
                ? (position - colorStop.Position) / (km.Position - colorStop.Position)
                : 1;
            return gebeAus([.. Enumerable.Select(
                colorStop.Components,
                (wert, index) => wert + ((km.Components[index] - wert) * faktor))]);
        }

        return gebeAus(stopps[^1].Components);
    }

    private static void GebeAchsenVerlaufAus(
        PatternCell zelle,
        AchsenVerlauf verlauf,
        double deckkraft,
        bool graustufen)
    {
        double dx = verlauf.X1 - verlauf.X0;
        double dy = verlauf.Y1 - verlauf.Y0;
        // A zero or NaN length leaves nothing drawn, and no Save is made before returning.
        double laenge = Math.Sqrt((dx * dx) + (dy * dy));
        if (!(laenge > 0))
        {
            return;
        }

        double halbeBreite = randweite / laenge;
        // Maps local x from 0 to 1 onto the segment from (X0, Y0) to (X1, Y1) and scales local y
        // by the same length, so bands are rectangles perpendicular to the gradient axis.
        _ = zelle
            .Save()
            .Transform(dx, dy, -dy, dx, verlauf.X0, verlauf.Y0);
        if (verlauf.ErweiterungAnfang)
        {
            // The start extension covers local x from -halbeBreite to 0 in the colour at position
            // 0.
            GebeAchsenVerlaufsElementAus(-halbeBreite, 0, gebeAus(verlauf.Stopps, 0));
        }

        // Each band i spans i/64 to (i+1)/64 and is coloured at its midpoint; band 0 takes the
        // colour at 1/128.
        for (int i = 0; i < 64; i++)
        {
            GebeAchsenVerlaufsElementAus(
                i / 64d,
                (i + 1.002d) / 64d,
                gebeAus(verlauf.Stopps, (i + 0.5d) / 64d));
        }

        if (verlauf.ErweiterungEnde)
        {
            GebeAchsenVerlaufsElementAus(1, 1 + halbeBreite, gebeAus(verlauf.Stopps, 1));
        }

        // Undoes the gradient transform so later commands use the caller's coordinates.
        zelle.Restore();

        void GebeAchsenVerlaufsElementAus(double von, double bis, double[] farbe)
        {
            (double R, double G, double B) tuple = GebeFarbeAus(farbe, deckkraft, graustufen);
            double item = tuple.R;
            double item2 = tuple.G;
            double item3 = tuple.B;
            _ = zelle
                .SetFillRgb(item, item2, item3)
                .Rectangle(von, -halbeBreite, bis - von, 2 * halbeBreite)
                .Fill();
        }
    }

    private static void GebeKreisVerlaufAus(
        PatternCell zelle,
        KreisVerlauf verlauf,
        double deckkraft,
        bool graustufen)
    {
        // Without a start extension the inside of the start circle stays unpainted.
        bool aussparen = !verlauf.ErweiterungAnfang && verlauf.R0 > 0;
        // Clips to a large square around the end centre minus the start circle, using even-odd so
        // the circle becomes a hole; the matching Restore comes at the end.
        if (aussparen)
        {
            _ = zelle.Save().Rectangle(verlauf.X1 - randweite, verlauf.Y1 - randweite, 2 * randweite, 2 * randweite);
            GebeEllipseAus(zelle, verlauf.X0, verlauf.Y0, verlauf.R0, verlauf.R0);
            _ = zelle.ClipEvenOdd();
        }

        // The end extension fills a large square in the end colour first, so the circles drawn
        // later cover it from inside.
        if (verlauf.ErweiterungEnde)
        {
            _ = zelle
                .Rectangle(verlauf.X1 - randweite, verlauf.Y1 - randweite, 2 * randweite, 2 * randweite);
            GebeKreisElementAus(gebeAus(verlauf.Stopps, 1d));
        }

        // Circles are painted from the largest inward, each over the previous, so the ring between
        // two consecutive radii keeps the outer circle's colour; for i=63 the factor is 1, giving
        // radius R1 at centre (X1, Y1).
        for (int i = 63; i >= 0; i--)
        {
            double anteil = (i + 1d) / 64d;
            double radius = verlauf.R0 + ((verlauf.R1 - verlauf.R0) * anteil);
            // Circles with zero or negative radius are skipped, which happens when the
            // interpolated radius has not yet grown past 0.
            if (radius > 0)
            {
                GebeEllipseAus(
                    zelle,
                    verlauf.X0 + ((verlauf.X1 - verlauf.X0) * anteil),
                    verlauf.Y0 + ((verlauf.Y1 - verlauf.Y0) * anteil),
                    radius,
                    radius);
                GebeKreisElementAus(gebeAus(verlauf.Stopps, (i + 0.5d) / 64d));
            }
        }

        // The start extension fills the start circle in the colour at position 0 on top of all
        // bands.
        if (verlauf.ErweiterungAnfang && verlauf.R0 > 0)
        {
            GebeEllipseAus(zelle, verlauf.X0, verlauf.Y0, verlauf.R0, verlauf.R0);
            GebeKreisElementAus(gebeAus(verlauf.Stopps, 0d));
        }

        if (aussparen)
        {
            _ = zelle.Restore();
        }

        void GebeKreisElementAus(double[] farbe)
        {
            (double R, double G, double B) tuple = GebeFarbeAus(farbe, deckkraft, graustufen);
            double item = tuple.R;
            double item2 = tuple.G;
            double item3 = tuple.B;
            _ = zelle
                .SetFillRgb(item, item2, item3)
                .Fill();
        }
    }

    /// <summary>
    /// Appends a closed ellipse as four cubic Bézier quarter arcs, starting at the rightmost point
    /// and passing through the top, left and bottom extremes in turn.
    /// </summary>
    private static void GebeEllipseAus(
        PatternCell zelle,
        double mx,
        double my,
        double rx,
        double ry)
    {
        // 0.5522847498 is 4(√2 - 1)/3, the control-point distance that makes a cubic Bézier
        // approximate a quarter circle.
        _ = zelle.MoveTo(mx + rx, my)
            .CurveTo(mx + rx, my + (0.5522847498 * ry), mx + (0.5522847498 * rx), my + ry, mx, my + ry)
            .CurveTo(mx - (0.5522847498 * rx), my + ry, mx - rx, my + (0.5522847498 * ry), mx - rx, my)
            .CurveTo(mx - rx, my - (0.5522847498 * ry), mx - (0.5522847498 * rx), my - ry, mx, my - ry)
            .CurveTo(mx + (0.5522847498 * rx), my - ry, mx + rx, my - (0.5522847498 * ry), mx + rx, my)
            .ClosePath();
    }

    /// <summary>
    /// Non-finite input becomes 0 rather than a bound, so NaN gives 0 while 2.5 gives 1.
    /// </summary>
    internal static double ClampUnit(double h)
    {
        return double.IsFinite(h) ? Math.Clamp(h, 0, 1) : 0;
    }

    /// <summary>
    /// Colour arrays hold three RGB components in 0..1 as produced by gebeAus; Alpha is kept in
    /// 0..1 by the alpha command.
    /// </summary>
    private sealed record GraphicsState(double[] FillColor, double[] StrokeColor, double Alpha);
}
