namespace AlnoTo.Imaging;

/// <summary>
/// The explicit values are the TIFF Compression tag codes, so a cast yields the number written to
/// the file.
/// </summary>
public enum TiffCompression
{
    /// <summary>No compression.</summary>
    None = 1,

    /// <summary>Lempel-Ziv-Welch.</summary>
    Lzw = 5,

    /// <summary>Deflate (zlib).</summary>
    Deflate = 8,

    /// <summary>PackBits byte run-length encoding.</summary>
    PackBits = 32773,
}

/// <summary>
/// The values share the TIFF code space, and None equals TiffCompression.None, so casting between
/// the two keeps None's meaning.
/// </summary>
public enum TiffBilevelCompression
{
    /// <summary>Raw, no compression (alias for <see cref="TiffCompression.None" />).</summary>
    None = 1,

    /// <summary>CCITT Group 4 (T.6) — the TIFF default for bilevel content.</summary>
    Group4 = 4,
}

/// <summary>
/// The values follow declaration order, and Gray is the default.
/// </summary>
public enum TiffColorSpace
{
    /// <summary>Single-channel grayscale.</summary>
    Gray,

    /// <summary>Three-channel RGB.</summary>
    Rgb,

    /// <summary>Four-channel CMYK.</summary>
    Cmyk,

    /// <summary>Palette (indexed) colour.</summary>
    Indexed,
}
