namespace AlnoTo.Fonts;

/// <summary>
/// Ein Variations-Tuple einer Glyphe: Peak-, Start- und End-Koordinaten je Achse sowie die
/// X- und Y-Deltas je Punkt.
/// </summary>
internal sealed record GvarTuple(double[] Peak, double[] Start, double[] End, int[] Dx, int[] Dy);
