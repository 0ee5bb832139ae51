namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Zweiseitige Verlaufsmaske zwischen dem Nullpunkt (<see cref="ZeroX" />, <see cref="ZeroY" />)
/// und dem zweiten Nullpunkt (<see cref="Zero2X" />, <see cref="Zero2Y" />). Auf den Senkrechten
/// durch die beiden Nullpunkte ist die Wirkung null, zur Mitte ihrer Verbindung hin steigt sie an;
/// im Bereich <see cref="FullPointDistance" /> um die Mitte ist sie voll. Der Verlauf ist
/// symmetrisch zur Mitte.
/// </summary>
public sealed record BidirectionalGradientMask : PhotoMask
{
    private readonly double _fullPointDistance;

    /// <summary>Horizontaler Nullpunkt in relativen Koordinaten.</summary>
    public double ZeroX { get; }

    /// <summary>Vertikaler Nullpunkt in relativen Koordinaten.</summary>
    public double ZeroY { get; }

    /// <summary>Horizontaler zweiter Nullpunkt in relativen Koordinaten.</summary>
    public double Zero2X { get; }

    /// <summary>Vertikaler zweiter Nullpunkt in relativen Koordinaten.</summary>
    public double Zero2Y { get; }

    /// <summary>
    /// Anteil der halben Verbindung der Nullpunkte, gemessen von ihrer Mitte, in dem die
    /// Wirkung voll ist. Muss zwischen 0 und 1 liegen.
    /// </summary>
    public double FullPointDistance
    {
        get => _fullPointDistance;
        init
        {
            if (!double.IsFinite(value)
                || value < 0
                || value > 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(FullPointDistance),
                    value,
                    "FullPointDistance muss zwischen 0 und 1 liegen.");
            }

            _fullPointDistance = value;
        }
    }

    /// <param name="zeroX">Horizontaler Nullpunkt in relativen Koordinaten.</param>
    /// <param name="zeroY">Vertikaler Nullpunkt in relativen Koordinaten.</param>
    /// <param name="zero2X">Horizontaler zweiter Nullpunkt in relativen Koordinaten.</param>
    /// <param name="zero2Y">Vertikaler zweiter Nullpunkt in relativen Koordinaten.</param>
    /// <param name="fullPointDistance">
    /// Anteil der halben Verbindung um die Mitte mit voller Wirkung. Muss zwischen 0 und 1 liegen.
    /// </param>
    public BidirectionalGradientMask(
        double zeroX,
        double zeroY,
        double zero2X,
        double zero2Y,
        double fullPointDistance)
    {
        ZeroX = Finite(zeroX, nameof(zeroX));
        ZeroY = Finite(zeroY, nameof(zeroY));
        Zero2X = Finite(zero2X, nameof(zero2X));
        Zero2Y = Finite(zero2Y, nameof(zero2Y));
        // The raw arguments are compared. Coinciding points would make lengthSquared 0 in
        // ShapeCoverage and turn the projection into a division by zero.
        if (zeroX == zero2X && zeroY == zero2Y)
        {
            throw new ArgumentOutOfRangeException(
                nameof(zero2X),
                "Die zwei Nullpunkte des Verlaufs fallen zusammen.");
        }

        // This goes through the init accessor, so the constructor gets the same 0 to 1 check as an
        // object initializer.
        FullPointDistance = fullPointDistance;
    }

    /// <summary>
    /// Die Stelle wird auf die Verbindung der Nullpunkte projiziert, horizontal mit dem
    /// Seitenverhältnis gestreckt; ihr Abstand von der Mitte, bezogen auf die halbe Verbindung,
    /// bestimmt die Wirkung.
    /// </summary>
    private protected override double ShapeCoverage(double u, double v, double aspectRatio)
    {
        // X is stretched by the aspect ratio so the projection is measured in image proportions,
        // not in the relative square.
        double dx = (Zero2X - ZeroX) * aspectRatio;
        double dy = Zero2Y - ZeroY;
        double lengthSquared = dx * dx + dy * dy;
        // The projection parameter is 0 at the first zero point and 1 at the second. For 0.5 the
        // distance is 0, for 0 or 1 it is 1, and for 0.25 it is 0.5. Points beyond either zero
        // point give more than 1.
        double distance =
            Math.Abs((((u - ZeroX) * aspectRatio) * dx + (v - ZeroY) * dy) / lengthSquared - 0.5)
            / 0.5;
        if (distance <= FullPointDistance)
        {
            return 1;
        }

        // With FullPointDistance 1, every distance is either at most 1 or at least 1, so the
        // division by zero is never reached. Example: FullPointDistance 0.5 and distance 0.75 give
        // Smooth(0.25 / 0.5) = Smooth(0.5).
        return distance >= 1 ? 0 : Smooth((1 - distance) / (1 - FullPointDistance));
    }
}
