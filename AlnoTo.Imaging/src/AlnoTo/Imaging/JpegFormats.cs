/*
 * Enumerates three JPEG color spaces, numbered 0 to 2 in declaration order.
 */
namespace AlnoTo.Imaging;

public enum JpegColorSpace
{
    /// <summary>
    /// Being zero, this is what an unassigned field of this type holds.
    /// </summary>
    Grayscale,
    Rgb,
    Cmyk,
}
