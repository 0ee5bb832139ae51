/*
 * Holds one CIE XYZ triple as an immutable value and prints it the same way in every culture.
 */
using System.Globalization;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Ein CIE-XYZ-Wert.
/// </summary>
public readonly record struct IccXyz(double X, double Y, double Z)
{
    /// <summary>
    /// The invariant culture keeps the decimal point a period; "0.######" rounds to six decimals
    /// and drops trailing zeros, so X = 0.5 prints as "0.5".
    /// </summary>
    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"XYZ({X:0.######}, {Y:0.######}, {Z:0.######})");
}
