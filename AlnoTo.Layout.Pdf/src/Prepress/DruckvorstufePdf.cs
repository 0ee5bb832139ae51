using AlnoTo.Pdf;
using AlnoTo.Pdf.Forms;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Syntax;
using AlnoTo.Imaging;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Colors;

using AlnoTo.Imaging.Farbe;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Farbräume für die druckfertige PDF-Erzeugung: Passmarken-Farbe und Sonderfarben.
/// </summary>
public static class DruckvorstufePdf
{
    /// <summary>Die Referenzfarbe „Sämtliche Farben" (Passmarken).</summary>
    public static PdfColorSpace RegistrationColor => PdfColorSpace.AllSeparation;

    /// <summary>
    /// This extension block gives DieLine a ColorSpace property. The expression body derives the
    /// spot colour space from ColorantName and PreviewCmyk on every access.
    /// </summary>
    extension(DieLine line)
    {
        /// <summary>Der PDF-Farbraum für eine Sonderfarbe (Dieline, Lack).</summary>
        public PdfColorSpace ColorSpace => PdfColorSpace.Spot(line.ColorantName, line.PreviewCmyk);
    }
}
