using System;
using System.Collections.Immutable;
using System.Linq;
using Runtime = System.Runtime;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Geometrische Bildoperationen: Drehen, Spiegeln, Zuschneiden, Geraderichten und
/// Entzerren anhand eines Trapez-Vierecks. Alle Operationen liefern neue Bilder mit
/// gerade nach oben ausgerichteten Achsen; freigestellte Bereiche sind transparent
/// (Alpha 0).
/// </summary>
public static class GeometryTransform
{
    /// <summary>
    /// Dreht das Bild um ganze Viertelumdrehungen (90°, 180° oder 270°).
    /// 90° im Uhrzeigersinn ergibt eine neue Breite = alte Höhe.
    /// </summary>
    public static RgbaImage Rotate90(RgbaImage source, int quarterTurns)
    {
        ArgumentNullException.ThrowIfNull(source);
        // C# remainder keeps the sign of the dividend, so the extra +4 and % 4 map any count into
        // 0..3. For example, -1 becomes 3 and 5 becomes 1.
        int steps = ((quarterTurns % 4) + 4) % 4;

        RgbaImage result = source;
        // A 270° turn runs three full clockwise passes, each allocating a new buffer.
        for (int step = 0; step < steps; step++)
        {
            result = RotateClockwise( result);
        }

        // Bei 0 Viertelumdrehungen wird bewusst eine Kopie geliefert.
        return ReferenceEquals( result, source) ? Copy( source) : result;
    }

    private static RgbaImage RotateClockwise(RgbaImage source)
    {
        int oldWidth = source.Width;
        int oldHeight = source.Height;
        int newWidth = oldHeight;
        int newHeight = oldWidth;
        byte[] rgba = new byte[(long)newWidth * newHeight * 4];

        for (int y = 0; y < newHeight; y++)
        {
            for (int x = 0; x < newWidth; x++)
            {
                // Wachsendes y (newHeight = oldWidth) -> source.x,
                // wachsendes x (newWidth = oldHeight) -> abnehmendes source.y.
                int sourceX = y;
                // Each target column reads a source row from the bottom up. The target's top-left
                // pixel comes from the source's bottom-left, which is (0, oldHeight - 1).
                int sourceY = oldHeight - 1 - x;
                ReadOnlySpan<byte> pixel = source.GetPixel( sourceX, sourceY);
                int offset = (y * newWidth + x) * 4;
                rgba[offset] = pixel[0];
                rgba[offset + 1] = pixel[1];
                rgba[offset + 2] = pixel[2];
                rgba[offset + 3] = pixel[3];
            }
        }

        return new RgbaImage( newWidth, newHeight, rgba);
    }

