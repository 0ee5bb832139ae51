using System;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Feld, das ein Bild aus dem Datenpfad einlegt: Bilddaten oder Data-URL-Text mit Base64.
/// </summary>
public sealed class BildFeld : LayoutObject
{
    private readonly DatenPfad pfad;
    private readonly ImageFit einpassung;

    public BildFeld(DatenPfad pfad, ImageFit einpassung = ImageFit.Contain)
    {
        this.pfad = pfad ?? throw new ArgumentNullException(nameof(pfad));
        this.einpassung = einpassung;
    }

    public DatenPfad Pfad => pfad;

    public ImageFit Einpassung => einpassung;

    /// <summary>
    /// Base properties are copied through CopyBaseTo. Path and fit are passed to the constructor.
    /// </summary>
    public override LayoutObject Clone()
    {
        var kopie = new BildFeld(Pfad, Einpassung);
        CopyBaseTo(kopie);
        return kopie;
    }

    public override LayoutResult Layout(Size available)
    {
        // The field always occupies its own FrameSize, whatever space is available.
        return new LayoutResult(FrameSize, FrameSize);
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        // Gezeichnet wird das eingelegte Bild, nicht das Feld selbst.
    }

    /// <summary>
    /// Das Bild an der Stelle des Feldes mit dem Linkziel; <see langword="null"/>,
    /// wenn der Wert kein Bild ist.
    /// </summary>
    internal ImageFrame? CreateFrame(IDatenKnoten knoten, string? linkZiel)
    {
        // Null when the value holds no image bytes or ImageFrame rejects them.
        var bytes = BildBytes(Pfad.Wert(knoten));
        if (bytes is null)
        {
            return null;
        }

        ImageFrame bild;
        try
        {
            bild = new ImageFrame(bytes, Einpassung);
        }
        catch (ArgumentException)
        {
            return null;
        }

        bild.X = X;
        bild.Y = Y;
        bild.FrameSize = FrameSize;
        // The image always takes exactly the field's size.
        bild.Sizing = SizingMode.Fixed;
        bild.LinkUrl = linkZiel;
        bild.LinkTarget = LinkTarget;
        bild.StructureAltText = StructureAltText;
        return bild;
    }

    private static byte[]? BildBytes(DatenWert wert)
    {
        // An image value with bytes takes precedence over its text form.
        if (wert.Art == DatenArt.Bild && !wert.Bytes.IsEmpty)
        {
            return wert.Bytes.ToArray();
        }

        // Data-URL-Text: Base64-Daten nach dem ersten Komma.
        var text = wert.AlsText();
        // For example, "data:image/png;base64,AAAA" qualifies because the part before the first
        // comma ends with ";base64" (case-insensitive). Invalid Base64 yields null.
        var komma = text.IndexOf(',', StringComparison.Ordinal);
        if (!text.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || komma < 0
            || !text.AsSpan(0, komma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(text[(komma + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
