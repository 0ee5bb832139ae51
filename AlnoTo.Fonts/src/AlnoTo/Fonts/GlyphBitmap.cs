namespace AlnoTo.Fonts;

/// <summary>An immutable 8-bit anti-aliased ("grayscale") coverage bitmap for a rasterized glyph.</summary>
public sealed class GlyphBitmap
{
    private readonly int width;
    private readonly int height;
    /// <summary>
    /// The array is stored and returned as passed, without a copy, so writes made through Coverage
    /// show up in At. Its length is meant to be Width × Height, but nothing here checks that.
    /// </summary>
    private readonly byte[] coverage;
    private readonly int left;
    private readonly int top;

    /// <summary>A coverage bitmap with the given size, pixels and offsets.</summary>
    /// <param name="width">The pixel width of the bitmap.</param>
    /// <param name="height">The pixel height of the bitmap.</param>
    /// <param name="coverage">The per-pixel coverage values; <see langword="byte"/> 0 is fully transparent, 255 is fully opaque.</param>
    /// <param name="left">The bitmap's x offset relative to the glyph's origin (the pen position on its baseline), in whole pixels.</param>
    /// <param name="top">The bitmap's y offset relative to the glyph's origin, in whole pixels. Positive top means the bitmap extends upward (above the baseline), matching how a renderer blits it with a screen y-down coordinate system.</param>
    public GlyphBitmap(int width, int height, byte[] coverage, int left, int top)
    {
        this.width = width;
        this.height = height;
        this.coverage = coverage;
        this.left = left;
        this.top = top;
    }

    /// <summary>The pixel width of the bitmap.</summary>
    public int Width => width;

    /// <summary>The pixel height of the bitmap.</summary>
    public int Height => height;

    /// <summary>The per-pixel coverage values, row by row from the top.</summary>
    public byte[] Coverage => coverage;

    /// <summary>The bitmap's x offset relative to the glyph's origin, in whole pixels.</summary>
    public int Left => left;

    /// <summary>The bitmap's y offset relative to the glyph's origin, in whole pixels; positive means above the baseline.</summary>
    public int Top => top;

    /// <summary>Gets a value indicating whether the bitmap has zero area (for example, for a glyph with no visible outline such as a space).</summary>
    public bool IsEmpty => Width == 0 || Height == 0;

    /// <summary>Returns the coverage value at <paramref name="x"/>, <paramref name="y"/> (pixel coordinates, origin at the top-left), or <see langword="byte"/> <c>0</c> for any coordinate outside the bitmap.</summary>
    public byte At(int x, int y)
    {
        // Out-of-range coordinates read as transparent rather than throwing, so callers can sample
        // past the edges.
        if (x >= 0 && y >= 0 && x < Width && y < Height)
        {
            // Row-major layout: in a bitmap 5 pixels wide, (x 2, y 1) is index 7.
            return Coverage[(y * Width) + x];
        }

        return 0;
    }
}
