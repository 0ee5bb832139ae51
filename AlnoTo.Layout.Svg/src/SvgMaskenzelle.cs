/*
 * Translates a stream of scene commands into drawing calls on a PatternCell used as a mask,
 * keeping fill colour, stroke colour and opacity in its own state stack that moves in step with
 * the cell's Save and Restore. Schreibe picks a case by command name and argument shape.
 * Transforms and path building go straight to the cell, while every paint goes through Fuelle or
 * Kontur, which first set the cell colour from Sichtbar. Axial and radial shadings are
 * approximated by 64 bands in Achse and Kreis, coloured by FarbeBei from the stops. Commands whose
 * arguments match no case are skipped silently; images, text and unmatched shadings are passed to
 * fund.
 */
using AlnoTo.Grafik;
using AlnoTo.Imaging;

namespace AlnoTo.Layout.Svg;

// Zeichnet die Bildflaechenbefehle einer Maske in ihre Maskenzelle. Im Alpha-Fall wird nur die
// Deckkraft als Grauwert geschrieben, sonst die Farbe, um die Deckkraft gedimmt. Was die Zelle nicht
// zeichnen kann (Bilder, Text, fremde Verlaeufe), wird ueber den Rueckruf gemeldet; sonst Unbekanntes
// wird uebergangen.
internal static class SvgMaskenzelle
{
    // Stufenzahl, in der Verlaeufe als Baender gezeichnet werden.
    private const int Baender = 64;

    // Ausdehnung fuer Verlaufsflaechen, die ueber die Zelle hinausreichen.
    private const double Weit = 10000d;

