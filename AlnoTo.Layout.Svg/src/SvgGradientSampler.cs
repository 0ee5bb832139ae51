/*
 * Computes the colour of an SVG gradient at a single point. ColorAt maps a user-space point
 * through toGradient into gradient space and derives a parameter t: a projection onto the axis for
 * linear gradients, or the focus-ray solution against the end circle for radial ones. Wrap then
 * folds t by spreadMethod, and Sample interpolates the stops. Instances come only from
 * CreateLinear or CreateRadial, which set the constant flag. Sample and the constant path read
 * stops[0] and stops[^1], so the array must be non-empty and sorted by ascending offset.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

// ╔════════════════════════════════════════════════════════════════════════════════╗
// ║  Verlaufsauswertung im SvgGrafen.                                              ║
// ╚════════════════════════════════════════════════════════════════════════════════╝
/// <summary>Pro-Pixel-Auswerter eines <see cref="SvgGradient"/>: bildet Nutzerraum-Punkte über die Inverse von
/// <c>gradientUnits</c>/<c>gradientTransform</c> in den Verlaufsraum ab (linear/radial), interpoliert die Stopps
/// und wendet <c>spreadMethod</c> an. Entartete Verläufe (identische Endpunkte, r ≤ 0) liefern den letzten Stopp.</summary>
public sealed class SvgGradientSampler
{
    private readonly bool radial;
    private readonly SvgMatrix toGradient;
    private readonly SvgSpreadMethod spread;
    /// <summary>
    /// Stops are searched linearly in Sample; an offset that decreases would break the interval
    /// search.
    /// </summary>
    private readonly (double Offset, float R, float G, float B, float A)[] stops;

    // linear: Projektion auf (ux, uy) = (x2−x1, y2−y1), ux2 = ux²+uy²
    private readonly double x1, y1, ux, uy, ux2;
    // radial: Mittelpunkt (cx, cy), Radius r, Brennpunkt (fx, fy)
    private readonly double cx, cy, r, fx, fy;
    // identische End-Koordinaten (linear) bzw. nicht-positives r (radial) → konstanter letzter Stopp
    private readonly bool constant;

    private SvgGradientSampler(bool radial, SvgMatrix toGradient, SvgSpreadMethod spread,
        (double Offset, float R, float G, float B, float A)[] stops, bool constant,
        double x1, double y1, double ux, double uy,
        double cx, double cy, double r, double fx, double fy)
    {
        this.radial = radial; this.toGradient = toGradient; this.spread = spread;
        this.stops = stops; this.constant = constant;
        // ux2 is zero for a degenerate linear gradient, but ColorAt returns on constant before it
        // divides by it.
        this.x1 = x1; this.y1 = y1; this.ux = ux; this.uy = uy; this.ux2 = ux * ux + uy * uy;
        this.cx = cx; this.cy = cy; this.r = r; this.fx = fx; this.fy = fy;
    }

    internal static SvgGradientSampler? CreateLinear(SvgMatrix toGradient, SvgSpreadMethod spread,
        (double Offset, float R, float G, float B, float A)[] stops, double x1, double y1, double x2, double y2)
    {
        var constant = x1 == x2 && y1 == y2;
        return new SvgGradientSampler(false, toGradient, spread, stops, constant,
            x1, y1, x2 - x1, y2 - y1,
            0, 0, 0, 0, 0);
    }

    // https://www.w3.org/TR/SVG11/pservers.html#RadialGradientElement
    internal static SvgGradientSampler? CreateRadial(SvgMatrix toGradient, SvgSpreadMethod spread,
        (double Offset, float R, float G, float B, float A)[] stops, double cx, double cy, double r, double fx, double fy)
    {
        // Brennpunkt in den Kreis klemmen.
        var dx = fx - cx; var dy = fy - cy;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        // The focus is pulled to 0.999·r from the centre. For example, r = 10 with the focus 12
        // away moves it to 9.99. When r ≤ 0, the sampler is constant and the focus is irrelevant.
        if (r > 0 && dist > r * 0.999)
        {
            var scale = r * 0.999 / dist;
            fx = cx + dx * scale;
            fy = cy + dy * scale;
        }
        return new SvgGradientSampler(true, toGradient, spread, stops, r <= 0,
            0, 0, 0, 0, cx, cy, r, fx, fy);
    }

    /// <summary>Wert des Verlaufs im Nutzerraum → RGBA (Out-of-Range nach spreadMethod).</summary>
    public (float Red, float Green, float Blue, float Alpha) ColorAt(double userX, double userY)
    {
        double gx, gy, t;
        if (constant)
        {
            var last = stops[^1]; return (last.R, last.G, last.B, last.A);
        }
        (gx, gy) = toGradient.Apply(userX, userY);
        // The projection gives a fraction of the axis. With x1 = 0, ux = 10 and uy = 0, a point at
        // gx = 5 yields 0.5, and gx = 15 yields 1.5 before Wrap.
        if (!radial) t = ((gx - x1) * ux + (gy - y1) * uy) / ux2;
        else
        {
            // Strahl vom Brennpunkt durch den Punkt mit dem Endkreis schneiden.
            var ex = gx - fx; var ey = gy - fy;
            var cr = cx - fx; var cy0 = cy - fy;
            // The point lies on the circle centred at f + t·(c − f) with radius t·r, so t solves
            // qr·t² − 2·mm·t + el = 0.
            var qr = cr * cr + cy0 * cy0 - r * r;
            var mm = ex * cr + ey * cy0;
            var el = ex * ex + ey * ey;
            // When the focus sits on the circle, qr vanishes and the equation becomes linear.
            // Points facing away from the centre (mm ≤ ~0) fall back to t = 1.
            if (Math.Abs(qr) < 1e-12) t = mm > 1e-012 ? el / (2 * mm) : 1;                  // https://www.w3.org/TR/SVG11/pservers.html#RadialGradientElement
            else
            {
                var disc = mm * mm - qr * el;
                // With the focus inside the circle, qr is negative, so this root is the
                // non-negative one. A negative discriminant falls back to t = 1.
                t = disc < 0 ? 1 : (mm - Math.Sqrt(disc)) / qr;
            }
        }
        return Sample(Wrap(t));
    }

    // https://www.w3.org/TR/SVG11/pservers.html#InterpolationMethods — ein
    // ungültiger spreadMethod ⇒ pad.
    private double Wrap(double t) => spread switch
    {
        SvgSpreadMethod.Pad => t < 0 ? 0 : t > 1 ? 1 : t,
        SvgSpreadMethod.Repeat => t - Math.Floor(t),
        SvgSpreadMethod.Reflect => Reflect(t),
        _ => t < 0 ? 0 : t > 1 ? 1 : t,
    };

    private static double Reflect(double t)
    {
        // The value folds with period 2. For example, t = 2.3 gives 0.3, t = 1.4 gives 0.6, and t
        // = −0.3 gives m = 1.7 and hence 0.3.
        var m = t - 2 * Math.Floor(t / 2);
        return m <= 1 ? m : 2 - m;
    }

    private (float R, float G, float B, float A) Sample(double c)
    {
        if (c <= stops[0].Offset) { var s = stops[0]; return (s.R, s.G, s.B, s.A); }
        var last = stops[^1];
        if (c >= last.Offset) return (last.R, last.G, last.B, last.A);
        // Entering iteration i, c already exceeds the previous offset, so the first stop with c ≤
        // Offset bounds the interval.
        for (var i = 1; i < stops.Length; i++)
        {
            var curr = stops[i];
            if (c <= curr.Offset)
            {
                var prev = stops[i - 1];
                var span = curr.Offset - prev.Offset;
                var weight = span <= 0 ? 0f : (float)((c - prev.Offset) / span);
                return (prev.R + weight * (curr.R - prev.R),
                        prev.G + weight * (curr.G - prev.G),
                        prev.B + weight * (curr.B - prev.B),
                        prev.A + weight * (curr.A - prev.A));
            }
        }
        return (last.R, last.G, last.B, last.A);
    }
}
