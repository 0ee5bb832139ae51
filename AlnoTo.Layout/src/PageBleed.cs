using System;

namespace AlnoTo.Layout;

/// <summary>
/// Anschnitt am Blattrand in Punkten. Unveraenderliche Wertstruktur; Erzeugung ueber
/// <see cref="Uniform"/>/<see cref="Sides"/>, jeder Wert muss endlich und groesser oder gleich 0 sein.
///
/// <para>Einheiten: <see cref="Uniform"/>/<see cref="Sides"/> wahlweise in einer
/// <see cref="LengthUnit"/> (ueber <see cref="UnitConverter"/>, Standard Punkte).</para>
/// </summary>
public readonly record struct PageBleed : IEquatable<PageBleed>
{
    /// <summary>
    /// The constructor is private, so every value comes from Uniform, Sides or default. Each side
    /// is therefore finite and at least 0 points.
    /// </summary>
    private PageBleed(double top, double right, double bottom, double left)
    {
        Top = top;
        Right = right;
        Bottom = bottom;
        Left = left;
    }

    /// <summary>Kein Anschnitt (alle Seiten 0) — der Standardwert.</summary>
    public static PageBleed None => default;

    /// <summary>Oberer Anschnitt in Punkten (0 = keiner).</summary>
    public double Top { get; }

    /// <summary>Rechter Anschnitt in Punkten (0 = keiner).</summary>
    public double Right { get; }

    /// <summary>Unterer Anschnitt in Punkten (0 = keiner).</summary>
    public double Bottom { get; }

    /// <summary>Linker Anschnitt in Punkten (0 = keiner).</summary>
    public double Left { get; }

    /// <summary>True wenn kein Anschnitt vorliegt (alle Seiten 0).</summary>
    public bool IsNone => Top == 0.0 && Right == 0.0 && Bottom == 0.0 && Left == 0.0;

    /// <summary>Gleicher Anschnitt auf allen Seiten — wahlweise in <paramref name="unit"/> (Standard
    /// Punkte). Der Wert muss endlich und groesser oder gleich 0 sein.</summary>
    public static PageBleed Uniform(double value, LengthUnit unit = LengthUnit.Points)
    {
        // The value is checked in the given unit and then converted. For example, Uniform(3,
        // Millimeters) gives 3 × 72/25.4 ≈ 8.50 pt on each side.
        var points = ToPoints(value, unit, nameof(value));
        return new PageBleed(points, points, points, points);
    }

    /// <summary>Anschnitt je Seite — wahlweise in <paramref name="unit"/> (Standard Punkte).</summary>
    public static PageBleed Sides(double top, double right, double bottom, double left,
        LengthUnit unit = LengthUnit.Points)
    {
        // Sides are converted in the order top, right, bottom, left, and the first invalid one
        // throws with its own parameter name.
        return new PageBleed(ToPoints(top, unit, nameof(top)), ToPoints(right, unit, nameof(right)),
            ToPoints(bottom, unit, nameof(bottom)), ToPoints(left, unit, nameof(left)));
    }

    private static double ToPoints(double value, LengthUnit unit, string parameterName)
    {
        // Zero is allowed, while negative, NaN and infinite values are rejected. This check runs
        // before PointsPer, so a bad value is reported before an unknown unit.
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentException("Der Rand muss endlich und groesser oder gleich 0 sein.", parameterName);
        }
        return value * UnitConverter.PointsPer(unit);
    }
}