    /// <summary>
    /// When alpha is true, every painted colour becomes a grey equal to the current opacity. fund
    /// receives the command name once for each unsupported command encountered.
    /// </summary>
    public static void Schreibe(IEnumerable<SzenenBefehl> befehle, PatternCell zelle, bool alpha,
        Action<string> fund)
    {
        // Zustand is an immutable record that is only replaced through with-expressions, so
        // pushing the current reference is enough to save it.
        var keller = new Stack<Zustand>();
        // The start state is black fill, black stroke and full opacity.
        var zustand = new Zustand(new double[] { 0, 0, 0 }, new double[] { 0, 0, 0 }, 1);
        foreach (var e in befehle)
        {
            var befehl = e.Befehl;
            var a = e.Argumente;
            switch (befehl)
            {
                // Save pushes both the local state and the cell state so that the two stacks stay
                // paired.
                case "Save" when a is { Count: 0 }:
                    keller.Push(zustand);
                    zelle.Save();
                    break;
                case "Restore" when a is { Count: 0 }:
                    // A Restore without a matching Save touches neither stack, so the local state
                    // and the cell never drift apart.
                    if (keller.Count > 0) { zustand = keller.Pop(); zelle.Restore(); }
                    break;
                case "ConcatMatrix" when a is { Count: 6 } && a[0] is double ma && a[1] is double mb
                    && a[2] is double mc && a[3] is double md && a[4] is double me && a[5] is double mf:
                    zelle.Transform(ma, mb, mc, md, me, mf);
                    break;
                case "Translate" when a is { Count: 2 } && a[0] is double tx && a[1] is double ty:
                    zelle.Transform(1, 0, 0, 1, tx, ty);
                    break;
                case "Scale" when a is { Count: 2 } && a[0] is double sx && a[1] is double sy:
                    zelle.Transform(sx, 0, 0, sy, 0, 0);
                    break;
                case "Rotate" when a is { Count: 1 } && a[0] is double wk:
                    {
                        // For example, wk = 90 gives s = 1 and c ≈ 0, so the matrix becomes (0, 1,
                        // -1, 0, 0, 0).
                        var (s, c) = Math.SinCos(wk * Math.PI / 180); // Grad -> Bogen
                        zelle.Transform(c, s, -s, c, 0, 0);          // (cos,sin,-sin,cos,0,0)
                    }
                    break;
                // A bare component list is interpreted by its length in Rgb.
                case "SetFillColor" when a is { Count: 1 } && a[0] is IReadOnlyList<double> fg:
                    zustand = zustand with { Fuellung = Rgb(fg) };
                    break;
                // The Farbraum object is ignored; only the component array decides the colour.
                case "SetFillColor" when a is { Count: 2 } && a[0] is Farbraum && a[1] is double[] fk:
                    zustand = zustand with { Fuellung = Rgb(fk) };
                    break;
                case "SetStrokeColor" when a is { Count: 1 } && a[0] is IReadOnlyList<double> sg:
                    zustand = zustand with { Kontur = Rgb(sg) };
                    break;
                case "SetStrokeColor" when a is { Count: 2 } && a[0] is Farbraum && a[1] is double[] sk:
                    zustand = zustand with { Kontur = Rgb(sk) };
                    break;
                case "SetOpacity" when a is { Count: 1 } && a[0] is double dk:
                    // NaN or infinite opacity falls back to 1 and is then clamped, so 1.5 becomes
                    // 1 and -0.2 becomes 0.
                    zustand = zustand with
                    {
                        Deckkraft = Math.Clamp(double.IsFinite(dk) ? dk : 1, 0, 1)
                    };
                    break;
                case "SetLineWidth" when a is { Count: 1 } && a[0] is double bi:
                    zelle.SetLineWidth(bi);
                    break;
                case "MoveTo" when a is { Count: 2 } && a[0] is double px && a[1] is double py:
                    zelle.MoveTo(px, py);
                    break;
                case "LineTo" when a is { Count: 2 } && a[0] is double lx && a[1] is double ly:
                    zelle.LineTo(lx, ly);
                    break;
                case "CurveTo" when a is { Count: 6 } && a[0] is double c1x && a[1] is double c1y
                    && a[2] is double c2x && a[3] is double c2y
                    && a[4] is double ex && a[5] is double ey:
                    zelle.CurveTo(c1x, c1y, c2x, c2y, ex, ey);
                    break;
                case "ClosePath" when a is { Count: 0 }:
                    zelle.ClosePath();
                    break;
                case "FillPath" when a is { Count: 0 }:
                    // Fuelle only sets the fill colour and returns the cell, so the fill operator
                    // applies to the path built so far.
                    Fuelle(zelle, zustand, alpha).Fill();
                    break;
                case "FillPathEvenOdd" when a is { Count: 0 }:
                    Fuelle(zelle, zustand, alpha).FillEvenOdd();
                    break;
                case "StrokePath" when a is { Count: 0 }:
                    Kontur(zelle, zustand, alpha).Stroke();
                    break;
                case "FillThenStrokePath" when a is { Count: 0 }:
                    // Both colours are set on the same cell before a single FillThenStroke, so the
                    // fill and the stroke share one path.
                    Kontur(Fuelle(zelle, zustand, alpha), zustand, alpha).FillThenStroke();
                    break;
                case "FillThenStrokePathEvenOdd" when a is { Count: 0 }:
                    {
                        // Die Zelle kennt kein B*: f* beendet den Pfad, also wird er fuer die Kontur
                        // noch einmal geschrieben.
                        var pfad = zelle.Commands.Reverse().TakeWhile(k => k.Operation is PatternOperation.Rectangle
                            or PatternOperation.MoveTo or PatternOperation.LineTo or PatternOperation.CurveTo
                            or PatternOperation.ClosePath).Reverse().ToList();
                        // pfad holds the trailing run of path-building commands read back from the
                        // cell's recorded Commands. It is captured before the even-odd fill ends
                        // the path, and it stops at the first earlier non-path operation.
                        Fuelle(zelle, zustand, alpha).FillEvenOdd();
                        // The discard only forces the switch expression to run. ClosePath is the
                        // only operation that can reach the default arm.
                        foreach (var (art, w) in pfad)
                            _ = art switch
                            {
                                PatternOperation.Rectangle => zelle.Rectangle(w[0], w[1], w[2], w[3]),
                                PatternOperation.MoveTo => zelle.MoveTo(w[0], w[1]),
                                PatternOperation.LineTo => zelle.LineTo(w[0], w[1]),
                                PatternOperation.CurveTo => zelle.CurveTo(w[0], w[1], w[2], w[3], w[4], w[5]),
                                _ => zelle.ClosePath(),
                            };
                        // The replayed path is stroked with the stroke colour, so the result
                        // matches a combined fill and stroke.
                        Kontur(zelle, zustand, alpha).Stroke();
                    }
                    break;
                case "ClipPath" when a is { Count: 0 }:
                    zelle.Clip();
                    break;
                case "ClipPathEvenOdd" when a is { Count: 0 }:
                    zelle.ClipEvenOdd();
                    break;
                case "ClipRectangle" when a is { Count: 4 } && a[0] is double xx && a[1] is double yy
                    && a[2] is double bb && a[3] is double hh:
                    zelle.Rectangle(xx, yy, bb, hh).Clip();
                    break;
                // If both flags are false, nothing is drawn and no path is left behind.
                case "DrawRectangle" when a is { Count: 6 } && a[0] is double rx && a[1] is double ry
                    && a[2] is double rb && a[3] is double rh && a[4] is bool rf && a[5] is bool rk:
                    if (rf || rk)
                        Male(zelle.Rectangle(rx, ry, rb, rh), zustand, alpha, rf, rk);
                    break;
                case "DrawEllipse" when a is { Count: 6 } && a[0] is double ex && a[1] is double ey
                    && a[2] is double eb && a[3] is double eh && a[4] is bool ef && a[5] is bool ek:
                    if (ef || ek)
                    {
                        // Converts the top-left corner and size into centre and radii; for
                        // example, x = 10, y = 20, width 40 and height 30 give centre (30, 35) and
                        // radii 20 and 15.
                        Ellipse(zelle, ex + eb / 2, ey + eh / 2, eb / 2, eh / 2);
                        Male(zelle, zustand, alpha, ef, ek);
                    }
                    break;
                case "DrawLine" when a is { Count: 4 } && a[0] is double ax && a[1] is double ay
                    && a[2] is double cx && a[3] is double cy:
                    Kontur(zelle.MoveTo(ax, ay).LineTo(cx, cy), zustand, alpha).Stroke();
                    break;
                case "FillWithShading" when a is { Count: 1 } && a[0] is AchsenVerlauf av:
                    // A shading uses only the current opacity; the fill colour plays no part.
                    Achse(zelle, av, zustand.Deckkraft, alpha);
                    break;
                case "FillWithShading" when a is { Count: 1 } && a[0] is KreisVerlauf kv:
                    Kreis(zelle, kv, zustand.Deckkraft, alpha);
                    break;
                // FillWithShading reaches this case only when the argument is neither an
                // AchsenVerlauf nor a KreisVerlauf, or the argument count differs, because the
                // earlier cases win.
                case "DrawImage" or "DrawText" or "DrawImageInFrame" or "FillWithShading":
                    // Bilder, Text und nicht erkannte Verlaeufe kann die Maskenzelle nicht zeichnen.
                    fund(befehl);
                    break;
            }
        }
    }

