using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Erzeugt Form-XObjects fuer Annotation-Erscheinungsbilder.
/// </summary>
public static class AppearanceStreamBuilder
{
    /// <summary>
    /// Erstellt ein Form-XObject.
    /// </summary>
    /// <param name="content">Content-Stream.</param>
    /// <param name="width">Breite.</param>
    /// <param name="height">Hoehe.</param>
    /// <param name="fontResources">Schriftressourcen.</param>
    /// <param name="xObjectResources">XObject-Ressourcen.</param>
    /// <param name="colorSpaceResources">ColorSpace-Ressourcen.</param>
    /// <returns>Ergebnis der Operation.</returns>
    public static PdfStream BuildFormXObject(byte[] content, double width, double height, IReadOnlyDictionary<string, PdfObject>? fontResources, IReadOnlyDictionary<string, PdfObject>? xObjectResources = null, IReadOnlyDictionary<string, PdfObject>? colorSpaceResources = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        // BBox runs from the origin to (width, height). Width and height are not checked, so zero,
        // negative or NaN values go straight into the box.
        PdfDictionary dictionary = new()
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Form"),
            ["FormType"] = new PdfInteger(1),
            ["BBox"] = new PdfArray { new PdfReal(0), new PdfReal(0), new PdfReal(width), new PdfReal(height) }
        };
        // Resources is written only when at least one map has entries. With all three null or
        // empty, the form has no Resources entry.
        if ((fontResources is not null && fontResources.Count > 0) ||
            (xObjectResources is not null && xObjectResources.Count > 0) ||
            (colorSpaceResources is not null && colorSpaceResources.Count > 0))
        {
            PdfDictionary resources = new();
            // A category subdictionary is created only for a non-empty map, so no empty Font,
            // XObject or ColorSpace entry is ever written.
            if (fontResources is not null && fontResources.Count > 0)
            {
                PdfDictionary fonts = new();
                // Keys are used as given as resource names inside the content stream, so they must
                // match the names the content refers to.
                foreach ((string key, PdfObject value) in fontResources)
                {
                    fonts[key] = value;
                } // Ende von foreach ((string key, PdfObject value) in fontResources)
                resources["Font"] = fonts;
            } // Ende von if (fontResources is not null && fontResources.Count > 0)
            if (xObjectResources is not null && xObjectResources.Count > 0)
            {
                PdfDictionary xObjects = new();
                foreach ((string key, PdfObject value) in xObjectResources)
                {
                    xObjects[key] = value;
                } // Ende von foreach ((string key, PdfObject value) in xObjectResources)
                resources["XObject"] = xObjects;
            } // Ende von if (xObjectResources is not null && xObjectResources.Count > 0)
            if (colorSpaceResources is not null && colorSpaceResources.Count > 0)
            {
                PdfDictionary colorSpaces = new();
                foreach ((string key, PdfObject value) in colorSpaceResources)
                {
                    colorSpaces[key] = value;
                } // Ende von foreach ((string key, PdfObject value) in colorSpaceResources)
                resources["ColorSpace"] = colorSpaces;
            } // Ende von if (colorSpaceResources is not null && colorSpaceResources.Count > 0)
            dictionary["Resources"] = resources;
        } // Ende von if ((fontResources is not null && fontResources.Count > 0) || (xObjectResources is not null && xObjectResources.Count > 0) || (colorSpaceResources is not null && colorSpaceResources.Count > 0))
        // No Filter entry is set, so the content bytes are stored as given.
        return new PdfStream(dictionary, content);
    } // Ende von public static PdfStream BuildFormXObject(byte[] content, double width, double height, IReadOnlyDictionary<string, PdfObject>? fontResources, IReadOnlyDictionary<string, PdfObject>? xObjectResources = null, IReadOnlyDictionary<string, PdfObject>? colorSpaceResources = null)
} // Ende von public static class AppearanceStreamBuilder
