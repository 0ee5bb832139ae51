/*
 * Positional records pairing a string tag with a list of From/To value points.
 */
namespace AlnoTo.Fonts;

public readonly record struct VariableFontAxisMapPoint(
    double From,
    double To);

public sealed record VariableFontAxisMapping(
    string Tag,
    IReadOnlyList<VariableFontAxisMapPoint> Points);
