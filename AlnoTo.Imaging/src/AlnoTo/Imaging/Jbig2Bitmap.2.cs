namespace AlnoTo.Imaging;

/// <summary>1-Bit-Bild einer JBIG2-Seite; 1 steht für schwarze (zu kodierende) Pixel.</summary>
public sealed class Jbig2Bitmap
{
    /// <summary>
    /// One byte per pixel in row-major order; Set stores only 0 or 1.
    /// </summary>
    private readonly byte[] _pixels;

    /// <summary>Obergrenze gegen unbeabsichtigt riesige Zeilen- und Symbolbitmaps.</summary>
    public const long MaxPixels = 64_000_000;

    /// <summary>Legt ein JBIG2-Bitmap an.</summary>
    public Jbig2Bitmap(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        // The product is formed as a long so it cannot overflow; for example, 8000x8000
        // (64,000,000) is allowed and 8001x8000 is rejected.
        if ((long)width * height > MaxPixels)
            throw new ArgumentOutOfRangeException(nameof(width), $"JBIG2-Bild zu gross: {width}x{height} ueberschreitet {MaxPixels} Pixel.");
        Width = width;
        Height = height;
        _pixels = new byte[width * height];
    }

    /// <summary>Breite in Pixeln.</summary>
    public int Width { get; }
    /// <summary>Höhe in Pixeln.</summary>
    public int Height { get; }

    /// <summary>Liest einen Pixel; Werte außerhalb des Bildes gelten als weiß.</summary>
    public int Get(int x, int y)
        => unchecked((uint)x < (uint)Width && (uint)y < (uint)Height ? _pixels[(y * Width) + x] : (byte)0);

    /// <summary>Setzt einen Pixel; 0 steht für weiß, jeder andere Wert für schwarz.</summary>
    public void Set(int x, int y, int value)
    {
        // Writes outside the image are silently ignored.
        if (unchecked((uint)x < (uint)Width && (uint)y < (uint)Height))
            _pixels[(y * Width) + x] = value != 0 ? (byte)1 : (byte)0;
    }

    public bool Equals(Jbig2Bitmap? other)
        => other is not null && other.Width == Width && other.Height == Height
           && ((ReadOnlySpan<byte>)_pixels).SequenceEqual(other._pixels);
}
