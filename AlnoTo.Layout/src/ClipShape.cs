using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// A clip shape: its geometry family, the values that describe it and, per value, whether it is a percentage.
/// </summary>
/// <param name="Kind">The geometry family.</param>
/// <param name="Values">The values describing the shape.</param>
/// <param name="IsPercent">Whether each of <see cref="Values" /> is a percentage or an absolute value.</param>
public sealed record ClipShape(ClipShapeKind Kind, IReadOnlyList<double> Values, IReadOnlyList<bool> IsPercent);
