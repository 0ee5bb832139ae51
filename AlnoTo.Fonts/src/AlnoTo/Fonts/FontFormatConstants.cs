namespace AlnoTo.Fonts;

/// <summary>Table tags and image-record tags of the colour bitmap tables.</summary>
internal static class FontFormatConstants
{
    public const string CblcTable = "CBLC";
    public const string CbdtTable = "CBDT";
    public const string SbixTable = "sbix";

    /// <summary>sbix image type of a PNG record (four ASCII bytes, trailing space).</summary>
    public const string PngGlyphTag = "png ";

    /// <summary>sbix image type of a record that repeats another glyph's image.</summary>
    public const string DupeGlyphTag = "dupe";
}
