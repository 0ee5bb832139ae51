namespace AlnoTo.Imaging;

/// <summary>
/// A JPEG 2000 image: a rectangle of <paramref name="Width"/>×<paramref name="Height"/> and one array of
/// samples per component <paramref name="Components"/>, with no subsampling (`XRsiz`=`YRsiz` = 1) and with no offset
/// (`XOsiz`=`YOsiz` = 0) (JPEG 2000 part 1, A.5.1).
/// </summary>
/// <param name="Width">The width of the image, in samples.</param>
/// <param name="Height">The height of the image, in samples.</param>
/// <param name="Components">The number of components.</param>
/// <param name="Samples">The samples, by component, each of `Width·Height` samples.</param>
public sealed record Jpeg2000Image(int Width, int Height, int Components, int[][] Samples);
