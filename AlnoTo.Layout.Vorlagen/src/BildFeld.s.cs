namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Bild aus den Daten: die Bytes werden vor der Platzierung in einen <see cref="ImageFrame"/> gebunden.
/// Liefern die Daten nichts Zeichenbares, bleibt der Platz leer.
/// </summary>
public sealed class BildFeld : LayoutObject
{
    public BildFeld(DatenPfad pfad, ImageFit einpassung = ImageFit.Einpassen)
    {
        Pfad = pfad ?? throw new ArgumentNullException(nameof(pfad));
        Einpassung = einpassung;
    }

    /// <summary>Der Datenpfad: auf ein Bild oder auf einen Textwert mit <c>data:</c>-Adresse.</summary>
    public DatenPfad Pfad { get; }

    public ImageFit Einpassung { get; }

    /// <inheritdoc />
    public override LayoutObject Clone()
    {
        // CopyBaseTo carries over the base properties, including position, size and link target.
        var kopie = new BildFeld(Pfad, Einpassung);
        CopyBaseTo(kopie);
        return kopie;
    }

    /// <inheritdoc />
    public override LayoutResult Layout(Size available)
        => new(FrameSize, FrameSize, null);

    /// <inheritdoc />
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
    }

    /// <summary>Der gebundene Frame — dieselbe Lage und Größe, derselbe Link. <see langword="null"/>: die Daten liefern nichts Zeichenbares.</summary>
    internal ImageFrame? Binde(IDatenKnoten knoten, string link)
    {
        byte[]? daten = Bytes(Pfad.Wert(knoten));
        if (daten is null)
        {
            return null;
        }
        ImageFrame? frame;
        try
        {
            frame = new ImageFrame(daten, Einpassung);
        }
        catch (ArgumentException)
        {
            // ImageFrame rejects unreadable data with ArgumentException. This turns that into an
            // empty spot instead of a failed run.
            return null; // kein lesbares Bild — der Platz bleibt leer
        }
        frame.X = X;
        frame.Y = Y;
        frame.FrameSize = FrameSize;
        // Fixed keeps the bound frame at the field's size, whatever the image's own dimensions.
        frame.Sizing = SizingMode.Fixed;
        // The link comes from the caller, not from this object's own LinkUrl.
        frame.LinkUrl = link;
        frame.LinkTarget = LinkTarget;
        frame.StructureAltText = StructureAltText;
        return frame;
    }

    /// <summary>Die Bilddaten: als Bytes — oder aus einer <c>data:</c>-Adresse mit Base64.</summary>
    private static byte[]? Bytes(DatenWert wert)
    {
        // An image value with no bytes falls through and is tried as a data: text.
        if (wert.Art is DatenArt.Bild && !wert.Bytes.IsEmpty)
        {
            return wert.Bytes.ToArray();
        }
        string adresse = wert.AlsText(null, null);
        // For "data:image/png;base64,..." the first comma is at index 21. The part before it must
        // end in ";base64", case-insensitively.
        int strich = adresse.IndexOf(',', StringComparison.Ordinal);
        if (!adresse.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || strich < 0
            || !adresse.AsSpan(0, strich).EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        try
        {
            // Everything after the first comma is decoded. Invalid Base64 gives null, not an
            // exception.
            return Convert.FromBase64String(adresse[(strich + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
