/*
 * A track value and a flag marking whether that value is a fraction.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed class KdocGridTrack
{
  public bool IsFraction { get; set; }
  public double Value { get; set; }
}
