/*
 * Immutable positional record pairing an index with a color list and a gradient.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed record KdocAreaFill(
  int Index,
  IReadOnlyList<double> Color,
  KdocGradient Gradient);
