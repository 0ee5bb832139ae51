namespace AlnoTo.Fonts;

/// <summary>
/// Glyph outline produced by running the TrueType hint program on the scaled control points.
/// </summary>
/// <param name="X">x coordinates of the hinted points.</param>
/// <param name="Y">y coordinates of the hinted points.</param>
/// <param name="Ok">Whether the hint program ran to completion.</param>
/// <param name="StoppedAt">Where the hint program stopped.</param>
public sealed record TrueTypeHintResult(double[] X, double[] Y, bool Ok, string StoppedAt);
