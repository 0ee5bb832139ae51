using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Barcode;

/// <summary>
/// Recovers a module matrix or a module line from an axis-aligned image. The
/// module size is the minimum run observed. That survives strokes merging
/// through defocus better than dividing the width by a module count does.
/// </summary>
public static class BarcodeImageReader
{
    /// <summary>
    /// True when a module grid of plausible size could be sampled from the
    /// image. Otherwise <c>false</c>.
    /// </summary>
    public static bool TrySampleMatrix(byte[] gray, int width, int height, out bool[,]? matrix)
    {
        matrix = null;
        if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height) { return false; }

        byte darkest = 255, brightest = 0;
        for (int i = 0; i < width * height; i++)
        {
            darkest = Math.Min(darkest, gray[i]);
            brightest = Math.Max(brightest, gray[i]);
        }
        if (brightest - darkest < 32) { return false; }
        // This is the midpoint of the extremes, and only pixels strictly below it are dark.
        int threshold = (darkest + brightest) / 2;
        bool Dark(int x, int y) => gray[y * width + x] < threshold;

        int minX = width, minY = height, maxX = -1, maxY = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (!Dark(x, y)) { continue; }
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }
        if (maxX < minX || maxY < minY) { return false; }
        int boxW = maxX - minX + 1;
        int boxH = maxY - minY + 1;

        // Module size estimated separately along each axis.
        double modW = EstimateModule(Dark, minX, maxX, minY, maxY, horizontal: true);
        double modH = EstimateModule(Dark, minX, maxX, minY, maxY, horizontal: false);
        if (modW <= 0 || modH <= 0) { return false; }
        // For example, a 200-pixel box with a 9-pixel module gives 22.2, rounded to 22 columns.
        int cols = (int)Math.Round(boxW / modW);
        int rows = (int)Math.Round(boxH / modH);
        // Reject module counts outside the plausible range for a matrix symbol.
        if (cols is < 8 or > 200 || rows is < 8 or > 200) { return false; }

        // The steps come from the rounded count, so the samples spread over the whole box. The
        // grid is indexed [column, row].
        double stepX = boxW / (double)cols;
        double stepY = boxH / (double)rows;
        var grid = new bool[cols, rows];
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                int x = (int)(minX + (c + 0.5) * stepX);
                int y = (int)(minY + (r + 0.5) * stepY);
                x = Math.Clamp(x, 0, width - 1);
                y = Math.Clamp(y, 0, height - 1);
                grid[c, r] = Dark(x, y);
            }
        }
        matrix = grid;
        return true;
    }

    /// <summary>
    /// The modules along one image row, or <c>false</c> when the row has no
    /// contrast or no pattern wide enough to read.
    ///
    ///   - The module width is the <b>minimum</b> run length. A width/count
    ///     division absorbs blur into the estimate, then the counts come out
    ///     wrong and nothing downstream can tell.
    /// </summary>
    public static bool TrySampleLine(byte[] gray, int width, int height, int scanRow, out bool[]? modules)
    {
        modules = null;
        if (gray == null || width <= 0 || height <= 0 || scanRow < 0 || scanRow >= height) { return false; }

        byte darkest = 255, brightest = 0;
        for (int x = 0; x < width; x++)
        {
            byte p = gray[scanRow * width + x];
            darkest = Math.Min(darkest, p);
            brightest = Math.Max(brightest, p);
        }
        if (brightest - darkest < 32) { return false; }   // no contrast, no code
        int threshold = (darkest + brightest) / 2;
        bool Dark(int x) => gray[scanRow * width + x] < threshold;

        int first = -1, last = -1;
        for (int x = 0; x < width; x++)
        {
            if (Dark(x)) { if (first < 0) { first = x; } last = x; }
        }
        if (first < 0 || last - first < 10) { return false; }   // no pattern

        // Dark/light run lengths across the pattern's extent.
        var runs = new List<int>();
        bool expectingDark = true;          // the pattern starts on its first dark pixel
        int len = 0;
        for (int x = first; x <= last; x++)
        {
            // The extent starts and ends on dark pixels, so the runs alternate dark, light, ...,
            // dark and their count is odd.
            if (Dark(x) == expectingDark) { len++; continue; }
            runs.Add(len);
            expectingDark = !expectingDark;
            len = 1;
        }
        runs.Add(len);

        // Edge runs count here too. For example, runs 3, 6, 3, 9 give module 3 and then 1, 2, 1, 3
        // modules.
        int module = runs.Min();
        if (module <= 0) { return false; }

        var line = new List<bool>();
        bool isDark = true;
        foreach (int run in runs)
        {
            // Every run is at least one module long, so each adds at least one module.
            int count = (int)Math.Round(run / (double)module);
            for (int i = 0; i < count; i++) { line.Add(isDark); }
            isDark = !isDark;
        }
        modules = line.ToArray();
        return true;
    }

    // Length of the shortest inner dark or light run along twelve lines across
    // the box. The minimum run length is the module size; averaging would
    // smear blur into the estimate.
    private static double EstimateModule(Func<int, int, bool> dark, int x0, int x1, int y0, int y1, bool horizontal)
    {
        int span = horizontal ? y1 - y0 + 1 : x1 - x0 + 1;
        int best = int.MaxValue;
        for (int sample = 1; sample <= 12; sample++)
        {
            // The lines sit at span * k / 13 for k = 1..12, which skips the box edges. A span of
            // 130 gives offsets 10, 20, ..., 120.
            int idx = y0 + span * sample / 13;
            if (horizontal)
            {
                int run = MinRun(t => dark(t, Math.Clamp(idx, y0, y1)), x0, x1);
                if (run > 0) { best = Math.Min(best, run); }
            }
            else
            {
                int col = x0 + (x1 - x0 + 1) * sample / 13;
                int run = MinRun(t => dark(Math.Clamp(col, x0, x1), t), y0, y1);
                if (run > 0) { best = Math.Min(best, run); }
            }
        }
        // The result is zero when no line has an inner run, and the caller then rejects the image.
        return best == int.MaxValue ? 0 : best;
    }

    // Shortest run of constant value strictly inside [from, to]; the runs
    // touching the ends are excluded because they are clipped and would pull
    // the estimate down.
    private static int MinRun(Func<int, bool> value, int from, int to)
    {
        int best = int.MaxValue;
        // Only runs closed by a change on both sides count. The first run is passed over through
        // seen, and the last run is never recorded after the loop. A line with fewer than three
        // runs gives 0.
        bool current = value(from);
        int len = 0;
        bool seen = false;
        for (int i = from; i <= to; i++)
        {
            if (value(i) == current) { len++; continue; }
            if (seen) { best = Math.Min(best, len); }
            seen = true;
            current = value(i);
            len = 1;
        }
        return best == int.MaxValue ? 0 : best;
    }
}
