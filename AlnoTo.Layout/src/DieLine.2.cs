using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Stanz-, Ritz- und Perforationslinien als Vektorpfade mit eigener Spotfarbe, Strichstaerke und
/// Strichmuster; fuer die Vorschau mit einer CMYK-Naeherung.
/// </summary>
public sealed class DieLine
{
    /// <summary>Perforation</summary>
    public static DieLine Perforation() =>
        new(DieLineKind.Perforation, "Perforation", new[] { 2d, 1d });

    /// <summary>Stanzlinie</summary>
    public static DieLine Cut() => new(DieLineKind.Cut, "Die Cut", System.Array.Empty<double>());

    /// <summary>Ritzlinie</summary>
    public static DieLine Crease() => new(DieLineKind.Crease, "Crease", new[] { 4d, 1d, 0.5d, 1d });

    /// <summary>
    /// Dash patterns and line width are read in this unit, so the factory patterns mean millimetres
    /// by default, e.g. a perforation of 2 mm dash and 1 mm gap.
    /// </summary>
    public LengthUnit Unit { get; set; } = LengthUnit.Millimeters;

    /// <summary>Strichstaerke in <see cref="Unit"/>.</summary>
    public double LineWidth { get; set; } = 0.25;

    public bool Overprint { get; set; } = true;

    /// <summary>CMYK-Naeherung der Spotfarbe fuer die Vorschau (100% Magenta).</summary>
    public IReadOnlyList<double> PreviewCmyk { get; set; } = new[] { 0d, 1d, 0d, 0d };

    private DieLine(DieLineKind kind, string colorantName, IReadOnlyList<double> dashPattern)
    {
        Kind = kind;
        ColorantName = colorantName;
        DashPattern = dashPattern;
    }

    public DieLineKind Kind { get; }

    /// <summary>Name der Spotfarbe der Linie.</summary>
    public string ColorantName { get; set; }

    public IReadOnlyList<double> DashPattern { get; set; }

    /// <summary>Name der Ebene, auf der die Linie liegt.</summary>
    public string LayerName { get; set; }

    /// <summary>Das Strichmuster in Punkten (nach <see cref="Unit"/> umgerechnet).</summary>
    public double[] DashPatternPoints
    {
        get
        {
            // An empty pattern returns before the unit check, so an unknown unit only throws when
            // a pattern is set.
            if (DashPattern == null || DashPattern.Count == 0)
            {
                return System.Array.Empty<double>();
            }

            if (!UnitConverter.TryGetPointsPer(Unit, out double pointsPerUnit))
            {
                throw new System.InvalidOperationException(
                    $"DieLine.Unit hat den unbekannten Wert '{Unit}'.");
            }

            var points = new double[DashPattern.Count];
            for (int i = 0; i < DashPattern.Count; i++)
            {
                double value = DashPattern[i];
                // Negative or non-finite entries become 0 instead of throwing. Example: 2 mm
                // becomes about 5.67 pt.
                points[i] = double.IsFinite(value) && value >= 0 ? value * pointsPerUnit : 0;
            }

            return points;
        }
    }

    public double LineWidthPoints
    {
        get
        {
            if (!double.IsFinite(LineWidth) || LineWidth <= 0)
            {
                throw new System.InvalidOperationException(
                    "DieLine.LineWidth muss endlich und groesser als 0 sein.");
            }

            // Unlike the dash pattern, an unknown unit does not throw here: the width is returned
            // unconverted. The default 0.25 mm is about 0.71 pt.
            return UnitConverter.TryGetPointsPer(Unit, out double pointsPerUnit)
                ? LineWidth * pointsPerUnit
                : LineWidth;
        }
    }
}
