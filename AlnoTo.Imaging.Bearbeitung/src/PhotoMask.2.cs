namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Lineare Verlaufsmaske: Deckung 1 am Vollpunkt und darüber hinaus, Deckung 0 am Nullpunkt und
/// dahinter, dazwischen ein weicher Übergang entlang der Verbindungslinie der beiden Punkte. Die
/// Koordinaten sind normiert (0 bis 1), die Maske ist aber nicht auf das Bildrechteck beschränkt.
/// </summary>
public sealed record LinearGradientMask : PhotoMask
{
    private readonly double _fullX;
    private readonly double _fullY;
    private readonly double _zeroX;
    private readonly double _zeroY;

    public LinearGradientMask(double fullX, double fullY, double zeroX, double zeroY)
    {
        _fullX = Finite(fullX, nameof(fullX));
        _fullY = Finite(fullY, nameof(fullY));
        _zeroX = Finite(zeroX, nameof(zeroX));
        _zeroY = Finite(zeroY, nameof(zeroY));
        // The raw arguments can be compared because Finite returns them unchanged. Init setters
        // used later can still make the points coincide.
        if (fullX == zeroX && fullY == zeroY)
        {
            throw new ArgumentOutOfRangeException(nameof(zeroX),
                "Voll- und Nullpunkt des Verlaufs fallen zusammen; der Verlauf haette keine Richtung.");
        }
    }

    /// <summary>X-Koordinate des Punkts mit voller Wirkung (Deckung 1).</summary>
    public double FullX
    {
        get => _fullX;
        init => _fullX = Finite(value, nameof(FullX));
    }

    /// <summary>Y-Koordinate des Punkts mit voller Wirkung (Deckung 1).</summary>
    public double FullY
    {
        get => _fullY;
        init => _fullY = Finite(value, nameof(FullY));
    }

    /// <summary>X-Koordinate des Punkts mit verschwindender Wirkung (Deckung 0).</summary>
    public double ZeroX
    {
        get => _zeroX;
        init => _zeroX = Finite(value, nameof(ZeroX));
    }

    /// <summary>Y-Koordinate des Punkts mit verschwindender Wirkung (Deckung 0).</summary>
    public double ZeroY
    {
        get => _zeroY;
        init => _zeroY = Finite(value, nameof(ZeroY));
    }

    private protected override double ShapeCoverage(double u, double v, double aspectRatio)
    {
        // X differences are scaled by the aspect ratio so the projection works in pixel
        // proportions.
        var dx = (FullX - ZeroX) * aspectRatio;
        var dy = FullY - ZeroY;
        var lengthSquared = dx * dx + dy * dy;
        // Reached when init setters made both points equal. Returns 0 instead of dividing by zero.
        if (lengthSquared == 0)
        {
            return 0;
        }

        var px = (u - ZeroX) * aspectRatio;
        var py = v - ZeroY;
        // The projection is 0 at the zero point and 1 at the full point. Example: full (0.5, 0),
        // zero (0.5, 1), aspect 1, v = 0.25 gives 0.75, which Smooth turns into 0.84375.
        return Smooth((px * dx + py * dy) / lengthSquared);
    }
}

/// <summary>
/// Kreis- oder Ellipsenmaske mit freier Lage, Grösse und Drehung. Deckung 1 im Innern, sanfter
/// Übergang in Richtung Aussenkante über <see cref="Feather"/>; <see cref="Roundness"/> verschiebt
/// die Form zum Rechteck (negativ) oder zum Kreis (positiv).
/// </summary>
public sealed record RadialGradientMask : PhotoMask
{
    private readonly double _centerX;
    private readonly double _centerY;
    private readonly double _radiusX;
    private readonly double _radiusY;
    private readonly double _angle;
    private readonly double _feather;
    /// <summary>
    /// Midpoint is not a constructor parameter; 50 is its neutral default.
    /// </summary>
    private readonly double _midpoint = 50;
    private readonly double _roundness;

    public RadialGradientMask(double centerX, double centerY, double radiusX, double radiusY,
        double angleDegrees = 0, double feather = 50)
    {
        _centerX = Finite(centerX, nameof(centerX));
        _centerY = Finite(centerY, nameof(centerY));
        _radiusX = Radius(radiusX, nameof(radiusX));
        _radiusY = Radius(radiusY, nameof(radiusY));
        _angle = Finite(angleDegrees, nameof(angleDegrees));
        _feather = FeatherValue(feather, nameof(feather));
    }

    /// <summary>X der Mitte (normiert).</summary>
    public double CenterX
    {
        get => _centerX;
        init => _centerX = Finite(value, nameof(CenterX));
    }

    /// <summary>Y der Mitte (normiert).</summary>
    public double CenterY
    {
        get => _centerY;
        init => _centerY = Finite(value, nameof(CenterY));
    }

