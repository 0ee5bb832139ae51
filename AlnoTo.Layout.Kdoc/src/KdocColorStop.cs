/*
 * Immutable gradient color stop: a position and its color components.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed record KdocColorStop(
  double Position,
  IReadOnlyList<double> Components);
