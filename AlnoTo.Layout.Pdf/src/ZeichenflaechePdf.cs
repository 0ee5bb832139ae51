using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Zugang zur PDF-Zeichenfläche einer beliebigen Zeichenfläche.
/// </summary>
public static class ZeichenflaechePdf
{
    /// <summary>
    /// Liefert die Fläche selbst, wenn sie eine PDF-Zeichenfläche ist, legt um eine
    /// <see cref="AufzeichnendeZeichenflaeche"/> eine <see cref="PdfAufzeichnung"/>,
    /// sonst ein <see cref="NotSupportedException"/>.
    /// </summary>
    public static IPdfZeichenflaeche Pdf(this IZeichenflaeche flaeche)
    {
        // A PDF surface is returned as is, and a recording surface gets a new PdfAufzeichnung
        // wrapper on every call. A null argument also ends in the exception, with an empty type
        // name.
        return flaeche as IPdfZeichenflaeche
               ?? (flaeche as AufzeichnendeZeichenflaeche is { } auf ? new PdfAufzeichnung(auf) : null)
               ?? throw new NotSupportedException("Die PDF-Verortung gilt für das PDF-Malgelände (bleibst-in-Malgelände: PdfAufzeichnung) und die PDF-Zeichenflächen-Zweige (Verordnungsnummerntest #21: AufzeichnendeZeichenflaeche) – nicht jedoch als feste Verortung im Bild: " + flaeche?.GetType().Name + ".");
    }
}
