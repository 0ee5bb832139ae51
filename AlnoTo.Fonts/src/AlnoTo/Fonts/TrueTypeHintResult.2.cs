using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Result of running a TrueType hint program over a glyph outline: the hinted point
/// coordinates, whether the program ran through, and where it stopped otherwise.
/// </summary>
public sealed record TrueTypeHintResult(double[]? X, double[]? Y, bool Ok, string StoppedAt);
