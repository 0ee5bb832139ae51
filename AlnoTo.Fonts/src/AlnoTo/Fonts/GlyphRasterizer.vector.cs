using System;
using System.Collections.Generic;

namespace AlnoTo.Fonts;

// The scanline fill itself — separated out of the main file just to keep either file under ~300 lines.
public static partial class GlyphRasterizer
{
    /// <summary>Runs the nonzero (or, when <paramref name="evenOdd"/> is <see langword="true"/>, even-odd) scanline fill over the given contours, returning a tight coverage bitmap.</summary>
    /// <remarks>
    /// <paramref name="left"/>/<paramref name="top"/> and the contours' coordinates must already be in the same, device-pixel space — the rasterizer's own outline-extraction and hinting
    /// passes both already store them that way before calling this — <paramref name="left"/>/<paramref name="top"/> locating this bitmap's own pixel (0, 0) relative to the contours'
    /// coordinates' own origin. A contour with fewer than three points contributes nothing (a degenerate single-point or a single-edge "contour").
    /// </remarks>
    public static byte[] Fill(IReadOnlyList<(double X, double Y)[]> contours, int width, int height, int left, int top, bool evenOdd = false)
    {
        // Coverage is summed as fractional pixel widths per subrow, so a fully covered pixel
        // reaches superSamples before scaling.
        var coverage = new double[width * height];
        var edges = new List<(double X0, double Y0, double X1, double Y1)>();

        foreach ((double X, double Y)[] contour in contours)
        {
            int n = contour.Length;

            for (int i = 0; i < n; i++)
            {
                (double X, double Y) p0 = contour[i];
                (double X, double Y) p1 = contour[(i + 1) % n];

                // A horizontal edge never crosses a scanline's own sample y (or, with them being exactly equal, never passes that scanline's own half-open-on-the-bottom-edge test either) — skipping it up front avoids a division-by-zero in the crossing-x math below.
                if (p0.Y != p1.Y)
                {
                    edges.Add((p0.X, p0.Y, p1.X, p1.Y));
                }
            }
        }

        var crossings = new List<(double X, int Delta)>();

        for (int row = 0; row < height; row++)
        {
            for (int sub = 0; sub < superSamples; sub++)
            {
                // Samples sit at the centre of each subrow: with 4 subsamples the offsets are
                // 0.125, 0.375, 0.625 and 0.875.
                double sampleY = top + row + ((sub + 0.5) / superSamples);

                crossings.Clear();

                foreach ((double x0, double y0, double x1, double y1) in edges)
                {
                    // An edge running down the screen (increasing y) adds +1 to the winding and
                    // one running up adds -1. Only whether the total is zero matters below.
                    bool upward = y0 < y1;
                    double edgeMinY = upward ? y0 : y1;
                    double edgeMaxY = upward ? y1 : y0;

                    // The half-open range [minY, maxY) counts a vertex shared by two edges only
                    // once.
                    if (sampleY < edgeMinY || sampleY >= edgeMaxY)
                    {
                        continue;
                    }

                    double t = (sampleY - y0) / (y1 - y0);
                    double crossingX = x0 + (t * (x1 - x0));
                    crossings.Add((crossingX, upward ? 1 : -1));
                }

                // A single crossing cannot bound a span.
                if (crossings.Count < 2)
                {
                    continue;
                }

                crossings.Sort(static (a, b) => Comparer<double>.Default.Compare(a.X, b.X));

                if (evenOdd)
                {
                    for (int i = 0; i + 1 < crossings.Count; i += 2)
                    {
                        AccumulateSpan(coverage, row, width, left, crossings[i].X, crossings[i + 1].X);
                    }
                }
                else
                {
                    int windingNumber = 0;
                    double spanStartX = 0;

                    foreach ((double crossingX, int delta) in crossings)
                    {
                        int previousWinding = windingNumber;
                        windingNumber += delta;

                        // A span opens when the winding leaves zero and closes when it returns to
                        // zero. Overlapping contours of the same direction therefore fill once
                        // rather than cancelling.
                        if (previousWinding == 0 && windingNumber != 0)
                        {
                            spanStartX = crossingX;
                        }
                        else if (previousWinding != 0 && windingNumber == 0)
                        {
                            AccumulateSpan(coverage, row, width, left, spanStartX, crossingX);
                        }
                    }
                }
            }
        }

        var result = new byte[width * height];

        for (int i = 0; i < coverage.Length; i++)
        {
            // Example: a pixel fully covered in 3 of 4 subrows gives 3 / 4 × 255 = 191.25, which
            // rounds to 191.
            int scaled = (int)Math.Round(coverage[i] / superSamples * 255.0);
            result[i] = (byte)Math.Clamp(scaled, 0, 255);
        }

        return result;
    }

    // Adds one horizontal run [startX, endX), in device-pixel coordinates, to the accumulating coverage of one pixel row: each pixel column the run spans gets the run's
    // overlap with that column; the fill divides the total by superSamples at the end.
    private static void AccumulateSpan(double[] coverage, int row, int width, int left, double startX, double endX)
    {
        if (endX <= startX)
        {
            return;
        }

        // Columns are relative to left. Example: a run from 2.3 to 4.6 with left 2 covers columns
        // 0 to 2, with overlaps 0.7, 1 and 0.6.
        int firstColumn = (int)Math.Floor(startX) - left;
        int lastColumn = (int)Math.Ceiling(endX) - left - 1;

        // Runs that reach past the bitmap are clipped to its columns.
        if (firstColumn < 0)
        {
            firstColumn = 0;
        }

        if (lastColumn >= width)
        {
            lastColumn = width - 1;
        }

        for (int column = firstColumn; column <= lastColumn; column++)
        {
            int pixelLeft = left + column;
            double overlap = Math.Min(endX, pixelLeft + 1) - Math.Max(startX, pixelLeft);

            if (overlap > 0)
            {
                coverage[(row * width) + column] += overlap;
            }
        }
    }
}
