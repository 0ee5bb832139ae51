/*
 * Linear or radial gradient: a list of color stops, start and end points, a radius, an optional
 * color space and opacity stops, and path options.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Kdoc;

public sealed class KdocGradient
{
  public List<KdocColorStop> Stops { get; } = new();
  public bool Radial { get; set; }
  public double StartX { get; set; }
  public double StartY { get; set; }
  public double EndX { get; set; }
  public double EndY { get; set; }
  public double Radius { get; set; }
  public KdocColorSpace? ColorSpace { get; set; }
  /// <summary>
  /// ExtendStart and ExtendEnd start switched on, and so do LinearLight and RingsRotate.
  /// </summary>
  public bool ExtendStart { get; set; } = true;
  public bool ExtendEnd { get; set; } = true;

  public bool LinearLight { get; set; } = true;

  public bool RingsRotate { get; set; } = true;
  public IReadOnlyList<OpacityStop>? OpacityStops { get; set; }

  public string? Path { get; set; }

  public double PathRotation { get; set; }

  public GradientPlacement? Placement { get; set; }
}
