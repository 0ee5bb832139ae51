/*
 * Describes one grid column or row as a fixed size in points or a fraction share of leftover
 * space. Both factories turn negative or non-finite input into 0.
 */
namespace AlnoTo.Layout;

public readonly record struct GridTrack
{
    private readonly bool isFraction;

    private readonly double value;

    private GridTrack(bool isFraction, double value)
    {
        this.isFraction = isFraction;
        this.value = value;
    }

    public bool IsFraction => isFraction;

    public double Value => value;

    public static GridTrack Fixed(double points) => new(false, double.IsFinite(points) ? Math.Max(0, points) : 0);

    public static GridTrack Fraction(double fraction = 1) => new(true, double.IsFinite(fraction) ? Math.Max(0, fraction) : 0);
}
