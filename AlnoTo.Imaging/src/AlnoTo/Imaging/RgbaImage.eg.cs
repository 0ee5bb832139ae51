using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Decoded image: interleaved 8 bit RGBA, 4 bytes per pixel, R,G,B,A order, top-down row order, straight (non-premultiplied) alpha.
/// </summary>
public sealed class RgbaImage
{
    /// <summary>Maximum total pixel count accepted by the decoders.</summary>
    public const int MaxPixels = 64_000_000;

    private readonly byte[] _rgba;

    /// <summary>Initializes the image from interleaved 8 bit RGBA samples (length <c>width * height * 4</c>).</summary>
    public RgbaImage(int width, int height, byte[] rgba)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(rgba);

        // Computed in long so that an oversized width * height cannot wrap around and match the
        // buffer length by accident.
        var expected = (long)width * height * 4L;
        if (rgba.Length != expected)
            throw new ArgumentException($"Verwacht {expected} bytes, ontvangen {rgba.Length}.", nameof(rgba));

        Width = width;
        Height = height;
        // The array is stored without copying, so later writes by the caller show up in this
        // image.
        _rgba = rgba;
    }

    /// <summary>Image width in pixels.</summary>
    public int Width { get; }

    /// <summary>Image height in pixels.</summary>
    public int Height { get; }

    /// <summary>All bytes in R,G,B,A order.</summary>
    public ReadOnlySpan<byte> Pixels => _rgba;

    /// <summary>Returns the R,G,B,A bytes of one pixel.</summary>
    public ReadOnlySpan<byte> GetPixel(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);
        // This cannot overflow int: the index is below rgba.Length, which equals width * height *
        // 4 and is itself an int.
        return _rgba.AsSpan((y * Width + x) * 4, 4);
    }

    /// <summary>Returns the internal buffer without copying (shared reference; mutations are visible here too).</summary>
    public byte[] ToRgbaBytes() => _rgba;
}
