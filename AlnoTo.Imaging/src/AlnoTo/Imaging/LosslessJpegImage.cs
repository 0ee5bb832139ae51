/*
 * Immutable record of an image's size, component count, precision and samples.
 */
namespace AlnoTo.Imaging
{
    public sealed record LosslessJpegImage(
        int Width,
        int Height,
        int Components,
        int Precision,
        ushort[] Samples);
}
