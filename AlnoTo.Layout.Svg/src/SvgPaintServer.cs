/*
 * Declares two public enums, paint kinds and spread methods, whose zero defaults are None and Pad.
 */
namespace AlnoTo.Layout.Svg;

public enum SvgPaintKind
{
    None,
    Color,
    CurrentColor,
    Reference,
}

public enum SvgSpreadMethod
{
    Pad,
    Reflect,
    Repeat,
}
