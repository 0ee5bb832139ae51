using AlnoTo.Fonts;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Fonts;

/// <summary>
/// Baut das Font-Dictionary einer Standard-14-Schrift (ISO 32000-2 §9.6.2.2): Type1, nicht eingebettet,
/// WinAnsiEncoding.
/// </summary>
public static class Standard14FontPdf
{
    /// <summary>
    /// Das Font-Dictionary für die Standardschrift.
    /// </summary>
    public static PdfDictionary BuildFontDict(StandardFont? font) => new PdfDictionary
    {
        ["Type"] = new PdfName("Font"),
        ["Subtype"] = new PdfName("Type1"),
        ["BaseFont"] = new PdfName(Standard14Fonts.BaseFontName(font)),
        ["Encoding"] = new PdfName("WinAnsiEncoding"),
    };
}