    /// <summary>Spiegelt das Bild horizontal (links-rechts).</summary>
    public static RgbaImage FlipHorizontal(RgbaImage source)
    {
        ArgumentNullException.ThrowIfNull(source);

        int width = source.Width;
        int height = source.Height;
        byte[] rgba = new byte[(long)width * height * 4];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                ReadOnlySpan<byte> pixel = source.GetPixel( width - 1 - x, y);
                int offset = (y * width + x) * 4;
                rgba[offset] = pixel[0];
                rgba[offset + 1] = pixel[1];
                rgba[offset + 2] = pixel[2];
                rgba[offset + 3] = pixel[3];
            }
        }

        return new RgbaImage( width, height, rgba);
    }

    /// <summary>Spiegelt das Bild vertikal (oben-unten).</summary>
    public static RgbaImage FlipVertical(RgbaImage source)
    {
        ArgumentNullException.ThrowIfNull(source);

        int width = source.Width;
        int height = source.Height;
        byte[] rgba = new byte[(long)width * height * 4];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                ReadOnlySpan<byte> pixel = source.GetPixel( x, height - 1 - y);
                int offset = (y * width + x) * 4;
                rgba[offset] = pixel[0];
                rgba[offset + 1] = pixel[1];
                rgba[offset + 2] = pixel[2];
                rgba[offset + 3] = pixel[3];
            }
        }

        return new RgbaImage( width, height, rgba);
    }

    /// <summary>
    /// Schneidet den Ausschnitt aus (<paramref name="x"/>, <paramref name="y"/>) mit
    /// der Groesse <paramref name="width"/> x <paramref name="height"/> aus.
    /// </summary>
    public static RgbaImage Crop(RgbaImage source, int x, int y, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative( x);
        ArgumentOutOfRangeException.ThrowIfNegative( y);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero( width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero( height);

        // The sum is taken in long so that a large x + width cannot wrap past int.MaxValue and
        // slip through the bounds test.
        if ((long)x + width > source.Width || (long)y + height > source.Height)
        {
            throw new ArgumentOutOfRangeException( nameof( width), "Der Ausschnitt liegt (teilweise) ausserhalb des Bildes.");
        }

        byte[] rgba = new byte[(long)width * height * 4];
        for (int dy = 0; dy < height; dy++)
        {
            for (int dx = 0; dx < width; dx++)
            {
                ReadOnlySpan<byte> pixel = source.GetPixel( x + dx, y + dy);
                int offset = (dy * width + dx) * 4;
                rgba[offset] = pixel[0];
                rgba[offset + 1] = pixel[1];
                rgba[offset + 2] = pixel[2];
                rgba[offset + 3] = pixel[3];
            }
        }

        return new RgbaImage( width, height, rgba);
    }

    /// <summary>
    /// Dreht das Bild um den Mittelpunkt um <paramref name="angleDegrees"/> im
    /// Uhrzeigersinn (Bildkoordinaten, y nach unten) und tastet jeden Zielpixel mit
    /// bilinearer Interpolation aus der Quelle ab. Das Ergebnis hat dieselbe Groesse
    /// wie das Original; alles, was aus der Quelle herausfaellt, ist transparent (Alpha 0).
    /// </summary>
    public static RgbaImage Straighten(RgbaImage source, double angleDegrees)
    {
        ArgumentNullException.ThrowIfNull(source);

        if (angleDegrees == 0)
        {
            return Copy( source);
        }

        int width = source.Width;
        int height = source.Height;
        // The centre lies between pixel centres. For example, width 4 gives cx = 1.5, so the
        // rotation stays symmetric for even sizes.
        double cx = (width - 1) / 2.0;
        double cy = (height - 1) / 2.0;

        // Inverse Rotation: jeder Zielpixel wird um -angleDegrees in die Quelle zurueckgedreht.
        double radians = angleDegrees * Math.PI / 180.0;
        double cos = Math.Cos( radians);
        double sin = Math.Sin( radians);

        byte[] rgba = new byte[(long)width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double dx = x - cx;
                double dy = y - cy;
                // This applies the transposed rotation matrix, which is the inverse rotation.
                // Target corners therefore usually map outside the source and come out
                // transparent.
                double sampleX = cx + dx * cos + dy * sin;
                double sampleY = cy - dx * sin + dy * cos;

                (byte r, byte g, byte b, byte a) = SampleBilinear( source, sampleX, sampleY);
                int offset = (y * width + x) * 4;
                rgba[offset] = r;
                rgba[offset + 1] = g;
                rgba[offset + 2] = b;
                rgba[offset + 3] = a;
            }
        }

        return new RgbaImage( width, height, rgba);
    }

    /// <summary>
    /// Entzerrt einen Trapez-Bereich auf die angegebene Ziel-Groesse. Die vier Ecken
    /// benennen das Trapez bezogen auf sein Inneres: <paramref name="topLeft"/> oben
    /// links, <paramref name="topRight"/> oben rechts, <paramref name="bottomRight"/>
    /// unten rechts, <paramref name="bottomLeft"/> unten links (horizontal/vertikal).
    /// Alle Punkte sind Bildkoordinaten der Quelle; das Ergebnis ist gerade nach oben
    /// ausgerichtet und freigestellte Bereiche sind transparent.
    /// </summary>
    public static RgbaImage CorrectPerspective(RgbaImage source, PhotoPoint topLeft, PhotoPoint topRight, PhotoPoint bottomRight, PhotoPoint bottomLeft, int targetWidth, int targetHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero( targetWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero( targetHeight);

        // Fuer jeden Zielpixel die Einheitskoordinate (u, v) berechnen und ueber die
        // Homographie auf die Quellposition abbilden.
        Homography homography = ComputeHomography( topLeft, topRight, bottomRight, bottomLeft);

        byte[] rgba = new byte[(long)targetWidth * targetHeight * 4];
        for (int y = 0; y < targetHeight; y++)
        {
            // For a single-row target, v stays 0 to avoid dividing by zero, so the whole row
            // samples the top edge. Otherwise y = targetHeight - 1 reaches v = 1.
            double v = targetHeight > 1 ? (double)y / (targetHeight - 1) : 0;
            for (int x = 0; x < targetWidth; x++)
            {
                double u = targetWidth > 1 ? (double)x / (targetWidth - 1) : 0;

                // Projektive Division: erst Zaehler/Nenner bilden, dann dividieren.
                double w = homography.M13 * u + homography.M23 * v + homography.M33;
                // A zero denominator is replaced so the division stays finite. 0/0 would give NaN,
                // and every NaN comparison is false, so NaN would pass the range check in
                // SampleBilinear.
                if (w == 0)
                {
                    w = 1e-9;
                }
                double sampleX = (homography.M11 * u + homography.M21 * v + homography.M31) / w;
                double sampleY = (homography.M12 * u + homography.M22 * v + homography.M32) / w;

                (byte r, byte g, byte b, byte a) = SampleBilinear( source, sampleX, sampleY);
                int offset = (y * targetWidth + x) * 4;
                rgba[offset] = r;
                rgba[offset + 1] = g;
                rgba[offset + 2] = b;
                rgba[offset + 3] = a;
            }
        }

        return new RgbaImage( targetWidth, targetHeight, rgba);
    }

    /// <summary>
    /// Homographie des Rechteck-auf-Quad-Perspektivbezugs: bildet Punkte des
    /// Einheits-Rechtecks auf Quell-Koordinaten ab, gerechnet mit 2D-Kreuzprodukten statt
    /// 8x8-Matrixloesung.
    /// </summary>
    private static Homography ComputeHomography(PhotoPoint topLeft, PhotoPoint topRight, PhotoPoint bottomRight, PhotoPoint bottomLeft)
    {
        // "Gegenueber minus Nachbar"-Differenzen der vier Eckpunkte bestimmen, ob die
        // Ecken ein Parallelogramm bilden (keine Perspektive) oder nicht (Projektivteil).
        double dx1 = topRight.X - bottomRight.X;
        double dx2 = bottomLeft.X - bottomRight.X;
        double sumX = topLeft.X - topRight.X + bottomRight.X - bottomLeft.X;
        double dy1 = topRight.Y - bottomRight.Y;
        double dy2 = bottomLeft.Y - bottomRight.Y;
        double sumY = topLeft.Y - topRight.Y + bottomRight.Y - bottomLeft.Y;

        double projectionX; // projektiver Anteil; 0 bei Parallelogramm
        double projectionY;

        // When the opposite corner sums are equal, the quad is a parallelogram and the mapping is
        // affine. For example, corners (0,0), (10,0), (10,5), (0,5) give sums 0. That yields h11 =
        // 10 and h22 = 5, so (u, v) = (1, 1) maps to (10, 5).
        if (sumX == 0 && sumY == 0)
        {
            projectionX = 0;
            projectionY = 0;
        }
        else
        {
            // The determinant is tested only in the projective branch. The affine branch never
            // divides by it.
            double determinant = dx1 * dy2 - dx2 * dy1;
            if (determinant == 0)
            {
                throw new ArgumentOutOfRangeException( nameof( topLeft), "Das Viereck ist entartet (kollineare Punkte) und definiert keine perspektivische Projektion.");
            }
            projectionX = ((sumX * dy2) - (dx2 * sumY)) / determinant;
            projectionY = ((dx1 * sumY) - (sumX * dy1)) / determinant;
        }

        // In the formulas below, (u, v) = (0,0), (1,0), (1,1) and (0,1) map to topLeft, topRight,
        // bottomRight and bottomLeft respectively.
        double h11 = topRight.X - topLeft.X + projectionX * topRight.X;
        double h12 = bottomLeft.X - topLeft.X + projectionY * bottomLeft.X;
        double h13 = topLeft.X;

        double h21 = topRight.Y - topLeft.Y + projectionX * topRight.Y;
        double h22 = bottomLeft.Y - topLeft.Y + projectionY * bottomLeft.Y;
        double h23 = topLeft.Y;

        // h33 = 1 (Normierung).
        return new Homography(
            h11, h12, h13,
            h21, h22, h23,
            projectionX, projectionY, 1);
    }

    /// <summary>Bilineare Abtastung an reellen Koordinaten; Pixel ausserhalb sind transparent.</summary>
    internal static (byte R, byte G, byte B, byte A) SampleBilinear(RgbaImage image, double x, double y)
    {
        // Explizite Bereichspruefung statt reiner Position-Clamps.
        if (x < 0 || y < 0 || x > image.Width - 1 || y > image.Height - 1)
        {
            // Outside the pixel-centre range the result is transparent black, never an edge
            // colour. This is what makes areas with no source data transparent.
            return (0, 0, 0, 0);
        }

        int x0 = (int)Math.Floor( x);
        int y0 = (int)Math.Floor( y);
        // x0 + 1 is capped for x exactly equal to Width - 1. The weight is then 0, so the last
        // pixel is used unchanged.
        int x1 = Math.Min( x0 + 1, image.Width - 1);
        int y1 = Math.Min( y0 + 1, image.Height - 1);
        double fractionX = x - x0;
        double fractionY = y - y0;

        ReadOnlySpan<byte> topLeft = image.GetPixel( x0, y0);
        ReadOnlySpan<byte> topRight = image.GetPixel( x1, y0);
        ReadOnlySpan<byte> bottomLeft = image.GetPixel( x0, y1);
        ReadOnlySpan<byte> bottomRight = image.GetPixel( x1, y1);

        Span<byte> result = stackalloc byte[4];
        for (int channel = 0; channel < 4; channel++)
        {
            double top = topLeft[channel] + (topRight[channel] - topLeft[channel]) * fractionX;
            double bottom = bottomLeft[channel] + (bottomRight[channel] - bottomLeft[channel]) * fractionX;
            double value = top + (bottom - top) * fractionY;
            // Channels, including alpha, are interpolated independently. The clamp keeps the byte
            // cast within 0..255.
            result[channel] = (byte)Math.Clamp( Math.Round( value), 0, 255);
        }

        return (result[0], result[1], result[2], result[3]);
    }

    private static RgbaImage Copy(RgbaImage source)
    {
        // Kopie statt geteilter Puffer-Referenz (deep copy) - siehe ToRgbaBytes().
        return new RgbaImage( source.Width, source.Height, (byte[])source.ToRgbaBytes().Clone());
    }

    /// <summary>Homogene 3x3-Matrix der perspektivischen Abbildung.</summary>
    private readonly record struct Homography(double M11, double M21, double M31, double M12, double M22, double M32, double M13, double M23, double M33);
}
