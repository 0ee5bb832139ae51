/*
 * Declares three text anchors; Start is the zero value, so an unset anchor reads as Start.
 */
namespace AlnoTo.Layout.Svg;

public enum SvgTextAnchor
{
    Start,
    Middle,
    End,
}
