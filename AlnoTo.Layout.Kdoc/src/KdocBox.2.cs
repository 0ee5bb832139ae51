/*
 * Mutable settings for a box: padding, margin, four separate borders, background color or
 * gradient, shadow, size limits, corner radii, outline, clipping and a transform. Most optional
 * settings are nullable and start null. Numeric values start at zero, except the transform origin,
 * which starts at 0.5 on both axes.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Kdoc;

public sealed class KdocBox
{
  public IReadOnlyList<double>? Padding { get; set; }

  public IReadOnlyList<double>? Margin { get; set; }

  /// <summary>
  /// Each side has its own nullable border line, so the sides can be set independently.
  /// </summary>
  public KdocLine? BorderTop { get; set; }
  public KdocLine? BorderRight { get; set; }
  public KdocLine? BorderBottom { get; set; }
  public KdocLine? BorderLeft { get; set; }
  public IReadOnlyList<double>? BackgroundColor { get; set; }
  public KdocGradient? BackgroundGradient { get; set; }
  public KdocShadow? Shadow { get; set; }
  public bool CollapseChildMargins { get; set; }

  public double Width { get; set; }

  /// <summary>Horizontal child alignment in a flex row/column box.</summary>
  public BoxAlignment Alignment { get; set; }

  public double Spacing { get; set; }

  public ClipShape? ClipPathShape { get; set; }

  public bool ClipOverflow { get; set; }
  /// <summary>Uniform corner radius of the box's background (pt).</summary>
  public double CornerRadius { get; set; }

  /// <summary>
  /// Per-corner radii can be given in points or in percent, as two separate lists beside the
  /// uniform CornerRadius.
  /// </summary>
  public IReadOnlyList<double>? CornerRadiiPoints { get; set; }

  public IReadOnlyList<double>? CornerRadiiPercent { get; set; }

  public double MinWidth { get; set; }
  public double MaxWidth { get; set; }

  public double MinHeight { get; set; }

  public double Height { get; set; }

  public double MaxHeight { get; set; }

  public KdocLine? Outline { get; set; }
  public double OutlineOffset { get; set; }

  public BoxTransform? Transform { get; set; }

  /// <summary>Transform origin as a 0..1 fraction of the box's
  /// own extent (0.5,0.5 default).</summary>
  public double TransformOriginX { get; set; } = 0.5;
  public double TransformOriginY { get; set; } = 0.5;
}
