/*
 * Lists four paint kinds; a default-initialized value is None, since it is zero.
 */
namespace AlnoTo.Layout.Svg;

public enum SvgPaintKind
{
    None,
    Color,
    CurrentColor,
    Reference
}
