using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Rgba64Image: 16 bit-per-channel image, interleaved R,G,B,A samples.
/// </summary>
public sealed class Rgba64Image
{
    private readonly ushort[] _rgba;

    /// <summary>Initializes the image from interleaved 16 bit RGBA samples (length <c>width * height * 4</c>).</summary>
    public Rgba64Image(int width, int height, ushort[] rgba)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(rgba);
        // The 64-million-pixel cap keeps width * height * 4 under int.MaxValue, so the int index
        // in GetPixel cannot overflow.
        if ((long)width * height > 64_000_000L)
            throw new ArgumentOutOfRangeException(nameof(width), $"{width}x{height}", "Kwadmegapixel-limiet overschreden.");
        if (rgba.Length != (long)width * height * 4L)
            throw new ArgumentException(
                $"Verwacht {(long)width * height * 4L} samples, ontvangen {rgba.Length}.",
                nameof(rgba));

        Width = width;
        Height = height;
        _rgba = rgba;
    }

    /// <summary>Image width in pixels.</summary>
    public int Width { get; }

    /// <summary>Image height in pixels.</summary>
    public int Height { get; }

    /// <summary>All samples in R,G,B,A order.</summary>
    public ReadOnlySpan<ushort> Samples => _rgba;

    /// <summary>Returns the R,G,B,A samples of one pixel.</summary>
    public ReadOnlySpan<ushort> GetPixel(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);
        return _rgba.AsSpan((y * Width + x) * 4, 4);
    }

    /// <summary>Builds an <see cref="Rgba64Image"/> from an 8 bit image (scaling 0..255 to 0..65535).</summary>
    public static Rgba64Image FromRgba(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var bytes = image.Pixels;
        var rgba = new ushort[bytes.Length];
        for (var i = 0; i < bytes.Length; i++)
            rgba[i] = (ushort)(bytes[i] * 257);
        return new Rgba64Image(image.Width, image.Height, rgba);
    }

    /// <summary>Converts to an 8 bit image (scaling 0..65535 to 0..255 with rounding).</summary>
    public RgbaImage ToRgba()
    {
        var rgba = new byte[_rgba.Length];
        for (var i = 0; i < _rgba.Length; i++)
            rgba[i] = (byte)Scale(_rgba[i], 65535, 255);
        return new RgbaImage(Width, Height, rgba);
    }

    /// <summary>Converts a 16 bit sample (0..65535) to a value at <paramref name="bitDepth"/> (0..2^bitDepth-1) with rounding.</summary>
    public static int ToDepth(int wert16, int bitDepth)
    {
        ValidateDepth(bitDepth);
        // Examples: ToDepth(65535, 8) = 255 and ToDepth(32768, 1) = (32768 + 32767) / 65535 = 1.
        return Scale(Math.Clamp(wert16, 0, 65535), 65535, (1 << bitDepth) - 1);
    }

    /// <summary>Converts a value at <paramref name="bitDepth"/> (0..2^bitDepth-1) to a 16 bit sample (0..65535) with rounding.</summary>
    public static ushort FromDepth(int wert, int bitDepth)
    {
        ValidateDepth(bitDepth);
        var max = (1 << bitDepth) - 1;
        // Example: FromDepth(1, 1) = 65535 and FromDepth(128, 8) = (128 * 65535 + 127) / 255 =
        // 32896.
        return (ushort)Scale(Math.Clamp(wert, 0, max), max, 65535);
    }

    /// <summary><paramref name="wert"/> * <paramref name="nieuweMax"/> / <paramref name="oudeMax"/> with rounding half up.</summary>
    private static int Scale(int wert, int oudeMax, int nieuweMax)
        => (int)(((long)wert * nieuweMax + oudeMax / 2) / oudeMax);

    private static void ValidateDepth(int bitDepth)
    {
        // Depth 0 would make max 0 and divide by zero in FromDepth. Depths above 16 exceed the
        // ushort sample range.
        if (bitDepth is < 1 or > 16)
            throw new ArgumentOutOfRangeException(nameof(bitDepth), bitDepth, "Bit-depth moet tussen 1 en 16 liggen.");
    }
}
