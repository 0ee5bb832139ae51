namespace AlnoTo.Imaging;

/// <summary>
/// Only colour types 2, 4 and 6 are matched; any other value, valid or not, counts as one sample.
/// </summary>
public sealed record class PngChunks(
    int Width,
    int Height,
    int BitDepth,
    int ColorType,
    bool Interlaced,
    byte[]? Palette,
    byte[]? Transparency,
    byte[] Idat)
{
    /// <summary>
    /// Samples per pixel for the colour type: RGB = 3, grey + alpha = 2, RGBA = 4, otherwise (grey, palette) 1.
    /// </summary>
    public int Channels => ColorType switch
    {
        2 => 3,
        4 => 2,
        6 => 4,
        _ => 1,
    };
}
