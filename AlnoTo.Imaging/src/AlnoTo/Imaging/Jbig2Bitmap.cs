namespace AlnoTo.Imaging;

/// <summary>Mutable monochrome raster; one byte per pixel, with zero/one as the values.</summary>
public sealed class Jbig2Bitmap
{
  private readonly byte[] _pixels;

  /// <summary>
  /// Hard allocation/DoS bound: a caller-supplied width × height of up to int.Max × int.Max would
  /// allocate gigabytes (and double in the symbol path's recursion). 64M pixels (e.g. 8000 × 8000)
  /// covers every realistic scan while bounding the worst case.
  /// </summary>
  public const long MaxPixels = 64_000_000;

  /// <summary>Creates an all-white bitmap.</summary>
  public Jbig2Bitmap(int width, int height)
  {
    ArgumentOutOfRangeException.ThrowIfNegative(width);
    ArgumentOutOfRangeException.ThrowIfNegative(height);
    // Multiplication is widened to long because 70000 × 70000 would overflow int before the
    // comparison.
    if ((long)width * height > MaxPixels) throw new ArgumentOutOfRangeException(nameof(width), $"JBIG2 bitmap {width}×{height} exceeds the limit of {MaxPixels} pixels.");
    Width = width;
    Height = height;
    // Width times height fits in int here because it is at most MaxPixels. A zero width or height
    // gives an empty raster, which Encode later rejects.
    _pixels = new byte[width * height];
  }

  /// <summary>Page width in pixels.</summary>
  public int Width { get; }
  /// <summary>Page height in pixels.</summary>
  public int Height { get; }

  /// <summary>Returns 0 or 1 for the pixel; pixels outside the page are white.</summary>
  public int Get(int x, int y)
  {
    // Casting to uint turns negative coordinates into huge values, so one comparison per axis
    // covers both bounds.
    if ((uint)x >= (uint)Width || (uint)y >= (uint)Height) return 0;
    return _pixels[y * Width + x];
  }

  /// <summary>Sets the pixel; non-zero means black. Outside writes are ignored.</summary>
  public void Set(int x, int y, int value)
  {
    // Any non-zero value is stored as 1, keeping the raster strictly 0/1 for context building and
    // Equals.
    if ((uint)x < (uint)Width && (uint)y < (uint)Height) _pixels[y * Width + x] = (byte)(value != 0 ? 1 : 0);
  }

  /// <summary>Compares dimension and all pixels value-wise.</summary>
  public bool Equals(Jbig2Bitmap? other)
  {
    return other is not null && other.Width == Width && other.Height == Height && _pixels.AsSpan().SequenceEqual(other._pixels);
  }
}
