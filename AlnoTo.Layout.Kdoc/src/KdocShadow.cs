/*
 * Shadow settings: a one-component color of 0, opacity 0.35, and offsets and blur at zero.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed class KdocShadow
{
  public IReadOnlyList<double> Color { get; set; } = new[] { 0.0 };
  public double Opacity { get; set; } = 0.35;
  public double OffsetX { get; set; }
  public double OffsetY { get; set; }
  public double Blur { get; set; }
}
