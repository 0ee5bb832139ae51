using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Dekodierte Bildmatrix: Breite x Höhe mit 1,3 oder 4 Bytes je Pixel
/// (Graustufen/RGB/CMYK), Zeile für Zeile von links oben gespeichert.
/// </summary>
public sealed class DecodedImage
{
    private readonly byte[] pixelBuffer;

    /// <summary>
    /// Erstellt ein Bild mit vorhandenem Pixelpuffer (Länge Breite x Höhe x Komponenten).
    /// </summary>
    public DecodedImage(int width, int height, JpegColorSpace colorSpace, byte[] pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(pixels);

        // ComponentsOf throws for any other colour space, so those fail before the length check.
        var components = ComponentsOf(colorSpace);
        // Computed as long so a large image cannot overflow int. For example, 100 x 50 RGB needs
        // 15000 bytes.
        var expected = (long)width * height * components;
        if (pixels.Length != expected)
        {
            throw new ArgumentException($"Pixelpuffer muss {expected} Bytes haben, hat aber {pixels.Length}.", nameof(pixels));
        }

        Width = width;
        Height = height;
        ColorSpace = colorSpace;
        ComponentCount = components;
        // The array is kept as given, not copied, so later changes to it show through Pixels.
        this.pixelBuffer = pixels;
    }

    /// <summary>
    /// Bildbreite in Pixel.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Bildhöhe in Pixel.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// Farbraum des Bildes.
    /// </summary>
    public JpegColorSpace ColorSpace { get; }

    /// <summary>
    /// Anzahl der Komponenten je Pixel (1, 3 oder 4).
    /// </summary>
    public int ComponentCount { get; }

    /// <summary>
    /// Ungeteilte Pixeldaten, Komponenten pixelweise, ohne Zeilen-Padding.
    /// </summary>
    public ReadOnlySpan<byte> Pixels => pixelBuffer;

    /// <summary>
    /// Pixelspanne eines einzelnen Punkts; Koordinaten müssen im Bild liegen.
    /// </summary>
    public ReadOnlySpan<byte> GetPixel(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);
        // The offset is (row * Width + column) * components. For example, x = 2, y = 1 in a
        // 100-wide RGB image starts at byte 306 and spans 3 bytes.
        return pixelBuffer.AsSpan(((y * Width) + x) * ComponentCount, ComponentCount);
    }

    /// <summary>
    /// Anzahl Komponenten je Pixel in einem Farbraum.
    /// </summary>
    public static int ComponentsOf(JpegColorSpace colorSpace) => colorSpace switch
    {
        JpegColorSpace.Grayscale => 1,
        JpegColorSpace.Rgb => 3,
        JpegColorSpace.Cmyk => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(colorSpace))
    };
}
