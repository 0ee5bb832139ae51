using AlnoTo.Grafik;

namespace AlnoTo.Pdf.Colors;

/// <summary>Ein <see cref="Farbraum"/>, der einen <see cref="PdfColorSpace"/> umschliesst; Komponentenzahl, Palettenart und
/// Textdarstellung kommen aus dem umschlossenen PDF-Farbraum.</summary>
public sealed record PdfEigenerFarbraum(PdfColorSpace Raum) : Farbraum
{
    public override int             Komponenten => Raum.ComponentCount;
    public override bool            IstPalette  => Raum.IsIndexed;
    /// <summary>
    /// ToString yields the wrapped space's resource key, so wrappers of spaces with equal keys
    /// print alike.
    /// </summary>
    public override string          ToString()  => Raum.ResourceKey;
}
