using System;
using System.Collections.Generic;
using System.Numerics;

namespace AlnoTo.Barcode;

/// <summary>
/// Decodes a 2D symbol (DataMatrix or Aztec) photographed at an arbitrary angle.
/// It first removes the in-plane rotation. If that fails, it samples the grid
/// through the four extreme corners of the dark pixels.
/// </summary>
public static class Barcode2DPhotoReader
{
    /// <summary>
    /// True when the frame holds a 2D symbol and DataMatrix or Aztec accepts the
    /// sampled grid. Otherwise <c>false</c>.
    /// </summary>
    public static bool TryDecode(byte[] gray, int width, int height, out string? symbology, out string? text, Func<int[], int[], int, int>? coarseArgmin = null)
    {
        symbology = null;
        text = null;
        if (!TryCollectDarkPixels(gray, width, height, out int threshold, out int[] xs, out int[] ys)) { return false; }
        double angle = EstimateDeskewAngle(xs, ys, coarseArgmin);
        if (TryDecodeAtAngle(gray, width, height, threshold, angle, out symbology, out text)) { return true; }
        // No single rotation unwraps a curved label, so sample it through its
        // own four corners instead.
        return TryDecodePerspective(gray, width, height, threshold, xs, ys, out symbology, out text);
    }

    /// <summary>
    /// Maps the unit square through the four extreme dark-pixel corners and
    /// samples a grid across it.
    /// </summary>
    private static bool TryDecodePerspective(byte[] gray, int width, int height, int threshold, int[] xs, int[] ys, out string? symbology, out string? text)
    {
        bool Dark(double px, double py)
        {
            int ix = (int)Math.Round(px);
            int iy = (int)Math.Round(py);
            return ix >= 0 && ix < width && iy >= 0 && iy < height && gray[iy * width + ix] < threshold;
        }

        symbology = null;
        text = null;
        if (xs.Length < 16) { return false; }
        // The four corners: the extremes of x + y and of x - y.
        int nl = 0, fl = 0, nr = 0, fr = 0;
        // With y growing downward, the smallest x + y is the top-left point and the largest the
        // bottom-right. The largest x - y is top-right and the smallest bottom-left.
        double bestNl = double.MaxValue, bestFl = double.MaxValue, bestNr = double.MinValue, bestFr = double.MinValue;
        for (int k = 0; k < xs.Length; k++)
        {
            double sum = xs[k] + ys[k];
            double diff = xs[k] - ys[k];
            if (sum < bestNl) { bestNl = sum; nl = k; }
            if (sum > bestFr) { bestFr = sum; fr = k; }
            if (diff > bestNr) { bestNr = diff; nr = k; }
            if (diff < bestFl) { bestFl = diff; fl = k; }
        }
        // The corner order matches domX/domY: (0,0) top-left, (1,0) top-right, (1,1) bottom-right,
        // (0,1) bottom-left. The unit square therefore maps without a twist.
        double[] cx = { xs[nl], xs[nr], xs[fr], xs[fl] };
        double[] cy = { ys[nl], ys[nr], ys[fr], ys[fl] };
        // Opposite corners only a few pixels apart leave nothing to sample.
        if (Math.Abs(cx[2] - cx[0]) + Math.Abs(cy[2] - cy[0]) < 8) { return false; }
        double[] domX = { 0, 1, 1, 0 };
        double[] domY = { 0, 0, 1, 1 };
        if (!Homography.TrySolve(domX, domY, cx, cy, out double[] hom)) { return false; }
        foreach (int size in CandidateDimensions())
        {
            var grid = new bool[size, size];
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    // Cell centres in the unit square: with size 10, row 0 samples at 0.05 and row
                    // 9 at 0.95. The row index drives domain x, and the transposed try covers the
                    // other reading.
                    Homography.Map(hom, (row + 0.5) / size, (col + 0.5) / size, out double px, out double py);
                    grid[row, col] = Dark(px, py);
                }
            }
            // The first grid size that decodes wins, so smaller sizes take precedence.
            if (TryReadMatrixAllLenses(grid, out symbology, out text)) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Tries each layout, as sampled and transposed, at all four quarter turns.
    /// </summary>
    private static bool TryReadMatrixAllLenses(bool[,] matrix, out string? symbology, out string? text)
    {
        symbology = null;
        text = null;
        // Transposing plus four quarter turns covers all eight orientations, including a mirrored
        // image.
        foreach (bool[,] m in new[] { matrix, Transpose(matrix) })
        {
            var cur = m;
            for (int r = 0; r < 4; r++)
            {
                // An empty result counts as failure. DataMatrix is tried before Aztec at each
                // orientation.
                if (DataMatrixReader.TryDecode(cur, out string? dmText) && dmText != null && dmText.Length > 0)
                {
                    symbology = "DataMatrix"; text = dmText; return true;
                }
                if (AztecReader.TryDecode(cur, out string? azText) && azText != null && azText.Length > 0)
                {
                    symbology = "Aztec"; text = azText; return true;
                }
                cur = Rotate90(cur);
            }
        }
        return false;
    }

