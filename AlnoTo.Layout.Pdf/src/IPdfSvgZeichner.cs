/*
 * Declares one operation that takes a page canvas, SVG bytes, a rectangle and an imRahmen flag.
 */
using System;

namespace AlnoTo.Layout.Pdf;

public interface IPdfSvgZeichner
{
    void Zeichne(PageCanvas seite, ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height, bool imRahmen);
}
