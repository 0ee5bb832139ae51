namespace AlnoTo.Imaging;

/// <summary>
/// Ein Bild als vier Bytes je Bildpunkt: Rot, Gruen, Blau, Alpha.
///
/// RGBA ist die gemeinsame Mitte. Was ein Decoder aus einem Bildformat
/// herausholt, ist zunaechst dasselbe Bild, nur in anderer Bitbreite und
/// Reihenfolge, und jeder Encoder nimmt wieder RGBA entgegen.
///
/// Der Puffer wird gekapselt, nicht kopiert.
/// </summary>
public sealed class RgbaImage
{
    /// <summary>
    /// Der Deckel an Bildpunkten je Bild.
    /// </summary>
    public const int MaxPixels = 64_000_000;

    private readonly byte[] _pixels;

    /// <summary>
    /// Erzeugt ein Bild aus Breite, Hoehe und RGBA-Bytes. Die Masse werden
    /// gegen den Puffer geprueft.
    /// </summary>
    public RgbaImage(int width, int height, byte[] rgba)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(rgba);

        // Computed in long so that width * height * 4 cannot overflow int before the comparison.
        // For example, 50000 x 50000 needs 10,000,000,000 bytes.
        long needed = (long)width * height * 4;
        if (rgba.Length != needed)
        {
            throw new ArgumentException($"Erwartet {needed} RGBA-Bytes, erhalten {rgba.Length}.", nameof(rgba));
        }

        Width = width;
        Height = height;
        // The array is kept by reference, so later writes by the caller to rgba show up in Pixels
        // and ToRgbaBytes.
        _pixels = rgba;
    }

    /// <summary>Breite des Bildpuffers in Bildpunkten.</summary>
    public int Width { get; }

    /// <summary>Hoehe des Bildpuffers in Bildpunkten.</summary>
    public int Height { get; }

    /// <summary>Rot, Gruen, Blau, Alpha je Bildpunkt, zeilenweise von oben links.</summary>
    public ReadOnlySpan<byte> Pixels => _pixels;

    /// <summary>Ein einzelner Bildpunkt als R, G, B, A.</summary>
    public ReadOnlySpan<byte> GetPixel(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);

        // Four bytes per pixel, row after row. For example, (2, 1) in an image 10 wide starts at
        // byte (1 * 10 + 2) * 4 = 48.
        return _pixels.AsSpan((y * Width + x) * 4, 4);
    }

    /// <summary>Die Pixel als Puffer, ohne Kopie.</summary>
    public byte[] ToRgbaBytes() => _pixels;
}
