/*
 * Describes a line-end decoration as a kind plus a length and a width, with default sizes for each
 * kind and a visibility test that the renderer checks before retreating or drawing.
 */
using System.Runtime.CompilerServices;

namespace AlnoTo.Layout;

public readonly record struct LineEnd(LineEndKind Kind, double Length, double Width)
{
    /// <summary>
    /// Builds an end with the kind's default size; for example, Of(HollowArrow) gives length 10.1
    /// and width 5.8.
    /// </summary>
    public static LineEnd Of(LineEndKind kind)
        => new(kind, DefaultLength(kind), DefaultWidth(kind));

    /// <summary>
    /// Kinds not listed, such as Slash and the circle and square kinds, get length 0; they are
    /// drawn from their width alone.
    /// </summary>
    public static double DefaultLength(LineEndKind kind) => kind switch
    {
        LineEndKind.OpenArrow => 8.3,
        LineEndKind.FilledArrow => 8.2,
        LineEndKind.HollowArrow => 10.1,
        LineEndKind.FilledStealth => 5.8,
        LineEndKind.HollowStealth => 10.0,
        LineEndKind.DoubleFilledArrow => 15.0,
        LineEndKind.BackSlash => 11.3,
        LineEndKind.HollowDiamond => 20.3,
        LineEndKind.One => 10.0,
        LineEndKind.OnlyOne => 10.1,
        LineEndKind.Many => 8.9,
        LineEndKind.OneOrMany => 9.3,
        LineEndKind.ZeroOrMany => 9.3,
        LineEndKind.ZeroOrOne => 4.3,
        LineEndKind.BarAndFilledCircle => 12.4,
        _ => 0.0
    };

    /// <summary>
    /// Kinds not listed default to width 4.85. None gets 0, so IsVisible is false for it.
    /// </summary>
    public static double DefaultWidth(LineEndKind kind) => kind switch
    {
        LineEndKind.None => 0.0,
        LineEndKind.HollowArrow or LineEndKind.HollowStealth or LineEndKind.HollowDiamond => 5.8,
        LineEndKind.FilledCircleCentered => 3.3,
        LineEndKind.FilledSquareCentered => 3.4,
        LineEndKind.FilledCircle or LineEndKind.HollowCircle or LineEndKind.BarAndFilledCircle => 4.75,
        _ => 4.85
    };

    /// <summary>
    /// Only a positive, finite width is required, so a zero length does not hide the end;
    /// width-only kinds draw with length 0.
    /// </summary>
    public bool IsVisible => Kind != LineEndKind.None && double.IsFinite(Length) && double.IsFinite(Width) && Width > 0;
}
