using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace AlnoTo.Layout;
/// <summary>
///  Eigene Masz-Einheit
/// </summary>
public readonly record struct CustomUnit : IEquatable<CustomUnit>
{
    private readonly double _pointsPerUnit;
    /// <summary>
    /// The constructor is private, so the factor is set only through FromPointsPerInch or
    /// FromPointsPerUnit, and both reject zero, negative and non-finite input.
    /// </summary>
    private CustomUnit(double pointsPerUnit) { _pointsPerUnit = pointsPerUnit; }
    /// <summary>
    /// Umrechnung in PostScript-Point (positiv)
    /// </summary>
    public double PointsPerUnit => _pointsPerUnit;
    /// <summary>
    /// Maszstabs-Unterteilung aus Umrechnung in PostScript-Point (Unit pro Inch). (positiv)
    /// </summary>
    public static CustomUnit FromPointsPerInch(double pointsPerInch)
    {
        Require(pointsPerInch, nameof(pointsPerInch));
        // Divides the points in one inch by the argument, so an argument of 6 yields a unit one
        // sixth of an inch long.
        return new CustomUnit(UnitConverter.PointsPer(LengthUnit.Inches) / pointsPerInch);
    }
    /// <summary>
    /// Umrechnung in PostScript-Point
    /// </summary>
    public static CustomUnit FromPointsPerUnit(double pointsPerUnit)
    {
        Require(pointsPerUnit, nameof(pointsPerUnit));
        return new CustomUnit(pointsPerUnit);
    }
    /// <summary>
    /// Umrechnung in PostScript-Point
    /// </summary>
    public double ToPoints(double value)
    {
        RequireFiniteValue(value, nameof(value));
        return value * PointsPerUnit;
    }
    /// <summary>
    /// Umrechnung aus PostScript-Point
    /// </summary>
    public double FromPoints(double points)
    {
        RequireFiniteValue(points, nameof(points));
        // Require already rejected a zero factor in both factories. Example: with 2 points per
        // unit, 6 points give 3 units and ToPoints(3) gives 6.
        return points / PointsPerUnit;
    }
    /// <summary>
    /// Validierung. Wir gehen davon aus, dasz der Wert der Masz-Grosze entspricht. (raster)
    /// </summary>
    private static void Require(double value, string parameterName)
    {
        // NaN fails IsFinite, so it is rejected along with infinities, zero and negatives.
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentException("Das Raster muss endlich und groesser als 0 sein.", parameterName);
    }
    /// <summary>
    /// Validierung. Wir gehen davon aus, dasz der Wert eine endliche Zahl ist.
    /// </summary>
    private static void RequireFiniteValue(double value, string parameterName)
    {
        if (!double.IsFinite(value))
            throw new ArgumentException("Der Wert muss endlich sein.", parameterName);
    }
}
