/*
 * Draws image bytes into a rectangle in one of two ways. It either scales the image once so its
 * uncropped part fills an inset target area, or repeats it as tiles that start one tile before the
 * rectangle's left and top edges. Draw checks the rectangle, branches on Mode, and swallows
 * decoding and argument errors, so a broken image leaves the area empty instead of stopping the
 * output. Tile size comes from the image's measured size times 72/96 and the tile scale, and both
 * tiny tiles and too many tiles are rejected before anything is drawn.
 */
namespace AlnoTo.Layout;

public readonly record struct FractionalInsets(double Left, double Top, double Right, double Bottom)
{
    public static FractionalInsets None { get; } = new();
}

public sealed class ShapeImageFill
{
    /// <summary>
    /// Limits the product of columns and rows, not each one alone.
    /// </summary>
    private const int MaxTiles = 4096;

    public byte[] ImageBytes { get; }
    public ShapeImageFillMode Mode { get; init; } = ShapeImageFillMode.Stretch;
    public FractionalInsets SourceCrop { get; init; } = FractionalInsets.None;
    public FractionalInsets FillRect { get; init; } = FractionalInsets.None;
    public double TileOffsetX { get; init; }
    public double TileOffsetY { get; init; }
    public double TileScaleX { get; init; } = 1;
    public double TileScaleY { get; init; } = 1;

    public ShapeImageFill(byte[] imageBytes)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        ImageBytes = imageBytes;
    }

    public void Draw(IZeichenflaeche canvas, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // The negated comparisons also reject NaN widths and heights.
        if (!(width > 0) || !(height > 0) || !double.IsFinite(x) || !double.IsFinite(y)) return;
        try
        {
            if (Mode == ShapeImageFillMode.Tile)
            {
                ZeichneKachel(canvas, x, y, width, height);
                return;
            }

            // Stretch/Center: gemeinsame Geometrie — zeichne das Bild in das um den Crop
            // entzerrte Zielrechteck.
            var rx = x + FillRect.Left * width;
            var rwidth = width * (1 - FillRect.Left - FillRect.Right);
            var ry = y + FillRect.Bottom * height;
            var rheight = height * (1 - FillRect.Top - FillRect.Bottom);
            var visibleX = 1 - SourceCrop.Left - SourceCrop.Right;
            var visibleY = 1 - SourceCrop.Top - SourceCrop.Bottom;
            // The 0.001 floor keeps the scale below from becoming huge or infinite when the crop
            // removes almost the whole image.
            if (!(rwidth > 0) || !(rheight > 0) || !(visibleX > 0.001) || !(visibleY > 0.001)) return;
            // The image is enlarged so that only its visible part fills the target, and shifted so
            // the cropped parts fall outside. Example: width 100 with Left and Right crop 0.25
            // gives ax 200 and an image x of x - 50.
            var ax = rwidth / visibleX;
            var ay = rheight / visibleY;
            canvas.DrawImage(ImageBytes,
                rx - SourceCrop.Left * ax,
                ry - SourceCrop.Bottom * ay,
                ax, ay);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
        {
            // Defekte Bilddaten sollen das Bild unsichtbar lassen statt die Vektor-Ausgabe zu beenden.
        }
    }

    /// <summary>Bei zu vielen Kacheln wird nichts gezeichnet, statt CPU und Dateigröße mit
    /// tausenden überlappenden DrawImage-Aufrufen aufzublähen.</summary>
    private void ZeichneKachel(IZeichenflaeche c, double x, double y, double w, double h)
    {
            // A 96-unit-wide image becomes a 72-unit tile at scale 1.
            var (iw, ih) = AlnoTo.Imaging.Rasterbild.Masse(ImageBytes);
        var nw = iw * 72d / 96d * (double.IsFinite(TileScaleX) && TileScaleX > 0 ? TileScaleX : 1);
        var nh = ih * 72d / 96d * (double.IsFinite(TileScaleY) && TileScaleY > 0 ? TileScaleY : 1);
        if (nw <= 0.5 || nh <= 0.5) return;
        // Two extra tiles per axis cover the shift of up to one tile from the offset and the start
        // one tile early. Example: w 100 and nw 30 give 6 columns.
        var cols = (int)Math.Ceiling(w / nw) + 2;
        var rows = (int)Math.Ceiling(h / nh) + 2;
        if ((long)cols * rows > MaxTiles) return;
        var offsetX = double.IsFinite(TileOffsetX) ? TileOffsetX : 0;
        var offsetY = double.IsFinite(TileOffsetY) ? TileOffsetY : 0;
        // With offsetX 40 and nw 30, the remainder 10 puts the first column at x - 20.
        var left = x + PositiveModulo(offsetX, nw) - nw;
        // y points up, so the tiles start one tile above the top edge, and the offset moves them
        // downward.
        var top = y + h - PositiveModulo(offsetY, nh) + nh;
        for (var row = 0; row < rows; row++)
        {
            var ty = top - row * nh;
            for (var col = 0; col < cols; col++)
                c.DrawImage(ImageBytes, left + col * nw, ty - nh, nw, nh);
        }
    }

    private static double PositiveModulo(double value, double divisor)
    {
        // C# % keeps the dividend's sign, so -10 % 30 is -10, which then becomes 20.
        var mod = value % divisor;
        return mod < 0 ? mod + divisor : mod;
    }
}
