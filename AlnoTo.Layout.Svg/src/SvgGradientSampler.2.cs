using System;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Wertet einen SVG-Verlauf punktweise aus. Der Sampler rechnet je Punkt die Benutzer-Koordinate (Y nach unten) erst in
/// die Verlaufs-Ebene um und bestimmt dort den Verlaufs-Parameter. Der Spread-Modus (<see cref="SvgSpreadMethod"/>)
/// klemmt, wiederholt oder spiegelt diesen Wert, danach wird zwischen den Stopps gemischt. Reine Auswertung, keine
/// Zeichenbefehle.
/// </summary>
public sealed class SvgGradientSampler
{
    private readonly bool _radial;
    private readonly SvgMatrix _userToGradient;
    private readonly SvgSpreadMethod _spread;
    private readonly (double Offset, float R, float G, float B, float A)[] _stops;
    // Lineare Gerade (Koordinaten der Verlaufs-Ebene, Y nach unten):
    private readonly double _x1, _y1;
    private readonly double _axisX, _axisY, _axisLenSq;
    // Radialer Kreis (Mittelpunkt mit Brennpunkt):
    private readonly double _cx, _cy, _r, _fx, _fy;
    /// <summary>
    /// True for a linear gradient with equal endpoints or a radial one with r &lt;= 0. At then
    /// returns the last stop without dividing.
    /// </summary>
    private readonly bool _degenerate;

    private SvgGradientSampler(
        bool radial,
        SvgMatrix userToGradient,
        SvgSpreadMethod spread,
        (double Offset, float R, float G, float B, float A)[] stops,
        bool degenerate,
        double x1,
        double y1,
        double axisX,
        double axisY,
        double cx,
        double cy,
        double r,
        double fx,
        double fy)
    {
        _radial = radial;
        _userToGradient = userToGradient;
        _spread = spread;
        _stops = stops;
        _degenerate = degenerate;
        _x1 = x1;
        _y1 = y1;
        _axisX = axisX;
        _axisY = axisY;
        _axisLenSq = axisX * axisX + axisY * axisY;
        _cx = cx;
        _cy = cy;
        _r = r;
        _fx = fx;
        _fy = fy;
    }

    /// <summary>
    /// Baut einen linearen Verlaufs-Auswerter. <paramref name="x1"/>…<paramref name="y2"/> liegen bereits in der
    /// Verlaufs-Ebene. <paramref name="stops"/> sind nach Offset sortiert.
    /// </summary>
    internal static SvgGradientSampler Linear(
        SvgMatrix userToGradient,
        SvgSpreadMethod spread,
        (double Offset, float R, float G, float B, float A)[] stops,
        double x1,
        double y1,
        double x2,
        double y2)
    {
        // This is an exact comparison only. Endpoints that differ by a rounding error still count
        // as a line and leave a tiny _axisLenSq.
        var degenerate = x1 == x2 && y1 == y2;
        return new SvgGradientSampler(
            false,
            userToGradient,
            spread,
            stops,
            degenerate,
            x1,
            y1,
            x2 - x1,
            y2 - y1,
            0,
            0,
            0,
            0,
            0);
    }

    /// <summary>
    /// Baut einen radialen Verlaufs-Auswerter. <paramref name="cx"/>…<paramref name="fy"/> liegen bereits in der
    /// Verlaufs-Ebene. Ein Brennpunkt ausserhalb des Kreises wird nach innen gezogen (verhindert, dass die
    /// Kreis-Gleichung keine Lösung mehr hat).
    /// </summary>
    internal static SvgGradientSampler Radial(
        SvgMatrix userToGradient,
        SvgSpreadMethod spread,
        (double Offset, float R, float G, float B, float A)[] stops,
        double cx,
        double cy,
        double r,
        double fx,
        double fy)
    {
        // Brennpunkt so nachziehen, dass er im Innern des Kreises liegt - sonst keine oder negative Loesung
        // der Kreis-Gleichung.
        var dx = fx - cx;
        var dy = fy - cy;
        var fd = Math.Sqrt(dx * dx + dy * dy);
        // Example: cx=0, r=10, fx=20 gives s=9.99/20 and fx=9.99. This keeps endSq in At negative.
        // A focus on the centre (fd=0) is left alone.
        if (r > 0 && fd > r * 0.999)
        {
            var s = (r * 0.999) / fd;
            fx = cx + dx * s;
            fy = cy + dy * s;
        }

        return new SvgGradientSampler(
            true,
            userToGradient,
            spread,
            stops,
            r <= 0,
            0,
            0,
            0,
            0,
            cx,
            cy,
            r,
            fx,
            fy);
    }

