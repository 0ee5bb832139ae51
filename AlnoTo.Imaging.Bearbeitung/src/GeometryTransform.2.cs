/*
 * Geometric edits on pixel buffers with four bytes per pixel, each returning a new RgbaImage and
 * only reading the source. Quarter turns, flips and crops copy whole pixels by index. Straighten
 * and CorrectPerspective instead trace each output pixel back to a fractional source position and
 * read it through SampleBilinear, which gives transparent black outside the source.
 * CorrectPerspective first builds a projective mapping from the unit square onto the given corner
 * quad in UnitSquareToQuad, then evaluates it per pixel.
 */
using System;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Ein Punkt im Bild, in Pixeln.
/// </summary>
public readonly record struct PhotoPoint(double X, double Y);

/// <summary>
/// Geraeteunabhaengige Geometrie rein auf den Bildpuffern.
/// </summary>
public static class GeometryTransform
{
    /// <summary>
    /// Dreht im Uhrzeigersinn.
    /// </summary>
    public static RgbaImage Rotate90(RgbaImage source, int quarterTurns)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Brings any count into 0..3, negatives included: -1 gives ((-1 % 4) + 4) % 4 = 3
        // clockwise turns, 5 gives 1 and 8 gives 0.
        int turns = ((quarterTurns % 4) + 4) % 4;

        RgbaImage result = source;

        for (int i = 0; i < turns; i++)
        {
            result = RotateClockwiseOnce(result);
        }

        // With zero turns the loop never ran, and cloning here means the caller gets a new image
        // rather than the source instance.
        if (ReferenceEquals(result, source))
        {
            result = Clone(source);
        }

