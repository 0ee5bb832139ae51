/*
 * Wraps an appearance content stream in a form XObject stream. Its dictionary carries Type
 * XObject, Subtype Form, FormType 1 and the given bounding box.
 */
using System;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Bausteine, die alle Erscheinungsbild-Strategien teilen.
/// </summary>
public static class AnnotationAppearance
{
    /// <summary>Formular-XObject <c>/Subtype /Form</c> mit dem Inhalt, begrenzt auf die BBox.</summary>
    public static PdfStream BuildFormXObject(byte[] content, double x0, double y0, double x1, double y1, PdfDictionary? resources)
    {
        ArgumentNullException.ThrowIfNull(content);
        var dictionary = new PdfDictionary
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Form"),
            ["FormType"] = new PdfInteger(1),
            ["BBox"] = new PdfArray { new PdfReal(x0), new PdfReal(y0), new PdfReal(x1), new PdfReal(y1) },
        };
        // A null resources argument leaves the Resources key out entirely; no empty dictionary is
        // written.
        if (resources is not null)
        {
            dictionary["Resources"] = resources;
        }

        return new PdfStream(dictionary, content);
    }
}
