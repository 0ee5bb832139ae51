namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Bildet je Seite einen Farbauszug als Graustufenraster: jede Pfad- und
/// Textfarbe wird durch den Anteil der gewaehlten Druckplatte ersetzt.
/// </summary>
public static partial class SeparationRenderer
{
    /// <summary>Rendert den gewaehlten Farbauszug einer Seite als PNG.</summary>
    public static byte[] RenderSeparation(ReadOnlyMemory<byte> pdf, int pageIndex, InkChannel ink, double dpi = 150)
        => RenderSeparationToCanvas(pdf, pageIndex, ink, dpi).ToPng();

    /// <summary>Wie <see cref="RenderSeparation"/>, liefert aber das Raster statt PNG.</summary>
    public static RasterCanvas RenderSeparationToCanvas(
        ReadOnlyMemory<byte> pdf, int pageIndex, InkChannel ink, double dpi = 150)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        // Scale is pixels per PDF point, at 72 points per inch. A non-finite or non-positive dpi
        // falls back to 150. Example: 300 dpi gives 300/72 ≈ 4.17.
        var scale = double.IsFinite(dpi) && dpi > 0 ? dpi / 72d : 150d / 72d;
        var doc = PdfRenderer.TryLoad(pdf);
        if (doc is null)
        {
            // An unloadable document, like any failure below except out-of-memory or stack
            // overflow, yields a 1×1 canvas rather than an exception.
            return new RasterCanvas(1, 1);
        }

        try
        {
            var list = Separate(DisplayListBuilder.Build(doc, pageIndex), ink);
            return PathRasterizer.Render(list, doc, scale);
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            return new RasterCanvas(1, 1);
        }
    }

    /// <summary>
    /// Ersetzt die Farben aller Pfad- und Textoperationen durch den Grauwert der
    /// gewaehlten Platte. Beschneidungen bleiben erhalten, alle uebrigen
    /// Operationen entfallen.
    /// </summary>
    private static DisplayList Separate(DisplayList list, InkChannel ink)
    {
        var result = new List<DisplayOp>(list.Operations.Count);
        foreach (var op in list.Operations)
        {
            // Operations other than path, text and clip match no case and are dropped.
            switch (op)
            {
                case PathDisplayOp path:
                    result.Add(path with { State = Recolor(path.State, ink) });
                    break;
                case TextDisplayOp text:
                    result.Add(text with { State = Recolor(text.State, ink) });
                    break;

                // Clips enthalten keine Farbe.
                case ClipDisplayOp:
                    result.Add(op);
                    break;
            }
        }

        return list with { Operations = result };
    }

    /// <summary>
    /// Coverage 1 becomes grey 0 (black) and coverage 0 becomes white, so the plate shows ink as
    /// dark on white.
    /// </summary>
    private static DisplayGraphicsState Recolor(DisplayGraphicsState state, InkChannel ink)
        => state with
        {
            FillColor = Gray(1d - Coverage(state.FillColor, ink)),
            StrokeColor = Gray(1d - Coverage(state.StrokeColor, ink)),
        };

    private static DisplayColor Gray(double value)
        => new(DisplayColorSpaceKind.DeviceGray, [Math.Clamp(value, 0d, 1d)]);

    /// <summary>Der Anteil der gewaehlten Platte an der gegebenen Farbe.</summary>
    private static double Coverage(DisplayColor color, InkChannel ink)
    {
        var components = color.Components;
        switch (color.Kind)
        {
            case DisplayColorSpaceKind.DeviceCmyk when components.Count >= 4:
                // CMYK components are ordered C, M, Y, K, which matches InkIndex.
                return Clamp01(components[InkIndex(ink)]);
            case DisplayColorSpaceKind.DeviceRgb when components.Count >= 3:
            {
                // Components are clamped before conversion, so NaN or out-of-range input counts as
                // 0 or 1.
                var (c, m, y, k) = RgbToCmyk(Clamp01(components[0]), Clamp01(components[1]), Clamp01(components[2]));
                return ink switch
                {
                    InkChannel.Cyan => c,
                    InkChannel.Magenta => m,
                    InkChannel.Yellow => y,
                    _ => k,
                };
            }

            case DisplayColorSpaceKind.DeviceGray when components.Count >= 1:
                // Grau druckt nur auf der schwarzen Platte.
                return ink == InkChannel.Black ? Clamp01(1d - components[0]) : 0d;
            case DisplayColorSpaceKind.Other when components.Count is 1 or 3 or 4:
                // A space named through a resource is read by its component count, as the
                // composite renderer reads it: 1 grey, 3 RGB, 4 CMYK.
                return Coverage(color with { Kind = components.Count switch { 1 => DisplayColorSpaceKind.DeviceGray, 3 => DisplayColorSpaceKind.DeviceRgb, _ => DisplayColorSpaceKind.DeviceCmyk } }, ink);
            default:
                // Separation tints and other colour spaces, or too few components, carry no ink
                // and render white on every plate.
                return 0d;
        }
    }

    /// <summary>
    /// Any value other than Cyan, Magenta or Yellow maps to the black component.
    /// </summary>
    private static int InkIndex(InkChannel ink) => ink switch
    {
        InkChannel.Cyan => 0,
        InkChannel.Magenta => 1,
        InkChannel.Yellow => 2,
        _ => 3,
    };

    /// <summary>Einfache Umrechnung von RGB nach CMYK mit vollem Schwarzaufbau.</summary>
    private static (double C, double M, double Y, double K) RgbToCmyk(double r, double g, double b)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var k = 1d - max;
        // For pure black, inv would be 0. Returning early avoids the division. Example: RGB
        // 0.2/0.4/0.6 gives K 0.4, inv 0.6, C ≈ 0.667, M ≈ 0.333, Y 0.
        if (k >= 1d)
        {
            return (0d, 0d, 0d, 1d);
        }

        var inv = 1d - k;
        return ((1d - r - k) / inv, (1d - g - k) / inv, (1d - b - k) / inv, k);
    }

    private static double Clamp01(double value)
        => double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0d;
}
