using AlnoTo.Imaging;

namespace AlnoTo.Layout;

/// <summary>Füllung einer Shape-Fläche mit einem Bild: einmalig gebreitet oder gekachelt.</summary>
public sealed class ShapeImageFill
{
    /// <summary>
    /// Initialisiert einen Bildfüller.
    /// </summary>
    /// <param name="imageBytes">PNG- oder JPEG-Bild.</param>
    public ShapeImageFill(byte[] imageBytes)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        ImageBytes = imageBytes;
    }

    /// <summary>Verkleinerungsfaktor der Kachel nur in X (1 = Originalmaß).</summary>
    public double TileScaleX { get; init; } = 1.0;

    /// <summary>Verkleinerungsfaktor der Kachel nur in Y (1 = Originalmaß).</summary>
    public double TileScaleY { get; init; } = 1.0;

    public byte[] ImageBytes { get; }
    public ShapeImageFillMode Mode { get; init; }

    /// <summary>Fensterung der Bildquelle in Füllrechteck-Brüchen.</summary>
    public FractionalInsets SourceCrop { get; init; }

    /// <summary>Zielrechteck als Bruchteil der Shape-Fläche.</summary>
    public FractionalInsets FillRect { get; init; }

    /// <summary>Verschiebung der Kachelgrenze gegenüber dem linken Rand, in Punkt.</summary>
    public double TileOffsetX { get; init; }

    /// <summary>Verschiebung der Kachelgrenze gegenüber dem oberen Rand nach unten, in Punkt.</summary>
    public double TileOffsetY { get; init; }

    /// <summary>Zeichnet das Bild in das angegebene Rechteck.</summary>
    public void Draw(IZeichenflaeche canvas, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // The negated comparisons also reject a NaN width or height.
        if (!(width > 0) || !(height > 0) || !double.IsFinite(x) || !double.IsFinite(y))
        {
            return;
        }
        // Exceptions of the three caught types are swallowed in either mode, so a broken image
        // leaves the shape unfilled instead of aborting it.
        try
        {
            if (Mode == ShapeImageFillMode.Tile)
            {
                DrawTiles(canvas, x, y, width, height);
                return;
            }
            var zielX = x + (FillRect.Left * width);
            var zielBreite = width * (1 - FillRect.Left - FillRect.Right);
            var zielY = y + (FillRect.Bottom * height);
            var zielHoehe = height * (1 - FillRect.Top - FillRect.Bottom);
            // Crop fractions are measured against the target rectangle, and the whole image is
            // scaled so that its uncropped part exactly covers it. Example: target width 100 with
            // Left and Right crop of 0.25 each gives linksUndRechts 0.5, so an image 200 wide is
            // drawn starting at zielX - 50.
            var linksUndRechts = 1 - SourceCrop.Left - SourceCrop.Right;
            var obenUndUnten = 1 - SourceCrop.Top - SourceCrop.Bottom;
            // The 0.001 floor stops the division below from producing an enormous image when the
            // crops nearly meet.
            if (!(zielBreite > 0) || !(zielHoehe > 0) || !(linksUndRechts > 0.001) || !(obenUndUnten > 0.001))
            {
                return;
            }
            var gesamtbreite = zielBreite / linksUndRechts;
            var gesamthoehe = zielHoehe / obenUndUnten;
            canvas.DrawImage(
                ImageBytes,
                zielX - (SourceCrop.Left * gesamtbreite),
                zielY - (SourceCrop.Bottom * gesamthoehe),
                gesamtbreite,
                gesamthoehe);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or ArgumentException)
        {
            // Ein unbrauchbar eingebettetes Bild (defektes PNG) soll die Figur nicht abbrechen.
        }
    }

    /// <summary>Harte Obergrenze der Kacheln je Figur (Schutz gegen Speicherproblem bei winzigem Kachelmaß).</summary>
    private const int MaxTiles = 4096;

    /// <summary>Kachelung in Pixelmaß (96 dpi), links oben ausgerichtet.</summary>
    private void DrawTiles(IZeichenflaeche canvas, double x, double y, double width, double height)
    {
        var (bildPixelBreite, bildPixelHoehe) = Rasterbild.Masse(ImageBytes);
        var scx = double.IsFinite(TileScaleX) && TileScaleX > 0 ? TileScaleX : 1.0;
        var scy = double.IsFinite(TileScaleY) && TileScaleY > 0 ? TileScaleY : 1.0;
        // Pixels are taken at 96 dpi and converted to points before the per-axis scale is applied,
        // so 96 px become 72 pt.
        var kacheln = bildPixelBreite * 72.0 / 96.0 * scx;
        var kachelBreite = bildPixelHoehe * 72.0 / 96.0 * scy;
        if (kacheln <= 0.5 || kachelBreite <= 0.5)
        {
            return;
        }
        // Two extra columns and rows cover the partial tiles that the offset shifts in at both
        // edges.
        var spaltenAnzahl = (int)Math.Ceiling(width / kacheln) + 2;
        var zeilenAnzahl = (int)Math.Ceiling(height / kachelBreite) + 2;
        // Above MaxTiles nothing is tiled at all. The product is formed in long so the int
        // multiplication cannot overflow.
        if ((long)spaltenAnzahl * zeilenAnzahl > MaxTiles)
        {
            return;
        }

        // The first column starts less than one tile left of x, so the columns cover the area from
        // x onward.
        var startX = x + PositiveModulo(double.IsFinite(TileOffsetX) ? TileOffsetX : 0, kacheln) - kacheln;
        // The first row's lower edge lies up to one tile beyond y + height, and the rows stack
        // towards smaller y.
        var unterkanteY = y + height - PositiveModulo(double.IsFinite(TileOffsetY) ? TileOffsetY : 0, kachelBreite) + kachelBreite;
        for (var zeile = 0; zeile < zeilenAnzahl; zeile++)
        {
            var kachelY = unterkanteY - (zeile * kachelBreite);
            for (var spalte = 0; spalte < spaltenAnzahl; spalte++)
            {
                canvas.DrawImage(ImageBytes, startX + (spalte * kacheln), kachelY - kachelBreite, kacheln, kachelBreite);
            }
        }
    }

    /// <summary>Mathematische (nie negative) Modulo-Funktion für einen positiven Modulus.</summary>
    private static double PositiveModulo(double value, double modulus)
    {
        // In C#, % keeps the sign of the dividend. For example, -30 % 100 is -30, which is shifted
        // to 70.
        var rest = value % modulus;
        return rest < 0 ? rest + modulus : rest;
    }
}
