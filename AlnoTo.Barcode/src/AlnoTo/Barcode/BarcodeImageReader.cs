using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Barcode;

/// <summary>
/// Thresholds a grayscale photo into the module grid a 1D / 2D barcode
/// reader expects, with no third-party imaging dependency. The threshold
/// is the mid-range of the sampled pixels so faint-printed synthetics
/// still register.
/// </summary>
public static class BarcodeImageReader
{
    /// <summary>
    /// Resamples a binarised photo into a grid of module bits, using the
    /// bounding box of dark pixels and the thinnest run inside it to
    /// convert from the source frame back to module space.
    /// </summary>
    public static bool TrySampleMatrix(byte[] gray, int width, int height, out bool[,]? matrix)
    {
        matrix = null;
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
            return false;

        byte min = 255, max = 0;
        for (int i = 0; i < width * height; i++)
        {
            min = Math.Min(min, gray[i]);
            max = Math.Max(max, gray[i]);
        }
        if (max - min < 32)
            return false;
        int threshold = (min + max) / 2;

        // Dark means strictly below the mid-range. For example, with min 0 and max 255 the
        // threshold is 127.
        bool Dark(int x, int y) => gray[y * width + x] < threshold;

        int minX = width, minY = height, maxX = -1, maxY = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (!Dark(x, y)) continue;
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
            }
        }
        if (maxX < minX || maxY < minY)
            return false;

        int spanX = maxX - minX + 1;
        int spanY = maxY - minY + 1;

        // The module pitch comes from the thinnest run found, so a single narrow cell sets the
        // grid size.
        double moduleWidth = MinModuleWidth(Dark, minX, maxX, minY, maxY, horizontalRun: true);
        double moduleHeight = MinModuleWidth(Dark, minX, maxX, minY, maxY, horizontalRun: false);
        if (moduleWidth <= 0 || moduleHeight <= 0)
            return false;

        // For example, a 210 px span with 10 px modules gives 21 modules.
        int moduleCountX = (int)Math.Round(spanX / moduleWidth);
        int moduleCountY = (int)Math.Round(spanY / moduleHeight);
        // Counts outside 8–200 are rejected as not a plausible module grid.
        if (moduleCountX < 8 || moduleCountX > 200 || moduleCountY < 8 || moduleCountY > 200)
            return false;

        // The step is recomputed from the rounded count so samples spread across the whole span.
        // For example, 210 / 21 = 10 px.
        double resampleStepX = (double)spanX / moduleCountX;
        double resampleStepY = (double)spanY / moduleCountY;
        bool[,] output = new bool[moduleCountX, moduleCountY];
        for (int matrixX = 0; matrixX < moduleCountX; matrixX++)
        {
            for (int matrixY = 0; matrixY < moduleCountY; matrixY++)
            {
                int sampleX = (int)(minX + (matrixX + 0.5) * resampleStepX);
                int sampleY = (int)(minY + (matrixY + 0.5) * resampleStepY);
                // Clamping keeps truncated sample positions inside the image.
                sampleX = Math.Clamp(sampleX, 0, width - 1);
                sampleY = Math.Clamp(sampleY, 0, height - 1);
                output[matrixX, matrixY] = Dark(sampleX, sampleY);
            }
        }

        matrix = output;
        return true;
    }

    /// <summary>
    /// Slices one module-wide scan line out of the photo, thresholded to
    /// bool. <paramref name="scanRow"/> selects the baseline position;
    /// the caller picks the position that maps to the rotated symbol.
    /// </summary>
    public static bool TrySampleLine(byte[] gray, int width, int height, int scanRow, out bool[]? modules)
    {
        modules = null;
        if (gray is null || width <= 0 || height <= 0 || scanRow < 0 || scanRow >= height)
            return false;

        byte min = 255, max = 0;
        for (int x = 0; x < width; x++)
        {
            byte value = gray[scanRow * width + x];
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }
        // Contrast is measured on this scan row only, not the whole image.
        if (max - min < 32)
            return false;
        int threshold = (min + max) / 2;

        int leftEdge = -1, rightEdge = -1;
        for (int x = 0; x < width; x++)
        {
            if (IsDark(x))
            {
                if (leftEdge < 0) leftEdge = x;
                rightEdge = x;
            }
        }
        // A span of fewer than 10 px between the first and last dark pixel is rejected.
        if (leftEdge < 0 || rightEdge - leftEdge < 10)
            return false;

        var runs = new List<int>();
        // leftEdge is dark, so runs alternate starting with dark, and the last run, ending at
        // rightEdge, is also dark.
        bool dark = true;
        int runLength = 0;
        for (int x = leftEdge; x <= rightEdge; x++)
        {
            if (IsDark(x) == dark)
            {
                runLength++;
                continue;
            }
            runs.Add(runLength);
            dark = !dark;
            runLength = 1;
        }
        runs.Add(runLength);

        // The narrowest run is taken as one module. For example, runs 3, 6, 3, 9 become 1, 2, 1, 3
        // modules.
        int minRun = runs.Min();
        if (minRun <= 0)
            return false;

        var moduleList = new List<bool>();
        bool moduleDark = true;
        foreach (int run in runs)
        {
            // Rounding absorbs up to half a module of error. For example, a run of 5 with minRun 3
            // becomes 2 modules.
            int count = (int)Math.Round(run / (double)minRun);
            for (int i = 0; i < count; i++)
                moduleList.Add(moduleDark);
            moduleDark = !moduleDark;
        }

        modules = moduleList.ToArray();
        return true;

        bool IsDark(int x)
        {
            return gray[scanRow * width + x] < threshold;
        }
    }

    /// <summary>
    /// Probes the thinnest module width along the horizontal run (or
    /// vertical, when <paramref name="horizontalRun"/> is false) at a few
    /// baseline positions through the bounding box. The minimum gap
    /// between adjacent module edges across the bounding box is the
    /// candidate cell pitch; rejecting zero keeps a degenerate empty
    /// crop from producing a crash on the caller's
    /// <c>Round(spanX / moduleWidth)</c>.
    /// </summary>
    private static double MinModuleWidth(Func<int, int, bool> dark,
        int minX, int maxX, int minY, int maxY,
        bool horizontalRun)
    {
        int riseSpan = horizontalRun ? maxY - minY + 1 : maxX - minX + 1;
        int bestModule = int.MaxValue;
        for (int i = 1; i <= 12; i++)
        {
            // Probes sit at twelve evenly spaced fractions i/13, which skips the box edges.
            int scan = minY + riseSpan * i / 13;
            if (horizontalRun)
            {
                int minRun = MinRunFromPredicate(x => dark(x, Math.Clamp(scan, minY, maxY)), minX, maxX);
                if (minRun > 0)
                    bestModule = Math.Min(bestModule, minRun);
            }
            else
            {
                int horizontalSpan = maxX - minX + 1;
                int candidateX = minX + (horizontalSpan) * i / 13;
                int minRun = MinRunFromPredicate(y => dark(Math.Clamp(candidateX, minX, maxX), y), minY, maxY);
                if (minRun > 0)
                    bestModule = Math.Min(bestModule, minRun);
            }
        }

        // Zero means no interior run was found, and the caller rejects it.
        return bestModule == int.MaxValue ? 0 : bestModule;
    }

    /// <summary>
    /// Collapses a row (or column) of dark bits into the length of the
    /// shortest alternating run, ignoring the leading run before the first
    /// transition and the trailing run after the last one. Any smaller
    /// number would be intra-module sampling jitter rather than a real cell.
    /// </summary>
    private static int MinRunFromPredicate(Func<int, bool> sample, int start, int end)
    {
        int bestModule = int.MaxValue;
        // The loop starts at start itself, so the first sample counts toward the leading run.
        bool last = sample(start);
        int runLength = 0;
        bool sawFirstTransition = false;
        for (int x = start; x <= end; x++)
        {
            bool current = sample(x);
            if (current == last)
            {
                runLength++;
                continue;
            }
            // The leading run is skipped because the box edge can clip it. The trailing run is
            // never recorded because nothing flushes it after the loop.
            if (sawFirstTransition)
                bestModule = Math.Min(bestModule, runLength);
            sawFirstTransition = true;
            last = current;
            runLength = 1;
        }

        return bestModule == int.MaxValue ? 0 : bestModule;
    }
}
