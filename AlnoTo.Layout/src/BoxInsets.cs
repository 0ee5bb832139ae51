/*
 * Holds per-side inset amounts, with factories for uniform or vertical/horizontal pairs, and sums
 * of opposite sides such as Horizontal = Left + Right.
 */
namespace AlnoTo.Layout;

/// <summary>Inset amounts for the four sides of a box.</summary>
public readonly record struct BoxInsets(double Top, double Right, double Bottom, double Left)
{
    public static BoxInsets Zero => default;

    public static BoxInsets All(double value) => new(value, value, value, value);

    public static BoxInsets Symmetric(double vertical, double horizontal) =>
        new(vertical, horizontal, vertical, horizontal);

    public double Horizontal => Left + Right;

    public double Vertical => Top + Bottom;
}
