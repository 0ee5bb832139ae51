/*
 * Holds one border side, which counts as visible only when its width is finite and positive.
 */
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Html;

internal readonly record struct HtmlBorderEdge(double Width, IReadOnlyList<double> Color, TableLineDash Dash = TableLineDash.Solid)
{
    public bool IsVisible => double.IsFinite(Width) && Width > 0d;
}
