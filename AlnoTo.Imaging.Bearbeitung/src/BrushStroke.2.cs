namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Ein Pinselstrich aus mindestens einem Punkt.
/// Mehrere Punkte bilden einen Streckenzug; Punkte, <see cref="Radius"/>,
/// <see cref="Feather"/> und <see cref="Flow"/> gehen in den Wert ein.
/// </summary>
public sealed record BrushStroke
{
    /// <param name="points">Streckenzugpunkte (mindestens einer), danach nicht veränderbar.</param>
    /// <param name="radius">Pinselradius in relativen Koordinaten; endlich und größer als 0.</param>
    /// <param name="feather">0 hart, 100 weich.</param>
    /// <param name="flow">0 unwirksam, 100 deckend.</param>
    public BrushStroke(
        IReadOnlyList<BrushPoint> points,
        double radius,
        double feather = 50,
        double flow = 100)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0)
        {
            throw new ArgumentException("Ein Pinselstrich braucht mindestens einen Punkt.", nameof(points));
        }

        foreach (BrushPoint point in points)
        {
            ArgumentNullException.ThrowIfNull(point, nameof(points));
        }

        // A positive radius keeps Shape's divisor nonzero whenever the aspect ratio is positive.
        if (!double.IsFinite(radius) || radius <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(radius), radius,
                "Der Pinselradius muss endlich und groesser als 0 sein.");
        }

        if (!double.IsFinite(feather) || feather < 0 || feather > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(feather), feather, "Die Weichheit muss zwischen 0 und 100 liegen.");
        }

        if (!double.IsFinite(flow) || flow < 0 || flow > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(flow), flow, "Der Fluss muss zwischen 0 und 100 liegen.");
        }

        // The array copy detaches the points from later changes to the caller's list.
        Points = new ValueList<BrushPoint>(points.ToArray());
        Radius = radius;
        Feather = feather;
        Flow = flow;
    }

    public IReadOnlyList<BrushPoint> Points { get; }

    public double Radius { get; }
    public double Feather { get; }
    public double Flow { get; }

    /// <summary>
    /// Anzahl der Abschnitte; ein einzelner Punkt gilt als ein Abschnitt ohne Länge.
    /// </summary>
    internal int SegmentCount => Points.Count == 1 ? 1 : Points.Count - 1;

    /// <summary>
    /// Abdeckung des Strichs an einer Stelle im relativen Koordinatenraum über alle
    /// Abschnitte; die Maske durchsucht statt aller Abschnitte nur die der Rasterzelle
    /// der Stelle.
    /// </summary>
    internal double CoverageAt(double u, double v, double aspectRatio)
    {
        double pixelX = u * aspectRatio;
        double distance = double.PositiveInfinity;
        // This takes the minimum over all segments, the same value BrushMask gets from the
        // segments in a cell.
        for (int segment = 0; segment < SegmentCount; segment++)
        {
            distance = Math.Min(distance, SegmentDistance(segment, pixelX, v, aspectRatio));
        }

        return Shape(distance, aspectRatio);
    }

    /// <summary>
    /// Abstand der Stelle vom Abschnitt in relativen Koordinaten mit Seitenverhältnis;
    /// ein einzelner Punkt gilt als ein Abschnitt ohne Länge.
    /// </summary>
    internal double SegmentDistance(int index, double px, double py, double aspectRatio)
    {
        BrushPoint a = Points[index];
        BrushPoint b = Points.Count == 1 ? a : Points[index + 1];
        return Distance(px, py, a.X * aspectRatio, a.Y, b.X * aspectRatio, b.Y);
    }

    /// <summary>
    /// Formung des Striches aus dem Abstand einer Stelle: innen voller Wert, im äußeren
    /// Anteil <see cref="Feather"/>/100 des Radius weich auslaufend, skaliert mit dem Fluss.
    /// </summary>
    internal double Shape(double distance, double aspectRatio)
    {
        // The radius is scaled like pixelX, so the distance and the radius are in the same units.
        double normalized = distance / (Radius * aspectRatio);
        if (normalized >= 1)
        {
            return 0;
        }

        double transition = Feather / 100;
        // With Feather 0 the transition is 0. Since normalized < 1 here, the first branch always
        // applies and there is no division by zero. Example: Feather 50 and normalized 0.75 give
        // Smooth(0.25 / 0.5).
        double shape = normalized <= 1 - transition ? 1 : PhotoMask.Smooth((1 - normalized) / transition);
        // Flow scales the whole profile. Flow 50 caps this stroke's coverage at 0.5.
        return shape * Flow / 100;
    }

    /// <summary>
    /// Abstand einer Stelle von Abschnitt AB.
    /// </summary>
    private static double Distance(double px, double py, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double lengthSquared = dx * dx + dy * dy;
        // Clamping measures points beyond an end against that endpoint. Example: A (0,0), B (2,0),
        // P (3,1) gives t = 1.5, clamped to 1, so the distance is √2. A zero-length segment uses
        // A.
        double t = lengthSquared == 0 ? 0 : Math.Clamp(
            ((px - ax) * dx + (py - ay) * dy) / lengthSquared, 0, 1);
        double x = px - (ax + t * dx);
        double y = py - (ay + t * dy);
        return Math.Sqrt(x * x + y * y);
    }
}