        return result;
    }

    private static RgbaImage RotateClockwiseOnce(RgbaImage source)
    {
        int width = source.Width;
        int height = source.Height;

        int outputWidth = height;
        int outputHeight = width;

        byte[] output = new byte[(long)outputWidth * outputHeight * 4];

        for (int y = 0; y < outputHeight; y++)
        {
            for (int x = 0; x < outputWidth; x++)
            {
                // Drehung im Uhrzeigersinn: der Zielpunkt (x, y) stammt
                // vom Quellpunkt (y, height - 1 - x).
                int sourceX = y;
                // Check with a source 3 wide and 2 high. Output (1, 0), the top-right corner,
                // reads source (0, 2 - 1 - 1) = (0, 0), so the old top-left lands top-right.
                int sourceY = height - 1 - x;

                ReadOnlySpan<byte> pixel = source.GetPixel(sourceX, sourceY);

                int destination = (y * outputWidth + x) * 4;
                output[destination] = pixel[0];
                output[destination + 1] = pixel[1];
                output[destination + 2] = pixel[2];
                output[destination + 3] = pixel[3];
            }
        }

        return new RgbaImage(outputWidth, outputHeight, output);
    }

    /// <summary>
    /// Spiegelt horizontal.
    /// </summary>
    public static RgbaImage FlipHorizontal(RgbaImage source)
    {
        ArgumentNullException.ThrowIfNull(source);

        int width = source.Width;
        int height = source.Height;

        byte[] output = new byte[(long)width * height * 4];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Output column x reads the mirrored column width - 1 - x, so in a 4-wide image
                // column 0 takes column 3 while rows stay in place.
                ReadOnlySpan<byte> pixel = source.GetPixel(width - 1 - x, y);

                int destination = (y * width + x) * 4;
                output[destination] = pixel[0];
                output[destination + 1] = pixel[1];
                output[destination + 2] = pixel[2];
                output[destination + 3] = pixel[3];
            }
        }

        return new RgbaImage(width, height, output);
    }

    /// <summary>
    /// Spiegelt vertikal.
    /// </summary>
    public static RgbaImage FlipVertical(RgbaImage source)
    {
        ArgumentNullException.ThrowIfNull(source);

        int width = source.Width;
        int height = source.Height;

        byte[] output = new byte[(long)width * height * 4];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Here rows are mirrored instead: output row y takes row height - 1 - y.
                ReadOnlySpan<byte> pixel = source.GetPixel(x, height - 1 - y);

                int destination = (y * width + x) * 4;
                output[destination] = pixel[0];
                output[destination + 1] = pixel[1];
                output[destination + 2] = pixel[2];
                output[destination + 3] = pixel[3];
            }
        }

        return new RgbaImage(width, height, output);
    }

    /// <summary>
    /// Schneidet den Ausschnitt zu.
    /// </summary>
    public static RgbaImage Crop(RgbaImage source, int x, int y, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // The sums are widened to long so that a large x plus width cannot wrap to a negative int
        // and slip past the check. Example: a 100-wide source with x = 90 and width = 20 gives 110
        // > 100 and throws.
        if ((long)x + width > source.Width || (long)y + height > source.Height)
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "Der Ausschnitt reicht ueber den Bildrand hinaus.");
        }

        byte[] output = new byte[(long)width * height * 4];

        for (int yy = 0; yy < height; yy++)
        {
            for (int xx = 0; xx < width; xx++)
            {
                // Output pixel (xx, yy) is source pixel (x + xx, y + yy), and the check above
                // keeps it inside the source.
                ReadOnlySpan<byte> pixel = source.GetPixel(x + xx, y + yy);

                int destination = (yy * width + xx) * 4;
                output[destination] = pixel[0];
                output[destination + 1] = pixel[1];
                output[destination + 2] = pixel[2];
                output[destination + 3] = pixel[3];
            }
        }

        return new RgbaImage(width, height, output);
    }

    /// <summary>
    /// Richtet geradeaus, um <paramref name="angleDegrees"/> gedreht.
    ///
    /// Das Format bleibt erhalten; Zielpixel, die ausserhalb des Quellbildes
    /// landen, werden schwarz und transparent.
    /// </summary>
    public static RgbaImage Straighten(RgbaImage source, double angleDegrees)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A zero angle skips resampling and returns an exact copy, so no bilinear rounding touches
        // the pixels.
        if (angleDegrees == 0)
        {
            return Clone(source);
        }

        int width = source.Width;
        int height = source.Height;

        // Gedreht wird um die Bildmitte, die zwischen Pixeln liegen kann.
        double centerX = (width - 1) / 2.0;
        double centerY = (height - 1) / 2.0;

        double radians = angleDegrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);

        byte[] output = new byte[(long)width * height * 4];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Rueckabbildung: jedes Zielpixel holt seinen Wert aus dem
                // Quellbild.
                double dx = x - centerX;
                double dy = y - centerY;

                // The output offset is rotated back into the source. With 90 degrees (cos 0, sin
                // 1), the output pixel one step right of center reads the source one step above
                // center, so with y pointing down a positive angle turns the content clockwise.
                // Pixels that land outside the source come back transparent.
                double sourceX = centerX + (dx * cos + dy * sin);
                double sourceY = centerY + (-dx * sin + dy * cos);

                (byte r, byte g, byte b, byte a) = SampleBilinear(source, sourceX, sourceY);

                int destination = (y * width + x) * 4;
                output[destination] = r;
                output[destination + 1] = g;
                output[destination + 2] = b;
                output[destination + 3] = a;
            }
        }

        return new RgbaImage(width, height, output);
    }

    /// <summary>
    /// Bildet das von vier Eckpunkten begrenzte Viereck auf ein
    /// aufrechtes Rechteck ab.
    /// </summary>
    public static RgbaImage CorrectPerspective(
        RgbaImage source,
        PhotoPoint topLeft,
        PhotoPoint topRight,
        PhotoPoint bottomRight,
        PhotoPoint bottomLeft,
        int targetWidth,
        int targetHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetHeight);

        // The mapping sends the unit-square corners (0,0), (1,0), (1,1), (0,1) to topLeft,
        // topRight, bottomRight and bottomLeft, so every target pixel can be traced into the
        // source.
        QuadMapping inverse = UnitSquareToQuad(topLeft, topRight, bottomRight, bottomLeft);

        var output = new byte[(long)targetWidth * targetHeight * 4];
        for (int y = 0; y < targetHeight; y++)
        {
            // u and v run from 0 to 1 across the target, so the first and last pixels hit the
            // corners exactly. A target one pixel wide or high uses 0 to avoid dividing by zero.
            double v = targetHeight > 1 ? (double)y / (targetHeight - 1) : 0.0;

            for (int x = 0; x < targetWidth; x++)
            {
                double u = targetWidth > 1 ? (double)x / (targetWidth - 1) : 0.0;

                // w is the projective denominator. For a parallelogram gX and gY are zero, so w
                // stays 1 and the mapping is affine.
                double w = (inverse.A13 * u) + (inverse.A23 * v) + inverse.A33;
                // Replacing an exact zero keeps the division finite. A nonzero numerator then
                // gives a huge coordinate that SampleBilinear treats as outside.
                if (w == 0)
                {
                    w = 1e-9;
                }

                // Example: corners (0,0), (10,0), (10,10), (0,10) give sourceX = 10u and sourceY =
                // 10v, so in an 11x11 target pixel (5, 5) reads source (5, 5).
                double sourceX = ((inverse.A11 * u) + (inverse.A21 * v) + inverse.A31) / w;
                double sourceY = ((inverse.A12 * u) + (inverse.A22 * v) + inverse.A32) / w;

                (byte r, byte g, byte b, byte a) = SampleBilinear(source, sourceX, sourceY);

                int destination = (y * targetWidth + x) * 4;
                output[destination] = r;
                output[destination + 1] = g;
                output[destination + 2] = b;
                output[destination + 3] = a;
            }
        }

        return new RgbaImage(targetWidth, targetHeight, output);
    }

    private static QuadMapping UnitSquareToQuad(
        PhotoPoint p0,
        PhotoPoint p1,
        PhotoPoint p2,
        PhotoPoint p3)
    {
        // dx3 and dy3 measure how far the quad is from a parallelogram. For (0,0), (10,0),
        // (10,10), (0,10), dx3 = 0 - 10 + 10 - 0 = 0 and dy3 = 0.
        double dx1 = p1.X - p2.X;
        double dx2 = p3.X - p2.X;
        double dx3 = p0.X - p1.X + p2.X - p3.X;

        double dy1 = p1.Y - p2.Y;
        double dy2 = p3.Y - p2.Y;
        double dy3 = p0.Y - p1.Y + p2.Y - p3.Y;

        double gX;
        double gY;

        // Otherwise gX and gY solve a 2x2 linear system by Cramer's rule, which has no answer when
        // the determinant is zero.
        if (dx3 == 0 && dy3 == 0)
        {
            gX = 0;
            gY = 0;
        }
        else
        {
            double determinant = (dx1 * dy2) - (dx2 * dy1);

            if (determinant == 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(p0),
                    "Die vier Ecken sind entartet (liegen auf einer Geraden).");
            }

            gX = ((dx3 * dy2) - (dx2 * dy3)) / determinant;
            gY = ((dx1 * dy3) - (dx3 * dy1)) / determinant;
        }

        // Each coefficient makes the mapping hit a corner. With gX = gY = 0, u = 1 and v = 0 give
        // a + c = p1.X, and u = 0, v = 1 give d + c = p3.X.
        double a = p1.X - p0.X + gX * p1.X;
        double d = p3.X - p0.X + gY * p3.X;
        double c = p0.X;

        double b = p1.Y - p0.Y + gX * p1.Y;
        double e = p3.Y - p0.Y + gY * p3.Y;
        double f = p0.Y;

        double g = gX;
        double h = gY;
        double i = 1.0;

        // The order (a, d, c, b, e, f, g, h, i) fills A11, A21, A31, A12, A22, A32, A13, A23, A33,
        // matching how CorrectPerspective reads the fields.
        return new QuadMapping(a, d, c, b, e, f, g, h, i);
    }

    internal static (byte R, byte G, byte B, byte A) SampleBilinear(RgbaImage image, double x, double y)
    {
        // Ausserhalb des Bildes schwarz und transparent.
        if (x < 0 || y < 0 || x > image.Width - 1 || y > image.Height - 1)
        {
            return (0, 0, 0, 0);
        }

        // Points exactly on the last row or column pass the range check. At such a point tx or ty
        // is 0, and x1 and y1 are clamped so the neighbor reads stay inside the image.
        int x0 = (int)Math.Floor(x);
        int y0 = (int)Math.Floor(y);

        int x1 = Math.Min(x0 + 1, image.Width - 1);
        int y1 = Math.Min(y0 + 1, image.Height - 1);

        double tx = x - x0;
        double ty = y - y0;

        ReadOnlySpan<byte> p00 = image.GetPixel(x0, y0);
        ReadOnlySpan<byte> p10 = image.GetPixel(x1, y0);
        ReadOnlySpan<byte> p01 = image.GetPixel(x0, y1);
        ReadOnlySpan<byte> p11 = image.GetPixel(x1, y1);

        Span<byte> result = stackalloc byte[4];

        for (int i = 0; i < 4; i++)
        {
            // Blend along x on both rows, then along y. Example: x = 1.25 between values 100 and
            // 200 gives top = 100 + 100 * 0.25 = 125.
            double top = p00[i] + ((p10[i] - p00[i]) * tx);
            double bottom = p01[i] + ((p11[i] - p01[i]) * tx);
            double value = top + ((bottom - top) * ty);

            // Math.Round without a mode rounds halves to even, so 2.5 becomes 2. The clamp keeps
            // the cast within 0..255.
            result[i] = (byte)Math.Clamp(Math.Round(value), 0, 255);
        }

        return (result[0], result[1], result[2], result[3]);
    }

    private static RgbaImage Clone(RgbaImage source)
    {
        // The byte array is cloned, so the new image does not share the array that ToRgbaBytes
        // returned.
        return new RgbaImage(source.Width, source.Height, (byte[])source.ToRgbaBytes().Clone());
    }

    /// <summary>
    /// Koeffizienten der projektiven Abbildung vom Einheitsquadrat auf das Viereck.
    /// </summary>
    private readonly record struct QuadMapping(
        double A11,
        double A21,
        double A31,
        double A12,
        double A22,
        double A32,
        double A13,
        double A23,
        double A33);
}
