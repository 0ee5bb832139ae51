using AlnoTo.Grafik;

namespace AlnoTo.Pdf.Colors;

/// <summary>Farbraum, der sich von allen eingebauten PDF-Farbraumfamilien unterscheidet.</summary>
public sealed record PdfEigenerFarbraum(PdfColorSpace Raum) : Farbraum
{
    /// <summary>Anzahl der Komponenten des PDF-Farbraums.</summary>
    public override int Komponenten => Raum.ComponentCount;

    /// <summary><see langword="true"/>, wenn der PDF-Farbraum eine Palette verwendet.</summary>
    public override bool IstPalette => Raum.IsIndexed;

    /// <inheritdoc/>
    public override string ToString() => Raum.ResourceKey;
}
