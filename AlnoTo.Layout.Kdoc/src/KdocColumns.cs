/*
 * Column count, starting at one, and the gap between columns.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed class KdocColumns
{
  public int Count { get; set; } = 1;
  public double Gap { get; set; }
}
