/*
 * Decodes a halftone region's gray-value grid and paints one pattern per grid cell into a new
 * region bitmap. On decode it reads the grid through Jbig2GrayscaleImage, using just enough bits
 * per value to index every pattern. It then fills the region with the default pixel and combines
 * each cell's pattern at a skewed image position. Encode writes only the gray grid and needs just
 * the pattern count.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Die in die Region-Segmentinformation und die Halftone-Segmentmasken aufgeteilten Masse.
/// </summary>
public sealed record Jbig2HalftoneRegionParameters(int Width, int Height, int GridWidth, int GridHeight, int GridX, int GridY, int GridVectorX, int GridVectorY, int DefaultPixel, int CombinationOperator, int Template);

/// <summary>
/// Halftone-Region: jeder Grauwert des Gitters waehlt ein Muster, das auf dem schiefwinkligen
/// Raster in das Regionsbild kombiniert wird.
/// </summary>
public static class Jbig2HalftoneRegion
{
    // werden beim Dekodieren in festen 8-bit-Punkten gerechnet
    private const int Precision = 8;

    /// <summary>
    /// Gives the bits needed to index patternCount patterns, never fewer than one: 1 pattern gives
    /// log2(1)=0, raised to 1; 4 give 2; 5 give ceil(2.32)=3.
    /// </summary>
    private static int BitsPerValue(int patternCount)
        => Math.Max(1, (int)Math.Ceiling(Math.Log2(patternCount)));

    public static Jbig2Bitmap Decode(MqDecoder decoder, Jbig2HalftoneRegionParameters p,
        IReadOnlyList<Jbig2Bitmap> patterns)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(patterns);

        Validate(p, patterns.Count);

        int bits = BitsPerValue(patterns.Count);
        // Values come row by row, GridWidth per row, so cell (m, n) sits at index m*GridWidth+n.
        var gray = Jbig2GrayscaleImage.Decode(decoder, p.GridWidth, p.GridHeight, bits, p.Template);

        var region = new Jbig2Bitmap(p.Width, p.Height);

        // The background fill must come first, since every combination operator in Blit reads the
        // current region pixel.
        if (p.DefaultPixel == 1)
            for (int y = 0; y < region.Height; y++)
                for (int x = 0; x < region.Width; x++)
                    region.Set(x, y, 1);

        for (int m = 0; m < p.GridHeight; m++)
            for (int n = 0; n < p.GridWidth; n++)
            {
                int g = gray[m * p.GridWidth + n];

                // The unsigned cast also rejects negative gray values.
                if ((uint)g >= patterns.Count)
                    throw new InvalidDataException("Halftone-Region: Grauwert verweist auf kein Muster.");

                // paarweise schiefwinklige Zuordnung der Rasterplaetze auf die Bildplaetze
                int px = (p.GridX + (m * p.GridVectorY) + (n * p.GridVectorX)) >> Precision;
                // Origin and vectors carry 8 fractional bits, dropped by the shift after summing.
                // Along a row (n) the position steps by (GridVectorX, -GridVectorY), down a column
                // (m) by (GridVectorY, GridVectorX). Example: GridX=512, GridVectorX=256,
                // GridVectorY=0, m=0, n=2 gives (512+512)>>8 = 4.
                int py = (p.GridY + (m * p.GridVectorX) - (n * p.GridVectorY)) >> Precision;

                Blit(region, patterns[g], px, py, p.CombinationOperator);
            }

        return region;
    }

    public static void Encode(MqEncoder encoder, Jbig2HalftoneRegionParameters p, int patternCount, int[] grayValues)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(grayValues);

        Validate(p, patternCount);

        // The grid must hold exactly one value per cell.
        if (grayValues.Length != p.GridWidth * p.GridHeight)
            throw new ArgumentException("Die Grauwert-Anzahl passt nicht zu HGW·HGH.", nameof(grayValues));

        int bits = BitsPerValue(patternCount);
        Jbig2GrayscaleImage.Encode(encoder, grayValues, p.GridWidth, p.GridHeight, bits, p.Template);
    }

    /// <summary>
    /// Places pat with its top-left corner at (px, py); pixels outside the region are skipped, so a
    /// pattern may hang over any edge. Operator 0 is OR, 1 AND, 2 XOR, 3 XNOR, and any other value
    /// replaces the region pixel.
    /// </summary>
    private static void Blit(Jbig2Bitmap region, Jbig2Bitmap pat, int px, int py, int op)
    {
        for (int y = 0; y < pat.Height; y++)
        {
            int ry = py + y;

            // The unsigned cast turns a negative row into a huge value, so one comparison clips
            // both sides.
            if ((uint)ry >= region.Height)
                continue;

            for (int x = 0; x < pat.Width; x++)
            {
                int rx = px + x;

                if ((uint)rx >= region.Width)
                    continue;

                int a = region.Get(rx, ry);
                int b = pat.Get(x, y);

                int v = op switch
                {
                    0 => a | b,
                    1 => a & b,
                    2 => a ^ b,
                    3 => 1 - (a ^ b),
                    _ => b
                };

                region.Set(rx, ry, v);
            }
        }
    }

    /// <summary>
    /// Caps region and grid at 64,000,000 cells each; the long products cannot overflow before the
    /// comparison.
    /// </summary>
    private static void Validate(Jbig2HalftoneRegionParameters p, int patternCount)
    {
        if (p.Width <= 0 || p.Height <= 0)
            throw new InvalidDataException("Halftone-Region: unsinnige Regionsmasse.");

        if (p.GridWidth <= 0 || p.GridHeight <= 0)
            throw new InvalidDataException("Halftone-Region: unsinnige Gittermasse.");

        if (patternCount <= 0)
            throw new InvalidDataException("Halftone-Region: es fehlen die Muster.");

        if ((long)p.Width * p.Height > 64000000)
            throw new InvalidDataException("Halftone-Region: Regionsbild zu gross.");

        if ((long)p.GridWidth * p.GridHeight > 64000000)
            throw new InvalidDataException("Halftone-Region: Graugitter zu gross.");
    }
}