    /// <summary>
    /// The dark-pixel coordinates the deskew uses. A strided sample
    /// measures the bounding box about as well as every pixel does, at a
    /// fraction of the cost.
    /// </summary>
    public static bool TryCollectDarkPixels(byte[] gray, int width, int height, out int threshold, out int[] xs, out int[] ys)
    {
        threshold = 0;
        xs = Array.Empty<int>();
        ys = Array.Empty<int>();
        if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height) { return false; }

        byte darkest = 255, brightest = 0;
        for (int i = 0; i < width * height; i++)
        {
            darkest = Math.Min(darkest, gray[i]);
            brightest = Math.Max(brightest, gray[i]);
        }
        // A spread under 32 grey levels is treated as no symbol. Darkest 20 and brightest 220 give
        // threshold 120.
        if (brightest - darkest < 32) { return false; }
        threshold = (darkest + brightest) / 2;

        // The stride keeps the sample near 20000 points. A 2000 x 1000 frame gives stride 10 and
        // 200 x 100 samples, and frames under 80000 pixels use stride 1.
        int stride = Math.Max(1, (int)Math.Sqrt(width * (double)height / 20000.0));
        var sx = new List<int>();
        var sy = new List<int>();
        for (int y = 0; y < height; y += stride)
        {
            for (int x = 0; x < width; x += stride)
            {
                if (gray[y * width + x] < threshold) { sx.Add(x); sy.Add(y); }
            }
        }
        if (sx.Count < 16) { return false; }
        xs = sx.ToArray();
        ys = sy.ToArray();
        return true;
    }

    /// <summary>
    /// The in-plane angle, in degrees, at which the dark pixels' bounding box
    /// is smallest. A square's bounding box repeats every 90 degrees, so only
    /// that range is searched.
    /// </summary>
    public static double EstimateDeskewAngle(int[] xs, int[] ys) => EstimateDeskewAngle(xs, ys, null);

    /// <summary>
    /// The coarse sweep is 90 independent sums. A caller may supply its own,
    /// for example a parallel one. Otherwise <see cref="CoarseDeskewArgmin"/>
    /// runs the sweep sequentially.
    /// </summary>
    public static double EstimateDeskewAngle(int[] xs, int[] ys, Func<int[], int[], int, int>? coarseArgmin)
    {
        // A supplied function is expected to return the best degree in 0..89, as the sequential
        // sweep does.
        int bestDegrees = coarseArgmin != null ? coarseArgmin(xs, ys, 90) : CoarseDeskewArgmin(xs, ys, 90);
        // Refine within one degree of the coarse minimum in 0.2 degree steps.
        return RefineDeskewAngle(xs, ys, bestDegrees);
    }

    /// <summary>The 1-degree sweep's best step.</summary>
    public static int CoarseDeskewArgmin(int[] xs, int[] ys, int steps)
    {
        int bestDegrees = 0;
        double bestArea = double.MaxValue;
        for (int deg = 0; deg < steps; deg++)
        {
            double area = BoundingBoxArea(xs, ys, deg);
            if (area < bestArea) { bestArea = area; bestDegrees = deg; }
        }
        return bestDegrees;
    }

    /// <summary>
    /// Starting from the coarse angle's own area means only a strictly smaller area moves it. The
    /// result may leave 0..89, e.g. coarse 0 refined to -0.4.
    /// </summary>
    public static double RefineDeskewAngle(int[] xs, int[] ys, double coarse)
    {
        double angle = coarse;
        double bestArea = BoundingBoxArea(xs, ys, coarse);
        for (double deg = coarse - 1; deg <= coarse + 1; deg += 0.2)
        {
            double area = BoundingBoxArea(xs, ys, deg);
            if (area < bestArea) { bestArea = area; angle = deg; }
        }
        return angle;
    }

    /// <summary>
    /// This is the area of the box after projecting every point onto axes turned by degrees. The
    /// arrays must be non-empty, or the extremes keep their initial values.
    /// </summary>
    public static double BoundingBoxArea(int[] xs, int[] ys, double degrees)
    {
        double radians = degrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double minU = double.MaxValue, maxU = double.MinValue;
        double minV = double.MaxValue, maxV = double.MinValue;
        for (int i = 0; i < xs.Length; i++)
        {
            double u = cos * xs[i] + sin * ys[i];
            double v = -sin * xs[i] + cos * ys[i];
            if (u < minU) { minU = u; }
            if (u > maxU) { maxU = u; }
            if (v < minV) { minV = v; }
            if (v > maxV) { maxV = v; }
        }
        return (maxU - minU) * (maxV - minV);
    }

    public static bool TryDecodeAtAngle(byte[] gray, int width, int height, int threshold, double angle, out string? symbology, out string? text)
    {
        symbology = null;
        text = null;
        if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height) { return false; }

        // Rotating by -angle turns the symbol's axes onto the image's.
        (byte[] rot, int rw, int rh) = Rotate(gray, width, height, -angle);
        // Reads a rotated pixel; rw/rh are captured locals, read-only inside
        // the delegate.
        bool Px(int px, int py)
        {
            // The uint casts reject negative coordinates in the same comparison.
            return (uint)px < (uint)rw && (uint)py < (uint)rh && rot[py * rw + px] < threshold;
        }

        // The dark-pixel bounding box is taken in the rotated image. Fill outside the source reads
        // as light.
        int minX = rw, minY = rh, maxX = -1, maxY = -1;
        for (int y = 0; y < rh; y++)
        {
            for (int x = 0; x < rw; x++)
            {
                if (!Px(x, y)) { continue; }
                if (x < minX) { minX = x; }
                if (x > maxX) { maxX = x; }
                if (y < minY) { minY = y; }
                if (y > maxY) { maxY = y; }
            }
        }
        if (maxX < minX || maxY < minY) { return false; }
        int boxW = maxX - minX + 1;
        int boxH = maxY - minY + 1;

        // Each candidate module count is tried, as sampled and transposed, at
        // all four quarter turns.
        foreach (int size in CandidateDimensions())
        {
            bool[,] grid = SampleGrid(Px, minX, minY, boxW, boxH, size);
            foreach (bool[,] gridTry in new[] { grid, Transpose(grid) })
            {
                var matrix = gridTry;
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    if (DataMatrixReader.TryDecode(matrix, out string? dmText) && dmText != null && dmText.Length > 0)
                    {
                        symbology = "DataMatrix"; text = dmText; return true;
                    }
                    if (AztecReader.TryDecode(matrix, out string? azText) && azText != null && azText.Length > 0)
                    {
                        symbology = "Aztec"; text = azText; return true;
                    }
                    matrix = Rotate90(matrix);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The set merges both lists into one ascending sequence (10, 12, 14, 15, 16, ...), so smaller
    /// grids are tried first.
    /// </summary>
    private static IEnumerable<int> CandidateDimensions()
    {
        // Candidate module counts, tried in ascending order.
        return new SortedSet<int>
        {
            10, 12, 14, 16, 18, 20, 22, 24, 26,
            15, 19, 23, 27, 31, 37, 41, 45, 49
        };
    }

    /// <summary>
    /// Module centres are sampled with truncation. For example, boxW 100 and dim 10 give step 10
    /// and a first sample at x0 + 5. The grid is indexed [col, row], the reverse of the perspective
    /// sampler.
    /// </summary>
    private static bool[,] SampleGrid(Func<int, int, bool> dark, int x0, int y0, int boxW, int boxH, int dim)
    {
        double step = boxW / (double)dim;
        double vStep = boxH / (double)dim;
        var grid = new bool[dim, dim];
        for (int col = 0; col < dim; col++)
        {
            for (int row = 0; row < dim; row++)
            {
                int px = (int)(x0 + (col + 0.5) * step);
                int py = (int)(y0 + (row + 0.5) * vStep);
                grid[col, row] = dark(px, py);
            }
        }
        return grid;
    }

    private static bool[,] Transpose(bool[,] m)
    {
        int rows = m.GetLength(0);
        int cols = m.GetLength(1);
        var t = new bool[cols, rows];
        for (int y = 0; y < cols; y++)
        {
            for (int x = 0; x < rows; x++) { t[y, x] = m[x, y]; }
        }
        return t;
    }

    /// <summary>Rotates about the center onto a white square large enough for the whole input.</summary>
    private static (byte[] gray, int width, int height) Rotate(byte[] gray, int w, int h, double degrees)
    {
        double radians = degrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        // The side is the diagonal plus 4, so any rotation of the input fits: 300 x 400 gives 504.
        int size = (int)Math.Ceiling(Math.Sqrt((double)w * w + (double)h * h)) + 4;
        var dst = new byte[size * size];
        // A value of 255 is never below the threshold, so uncovered area never counts as dark.
        Array.Fill(dst, (byte)255);
        double dcx = size / 2.0, dcy = size / 2.0;
        double scx = w / 2.0, scy = h / 2.0;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                double dx = x - dcx;
                double dy = y - dcy;
                // Inverse-map: destination pixel takes its value from the source.
                double sxx = cos * dx + sin * dy + scx;
                double sxy = -sin * dx + cos * dy + scy;
                int sx = (int)Math.Round(sxx);
                int sy = (int)Math.Round(sxy);
                if ((uint)sx < (uint)w && (uint)sy < (uint)h)
                {
                    dst[y * size + x] = gray[sy * w + sx];
                }
            }
        }
        return (dst, size, size);
    }

    private static bool[,] Rotate90(bool[,] m)
    {
        // Quarter turn; the result swaps the two dimensions.
        int rows = m.GetLength(0);
        int cols = m.GetLength(1);
        var r = new bool[cols, rows];
        for (int y = 0; y < rows; y++)
        {
            // Four applications return the original matrix.
            for (int x = 0; x < cols; x++) { r[x, y] = m[(rows - 1) - y, x]; }
        }
        return r;
    }
}
