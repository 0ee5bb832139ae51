namespace AlnoTo.Imaging;

/// <summary>
/// Ungedebayerte Einzelkanal-Rohdaten aus der CFA eines DNG.
/// </summary>
public sealed record DngRawImage(int Width, int Height, ushort[] Samples, int[] Pattern, double BlackLevel, double WhiteLevel, double[] AsShotNeutral, double[] ColorMatrix, string CameraModel);
