/*
 * Grid column tracks, in a list that starts empty, plus column and row gaps.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed class KdocGrid
{
  public List<KdocGridTrack> Columns { get; } = new();
  public double ColumnGap { get; set; }
  public double RowGap { get; set; }
}
