/*
 * Immutable records describe a printable document as a list of pages in point sizes, each page
 * holding positioned elements such as text or PNG images, plus string notes.
 */
using AlnoTo.Fonts;
using System.Collections.Generic;

namespace Wellavik.PDFTools.Printing
{
    internal sealed record PclTextElement(
        double X,
        double Y,
        string Text,
        StandardFont Font,
        double SizePt);

    internal sealed record PclRasterElement(
        double X,
        double Y,
        double WidthPt,
        double HeightPt,
        byte[] PngBytes);

    /// <summary>
    /// Elements is typed as object, so code that reads a page must check each element's record
    /// type.
    /// </summary>
    internal sealed record PclPage(
        double WidthPt,
        double HeightPt,
        IReadOnlyList<object> Elements);

    internal sealed record PclDocument(
        IReadOnlyList<PclPage> Pages,
        IReadOnlyList<string> Notes);
}
