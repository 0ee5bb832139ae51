/*
 * Builds a PDF form XObject stream from raw content bytes. The dictionary gets Type XObject,
 * Subtype Form, FormType 1 and a BBox from the origin to width and height. An optional Resources
 * dictionary is added, with each non-empty map copied entry by entry into its own Font, XObject or
 * ColorSpace subdictionary.
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

public static class AppearanceStreamBuilder
{
    public static PdfStream BuildFormXObject(
        byte[] content,
        double width,
        double height,
        IReadOnlyDictionary<string, PdfObject>? fontResources,
        IReadOnlyDictionary<string, PdfObject>? xObjectResources = null,
        IReadOnlyDictionary<string, PdfObject>? colorSpaceResources = null)
    {
        // Only content is checked; width and height go straight into BBox unvalidated.
        ArgumentNullException.ThrowIfNull(content);
        PdfDictionary dict = new()
        {
            [PdfName.Type] = new PdfName("XObject"),
            [PdfName.Subtype] = new PdfName("Form"),
            [PdfName.FormType] = new PdfInteger(1),
            [PdfName.BBox] = new PdfArray { new PdfReal(0), new PdfReal(0), new PdfReal(width), new PdfReal(height) }
        };
        // Null and empty maps are treated alike, so a call with no resource entries produces no
        // Resources key at all.
        if ((fontResources is not null && fontResources.Count > 0) || (xObjectResources is not null && xObjectResources.Count > 0) || (colorSpaceResources is not null && colorSpaceResources.Count > 0))
        {
            PdfDictionary resources = new();
            if (fontResources is not null && fontResources.Count > 0)
            {
                PdfDictionary fonts = new();
                // Entries go into a new dictionary, so later changes to the caller's map do not
                // reach the stream.
                foreach ((string name, PdfObject value) in fontResources)
                    fonts[name] = value;
                resources[PdfName.Font] = fonts;
            }
            if (xObjectResources is not null && xObjectResources.Count > 0)
            {
                PdfDictionary xObjects = new();
                foreach ((string name, PdfObject value) in xObjectResources)
                    xObjects[name] = value;
                resources[PdfName.XObject] = xObjects;
            }
            if (colorSpaceResources is not null && colorSpaceResources.Count > 0)
            {
                PdfDictionary colorSpaces = new();
                foreach ((string name, PdfObject value) in colorSpaceResources)
                    colorSpaces[name] = value;
                resources[PdfName.ColorSpace] = colorSpaces;
            }
            dict[PdfName.Resources] = resources;
        }
        return new PdfStream(dict, content);
    }
}
