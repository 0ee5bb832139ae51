namespace AlnoTo.Imaging;

/// <summary>
/// Resampled image: color image (see <see cref="DecodedImage"/>) with a separate alpha plane.
/// </summary>
public sealed record ResampledImageWithAlpha(DecodedImage Color, byte[] Alpha);
