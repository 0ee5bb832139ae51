/*
 * Maps each LengthUnit to a factor of points per unit and converts lengths with it.
 * TryGetPointsPer holds the table, and PointsPer turns an unknown unit into an exception.
 * ToPoints, FromPoints and Convert multiply or divide by that factor after checking that the value
 * is finite.
 */
using System;

namespace AlnoTo.Layout;

/// <summary>
/// Eine Heimstatt fuer die Punkt-Umrechnung aller Masseinheiten (1 Punkt = 1/72 Zoll).
/// </summary>
public static class UnitConverter
{
    /// <summary>
    /// 72 points per inch; the millimetre factor follows as 72 / 25.4 ≈ 2.8346.
    /// </summary>
    private const double PointsPerInchValue = 72.0;
    private const double PointsPerMillimeterValue = PointsPerInchValue / 25.4;
    // Didot-Punkt in mm.
    private const double DidotPointMillimeters = 0.376065;

    /// <summary>Punkte je Einheit ueber <see cref="TryGetPointsPer"/>; unbekannte Einheit wirft.</summary>
    public static double PointsPer(LengthUnit unit)
    {
        if (!TryGetPointsPer(unit, out var pointsPerUnit))
        {
            throw new ArgumentOutOfRangeException(nameof(unit), unit, "Unbekannte Einheit.");
        }
        return pointsPerUnit;
    }

    /// <summary>Skalarzahl „Punkte je Einheit"; false bei unbekannter Einheit.</summary>
    public static bool TryGetPointsPer(LengthUnit unit, out double pointsPerUnit)
    {
        // Several units share a factor: Inches and DecimalInches both return 72, and Q and Ha
        // return the same value, so Convert treats each pair as identical.
        switch (unit)
        {
            case LengthUnit.Points:
                pointsPerUnit = 1d;                          // 1 Punkt = 1/72 Zoll
                return true;
            case LengthUnit.Millimeters:
                pointsPerUnit = PointsPerMillimeterValue;    // 72/25.4
                return true;
            case LengthUnit.Centimeters:
                pointsPerUnit = 28.34645669291339;           // 72/2.54
                return true;
            case LengthUnit.Inches:
                pointsPerUnit = PointsPerInchValue;
                return true;
            case LengthUnit.Picas:
                pointsPerUnit = 12.0;
                return true;
            case LengthUnit.Ciceros:
                pointsPerUnit = 12.792132283464566;          // 12 Didot-Punkte
                return true;
            case LengthUnit.Agates:
                pointsPerUnit = 5.142857142857143;           // 72/14
                return true;
            case LengthUnit.Mils:
                pointsPerUnit = 0.072;                       // 1/1000 Zoll
                return true;
            case LengthUnit.Pixels:
                pointsPerUnit = 0.75;                        // 72/96
                return true;
            case LengthUnit.Q:
                pointsPerUnit = 0.7086614173228347;          // 1/4 mm
                return true;
            case LengthUnit.AmericanPoints:
                pointsPerUnit = 0.9962640099626402;
                return true;
            case LengthUnit.DecimalInches:
                pointsPerUnit = PointsPerInchValue;
                return true;
            case LengthUnit.Ha:
                pointsPerUnit = 0.7086614173228347;          // wie Q
                return true;
            default:
                // The out parameter must be assigned on every path; the 0 returned with false
                // never reaches a caller through PointsPer, which throws instead.
                pointsPerUnit = 0d;
                return false;
        }
    }

    /// <summary>Wert in der Einheit nach Punkten umrechnen.</summary>
    public static double ToPoints(double value, LengthUnit unit)
    {
        // The unit is checked before the value, so an unknown unit with a NaN value reports the
        // unit.
        var pointsPerUnit = PointsPer(unit);
        RequireFinite(value, nameof(value));
        return value * pointsPerUnit;
    }

    /// <summary>Punkte zurueck nach <paramref name="unit"/> umrechnen.</summary>
    public static double FromPoints(double points, LengthUnit unit)
    {
        var pointsPerUnit = PointsPer(unit);
        RequireFinite(points, nameof(points));
        // Every factor the table returns is nonzero, so this never divides by zero; for example,
        // 36 points in Inches give 0.5.
        return points / pointsPerUnit;
    }

    /// <summary><paramref name="value"/> von einer Einheit in eine andere umrechnen.</summary>
    public static double Convert(double value, LengthUnit from, LengthUnit to)
    {
        var fromPointsPerUnit = PointsPer(from);
        var toPointsPerUnit = PointsPer(to);
        RequireFinite(value, nameof(value));
        // Equal factors skip the arithmetic and return the value unchanged, avoiding rounding for
        // pairs such as Inches and DecimalInches. Otherwise, 10 mm to Picas, for example, is 10 ×
        // 2.8346 / 12 ≈ 2.362.
        return fromPointsPerUnit == toPointsPerUnit
            ? value
            : (value * fromPointsPerUnit) / toPointsPerUnit;
    }

    /// <summary>
    /// Shared by the three conversions; infinity and NaN both throw ArgumentException naming the
    /// caller's parameter.
    /// </summary>
    private static void RequireFinite(double value, string parameterName)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentException("Der Wert muss endlich sein.", parameterName);
        }
    }
}
