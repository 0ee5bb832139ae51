/*
 * Lists three edge modes for a convolution; internal, so visible only within this assembly, with
 * Duplicate as the zero default.
 */
namespace AlnoTo.Layout.Svg;

internal enum SvgConvolveEdge
{
    Duplicate,
    Wrap,
    None,
}
