/*
 * Turns raw content-stream bytes into a form XObject stream. The dictionary is tagged as a type 1
 * form with the given bounding box, and a resources dictionary is attached only when the caller
 * supplies one.
 */
using System;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using static AlnoTo.Pdf.Objects.DictionaryKeys;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Low-level helpers for annotation appearance streams.
/// </summary>
public static class AnnotationAppearance
{
    /// <summary>
    /// Wraps a finished content stream as a self-contained form XObject.
    /// </summary>
    public static PdfStream BuildFormXObject(
        byte[] content,
        double x0,
        double y0,
        double x1,
        double y1,
        PdfDictionary? resources)
    {
        ArgumentNullException.ThrowIfNull(content);
        var dictionary = new PdfDictionary
        {
            [DictionaryKeys.Type] = new PdfName(DictionaryValues.XObject),
            [Subtype] = new PdfName(DictionaryValues.FormSubtype),
            [FormType] = new PdfInteger(1),
            [BBox] = new PdfArray
            {
                new PdfReal(x0), new PdfReal(y0), new PdfReal(x1), new PdfReal(y1)
            }
        };
        // When resources is null the stream dictionary gets no Resources entry at all, rather than
        // an empty one.
        if (resources is not null) dictionary[Resources] = resources;
        return new PdfStream(dictionary, content);
    }
}
