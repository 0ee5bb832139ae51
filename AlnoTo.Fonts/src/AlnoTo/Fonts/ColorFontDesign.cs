namespace AlnoTo.Fonts;

/// <summary>
/// A consumer-renderable design of a colour font (COLRv0/v1/SVG/bitmap).
/// </summary>
public sealed record ColorFontDesign(
    IReadOnlyList<IReadOnlyList<(double R, double G, double B, double A)>> Palettes,
    IReadOnlyDictionary<int, IReadOnlyList<ColorGlyphLayer>> Layers,
    IReadOnlyDictionary<int, IReadOnlyList<ColorV1LayerSpec>> PaintLayers,
    IReadOnlyList<ColorSvgDocumentSpec> SvgDocuments,
    ColorBitmapKind BitmapKind,
    IReadOnlyList<ColorBitmapStrike> BitmapStrikes)
{
    /// <summary>A shared empty design (no colour tables present).</summary>
    public static ColorFontDesign Empty { get; } = new(
        System.Array.Empty<IReadOnlyList<(double R, double G, double B, double A)>>(),
        new Dictionary<int, IReadOnlyList<ColorGlyphLayer>>(),
        new Dictionary<int, IReadOnlyList<ColorV1LayerSpec>>(),
        System.Array.Empty<ColorSvgDocumentSpec>(),
        ColorBitmapKind.None,
        System.Array.Empty<ColorBitmapStrike>());
}