    /// <summary>Halbe Breite (normiert).</summary>
    public double RadiusX
    {
        get => _radiusX;
        init => _radiusX = Radius(value, nameof(RadiusX));
    }

    /// <summary>Halbe Höhe (normiert).</summary>
    public double RadiusY
    {
        get => _radiusY;
        init => _radiusY = Radius(value, nameof(RadiusY));
    }

    /// <summary>Drehung der Ellipse in Grad.</summary>
    public double AngleDegrees
    {
        get => _angle;
        init => _angle = Finite(value, nameof(AngleDegrees));
    }

    /// <summary>Weichheit der Aussenkante in Prozent vom Radius.</summary>
    public double Feather
    {
        get => _feather;
        init => _feather = FeatherValue(value, nameof(Feather));
    }

    /// <summary>
    /// Lage des Mittelpunkts des Übergangs in Prozent: 50 lässt den Übergang gleichmässig
    /// verlaufen, grössere Werte verschieben die Wirkung weiter zur Aussenkante.
    /// </summary>
    public double Midpoint
    {
        get => _midpoint;
        init
        {
            if (!double.IsFinite(value) || value is < 0 or > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(Midpoint), value,
                    "Der Mittelpunkt muss zwischen 0 und 100 liegen.");
            }

            _midpoint = value;
        }
    }

    /// <summary>Rundheit von -100 (rechteckiger) bis +100 (kreisförmiger).</summary>
    public double Roundness
    {
        get => _roundness;
        init
        {
            if (!double.IsFinite(value) || value is < -100 or > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(Roundness), value,
                    "Die Rundheit muss zwischen -100 und +100 liegen.");
            }

            _roundness = value;
        }
    }

    private static double Radius(double value, string paramName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(paramName, value,
                "Der Radius muss endlich und groesser als 0 sein.");
        }

        return value;
    }

    private static double FeatherValue(double value, string paramName)
    {
        if (!double.IsFinite(value) || value is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(paramName, value,
                "Die Weichheit muss zwischen 0 und 100 liegen.");
        }

        return value;
    }

    private protected override double ShapeCoverage(double u, double v, double aspectRatio)
    {
        var angle = AngleDegrees * Math.PI / 180;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        var dx = (u - CenterX) * aspectRatio;
        var dy = v - CenterY;
        // Rotates the offset into the ellipse's own axes.
        var x = dx * cos + dy * sin;
        var y = -dx * sin + dy * cos;

        // RadiusX is scaled the same way as dx, so both radii stay relative to their own axis.
        var rx = RadiusX * aspectRatio;
        var ry = RadiusY;
        // Both radii move toward their geometric mean while their product stays fixed. Example: rx
        // 0.4 and ry 0.1 give 0.283 and 0.141 at roundness 50, and 0.2 each at 100.
        if (Roundness > 0)
        {
            var t = Roundness / 100;
            var geometric = Math.Sqrt(rx * ry);
            rx = Math.Pow(rx, 1 - t) * Math.Pow(geometric, t);
            ry = Math.Pow(ry, 1 - t) * Math.Pow(geometric, t);
        }

        var ux = x / rx;
        var uy = y / ry;
        double radius;
        if (Roundness < 0)
        {
            // The exponent runs from 2 (ellipse) to 8 at roundness -100, which gives a squarer
            // outline.
            var exponent = 2 + 6 * (-Roundness / 100);
            radius = Math.Pow(Math.Pow(Math.Abs(ux), exponent) + Math.Pow(Math.Abs(uy), exponent), 1 / exponent);
        }
        else
        {
            radius = Math.Sqrt(ux * ux + uy * uy);
        }

        if (radius >= 1)
        {
            return 0;
        }

        var feather = Feather / 100;
        // With feather 0, every point inside has radius ≤ 1 and returns here, so the division
        // below never sees 0.
        if (radius <= 1 - feather)
        {
            return 1;
        }

        // 0 at the outer edge, rising to 1 at the inner edge of the band. Example: feather 50 and
        // radius 0.75 give 0.5.
        var belly = (1 - radius) / feather;
        if (Midpoint != 50)
        {
            // Stückweise lineare Umbildung: der Mittelpunkt landet bei 0,5, die Ränder bleiben bei 0 und 1.
            var mid = 1 - Midpoint / 100;
            // Midpoint 100 makes mid 0 and is guarded. At Midpoint 0, belly is below 1 here and
            // never reaches the second branch. Example: Midpoint 75 gives mid 0.25, mapping belly
            // 0.25 to 0.5.
            belly = belly <= mid
                ? mid > 0 ? 0.5 * belly / mid : 0
                : 0.5 + 0.5 * (belly - mid) / (1 - mid);
        }

        return Smooth(belly);
    }
}
