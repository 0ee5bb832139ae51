using AlnoTo.Layout;
using AlnoTo.Pdf.Colors;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Die PDF-Ausgabe der druckvorstufischen Bausteine — die zeichnende Seite neben den pdf-freien
/// Typen.
/// </summary>
public static class DruckvorstufePdf
{
    /// <summary>
    /// Der Registermarken-Farbraum (Separation All): druckt auf jedem Auszug — für Passkreuze,
    /// Messstreifen und Farbkeile.
    /// </summary>
    public static PdfColorSpace RegistrationColor => PdfColorSpace.AllSeparation;

    /// <summary>
    /// The extension block adds ColorSpace as a property on DieLine. It is rebuilt from
    /// ColorantName and PreviewCmyk on every read; nothing is cached.
    /// </summary>
    extension(DieLine line)
    {
        /// <summary>
        /// Die Separation einer Stanzlinie: ihr Farbmittelname als Sonderfarbe, mit der
        /// CMYK-Näherung für die Vorschau.
        /// </summary>
        public PdfColorSpace ColorSpace =>
            PdfColorSpace.Spot(line.ColorantName, line.PreviewCmyk);
    }
}
