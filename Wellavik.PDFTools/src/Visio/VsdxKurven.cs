/*
 * Parses numeric formula arguments, converts a NURBS curve span by span into cubic Bézier pieces,
 * and clips an unbounded line to a rectangle. Zerlege checks points, weights and knots. It then
 * passes each non-empty knot span to Teile. Teile fits a Bézier from the curve position and
 * derivative that Kurve.Werte computes at both interval ends, and halves the interval until the
 * fit is close enough. Pieces are appended to the caller's list in parameter order, and each
 * starts where the previous one ended.
 */
#nullable enable

using System.Globalization;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// NURBS- und B-Spline-Zeilen werden in kubische Bézier-Stücke zerlegt. Dazu kommen das Lesen
/// der Formelargumente und das Beschneiden einer Geraden auf ein Rechteck.
/// </summary>
internal static class VsdxKurven
{
    /// <summary>
    /// Largest distance a fitted piece may stray from the curve at its sampled parameters before it
    /// is split.
    /// </summary>
    internal const double Toleranz = 1e-5;
    private const int TiefsteTeilung = 14;
    /// <summary>
    /// Subdivision stops once pieces already in the list plus pending intervals reach this count.
    /// </summary>
    private const int MeisteStuecke = 8192;
    internal const int MeistePunkte = 10_000;

    /// <summary>
    /// Two inner control points and the end point of one cubic Bézier; its start point is the end
    /// of the piece before.
    /// </summary>
    internal readonly record struct Stueck(double X1, double Y1, double X2, double Y2, double X3, double Y3);