    /// <summary>
    /// Sets only the fill colour and returns the cell for chaining; the current path stays in
    /// place.
    /// </summary>
    private static PatternCell Fuelle(PatternCell zelle, Zustand z, bool alpha)
    {
        var (r, g, b) = Sichtbar(z.Fuellung, z.Deckkraft, alpha);
        return zelle.SetFillRgb(r, g, b);
    }

    private static PatternCell Kontur(PatternCell zelle, Zustand z, bool alpha)
    {
        var (r, g, b) = Sichtbar(z.Kontur, z.Deckkraft, alpha);
        return zelle.SetStrokeRgb(r, g, b);
    }

    /// <summary>
    /// When fuellen is false, the path is stroked, so callers check that at least one flag is set.
    /// </summary>
    private static void Male(PatternCell zelle, Zustand z, bool alpha, bool fuellen, bool konturieren)
    {
        if (fuellen && konturieren) Kontur(Fuelle(zelle, z, alpha), z, alpha).FillThenStroke();
        else if (fuellen) Fuelle(zelle, z, alpha).Fill();
        else Kontur(zelle, z, alpha).Stroke();
    }

    // Farbe und Deckkraft zur Sichtbarkeit der Maske: im Alpha-Fall zaehlt nur die Deckkraft (als Grau);
    // sonst die Farbe, mit der Deckkraft gedimmt.
    private static (double R, double G, double B) Sichtbar(double[] rgb, double deckkraft, bool alpha) =>
        alpha ? (deckkraft, deckkraft, deckkraft)
              : (rgb[0] * deckkraft, rgb[1] * deckkraft, rgb[2] * deckkraft);

