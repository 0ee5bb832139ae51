namespace AlnoTo.Fonts;

/// <summary>
/// Eine Bezierkurve vom Grad eins (Strecke), zwei (quadratisch) oder drei
/// (kubisch) mit ihren Stuetzstellen.
/// </summary>
/// <remarks>
/// Gerundete Glyphen sind nach TrueType quadratisch, nach CFF kubisch. Bei
/// einer Strecke sind P1, P2 und P3 der Endpunkt, bei einer quadratischen
/// Kurve sind P2 und P3 der Endpunkt.
/// </remarks>
internal readonly struct BezierKurve
{
    public BezierKurve(int grad, GlyphPoint p0, GlyphPoint p1, GlyphPoint p2, GlyphPoint p3)
    {
        Grad = grad;
        P0 = p0;
        P1 = p1;
        // The endpoint is always copied into P3, and into P2 for a quadratic, so Ende and the hull
        // need no check on the degree; a quadratic keeps its only control point in P1.
        P2 = grad >= 2 ? p2 : p1;
        P3 = grad == 3 ? p3 : (grad == 2 ? p2 : p1);
    }

    /// <summary>Grad eins, zwei oder drei.</summary>
    public int Grad { get; }

    public GlyphPoint P0 { get; }
    public GlyphPoint P1 { get; }
    public GlyphPoint P2 { get; }
    public GlyphPoint P3 { get; }

    /// <summary>Der Endpunkt.</summary>
    public GlyphPoint Ende => P3;

    /// <summary>Die Strecke von a nach b.</summary>
    public static BezierKurve Gerade(GlyphPoint a, GlyphPoint b)
        => new(1, a, b, b, b);

    /// <summary>Der Kurvenpunkt bei t zwischen 0 und 1.</summary>
    public GlyphPoint Punkt(double t)
    {
        var u = 1 - t;
        switch (Grad)
        {
            case 1:
                // For a line, P1 to P3 all hold the endpoint, so only P0 and P3 are read.
                return new GlyphPoint(u * P0.X + t * P3.X, u * P0.Y + t * P3.Y);
            case 2:
                return new GlyphPoint(
                    u * u * P0.X + 2 * u * t * P1.X + t * t * P3.X,
                    u * u * P0.Y + 2 * u * t * P1.Y + t * t * P3.Y);
            default:
                return new GlyphPoint(
                    u * u * u * P0.X + 3 * u * u * t * P1.X + 3 * u * t * t * P2.X + t * t * t * P3.X,
                    u * u * u * P0.Y + 3 * u * u * t * P1.Y + 3 * u * t * t * P2.Y + t * t * t * P3.Y);
        }
    }

    /// <summary>Die erste Ableitung nach t, also die Richtung der Kurve am Ort t.</summary>
    public GlyphPoint Ableitung(double t)
    {
        var u = 1 - t;
        switch (Grad)
        {
            case 1:
                // A line has the same direction everywhere, so t is not used.
                return new GlyphPoint(P3.X - P0.X, P3.Y - P0.Y);
            case 2:
                return new GlyphPoint(
                    2 * (u * (P1.X - P0.X) + t * (P3.X - P1.X)),
                    2 * (u * (P1.Y - P0.Y) + t * (P3.Y - P1.Y)));
            default:
                return new GlyphPoint(
                    3 * (u * u * (P1.X - P0.X) + 2 * u * t * (P2.X - P1.X) + t * t * (P3.X - P2.X)),
                    3 * (u * u * (P1.Y - P0.Y) + 2 * u * t * (P2.Y - P1.Y) + t * t * (P3.Y - P2.Y)));
        }
    }

    /// <summary>Die zweite Ableitung nach t.</summary>
    public GlyphPoint Ableitung2(double t)
    {
        switch (Grad)
        {
            case 1:
                return new GlyphPoint(0, 0);
            case 2:
                return new GlyphPoint(
                    2 * (P3.X - 2 * P1.X + P0.X),
                    2 * (P3.Y - 2 * P1.Y + P0.Y));
            default:
                var u = 1 - t;
                return new GlyphPoint(
                    6 * (u * (P2.X - 2 * P1.X + P0.X) + t * (P3.X - 2 * P2.X + P1.X)),
                    6 * (u * (P2.Y - 2 * P1.Y + P0.Y) + t * (P3.Y - 2 * P2.Y + P1.Y)));
        }
    }

    /// <summary>
    /// Teilt die Kurve bei t und gibt den Anfangs- und den Endteil. Die Teile
    /// behalten den Grad.
    /// </summary>
    public (BezierKurve Anfang, BezierKurve Ende) Teile(double t)
    {
        switch (Grad)
        {
            case 1:
            {
                var m = Punkt(t);
                return (Gerade(P0, m), Gerade(m, P3));
            }
            case 2:
            {
                // A quadratic curve has its endpoint in P3, so P2 is skipped here.
                var p01 = Lerp(P0, P1, t);
                var p12 = Lerp(P1, P3, t);
                var m = Lerp(p01, p12, t);
                // Both halves repeat the split point in P2 and P3 to keep the quadratic layout.
                return (
                    new BezierKurve(2, P0, p01, m, m),
                    new BezierKurve(2, m, p12, P3, P3));
            }
            default:
            {
                // De-Casteljau-Aufteilung
                var p01 = Lerp(P0, P1, t);
                // Example at t = 0.5 with P0 (0,0), P1 (0,1), P2 (1,1), P3 (1,0): p012
                // (0.25,0.75), p123 (0.75,0.75), split point m (0.5,0.75).
                var p12 = Lerp(P1, P2, t);
                var p23 = Lerp(P2, P3, t);
                var p012 = Lerp(p01, p12, t);
                var p123 = Lerp(p12, p23, t);
                var m = Lerp(p012, p123, t);
                return (
                    new BezierKurve(3, P0, p01, p012, m),
                    new BezierKurve(3, m, p123, p23, P3));
            }
        }
    }

    /// <summary>Das Teilstueck von t0 bis t1.</summary>
    public BezierKurve Stueck(double t0, double t1)
    {
        // The full range returns the curve unchanged, so nothing is recomputed.
        if (t0 <= 0 && t1 >= 1)
        {
            return this;
        }

        var hinten = t1 >= 1 ? this : Teile(t1).Anfang;
        if (t0 <= 0)
        {
            return hinten;
        }

        // After the cut at t1, the front part runs over 0..1 for the old range 0..t1, so t0 is
        // rescaled. For example, t0 0.2 and t1 0.5 give 0.4. This assumes 0 < t0 < t1.
        return hinten.Teile(t0 / t1).Ende;
    }

    /// <summary>Dieselbe Kurve, in der umgekehrten Richtung durchlaufen.</summary>
    public BezierKurve Umgekehrt()
    {
        switch (Grad)
        {
            case 1:
                return Gerade(P3, P0);
            case 2:
                // A reversed quadratic keeps its one control point and repeats the new endpoint
                // P0.
                return new BezierKurve(2, P3, P1, P0, P0);
            default:
                return new BezierKurve(3, P3, P2, P1, P0);
        }
    }

    /// <summary>Die Kurve mit ersetztem Anfang und Ende; die inneren Stuetzstellen bleiben, wie sie sind.</summary>
    public BezierKurve MitEnden(GlyphPoint anfang, GlyphPoint ende)
    {
        switch (Grad)
        {
            case 1:
                return Gerade(anfang, ende);
            case 2:
                // The new end goes into both P2 and P3 so the quadratic layout holds.
                return new BezierKurve(2, anfang, P1, ende, ende);
            default:
                return new BezierKurve(3, anfang, P1, P2, ende);
        }
    }

    /// <summary>
    /// Die achsenparallele Huelle der Stuetzstellen (kleinstes x, kleinstes y,
    /// groesstes x, groesstes y); die Kurve liegt darin.
    /// </summary>
    public (double Links, double Unten, double Rechts, double Oben) Huelle()
    {
        // The curve lies inside the hull of its control points. For degrees 1 and 2 the repeated
        // endpoint does not make it wider.
        var links = Math.Min(Math.Min(P0.X, P1.X), Math.Min(P2.X, P3.X));
        var unten = Math.Min(Math.Min(P0.Y, P1.Y), Math.Min(P2.Y, P3.Y));
        var rechts = Math.Max(Math.Max(P0.X, P1.X), Math.Max(P2.X, P3.X));
        var oben = Math.Max(Math.Max(P0.Y, P1.Y), Math.Max(P2.Y, P3.Y));
        return (links, unten, rechts, oben);
    }

    /// <summary>Ob die inneren Stuetzstellen hoechstens um die Toleranz von der Sehne zwischen den Enden abweichen.</summary>
    public bool IstFlach(double toleranz)
    {
        if (Grad == 1)
        {
            return true;
        }

        // A quadratic has only one inner point, P1. Its P2 is the endpoint and is not tested.
        return AbstandZurSehne(P1) <= toleranz
               && (Grad == 2 || AbstandZurSehne(P2) <= toleranz);
    }

    /// <summary>Die groesste Ausdehnung (das groessere von Breite und Höhe der Huelle).</summary>
    public double Ausdehnung()
    {
        var (links, unten, rechts, oben) = Huelle();
        return Math.Max(rechts - links, oben - unten);
    }

    /// <summary>
    /// Die Stellen t im Inneren der Kurve, an denen die Ableitung in x oder y
    /// verschwindet, aufsteigend sortiert.
    /// </summary>
    public List<double> Extremstellen()
    {
        var werte = new List<double>();
        if (Grad == 2)
        {
            // Per axis the derivative is 2((1-t)a + t b), which is zero at t = a/(a-b). For
            // example, a 2 and b -2 give 0.5. A line adds no values.
            Linear(P1.X - P0.X, P3.X - P1.X, werte);
            Linear(P1.Y - P0.Y, P3.Y - P1.Y, werte);
        }
        else if (Grad == 3)
        {
            // The cubic derivative divided by 3 is a(1-t)² + 2b(1-t)t + c t², a quadratic in t.
            Quadratisch(P1.X - P0.X, P2.X - P1.X, P3.X - P2.X, werte);
            Quadratisch(P1.Y - P0.Y, P2.Y - P1.Y, P3.Y - P2.Y, werte);
        }

        // The values for x and y are merged without removing duplicates, so one t can occur twice.
        werte.Sort();
        return werte;
    }

    /// <summary>
    /// Der Abstand des Punktes zur Kurve und die Stelle darauf, die ihm am
    /// nächsten liegt.
    /// </summary>
    public (double Abstand, double T) Naechster(GlyphPoint p)
    {
        if (Grad == 1)
        {
            var dx = P3.X - P0.X;
            var dy = P3.Y - P0.Y;
            var laenge2 = dx * dx + dy * dy;
            // A line of zero length gives t 0. Otherwise the projection is clamped to the segment.
            var tGerade = laenge2 > 0
                ? Math.Clamp(((p.X - P0.X) * dx + (p.Y - P0.Y) * dy) / laenge2, 0, 1)
                : 0;
            return (Abstand(Punkt(tGerade), p), tGerade);
        }

        // grobes Raster, dann Newton auf dem nächsten Stuetzwert.
        var tBest = 0.0;
        var abstand2 = double.MaxValue;
        // The 17 grid points at steps of 1/16 give a starting value so Newton does not settle in a
        // far local minimum.
        for (var i = 0; i <= 16; i++)
        {
            var t = i / 16.0;
            var d = Abstand2(Punkt(t), p);
            if (d < abstand2)
            {
                abstand2 = d;
                tBest = t;
            }
        }

        var t2 = tBest;
        for (var iter = 0; iter < 12; iter++)
        {
            var b = Punkt(t2);
            var du = Ableitung(t2);
            var d2 = Ableitung2(t2);
            // Newton works on f(t) = (B-p)·B'. Its derivative is |B'|² + (B-p)·B''.
            var ableitung = (b.X - p.X) * du.X + (b.Y - p.Y) * du.Y;
            var zaehler = du.X * du.X + du.Y * du.Y + (b.X - p.X) * d2.X + (b.Y - p.Y) * d2.Y;
            // Written as a negation so that a NaN denominator also stops the iteration.
            if (!(Math.Abs(zaehler) > 1e-300))
            {
                break;
            }

            // The clamp keeps each step on the curve.
            var naechstes = Math.Clamp(t2 - ableitung / zaehler, 0, 1);
            if (Math.Abs(naechstes - t2) < 1e-15)
            {
                t2 = naechstes;
                break;
            }

            t2 = naechstes;
        }

        var verfeinert = Abstand2(Punkt(t2), p);
        // The Newton result is kept only if it is closer than the best grid point, so the result
        // is never worse than the grid.
        if (verfeinert < abstand2)
        {
            abstand2 = verfeinert;
            tBest = t2;
        }

        return (Math.Sqrt(abstand2), tBest);
    }

    /// <summary>Der Abstand zweier Punkte.</summary>
    public static double Abstand(GlyphPoint a, GlyphPoint b)
        => Math.Sqrt(Abstand2(a, b));

    private static double Abstand2(GlyphPoint a, GlyphPoint b)
        => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

    /// <summary>Der Abstand eines Punktes zur Sehne zwischen den Enden.</summary>
    private double AbstandZurSehne(GlyphPoint p)
    {
        var dx = P3.X - P0.X;
        var dy = P3.Y - P0.Y;
        var laenge = Math.Sqrt(dx * dx + dy * dy);
        // A chord of zero length has no direction, so the distance to P0 is used.
        if (laenge < 1e-300)
        {
            return Abstand(p, P0);
        }

        var t = ((p.X - P0.X) * dx + (p.Y - P0.Y) * dy) / (laenge * laenge);
        // Points that project beyond an end are measured to that end, giving the distance to the
        // segment rather than to the infinite line.
        if (t < 0)
        {
            return Abstand(p, P0);
        }

        if (t > 1)
        {
            return Abstand(p, P3);
        }

        // The cross product divided by the length gives the perpendicular distance.
        return Math.Abs((p.X - P0.X) * dy - (p.Y - P0.Y) * dx) / laenge;
    }

    private static GlyphPoint Lerp(GlyphPoint a, GlyphPoint b, double t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>Die Nullstelle der linearen Ableitung einer Achse einer quadratischen Kurve.</summary>
    private static void Linear(double a, double b, List<double> into)
    {
        var nenner = a - b;
        if (nenner == 0)
        {
            return;
        }

        Aufnehmen(a / nenner, into);
    }

    /// <summary>Die Nullstellen der quadratischen Ableitung einer Achse einer kubischen Kurve.</summary>
    private static void Quadratisch(double a, double b, double c, List<double> into)
    {
        // These are the coefficients of A t² + B t + C, expanded from the form used in
        // Extremstellen.
        var A = a - 2 * b + c;
        var B = 2 * (b - a);
        var C = a;
        var skala = Math.Max(Math.Abs(a), Math.Max(Math.Abs(b), Math.Abs(c)));
        if (skala == 0)
        {
            return;
        }

        // The threshold is relative to the size of the inputs, so a near-zero A is treated as
        // linear and does not divide by a tiny value.
        if (Math.Abs(A) <= 1e-12 * skala)
        {
            if (B != 0)
            {
                Aufnehmen(-C / B, into);
            }

            return;
        }

        var diskriminante = B * B - 4 * A * C;
        if (diskriminante < 0)
        {
            return;
        }

        var wurzel = Math.Sqrt(diskriminante);
        // This form avoids subtracting nearly equal values. The roots are q/A and C/q.
        var q = -0.5 * (B + Math.Sign(B == 0 ? 1 : B) * wurzel);
        Aufnehmen(q / A, into);
        // q is zero only when B and the discriminant are both zero. Then C is zero too, and the
        // double root was already taken as q/A.
        if (q != 0)
        {
            Aufnehmen(C / q, into);
        }
    }

    private static void Aufnehmen(double t, List<double> into)
    {
        // nahe den Enden zaehlt die Stelle nicht, sie fiele beim Aufteilen fort
        if (t > 1e-9 && t < 1 - 1e-9 && double.IsFinite(t))
        {
            into.Add(t);
        }
    }
}
