namespace AlnoTo.Imaging;

/// <summary>
/// Ein Bild mit 16 Bit je Kanal, RGBA in dieser Reihenfolge.
///
/// <see cref="RgbaImage" /> bleibt die 8-Bit-Mitte des Toolkits.
/// </summary>
public sealed class Rgba64Image
{
    private readonly ushort[] _samples;

    /// <summary>Erzeugt ein Bild aus Breite, Hoehe und RGBA-Werten.</summary>
    public Rgba64Image(int width, int height, ushort[] rgba)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(rgba);

        // This is the same cap as RgbaImage.MaxPixels. The product is taken in long so it cannot
        // overflow.
        if ((long)width * height > 64_000_000)
        {
            throw new ArgumentOutOfRangeException(nameof(width), $"{width}x{height}", "Zu viele Bildpunkte.");
        }

        if (rgba.Length != (long)width * height * 4)
        {
            throw new ArgumentException($"Erwartet {(long)width * height * 4} Werte, erhalten {rgba.Length}.", nameof(rgba));
        }

        Width = width;
        Height = height;
        _samples = rgba;
    }

    /// <summary>Breite in Bildpunkten.</summary>
    public int Width { get; }

    /// <summary>Hoehe in Bildpunkten.</summary>
    public int Height { get; }

    /// <summary>Die Kanaele zeilenweise von oben links, je vier in R, G, B, A.</summary>
    public ReadOnlySpan<ushort> Samples => _samples;

    /// <summary>Ein einzelner Bildpunkt als vier Werte.</summary>
    public ReadOnlySpan<ushort> GetPixel(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);

        return _samples.AsSpan((y * Width + x) * 4, 4);
    }

    /// <summary>
    /// Erhebt ein 8-Bit-Bild, indem jedes Byte mit 257 multipliziert wird,
    /// denn 255 mal 257 ist 65535. So fuellt das ganze Spektrum die Breite aus.
    /// </summary>
    public static Rgba64Image FromRgba(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);

        var source = image.Pixels;
        var samples = new ushort[source.Length];

        for (int i = 0; i < source.Length; i++)
        {
            // The result is at most 255 * 257 = 65535, so the cast never cuts bits.
            samples[i] = (ushort)(source[i] * 257);
        }

        return new Rgba64Image(image.Width, image.Height, samples);
    }

    /// <summary>Senkt auf 8 Bit mit gerundeter Division, damit Licht und Schatten nicht kippen.</summary>
    public RgbaImage ToRgba()
    {
        var result = new byte[_samples.Length];

        for (int i = 0; i < _samples.Length; i++)
        {
            // This exactly undoes FromRgba. For example, 128 becomes 32896 and comes back as 128.
            result[i] = (byte)Skaliere(_samples[i], 65_535, 255);
        }

        return new RgbaImage(Width, Height, result);
    }

    /// <summary>
    /// Senkt einen 16-Bit-Wert auf die gegebene Bittiefe.
    /// </summary>
    public static int ToDepth(int wert16, int bitDepth)
    {
        PruefeTiefe(bitDepth);
        // Out-of-range input is clamped first. At depth 1, 32768 rounds up to 1 and 32767 rounds
        // down to 0.
        return Skaliere(Math.Clamp(wert16, 0, 65535), 65535, (1 << bitDepth) - 1);
    }

    /// <summary>
    /// Hebt einen Wert der gegebenen Bittiefe auf 16 Bit.
    /// </summary>
    public static ushort FromDepth(int wert, int bitDepth)
    {
        PruefeTiefe(bitDepth);
        int highest = (1 << bitDepth) - 1;
        // For example, FromDepth(16, 5) = (16 * 65535 + 15) / 31 = 33825, and 31 maps to 65535.
        return (ushort)Skaliere(Math.Clamp(wert, 0, highest), highest, 65535);
    }

    /// <summary>
    /// The product is taken in long because 65535 * 65535 does not fit in int. Adding half the
    /// divisor before dividing rounds halves up.
    /// </summary>
    private static int Skaliere(int wert, int vonMax, int nachMax)
    {
        // Gerundete Division.
        return (int)(((long)wert * nachMax + vonMax / 2) / vonMax);
    }

    private static void PruefeTiefe(int bitDepth)
    {
        // This range keeps (1 << bitDepth) - 1 between 1 and 65535.
        if (bitDepth is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(bitDepth), bitDepth, "1 bis 16 Bit.");
        }
    }
}
