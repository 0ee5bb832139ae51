/*
 * Builds a repeating tile from a content stream and answers color lookups for points anywhere on
 * the plane. Create checks the stream dictionary, decodes and interprets the stream with its own
 * resources, and rasterizes the result once, so its longer side spans 256 pixels. ConvertToRgb
 * folds each point back into that single tile using the horizontal and vertical steps, then reads
 * the stored pixel. The fields are set only in the constructor, so one instance can serve any
 * number of lookups.
 */
using System;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;
using Strings;

namespace GlyphMasking;

/// <summary>
/// Rastert eine Musterkachel einmal und liefert deren Farbe für beliebige Punkte, indem die Position
/// in die Kachel zurückgefaltet wird.
/// </summary>
internal sealed class GlyphMask : IRgbConverter
{
    private const int TileResolution = 256;
    private const long MaxDecodedBytes = 4L * 1024 * 1024;

    private readonly RasterCanvas tile;
    private readonly double originX;
    private readonly double top;
    private readonly double width;
    private readonly double height;
    private readonly double stepX;
    private readonly double stepY;
    private readonly double scale;

    private GlyphMask(RasterCanvas tile, double originX, double top, double width, double height, double stepX, double stepY, double scale)
    {
        this.tile = tile;
        this.originX = originX;
        this.top = top;
        this.width = width;
        this.height = height;
        this.stepX = stepX;
        this.stepY = stepY;
        this.scale = scale;
    }

    /// <summary>Erstellt die Kachel aus dem Musterstrom; liefert null, wenn der Strom nicht passt.</summary>
    public static GlyphMask? Create(ObjectResolver resolver, PdfStream stream)
    {
        var dictionary = stream.Dictionary;
        // A missing or non-numeric entry gives null here, which also fails the comparison with 1.
        if (AsNumber(resolver.Resolve(dictionary[StringTable.CachedString370()])) != 1d)
        {
            return null;
        }

        if (resolver.Resolve(dictionary[StringTable.CachedString018()]) is not PdfArray box
            || box.Count < 4
            || AsNumber(box[0]) is not { } x0
            || AsNumber(box[1]) is not { } y0
            || AsNumber(box[2]) is not { } x1
            || AsNumber(box[3]) is not { } y1)
        {
            return null;
        }

        // The box corners may come in either order; they are normalized to left/bottom plus
        // positive size.
        var left = Math.Min(x0, x1);
        var bottom = Math.Min(y0, y1);
        var boxWidth = Math.Abs(x1 - x0);
        var boxHeight = Math.Abs(y1 - y0);
        // A missing or non-numeric step becomes 0 and is rejected below; negative steps count by
        // their magnitude.
        var tileStepX = Math.Abs(AsNumber(resolver.Resolve(dictionary[StringTable.CachedString371()])).GetValueOrDefault());
        var tileStepY = Math.Abs(AsNumber(resolver.Resolve(dictionary[StringTable.CachedString372()])).GetValueOrDefault());
        // The negated comparisons also reject NaN; the finite sum catches any infinite value among
        // the six.
        if (!(boxWidth > 0d) || !(boxHeight > 0d) || !(tileStepX > 0d) || !(tileStepY > 0d)
            || !double.IsFinite(boxWidth + boxHeight + tileStepX + tileStepY + left + bottom))
        {
            return null;
        }

        var operations = ContentStreamParser.Parse(
            PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxDecodedBytes));
        var resources = resolver.Resolve(dictionary[StringTable.CachedString015()]) as PdfDictionary;
        var widthSource = PageFontDecoders.WidthSource(PageFontDecoders.Build(resolver, resources));
        var displayOps = ContentInterpreter.Interpret(operations, widthSource, null);
        var display = new DisplayList(-1, displayOps, left, bottom, left + boxWidth, bottom + boxHeight);
        // For a 50×20 box the scale is 256 / 50 = 5.12 pixels per unit.
        var tileScale = TileResolution / Math.Max(boxWidth, boxHeight);
        return new GlyphMask(
            PathRasterizer.RenderToCanvas(display, tileScale),
            left,
            bottom + boxHeight,
            boxWidth,
            boxHeight,
            tileStepX,
            tileStepY,
            tileScale);
    }

    /// <summary>Liefert die Farbe der Kachel am Punkt; false, wo die Kachel leer oder durchsichtig ist.</summary>
    public bool ConvertToRgb(double x, double y, out (byte, byte, byte) rgb)
    {
        rgb = default;
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            return false;
        }

        // Folding works in both directions: with originX 10 and stepX 30, x = -5 gives -15 % 30 =
        // -15, shifted to 15.
        var u = PositiveModulo(x - originX, stepX);
        var v = PositiveModulo(y - (top - height), stepY);
        // When a step exceeds the box size, the gap between tiles is empty: width 20, step 30 and
        // u = 25 return false.
        if (u >= width || v >= height)
        {
            return false;
        }

        var column = Math.Clamp((int)(u * scale), 0, tile.Width - 1);
        // Raster rows run top-down while v is measured from the box bottom, so the row is counted
        // from the top edge; clamping keeps v = 0 on the last row.
        var row = Math.Clamp((int)((height - v) * scale), 0, tile.Height - 1);
        var pixel = tile.GetPixel(column, row);
        // Pixels with alpha below 128 count as transparent.
        if (pixel.Item4 < 128)
        {
            return false;
        }

        rgb = (pixel.Item1, pixel.Item2, pixel.Item3);
        return true;
    }

    private static double PositiveModulo(double value, double divisor)
    {
        var remainder = value % divisor;
        return remainder < 0d ? remainder + divisor : remainder;
    }

    private static double? AsNumber(PdfObject value)
    {
        return value switch
        {
            PdfInteger integer => integer.Value,
            PdfReal real => real.Value,
            _ => null,
        };
    }
}
