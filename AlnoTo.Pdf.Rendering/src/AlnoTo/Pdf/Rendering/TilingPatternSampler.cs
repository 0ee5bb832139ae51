/*
 * Samples a coloured tiling pattern by rendering its content stream once into a cell raster, then
 * mapping each queried point back into that cell modulo XStep and YStep. TryBuild accepts only
 * PaintType 1, a BBox with four numbers, and finite positive sizes and steps. It then decodes and
 * parses the content with the pattern's font resources and renders it through
 * PathRasterizer.RenderCell. TryColorAt reads the cell pixel at the folded position and reports no
 * colour for the gap between cell and step and for mostly transparent pixels.
 */
using AlnoTo.Imaging;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Rasterisiert ein Kachelmuster genau einmal in eine Zelle und faltet jeden
/// abgefragten Punkt in diese Zelle zurueck.
/// </summary>
internal sealed class TilingPatternSampler : IShadingSampler
{
    /// <summary>Groesste Seitenlaenge der Zelle in Bildpunkten.</summary>
    private const int MaxCellPixels = 256;

    /// <summary>Obergrenze des dekodierten Kachelinhalts.</summary>
    private const long MaxCellContentBytes = 4L * 1024 * 1024;

    /// <summary>
    /// Rendered once in TryBuild and only read afterwards.
    /// </summary>
    private readonly RasterCanvas _cell;
    private readonly double _x0;
    /// <summary>
    /// Top edge of the BBox; raster rows count downward from it.
    /// </summary>
    private readonly double _y1;
    private readonly double _width;
    private readonly double _height;
    private readonly double _xStep;
    private readonly double _yStep;
    /// <summary>
    /// Cell pixels per pattern unit.
    /// </summary>
    private readonly double _scale;

    private TilingPatternSampler(RasterCanvas cell, double x0, double y1, double width, double height, double xStep, double yStep, double scale)
    {
        _cell = cell;
        _x0 = x0;
        _y1 = y1;
        _width = width;
        _height = height;
        _xStep = xStep;
        _yStep = yStep;
        _scale = scale;
    }

    /// <summary>
    /// Bereitet die Kachel vor; liefert null bei ungefaerbten Mustern oder
    /// ungueltigen Abmessungen.
    /// </summary>
    public static TilingPatternSampler? TryBuild(ObjectResolver resolver, PdfStream pattern)
    {
        var dict = pattern.Dictionary;
        // Only coloured patterns carry their own colours; other paint types give null.
        if (Number(resolver.Resolve(dict["PaintType"])) != 1d)
        {
            return null;
        }

        if (resolver.Resolve(dict["BBox"]) is not PdfArray bbox || bbox.Count < 4
            || Number(bbox[0]) is not { } x0 || Number(bbox[1]) is not { } y0
            || Number(bbox[2]) is not { } x1 || Number(bbox[3]) is not { } y1)
        {
            return null;
        }

        var minX = Math.Min(x0, x1);
        var minY = Math.Min(y0, y1);
        // Taking the absolute value accepts BBox corners given in either order.
        var width = Math.Abs(x1 - x0);
        var height = Math.Abs(y1 - y0);
        var xStep = Math.Abs(Number(resolver.Resolve(dict["XStep"])) ?? 0d);
        var yStep = Math.Abs(Number(resolver.Resolve(dict["YStep"])) ?? 0d);
        // A single finiteness check on the sum catches an infinite or NaN value in any of the six
        // terms.
        if (width <= 0d || height <= 0d || xStep <= 0d || yStep <= 0d
            || !double.IsFinite(width + height + xStep + yStep + minX + minY))
        {
            return null;
        }

        // The decoded content is limited to MaxCellContentBytes.
        var content = ContentStreamParser.Parse(PdfStreamDecoder.Decode(
            pattern, resolver.Resolve, resolver.Options.Filters, MaxCellContentBytes));
        var resources = resolver.Resolve(dict["Resources"]) as PdfDictionary;
        var widths = PageFontDecoders.WidthSource(PageFontDecoders.Build(resolver, resources));
        var display = DisplayListWalker.Walk(content, widths, null);
        var list = new DisplayList(-1, display, minX, minY, minX + width, minY + height);

        // Example: a 100 by 50 BBox gives a scale of 2.56 and a 256 by 128 pixel cell.
        var scale = MaxCellPixels / Math.Max(width, height);
        return new TilingPatternSampler(PathRasterizer.RenderCell(list, scale), minX, minY + height, width, height, xStep, yStep, scale);
    }

    public bool TryColorAt(double x, double y, out (byte R, byte G, byte B) rgb)
    {
        rgb = default;
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            return false;
        }

        // Punkte ausserhalb der Kachel, aber innerhalb des Schritts, bleiben leer.
        var ux = Fold(x - _x0, _xStep);
        // _y1 - _height gives back the BBox bottom, so uy is measured upward from it.
        var uy = Fold(y - (_y1 - _height), _yStep);
        // When the step is larger than the box, for example width 10 and XStep 15, values of ux in
        // [10,15) fall into the gap between tiles.
        if (ux >= _width || uy >= _height)
        {
            return false;
        }

        var px = Math.Clamp((int)(ux * _scale), 0, _cell.Width - 1);
        // Rows are flipped because raster row 0 is the top edge; the clamps catch ux or uy times
        // the scale landing exactly on the size.
        var py = Math.Clamp((int)((_height - uy) * _scale), 0, _cell.Height - 1);
        var pixel = _cell.GetPixel(px, py);
        // Pixels that are less than half covered count as outside the pattern.
        if (pixel.A < 128)
        {
            return false;
        }

        rgb = (pixel.R, pixel.G, pixel.B);
        return true;
    }

    /// <summary>Rest mit Vorzeichenkorrektur: bildet jeden Wert auf [0; Schritt) ab.</summary>
    private static double Fold(double value, double step)
    {
        // In C#, % keeps the sign of the dividend: -3 % 10 is -3, and adding the step gives 7.
        var m = value % step;
        return m < 0d ? m + step : m;
    }

    private static double? Number(PdfObject? o) => o switch
    {
        PdfInteger i => i.Value,
        PdfReal r => r.Value,
        _ => null,
    };
}