    /// <summary>
    /// One component gives grey, three give RGB, and four are treated as CMYK. Each value is
    /// clamped to 0..1, with non-finite values becoming 0. For example, CMYK (0, 1, 1, 0) gives (1,
    /// 0, 0) and (0, 0, 0, 0.5) gives (0.5, 0.5, 0.5). Any other count gives black.
    /// </summary>
    private static double[] Rgb(IReadOnlyList<double> farbe)
    {
        double K(double v) => double.IsFinite(v) ? Math.Clamp(v, 0, 1) : 0;

        return farbe switch
        {
            { Count: 1 } => new[] { K(farbe[0]), K(farbe[0]), K(farbe[0]) },
            { Count: 3 } => new[] { K(farbe[0]), K(farbe[1]), K(farbe[2]) },
            // CMYK: naeherungsweise nach RGB.
            { Count: 4 } => new[] { (1 - K(farbe[0])) * (1 - K(farbe[3])), (1 - K(farbe[1])) * (1 - K(farbe[3])), (1 - K(farbe[2])) * (1 - K(farbe[3])) },
            _ => new double[] { 0, 0, 0 },
        };
    }

    // Farbe an der Stelle t: linear zwischen den benachbarten Stopps, ausserhalb der erste bzw. letzte.
    private static double[] FarbeBei(IReadOnlyList<ColorStop> stopps, double t)
    {
        // Needs at least one stop and reads the stops in ascending position order.
        if (t <= stopps[0].Position) return Rgb(stopps[0].Components);
        for (int i = 1; i < stopps.Count; i++)
        {
            if (t > stopps[i].Position) continue;
            var von = stopps[i - 1];
            var bis = stopps[i];
            // Equal positions give f = 1, which takes the later stop. With stops at 0 and 1, t =
            // 0.25 gives f = 0.25.
            double f = bis.Position > von.Position ? (t - von.Position) / (bis.Position - von.Position) : 1;
            // Interpolates component by component in the stops' own space before Rgb converts the
            // result. Each component of von is paired with the same index in bis.
            return Rgb([.. von.Components.Select((v, n) => v + (bis.Components[n] - v) * f)]);
        }
        return Rgb(stopps[stopps.Count - 1].Components);
    }

    // Achsverlauf in Baendern: das Koordinatensystem wird auf die Achse gelegt (0..1), jedes Band
    // ueberlappt das naechste knapp, damit keine Fugen bleiben.
    private static void Achse(PatternCell zelle, AchsenVerlauf v, double deckkraft, bool alpha)
    {
        // (a, b) is the axis vector from start to end, and len is its length.
        double a = v.X1 - v.X0, b = v.Y1 - v.Y0, len = Math.Sqrt(a * a + b * b);
        // The negated test also rejects a NaN length.
        if (!(len > 0)) return;            // degeneriert: nichts
        // After the transform, one unit equals len in user space, so quer reaches Weit there; for
        // example, len = 200 gives quer = 50.
        double quer = Weit / len;          // Querausdehnung in Achseneinheiten

        void Band(double von, double bis, double[] farbe)
        {
            var (r, g, bl) = Sichtbar(farbe, deckkraft, alpha);
            zelle.SetFillRgb(r, g, bl).Rectangle(von, -quer, bis - von, 2 * quer).Fill();
        }

        // The matrix maps (1, 0) to the end point and (0, 1) to the perpendicular, both scaled by
        // len, so x from 0 to 1 runs along the axis.
        zelle.Save().Transform(a, b, -b, a, v.X0, v.Y0);
        if (v.ErweiterungAnfang) Band(-quer, 0, FarbeBei(v.Stopps, 0));
        for (int i = 0; i < Baender; i++)
            Band((double)i / Baender, (i + 1.002) / Baender, FarbeBei(v.Stopps, (i + 0.5) / Baender));
        if (v.ErweiterungEnde) Band(1, 1 + quer, FarbeBei(v.Stopps, 1));
        // Undoes the Save and the axis transform from the start of Achse.
        zelle.Restore();
    }

