namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// One stroked line. Used by structural containers (like tables)
/// for per-edge overrides and per-cell borders.
/// </summary>
public sealed class KdocLine {
  /// <summary>
  /// Line width in points.
  /// </summary>
  public double Width { get; set; }
  /// <summary>
  /// RGB in 0.0..1.0; alpha optional.
  /// </summary>
  public IReadOnlyList<double>? Color { get; set; }
  /// <summary>
  /// Stroke pattern.
  /// </summary>
  public TableLineDash Dash { get; set; }
  /// <summary>
  /// Color-space family of the line color.
  /// </summary>
  public KdocColorSpace ColorSpace { get; set; }
  /// <summary>
  /// Tint values per channel; optional.
  /// </summary>
  public IReadOnlyList<double>? Tints { get; set; }
}
