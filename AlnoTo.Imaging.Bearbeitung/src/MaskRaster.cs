/*
 * Holds a width-by-height grid of 8-bit coverage values, built either from a caller's span or from
 * an RGBA image, and reads it back as a 0.0..1.0 coverage at any unit coordinate by bilinear
 * interpolation of the four nearest entries.
 */
using System;
using System.Linq;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Ein Rohmaskenraster als 8-Bit-Deckungswert (0 = unmaskiert) ohne Dateibezug;
/// <see cref="SampleAt"/> liefert bilinear interpoliert 0.0..1.0.
/// </summary>
public sealed class MaskRaster
{
    private readonly byte[] _values;

    private readonly int _width;

    private readonly int _height;

    public int Width => _width;

    public int Height => _height;

    public ReadOnlySpan<byte> Values => _values;

    public MaskRaster(int width, int height, ReadOnlySpan<byte> values)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero( width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero( height);
        // The product is computed in long so a large width times height cannot overflow before the
        // comparison.
        if (values.Length != (long)width * (long)height) throw new ArgumentException($"Rasterreihe {width}x{height} braucht {(long)width * (long)height} Werte, erhalten: {values.Length}.", "values");
        _width = width;
        _height = height;
        // The values are copied, so later changes to the caller's buffer do not alter the raster.
        _values = values.ToArray();
    }

    /// <summary>Rasterreihe aus einem Bild: mittlere Helligkeit mal Alpha (<c>0 = unmaskiert</c>).</summary>
    public static MaskRaster FromImage(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull( image);
        ReadOnlySpan<byte> pixels = image.Pixels;
        byte[] values = new byte[image.Width * image.Height];
        int offset = 0;
        for (int i = 0; i < values.Length; i++)
        {
            double brightness = (pixels[offset] + pixels[offset + 1] + pixels[offset + 2]) / 3.0;
            // Brightness is scaled by alpha: white at alpha 128 gives 255 * 128 / 255 = 128, and
            // any colour at alpha 0 gives 0.
            values[i] = (byte)Math.Round( brightness * pixels[offset + 3] / 255.0, MidpointRounding.AwayFromZero);
            offset += 4;
        }
        return new MaskRaster( image.Width, image.Height, values);
    }

    /// <summary>
    /// Bilinear interpolierte Deckung an einem Raster-Fliesskommapunkt (UV-Einheitsbereich), Ergebnis im Bereich 0.0..1.0.
    /// </summary>
    public double SampleAt(double u, double v)
    {
        // The half-pixel shift puts u = 0.5 with Width 4 at 1.5, halfway between entries 1 and 2;
        // the clamp makes coordinates outside 0..1 repeat the edge values.
        double positionX = Math.Clamp( u * Width - 0.5, 0.0, Width - 1);
        double positionY = Math.Clamp( v * Height - 0.5, 0.0, Height - 1);
        // After the clamp the position is never negative, so the cast equals floor.
        int x0 = (int)positionX;
        int y0 = (int)positionY;
        // At the last column x1 equals x0, so the edge entry is used on both sides.
        int x1 = Math.Min( x0 + 1, Width - 1);
        int y1 = Math.Min( y0 + 1, Height - 1);
        double fractionX = positionX - x0;
        double fractionY = positionY - y0;
        double top = _values[y0 * Width + x0] + fractionX * (_values[y0 * Width + x1] - _values[y0 * Width + x0]);
        double bottom = _values[y1 * Width + x0] + fractionX * (_values[y1 * Width + x1] - _values[y1 * Width + x0]);
        double value = top + fractionY * (bottom - top);
        return value / 255.0;
    }
}
