/*
 * Image fill: an optional source, a fill mode, optional source crop and fill rectangle lists, and
 * tile offsets and scales. Both tile scales start at 1.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed class KdocImageFill
{
  public string? Source { get; set; }
  public ShapeImageFillMode Mode { get; set; }
  public IReadOnlyList<double>? SourceCrop { get; set; }
  public IReadOnlyList<double>? FillRect { get; set; }
  public double TileOffsetX { get; set; }
  public double TileOffsetY { get; set; }
  public double TileScaleX { get; set; } = 1;
  public double TileScaleY { get; set; } = 1;
}
