namespace AlnoTo.Imaging;

/// <summary>
/// Vollstaendig aufgeloestes JPEG-Bild: Abmessungen, Farbraum und linear,
/// zeilenweise von oben links abgelegte Abtastwerte ohne Zeilenpolsterung.
/// </summary>
public sealed class DecodedImage
{
    private readonly byte[] _pixels;

    public DecodedImage(int width, int height, JpegColorSpace colorSpace, byte[] pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(pixels);

        int components = ComponentsOf(colorSpace);
        // The long keeps the product from wrapping. For example, 50000 x 50000 x 3 exceeds int
        // range and must fail the check rather than match by accident.
        long expected = (long)width * height * components;
        if (pixels.Length != expected)
        {
            throw new ArgumentException(
                $"Erwartet {expected} Sample-Bytes, erhalten {pixels.Length}.",
                nameof(pixels));
        }

        Width = width;
        Height = height;
        ColorSpace = colorSpace;
        ComponentCount = components;
        // The array is kept as given, not copied, so later writes by the caller show through
        // Pixels and GetPixel.
        _pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    public JpegColorSpace ColorSpace { get; }

    /// <summary>Anzahl der Abtastwerte je Bildpunkt: 1, 3 oder 4.</summary>
    public int ComponentCount { get; }

    /// <summary>Die gesamten Abtastwerte, zeilenweise von oben links.</summary>
    public ReadOnlySpan<byte> Pixels => _pixels;

    /// <summary>
    /// Die Abtastwerte des Bildpunktes <paramref name="x"/>/<paramref name="y"/>.
    /// </summary>
    public ReadOnlySpan<byte> GetPixel(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);

        // Example: with width 100 and RGB, pixel (2,1) gives (1*100+2)*3 = 306, so its bytes are
        // 306 to 308. The length check bounds this offset by the array length.
        return _pixels.AsSpan((y * Width + x) * ComponentCount, ComponentCount);
    }

    public static int ComponentsOf(JpegColorSpace colorSpace) => colorSpace switch
    {
        JpegColorSpace.Grayscale => 1,
        JpegColorSpace.Rgb => 3,
        JpegColorSpace.Cmyk => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(colorSpace)),
    };
}
