/*
 * Mirrors the SVG spreadMethod and text-anchor keywords; the zero members, Pad and Start, are also
 * SVG's defaults.
 */
namespace AlnoTo.Layout.Svg;

public enum SvgSpreadMethod
{
    Pad,
    Reflect,
    Repeat
}

public enum SvgTextAnchor
{
    Start,
    Middle,
    End
}
