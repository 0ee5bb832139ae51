namespace AlnoTo.Imaging;

/// <summary>
/// The values are 0–2 by declaration order. Grayscale is the default.
/// </summary>
public enum PsdColorMode
{
    /// <summary>Single grey channel (scaled to the bit depth; 8 or 16).</summary>
    Grayscale,

    /// <summary>Red, Green, Blue (8 or 16 bit).</summary>
    Rgb,

    /// <summary>Cyan, Magenta, Yellow, Black (8 or 16 bit).</summary>
    Cmyk,
}

/// <summary>
/// The values are 0–2 by declaration order, so reordering changes them.
/// </summary>
public enum PsdCompression
{
    /// <summary>Raw.</summary>
    None,

    /// <summary>PackBits run-length (the classic PSD compression).</summary>
    Rle,

    /// <summary>Deflate of the channel data, no predictor.</summary>
    Zip,
}
