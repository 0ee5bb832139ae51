/*
 * Enumerates the length units in which a layout measurement can be expressed.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum LengthUnit
{
    Points,
    Millimeters,
    Inches,
    Centimeters,
    Picas,
    Ciceros,
    Agates,
    Mils,
    Pixels,
    Q,
    AmericanPoints,
    DecimalInches,
    Ha,
}
