namespace AlnoTo.Layout.Pdf;

/// <summary>Liefert zu einer Zeichenfläche ihre PDF-Zeichenfläche.</summary>
public static class ZeichenflaechePdf
{
    /// <summary>Die Zeichenfläche selbst, wenn sie schon eine PDF-Zeichenfläche ist; eine aufzeichnende Zeichenfläche wird umhüllt, jede andere abgewiesen.</summary>
    public static IPdfZeichenflaeche Pdf(this IZeichenflaeche flaeche)
        => flaeche as IPdfZeichenflaeche
           ?? (flaeche is AufzeichnendeZeichenflaeche aufzeichnend ? new PdfAufzeichnung(aufzeichnend) : null)
           ?? throw new NotSupportedException("Dieser Rahmen braucht eine PDF-Zeichenfläche (" + flaeche?.GetType().Name + ").");
}
