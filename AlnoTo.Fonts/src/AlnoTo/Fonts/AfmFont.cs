namespace AlnoTo.Fonts;
/// <summary>
/// Represents an Adobe Font Metrics (AFM) font with all relevant metadata and glyph metrics.
/// Names default to empty, the weight to "Regular", the version to "1.0", the underline position to -100,
/// the underline thickness to 50 and all other numeric properties to 0.0.
/// </summary>
public sealed record AfmFont
{
    /// <summary>Gets the PostScript font name (e.g., "Courier-Bold").</summary>
    public string FontName { get; init; } = string.Empty;
    /// <summary>Gets the full name of the font (e.g., "Courier Bold").</summary>
    public string FullName { get; init; } = string.Empty;
    /// <summary>Gets the font family name (e.g., "Courier").</summary>
    public string FamilyName { get; init; } = string.Empty;
    /// <summary>Gets the weight of the font (e.g., "Bold", "Regular").</summary>
    public string Weight { get; init; } = "Regular";
    /// <summary>Gets the angle of italic slant in degrees.</summary>
    public double ItalicAngle { get; init; }
    /// <summary>Gets whether this font has a fixed pitch (monospace).</summary>
    public bool IsFixedPitch { get; init; }
    /// <summary>Gets the font bounding box (left, bottom, right, top).</summary>
    public (double Left, double Bottom, double Right, double Top) FontBBox { get; init; }
    /// <summary>Gets the version string.</summary>
    public string Version { get; init; } = "1.0";
    /// <summary>Gets the cap height in font units.</summary>
    public double CapHeight { get; init; }
    /// <summary>Gets the x-height in font units.</summary>
    public double XHeight { get; init; }
    /// <summary>Gets the ascender in font units.</summary>
    public double Ascender { get; init; }
    /// <summary>Gets the descender in font units.</summary>
    public double Descender { get; init; }
    /// <summary>Gets the underline position in font units.</summary>
    public double UnderlinePosition { get; init; } = -100.0;
    /// <summary>Gets the underline thickness in font units.</summary>
    public double UnderlineThickness { get; init; } = 50.0;
    /// <summary>Gets the per-glyph metric entries.</summary>
    public IReadOnlyList<AfmCharMetric> CharMetrics { get; init; } = [];
    /// <summary>Gets the kerning pair adjustments.</summary>
    public IReadOnlyList<AfmKernPair> KernPairs { get; init; } = [];
}