    // Vom Endkreis zum Anfangskreis: jeder folgende Kreis ueberdeckt das Innere des vorigen.
    private static void Kreis(PatternCell zelle, KreisVerlauf v, double deckkraft, bool alpha)
    {
        // Without a start extension the inside of the start circle stays unpainted.
        bool aussparen = !v.ErweiterungAnfang && v.R0 > 0;
        // The clip is a 20000-unit square centred on the end circle minus the start circle. The
        // even-odd rule removes the circle's interior.
        if (aussparen)
        {
            zelle.Save().Rectangle(v.X1 - Weit, v.Y1 - Weit, 20_000, 20_000);
            Ellipse(zelle, v.X0, v.Y0, v.R0, v.R0);
            zelle.ClipEvenOdd();
        }
        if (v.ErweiterungEnde)
        {
            // The end extension first floods the whole square with the end colour, and the bands
            // then paint over it.
            zelle.Rectangle(v.X1 - Weit, v.Y1 - Weit, 20_000, 20_000);
            Male(FarbeBei(v.Stopps, 1));
        }
        // Circles go from largest t down to smallest, so each later, smaller circle covers the
        // inside of the one before. For example, with R0 = 0 and R1 = 64, the first circle is
        // drawn at i = 63, where t = 1 and r = 64.
        for (int i = Baender - 1; i >= 0; i--)
        {
            double t = (i + 1.0) / Baender, r = v.R0 + (v.R1 - v.R0) * t;
            // Non-positive or NaN radii are skipped.
            if (!(r > 0)) continue;
            Ellipse(zelle, v.X0 + (v.X1 - v.X0) * t, v.Y0 + (v.Y1 - v.Y0) * t, r, r);
            Male(FarbeBei(v.Stopps, (i + 0.5) / Baender));
        }
        if (v.ErweiterungAnfang && v.R0 > 0)    // zuletzt: der innere Kreis auf den Ring
        {
            Ellipse(zelle, v.X0, v.Y0, v.R0, v.R0);
            Male(FarbeBei(v.Stopps, 0));
        }
        // Restore runs only when the clip branch above called Save.
        if (aussparen) zelle.Restore();
        // Fills the current path in the colour from Sichtbar. This local Male hides the static
        // Male inside Kreis.
        void Male(double[] farbe)
        {
            var (r, g, b) = Sichtbar(farbe, deckkraft, alpha);
            zelle.SetFillRgb(r, g, b).Fill();
        }
    }

    // Ellipse aus vier kubischen Bezier-Boegen.
    private static void Ellipse(PatternCell zelle, double cx, double cy, double rx, double ry)
    {
        // 0.5522847498 is the usual cubic Bezier constant for a quarter circle. The path starts at
        // the rightmost point and passes through the bottom, left and top points in turn before
        // closing.
        zelle.MoveTo(cx + rx, cy)
            .CurveTo(cx + rx, cy + 0.5522847498 * ry, cx + 0.5522847498 * rx, cy + ry, cx, cy + ry)
            .CurveTo(cx - 0.5522847498 * rx, cy + ry, cx - rx, cy + 0.5522847498 * ry, cx - rx, cy)
            .CurveTo(cx - rx, cy - 0.5522847498 * ry, cx - 0.5522847498 * rx, cy - ry, cx, cy - ry)
            .CurveTo(cx + 0.5522847498 * rx, cy - ry, cx + rx, cy - 0.5522847498 * ry, cx + rx, cy)
            .ClosePath();
    }

    /// <summary>
    /// The colour arrays are always replaced and never modified in place, so saved states keep
    /// their colours.
    /// </summary>
    private sealed record Zustand(double[] Fuellung, double[] Kontur, double Deckkraft);
}
