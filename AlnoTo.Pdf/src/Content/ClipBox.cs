namespace AlnoTo.Pdf.Content;

/// <summary>
/// Achsenparallele, konservative Bounding-Box im Geraetekoordinatensystem.
/// Clipping geschieht fail-safe: nicht verstandene Geometrie verkleinert die
/// Box nie, sondern erweitert sie auf "ganze Seite" (<see cref="Unbounded"/>),
/// damit extrahierter Text nie faelschlich ausgeblendet wird.
/// </summary>
/// <param name="X0">Minimale X-Koordinate.</param>
/// <param name="Y0">Minimale Y-Koordinate.</param>
/// <param name="X1">Maximale X-Koordinate.</param>
/// <param name="Y1">Maximale Y-Koordinate.</param>
internal readonly record struct ClipBox(double X0, double Y0, double X1, double Y1)
{
    /// <summary>
    /// Unbegrenzte Box: kein Clipping; jeder Text ist sichtbar.
    /// </summary>
    public static readonly ClipBox Unbounded = new(double.NegativeInfinity, double.NegativeInfinity, double.PositiveInfinity, double.PositiveInfinity);

    /// <summary>
    /// Hat die Box eine endliche Ausdehnung (eine echte Einschraenkung ist aktiv)?
    /// </summary>
    public bool IsBounded => !double.IsNegativeInfinity(X0) || !double.IsNegativeInfinity(Y0) || !double.IsPositiveInfinity(X1) || !double.IsPositiveInfinity(Y1);

    /// <summary>
    /// Bildet die Achsen-Box eines ausgerichteten Rechtecks unter einer affinen Matrix
    /// konservativ als Achsen-Box der transformierten Ecken ab.
    /// </summary>
    /// <param name="x0">Minimale X-Koordinate des Quellrechtecks.</param>
    /// <param name="y0">Minimale Y-Koordinate des Quellrechtecks.</param>
    /// <param name="x1">Maximale X-Koordinate des Quellrechtecks.</param>
    /// <param name="y1">Maximale Y-Koordinate des Quellrechtecks.</param>
    /// <param name="matrix">Affine Matrix (Anwendung wie in PDF: x' = a*x + c*y + e).</param>
    /// <returns>Konservative Achsen-Box im Zielkoordinatensystem.</returns>
    public static ClipBox FromTransformedRect(double x0, double y0, double x1, double y1, TextMatrix matrix)
    {
        // All four corners are transformed because rotation or skew can make any corner the
        // extreme. Example: rect (0,0)-(10,5) under a=0, b=1, c=-1, d=0 maps to x 0,0,-5,-5 and y
        // 0,10,10,0, giving box (-5,0)-(0,10).
        Span<double> xs = stackalloc double[4];
        Span<double> ys = stackalloc double[4];
        int index = 0;
        foreach ((double x, double y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
        {
            xs[index] = matrix.A * x + matrix.C * y + matrix.E;
            ys[index] = matrix.B * x + matrix.D * y + matrix.F;
            index++;
        } // Ende von foreach ((double x, double y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
        double minX = Math.Min(Math.Min(xs[0], xs[1]), Math.Min(xs[2], xs[3]));
        double maxX = Math.Max(Math.Max(xs[0], xs[1]), Math.Max(xs[2], xs[3]));
        double minY = Math.Min(Math.Min(ys[0], ys[1]), Math.Min(ys[2], ys[3]));
        double maxY = Math.Max(Math.Max(ys[0], ys[1]), Math.Max(ys[2], ys[3]));
        // Overflow or NaN from the matrix yields Unbounded instead of a partial box, so clipping
        // never hides text on bad input.
        if (!double.IsFinite(minX) || !double.IsFinite(maxX) || !double.IsFinite(minY) || !double.IsFinite(maxY))
        {
            return Unbounded;
        } // Ende von if (!double.IsFinite(minX) || !double.IsFinite(maxX) || !double.IsFinite(minY) || !double.IsFinite(maxY))
        return new ClipBox(minX, minY, maxX, maxY);
    } // Ende von public static ClipBox FromTransformedRect(double x0, double y0, double x1, double y1, TextMatrix matrix)

    /// <summary>
    /// Schnitt zweier Boxen; garantiert nicht groesser als eine der beiden.
    /// </summary>
    /// <param name="other">Andere Box.</param>
    /// <returns>Schnittbox.</returns>
    public ClipBox Intersect(ClipBox other)
    {
        // Intersecting with Unbounded returns the other box unchanged, since the infinities lose
        // in Max and Min. Disjoint boxes give X0 greater than X1 or Y0 greater than Y1, and the
        // result is kept as is.
        return new ClipBox(
            X0: Math.Max(X0, other.X0),
            Y0: Math.Max(Y0, other.Y0),
            X1: Math.Min(X1, other.X1),
            Y1: Math.Min(Y1, other.Y1));
    } // Ende von public ClipBox Intersect(ClipBox other)

    /// <summary>
    /// Pruefung, ob sich die Achsen-Box des gegebenen Bereichs mit dieser Box schneidet.
    /// </summary>
    /// <param name="x0">Minimale X-Koordinate.</param>
    /// <param name="y0">Minimale Y-Koordinate.</param>
    /// <param name="x1">Maximale X-Koordinate.</param>
    /// <param name="y1">Maximale Y-Koordinate.</param>
    /// <returns>Ergebnis der Operation.</returns>
    public bool Overlaps(double x0, double y0, double x1, double y1)
    {
        // An unbounded box accepts every region without comparing.
        if (!IsBounded)
        {
            return true;
        } // Ende von if (!IsBounded)
        // Non-finite query coordinates count as overlapping, so text with unusable geometry is
        // kept visible.
        if (!double.IsFinite(x0) || !double.IsFinite(y0) || !double.IsFinite(x1) || !double.IsFinite(y1))
        {
            return true;
        } // Ende von if (!double.IsFinite(x0) || !double.IsFinite(y0) || !double.IsFinite(x1) || !double.IsFinite(y1))
        // Region corners may come in either order. Edges are inclusive, so a region that only
        // touches the box counts as overlapping.
        return Math.Min(x0, x1) <= X1 &&
               Math.Max(x0, x1) >= X0 &&
               Math.Min(y0, y1) <= Y1 &&
               Math.Max(y0, y1) >= Y0;
    } // Ende von public bool Overlaps(double x0, double y0, double x1, double y1)

    /// <summary>
    /// Pruefung, ob der Punkt innerhalb der Box liegt.
    /// </summary>
    /// <param name="x">X-Koordinate.</param>
    /// <param name="y">Y-Koordinate.</param>
    /// <returns>Ergebnis der Operation.</returns>
    public bool Contains(double x, double y) => Overlaps(x, y, x, y);
} // Ende von internal readonly record struct ClipBox(double X0, double Y0, double X1, double Y1)
