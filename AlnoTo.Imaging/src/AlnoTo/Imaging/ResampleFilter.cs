namespace AlnoTo.Imaging;

public enum ResampleFilter
{
    /// <summary>Box (area-average) for downscaling, nearest-neighbour for upscaling.</summary>
    Box,

    /// <summary>
    /// Box is value 0 and therefore the default filter.
    /// </summary>
    Nearest,
    Bilinear,
    Bicubic,
    Lanczos3,
}
