namespace AlnoTo.Imaging;

public enum JpegColorSpace
{
    Grayscale,
    Rgb,
    Cmyk,
}

/// <summary>
/// Yuv420 halves chroma in both directions, Yuv422 only horizontally, and Yuv444 keeps full chroma.
/// </summary>
public enum JpegSubsampling
{
    Yuv420,
    Yuv422,
    Yuv444,
}