    /// <summary>
    /// Returns null unless the trimmed formula starts with name, ignoring case, and every entry
    /// between the first '(' and the last ')' parses as a finite invariant-culture number; empty
    /// parentheses give one empty entry, so they also return null.
    /// </summary>
    internal static IReadOnlyList<double>? Argumente(string? formel, string name)
    {
        if (formel is null) return null;
        var datenformel = formel.Trim();
        if (!datenformel.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return null;
        var anfang = datenformel.IndexOf('(', StringComparison.Ordinal);
        var ende = datenformel.LastIndexOf(')');
        if (anfang < 0 || ende < anfang) return null;
        var teile = datenformel[(anfang + 1)..ende].Split([',', ';'], StringSplitOptions.TrimEntries);
        if (teile.Length > 10_000 * 4 + 4) return null;
        var werte = new List<double>(teile.Length);
        foreach (var teil in teile)
        {
            if (!double.TryParse(teil, NumberStyles.Float, CultureInfo.InvariantCulture, out var wert) || !double.IsFinite(wert))
                return null;
            werte.Add(wert);
        }
        return werte;
    }

    /// <summary>
    /// Pads the list in place by repeating its last knot until it holds punkte + grad + 1 values,
    /// the count Zerlege requires for punkte points; an empty list comes back unchanged.
    /// </summary>
    internal static List<double> Auffuellen(List<double> knoten, int punkte, int grad)
    {
        while (knoten.Count < punkte + grad + 1 && knoten.Count > 0)
            knoten.Add(knoten[^1]);
        return knoten;
    }

    /// <summary>
    /// Returns false on inconsistent input; fehler ends as the largest sampled deviation of any
    /// added piece. exakt needs weights equal within a relative 1e-12 and degree at most 3: each
    /// span is then a polynomial of degree three or less, which its endpoint-derivative Bézier
    /// matches exactly, so no subdivision happens.
    /// </summary>
    internal static bool Zerlege(IReadOnlyList<(double X, double Y)> punkte, IReadOnlyList<double> gewichte, IReadOnlyList<double> knoten, int grad, List<Stueck> ziel, out double fehler, out bool exakt)
    {
        fehler = 0;
        exakt = false;
        var letzter = punkte.Count - 1;
        if (grad < 1 || letzter < grad || gewichte.Count != punkte.Count || knoten.Count != letzter + grad + 2 || punkte.Count > MeistePunkte)
            return false;
        for (var i = 0; i < knoten.Count; i++)
            if (!double.IsFinite(knoten[i]) || (i > 0 && knoten[i] < knoten[i - 1])) return false;
        foreach (var gewicht in gewichte)
            if (!double.IsFinite(gewicht) || gewicht <= 0) return false;
        foreach (var punkt in punkte)
            if (!double.IsFinite(punkt.X) || !double.IsFinite(punkt.Y)) return false;
        // Requires a non-empty parameter range between knot grad and knot letzter + 1, which the
        // spans below cover.
        if (!(knoten[letzter + 1] > knoten[grad])) return false;

        var gleichGewicht = gewichte.All(w => Math.Abs(w - gewichte[0]) <= 1e-12 * Math.Abs(gewichte[0]));
        exakt = gleichGewicht && grad <= 3;
        var kurve = new Kurve(punkte, gewichte, knoten, grad);
        for (var spanne = grad; spanne <= letzter; spanne++)
        {
            // Skips zero-length spans from repeated knots, which also keeps every knot difference
            // that Werte divides by above zero.
            if (!(knoten[spanne + 1] > knoten[spanne])) continue;
            Teile(kurve, spanne, knoten[spanne], knoten[spanne + 1], !exakt, ziel, ref fehler);
        }
        // Pieces that were in ziel before the call count as well.
        return ziel.Count > 0;
    }

    /// <summary>
    /// Scratch tables are overwritten by every Werte call, so one instance serves one evaluation at
    /// a time.
    /// </summary>
    private sealed class Kurve
    {
        private IReadOnlyList<(double X, double Y)> punkte;
        private IReadOnlyList<double> gewichte;
        private IReadOnlyList<double> knoten;
        private int grad;
        private readonly double[] _links, _rechts;
        private readonly double[,] _ndu;

        public Kurve(IReadOnlyList<(double X, double Y)> punkte, IReadOnlyList<double> gewichte, IReadOnlyList<double> knoten, int grad)
        {
            this.punkte = punkte;
            this.gewichte = gewichte;
            this.knoten = knoten;
            this.grad = grad;
            _links = new double[grad + 1];
            _rechts = new double[grad + 1];
            _ndu = new double[grad + 1, grad + 1];
        }

        /// <summary>
        /// Rückt die Basisfunktionen samt Ableitung auf und
        /// liefert die rationale Stelle samt rationaler Ableitung in einem Gang.
        /// </summary>
        public ((double X, double Y) Stelle, (double X, double Y) DS) Werte(int spanne, double t)
        {
            var p = grad;
            // The upper triangle of _ndu fills with basis values of growing degree and the lower
            // one with knot differences; _ndu[j, r] runs from knot spanne + 1 - j + r to knot
            // spanne + r + 1, which encloses the current span.
            _ndu[0, 0] = 1;
            for (var j = 1; j <= p; j++)
            {
                _links[j] = t - knoten[spanne + 1 - j];
                _rechts[j] = knoten[spanne + j] - t;
                double sichern = 0;
                for (var r = 0; r < j; r++)
                {
                    _ndu[j, r] = _rechts[r + 1] + _links[j - r];
                    var tmp = _ndu[r, j - 1] / _ndu[j, r];
                    _ndu[r, j] = sichern + _rechts[r + 1] * tmp;
                    sichern = _links[j - r] * tmp;
                }
                _ndu[j, j] = sichern;
            }

            double zx = 0, zy = 0, n = 0, zxd = 0, zyd = 0, nd = 0;
            for (var k = 0; k <= p; k++)
            {
                var b = _ndu[k, p];
                double bd = 0;
                // The derivative of basis k is p times the difference of the two neighbouring
                // degree p - 1 values, each divided by its knot difference from the lower
                // triangle.
                if (k >= 1) bd += _ndu[k - 1, p - 1] / _ndu[p, k - 1];
                if (k <= p - 1) bd -= _ndu[k, p - 1] / _ndu[p, k];
                bd *= p;
                var j = spanne - p + k;
                var gewicht = gewichte[j];
                var (px, py) = punkte[j];
                zx += b * gewicht * px;
                zy += b * gewicht * py;
                n += b * gewicht;
                zxd += bd * gewicht * px;
                zyd += bd * gewicht * py;
                nd += bd * gewicht;
            }
            var stelleX = zx / n;
            var stelleY = zy / n;
            // By the quotient rule, the rational derivative is (A' - w' C) / w, where A is the
            // weighted point sum, w the weight sum and C the point.
            return ((stelleX, stelleY), ((zxd - nd * stelleX) / n, (zyd - nd * stelleY) / n));
        }
    }

    private static void Teile(Kurve kurve, int spanne, double a, double b, bool adaptiv, List<Stueck> ziel, ref double fehler)
    {
        var offen = new Stack<(double A, double B, int Tiefe)>();
        offen.Push((a, b, 0));
        while (offen.Count > 0)
        {
            var (von, bis, tiefe) = offen.Pop();
            var (p, s) = kurve.Werte(spanne, von);
            var (q, r) = kurve.Werte(spanne, bis);
            var faktor = (bis - von) / 3d;
            // Inner control points sit a third of the interval length along the end derivatives;
            // for an interval of length 0.3 the factor is 0.1.
            var stuck = new Stueck(p.X + faktor * s.X, p.Y + faktor * s.Y, q.X - faktor * r.X, q.Y - faktor * r.Y, q.X, q.Y);
            double abweichung = 0;
            // Curve and piece are compared at the seven interior parameters 1/8 through 7/8.
            for (var k = 1; k <= 7; k++)
            {
                var s0 = k / 8d;
                var (mitte, _) = kurve.Werte(spanne, von + (bis - von) * s0);
                var bx = Bezier(p.X, stuck.X1, stuck.X2, stuck.X3, s0);
                var by = Bezier(p.Y, stuck.Y1, stuck.Y2, stuck.Y3, s0);
                abweichung = Math.Max(abweichung, Math.Sqrt((mitte.X - bx) * (mitte.X - bx) + (mitte.Y - by) * (mitte.Y - by)));
            }
            // A depth limit of 14 allows at most 2^14 pieces per span.
            if (adaptiv && abweichung > Toleranz && tiefe < TiefsteTeilung && ziel.Count + offen.Count < MeisteStuecke)
            {
                var mitte = (von + bis) / 2;
                // The right half is pushed first, so the left half pops next and the pieces stay
                // in curve order.
                offen.Push((mitte, bis, tiefe + 1));
                offen.Push((von, mitte, tiefe + 1));
                continue;
            }
            fehler = Math.Max(fehler, abweichung);
            ziel.Add(stuck);
        }
    }

    private static double Bezier(double p0, double p1, double p2, double p3, double s)
    {
        var rest = 1 - s;
        // Bernstein form; at s = 0.5 the weights are 1/8, 3/8, 3/8, 1/8.
        return rest * rest * rest * p0 + 3 * rest * rest * s * p1 + 3 * rest * s * s * p2 + s * s * s * p3;
    }

    /// <summary>
    /// Clips the whole line through p and q, not only the segment, to 0..breite by 0..hoehe; null
    /// if the direction is near zero or the line misses or merely touches the rectangle. For p (0,
    /// 5), q (10, 5), width 20 and height 10, tMin is 0 and tMax is 2, giving (0, 5) to (20, 5).
    /// </summary>
    internal static ((double X, double Y) Anfang, (double X, double Y) Ende)? Beschneide((double X, double Y) p, (double X, double Y) q, double breite, double hoehe)
    {
        var dx = q.X - p.X;
        var dy = q.Y - p.Y;
        if (!double.IsFinite(dx) || !double.IsFinite(dy) || dx * dx + dy * dy < 1e-24) return null;
        double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
        if (!Grenze(-dx, p.X, ref tMin, ref tMax) || !Grenze(dx, breite - p.X, ref tMin, ref tMax)
            || !Grenze(-dy, p.Y, ref tMin, ref tMax) || !Grenze(dy, hoehe - p.Y, ref tMin, ref tMax)
            || !(tMax > tMin) || !double.IsFinite(tMin) || !double.IsFinite(tMax))
            return null;
        return ((p.X + tMin * dx, p.Y + tMin * dy), (p.X + tMax * dx, p.Y + tMax * dy));
    }

    /// <summary>
    /// A negative pk marks an entering edge and raises tMin, a positive one a leaving edge and
    /// lowers tMax; a near-zero pk means the line is parallel to the edge, and it is kept only when
    /// qk puts p on the inner side.
    /// </summary>
    private static bool Grenze(double pk, double qk, ref double tMin, ref double tMax)
    {
        if (Math.Abs(pk) < 1e-15) return qk >= 0;
        var wert = qk / pk;
        if (pk < 0) tMin = Math.Max(tMin, wert);
        else tMax = Math.Min(tMax, wert);
        return true;
    }
}