    /// <summary>
    /// Liefert die Farbe (<c>r, g, b, a</c>) an der Benutzer-Koordinate. Der Spread-Modus sorgt für die Klemmung.
    /// </summary>
    /// <param name="userX">X-Koordinate des Anforderungsortes in der Benutzer-Ebene (Y nach unten).</param>
    /// <param name="userY">Y-Koordinate des Anforderungsortes in der Benutzer-Ebene (Y nach unten).</param>
    public (float R, float G, float B, float A) At(double userX, double userY)
    {
        if (_degenerate)
        {
            // Verlauf ohne Ausdehnung - letzte Stopp-Farbe.
            var last = _stops[^1];
            return (last.R, last.G, last.B, last.A);
        }

        var (gx, gy) = _userToGradient.Apply(userX, userY);
        double t;
        if (!_radial)
        {
            // Projektion auf die Gerade, normiert.
            t = ((gx - _x1) * _axisX + (gy - _y1) * _axisY) / _axisLenSq;
        }
        else
        {
            // Kreis-Gleichung: Mischpunkt liegt am Strahl vom Brennpunkt durch den Ort.
            var ddx = gx - _fx;
            var ddy = gy - _fy;
            var endx = _cx - _fx;
            var endy = _cy - _fy;
            // With the focus inside the circle this is negative, and t solves endSq·t² − 2b·t + a
            // = 0.
            var endSq = endx * endx + endy * endy - _r * _r;
            var b = ddx * endx + ddy * endy;
            var a = ddx * ddx + ddy * ddy;
            if (Math.Abs(endSq) < 1e-12)
            {
                // Brennpunkt exakt am Kreisrand - Gleichung wird linear (sonst Division durch null).
                t = b > 1e-12 ? a / (2 * b) : 1.0;
            }
            else
            {
                var disc = b * b - endSq * a;
                // With endSq < 0 the minus root is the one that is never negative. A negative
                // discriminant yields t = 1.
                t = disc < 0 ? 1.0 : (b - Math.Sqrt(disc)) / endSq;
            }
        }

        return SampleStops(ApplySpread(t));
    }

    /// <summary>
    /// Repeat example: 1.25 becomes 0.25 and -0.25 becomes 0.75. Unknown spread values clamp like
    /// Pad.
    /// </summary>
    private double ApplySpread(double t) => _spread switch
    {
        SvgSpreadMethod.Pad => t < 0 ? 0 : t > 1 ? 1 : t,
        SvgSpreadMethod.Repeat => t - Math.Floor(t),
        SvgSpreadMethod.Reflect => Reflect(t),
        _ => t < 0 ? 0 : t > 1 ? 1 : t,
    };

    private static double Reflect(double t)
    {
        // This has period 2 and is mirrored in the second half. For example, 1.25 gives 0.75, and
        // -0.5 gives 1.5 and then 0.5.
        var m = t - 2 * Math.Floor(t / 2);
        return m <= 1 ? m : 2 - m;
    }

    /// <summary>
    /// Mischt linear zwischen den beiden benachbarten Stopps.
    /// </summary>
    private (float R, float G, float B, float A) SampleStops(double t)
    {
        // _stops must hold at least one entry, because it is indexed here and in At without a
        // length check.
        if (t <= _stops[0].Offset)
        {
            var s0 = _stops[0];
            return (s0.R, s0.G, s0.B, s0.A);
        }

        if (t >= _stops[^1].Offset)
        {
            var sn = _stops[^1];
            return (sn.R, sn.G, sn.B, sn.A);
        }

        for (var i = 1; i < _stops.Length; i++)
        {
            var b = _stops[i];
            if (t <= b.Offset)
            {
                var a = _stops[i - 1];
                var span = b.Offset - a.Offset;
                // Equal offsets give span 0, so frac stays 0 instead of dividing by zero. Example:
                // stops at 0.2 and 0.6 with t = 0.5 give frac 0.75.
                var frac = span <= 0 ? 0f : (float)((t - a.Offset) / span);
                return (
                    a.R + frac * (b.R - a.R),
                    a.G + frac * (b.G - a.G),
                    a.B + frac * (b.B - a.B),
                    a.A + frac * (b.A - a.A));
            }
        }

        // This is reached when t is NaN, because every comparison above is false then.
        var last = _stops[^1];
        return (last.R, last.G, last.B, last.A);
    }
}
