using System;
using System.Collections.Generic;
using System.Numerics;
using App.Text;
using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Decodes 2D Data Matrix and Aztec symbologies from a synthetic grayscale
/// photo without any third-party imaging dependency. Pipeline:
///  1. Adaptive threshold using the per-image mid-range, sampling every
///     Nth pixel for speed on large inputs.
///  2. Estimate a deskew angle from the dark pixels, rotate the image,
///     crop to the dark-pixel bounding box and try a decode at every
///     supported size; accept the first decode that reports a non-empty
///     payload.
///  3. Failing that, map the four dark-pixel corner extremes through a
///     homography and sample every supported size again.
/// Each trial probes the grid and its transpose in all four 90° rotations.
/// </summary>
public static class Barcode2DPhotoReader
{
    /// <summary>
    /// Best-effort decode across Data Matrix and Aztec on a grayscale synthetic.
    /// Returns false when no symbology could be identified; out parameters are
    /// only meaningful on a true result.
    /// </summary>
    public static bool TryDecode(byte[] gray, int width, int height,
        out string? symbology, out string? text, Func<int[], int[], int, int>? coarseArgmin = null)
    {
        symbology = null;
        text = null;

        // The threshold and the strided dark-pixel sample found here feed both the deskew stage
        // and the homography fallback.
        if (!TryCollectDarkPixels(gray, width, height, out int threshold, out int[] xs, out int[] ys))
            return false;

        // coarseArgmin can replace the built-in 1° sweep. It is called with 90 steps and must
        // return a step index, read as whole degrees.
        double angle = EstimateDeskewAngle(xs, ys, coarseArgmin);
        if (TryDecodeAtAngle(gray, width, height, threshold, angle, out symbology, out text))
            return true;

        // Reached only when the deskewed crop failed to decode at every candidate size.
        return TryDecodeHomography(gray, width, height, threshold, xs, ys, out symbology, out text);
    }

    /// <summary>
    /// Quadrilateral homography warp: locate the four dark-pixel corner
    /// extremes (top-left as min(x+y), top-right as max(x-y), bottom-right
    /// as max(x+y), bottom-left as min(x-y)) and solve the unit-square →
    /// quad mapping. When the quad is degenerate (top-left and
    /// bottom-right nearly coincide), bail out.
    /// </summary>
    private static bool TryDecodeHomography(byte[] gray, int width, int height, int threshold,
        int[] xs, int[] ys, out string? symbology, out string? text)
    {
        symbology = null;
        text = null;
        // Matches the 16-point floor of TryCollectDarkPixels.
        if (xs.Length < 16)
            return false;
        int tlIdx = 0, trIdx = 0, brIdx = 0, blIdx = 0;
        double tlScore = double.MaxValue, trScore = double.MinValue;
        double brScore = double.MinValue, blScore = double.MaxValue;
        for (int i = 0; i < xs.Length; i++)
        {
            double sum = xs[i] + ys[i];
            double diff = xs[i] - ys[i];
            // Comparisons are strict, so on ties each corner keeps the earliest sampled point.
            if (sum < tlScore) { tlScore = sum; tlIdx = i; }
            if (sum > brScore) { brScore = sum; brIdx = i; }
            if (diff > trScore) { trScore = diff; trIdx = i; }
            if (diff < blScore) { blScore = diff; blIdx = i; }
        }
        // Corners are ordered TL, TR, BR, BL to pair with the unit-square corners (0,0), (1,0),
        // (1,1), (0,1) in dx/dy.
        double[] qx = { xs[tlIdx], xs[trIdx], xs[brIdx], xs[blIdx] };
        double[] qy = { ys[tlIdx], ys[trIdx], ys[brIdx], ys[blIdx] };
        // If TL and BR are less than 8 px apart (Manhattan distance), the quad is treated as
        // collapsed.
        if (Math.Abs(qx[2] - qx[0]) + Math.Abs(qy[2] - qy[0]) < 8.0)
            return false;
        double[] dx = { 0, 1, 1, 0 };
        double[] dy = { 0, 0, 1, 1 };
        if (!HomographySolver.SolveHomography(dx, dy, qx, qy, out double[] h))
            return false;

        foreach (int size in CandidateSizes())
        {
            bool[,] matrix = new bool[size, size];
            for (int yGrid = 0; yGrid < size; yGrid++)
            {
                for (int xGrid = 0; xGrid < size; xGrid++)
                {
                    // Sampling happens at module centres. For example, with size 10 the first
                    // module is read at 0.05 and the last at 0.95 of the unit square.
                    HomographySolver.ApplyHomography(h, (xGrid + 0.5) / size, (yGrid + 0.5) / size, out double px, out double py);
                    // The matrix is indexed [x, y], the same as SampleMatrixForCandidate.
                    matrix[xGrid, yGrid] = SampleDark(px, py, gray, width, height, threshold);
                }
            }
            if (TryDecodeMatrixBothOrientations(matrix, out symbology, out text))
                return true;
        }
        return false;
    }

    private static bool TryDecodeMatrixBothOrientations(bool[,] matrix, out string? symbology, out string? text)
    {
        symbology = null;
        text = null;
        // The transpose plus four quarter turns covers all eight orientations, including mirror
        // images.
        bool[][,] orientations = { matrix, Transpose(matrix) };
        foreach (bool[,] orient in orientations)
        {
            bool[,] current = orient;
            for (int rot = 0; rot < 4; rot++)
            {
                // Data Matrix is tried before Aztec in each orientation. A true result with empty
                // text does not count as a decode.
                if (DataMatrixReader.TryDecode(current, out string? dmText) && dmText is { Length: > 0 })
                {
                    symbology = StringTable.GetString27();
                    text = dmText;
                    return true;
                }
                if (AztecReader.TryDecode(current, out string? azText) && azText is { Length: > 0 })
                {
                    symbology = StringTable.GetString28();
                    text = azText;
                    return true;
                }
                current = Rotate90(current);
            }
        }
        return false;
    }

    /// <summary>
    /// Gathers the coordinates of pixels darker than the adaptive threshold,
    /// stepping by a stride chosen so the worst case stays bounded. The
    /// mid-range threshold suits the synthetic photos used in tests.
    /// </summary>
    public static bool TryCollectDarkPixels(byte[] gray, int width, int height,
        out int threshold, out int[] xs, out int[] ys)
    {
        threshold = 0;
        xs = Array.Empty<int>();
        ys = Array.Empty<int>();
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
            return false;

        byte min = 255, max = 0;
        for (int i = 0; i < width * height; i++)
        {
            min = Math.Min(min, gray[i]);
            max = Math.Max(max, gray[i]);
        }
        // A contrast floor of 32 rejects near-uniform images, where a mid-range threshold would
        // only split noise.
        if (max - min < 32)
            return false;
        // For example, min 20 and max 230 give threshold 125. Only pixels strictly below it count
        // as dark.
        threshold = (min + max) / 2;

        // The stride keeps the sample near 20,000 pixels. For example, 1000×1000 gives stride 7,
        // about 143×143 ≈ 20,400 samples.
        int stride = Math.Max(1, (int)Math.Sqrt((double)width * height / 20000.0));
        var xList = new List<int>();
        var yList = new List<int>();
        for (int y = 0; y < height; y += stride)
        {
            int rowOffset = y * width;
            for (int x = 0; x < width; x += stride)
            {
                if (gray[rowOffset + x] < threshold)
                {
                    xList.Add(x);
                    yList.Add(y);
                }
            }
        }
        if (xList.Count < 16)
            return false;
        xs = xList.ToArray();
        ys = yList.ToArray();
        return true;
    }

    /// <summary>
    /// Downhill search for the deskew angle minimising the axis-aligned
    /// bounding-box area of the dark pixels: a coarse 1° sweep over
    /// [0, 90) picks the basin, then a 0.2° refine narrows the global
    /// optimum within ±1° of the coarse pick. The detector source is then
    /// rotated by the negative of the angle before matrix sampling.
    /// </summary>
    public static double EstimateDeskewAngle(int[] xs, int[] ys)
        => EstimateDeskewAngle(xs, ys, null);

    public static double EstimateDeskewAngle(int[] xs, int[] ys, Func<int[], int[], int, int>? coarseArgmin)
    {
        // Bounding-box area repeats every 90°, so sweeping 0–89° covers every tilt.
        int bestStep = coarseArgmin is null
            ? CoarseDeskewArgmin(xs, ys, 90)
            : coarseArgmin(xs, ys, 90);
        return RefineDeskewAngle(xs, ys, bestStep);
    }

    public static int CoarseDeskewArgmin(int[] xs, int[] ys, int steps)
    {
        int bestStep = 0;
        double bestArea = double.MaxValue;
        for (int d = 0; d < steps; d++)
        {
            double area = BoundingBoxArea(xs, ys, d);
            if (area < bestArea)
            {
                bestArea = area;
                bestStep = d;
            }
        }
        return bestStep;
    }

    public static double RefineDeskewAngle(int[] xs, int[] ys, double coarse)
    {
        double best = coarse;
        // Seeding with the coarse angle's own area means the refined result is never worse than
        // the coarse pick.
        double bestArea = BoundingBoxArea(xs, ys, coarse);
        // The result can fall slightly outside [0, 90). For example, a coarse pick of 0 may refine
        // to -0.6.
        for (double d = coarse - 1.0; d <= coarse + 1.0; d += 0.2)
        {
            double area = BoundingBoxArea(xs, ys, d);
            if (area < bestArea)
            {
                bestArea = area;
                best = d;
            }
        }
        return best;
    }

    public static double BoundingBoxArea(int[] xs, int[] ys, double degrees)
    {
        double rad = degrees * Math.PI / 180.0;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        for (int i = 0; i < xs.Length; i++)
        {
            double rotX = cos * xs[i] + sin * ys[i];
            double rotY = -sin * xs[i] + cos * ys[i];
            if (rotX < minX) minX = rotX;
            if (rotX > maxX) maxX = rotX;
            if (rotY < minY) minY = rotY;
            if (rotY > maxY) maxY = rotY;
        }
        // Rotating by 90° swaps width and height, so the area is unchanged.
        return (maxX - minX) * (maxY - minY);
    }

    /// <summary>
    /// Rotates the source by -angle so the barcode becomes axis-aligned,
    /// crops to the dark-pixel bounding box, resamples to each candidate
    /// square grid, and tries the grid and its transpose in all four 90°
    /// rotations. The first non-empty decode wins.
    /// </summary>
    public static bool TryDecodeAtAngle(byte[] gray, int width, int height,
        int threshold, double angle,
        out string? symbology, out string? text)
    {
        symbology = null;
        text = null;
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
            return false;

        // The rotated canvas is square, with side equal to the source diagonal plus 4, centred. No
        // source pixel is lost at any angle.
        var (rot, rotW, rotH) = RotateGrayArbitrary(gray, width, height, -angle);

        // Bounds are recomputed at full resolution on the rotated image, not taken from the
        // strided sample.
        int minX = rotW, minY = rotH, maxX = -1, maxY = -1;
        for (int y = 0; y < rotH; y++)
        {
            for (int x = 0; x < rotW; x++)
            {
                if (!IsDark(x, y)) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        if (maxX < minX || maxY < minY)
            return false;
        int boundsWidth = maxX - minX + 1;
        int boundsHeight = maxY - minY + 1;

        foreach (int size in CandidateSizes())
        {
            // IsDark reads false outside the canvas, so samples past the crop count as light.
            bool[,] trial = SampleMatrixForCandidate(IsDark, minX, minY, boundsWidth, boundsHeight, size);
            bool[][,] orientations = { trial, Transpose(trial) };
            foreach (bool[,] orient in orientations)
            {
                bool[,] current = orient;
                for (int rot2 = 0; rot2 < 4; rot2++)
                {
                    if (DataMatrixReader.TryDecode(current, out string? dmText) && dmText is { Length: > 0 })
                    {
                        symbology = StringTable.GetString27();
                        text = dmText;
                        return true;
                    }
                    if (AztecReader.TryDecode(current, out string? azText) && azText is { Length: > 0 })
                    {
                        symbology = StringTable.GetString28();
                        text = azText;
                        return true;
                    }
                    current = Rotate90(current);
                }
            }
        }
        return false;

        bool IsDark(int x, int y)
        {
            return x >= 0 && x < rotW && y >= 0 && y < rotH
                && rot[y * rotW + x] < threshold;
        }
    }

    /// <summary>
    /// Module counts the size sweep visits, in ascending order.
    /// </summary>
    private static IEnumerable<int> CandidateSizes() => new SortedSet<int>
    {
        10, 12, 14, 16, 18, 20, 22, 24, 26,
        15, 19, 23, 27, 31, 37, 41, 45, 49,
    };

    /// <summary>
    /// Nearest-neighbour resample of the cropped symbol in the source
    /// image at a fixed module grid. The caller pre-computes the source
    /// rectangle (<paramref name="renderedWidth"/> × <paramref name="renderedHeight"/>);
    /// <paramref name="candidateSize"/> is the module count along each
    /// axis and the returned matrix is that many modules wide and tall.
    /// </summary>
    private static bool[,] SampleMatrixForCandidate(Func<int, int, bool> isDark,
        int originX, int originY, int renderedWidth, int renderedHeight,
        int candidateSize)
    {
        // For example, a 200 px crop at size 20 gives 10 px per module, sampled at offsets 5, 15,
        // 25, and so on.
        double scaleX = (double)renderedWidth / candidateSize;
        double scaleY = (double)renderedHeight / candidateSize;
        bool[,] matrix = new bool[candidateSize, candidateSize];
        for (int matrixY = 0; matrixY < candidateSize; matrixY++)
        {
            for (int matrixX = 0; matrixX < candidateSize; matrixX++)
            {
                int sampleX = (int)(originX + (matrixX + 0.5) * scaleX);
                int sampleY = (int)(originY + (matrixY + 0.5) * scaleY);
                matrix[matrixX, matrixY] = isDark(sampleX, sampleY);
            }
        }
        return matrix;
    }

    private static bool[,] Transpose(bool[,] src)
    {
        int w = src.GetLength(0);
        int h = src.GetLength(1);
        // The dimensions swap; with the square grids used here the shape is unchanged.
        bool[,] dst = new bool[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                dst[y, x] = src[x, y];
        return dst;
    }

    private static (byte[] Pixels, int Width, int Height) RotateGrayArbitrary(byte[] src, int width, int height, double degrees)
    {
        double rad = degrees * Math.PI / 180.0;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);
        // For example, 300×400 has a 500 px diagonal, so the canvas side is 504.
        int outputSide = (int)Math.Ceiling(Math.Sqrt((double)width * width + (double)height * height)) + 4;
        byte[] output = new byte[outputSide * outputSide];
        // Fill with 255 so uncovered canvas is never darker than any threshold and always reads as
        // light.
        Array.Fill(output, (byte)255);

        double originX = outputSide / 2.0;
        double originY = outputSide / 2.0;
        double halfSrcW = width / 2.0;
        double halfSrcH = height / 2.0;
        for (int outY = 0; outY < outputSide; outY++)
        {
            for (int outX = 0; outX < outputSide; outX++)
            {
                double dx = outX - originX;
                double dy = outY - originY;
                // This is an inverse mapping from output to source, so every output pixel gets a
                // single nearest-neighbour value with no holes.
                double sx = cos * dx + sin * dy + halfSrcW;
                double sy = -sin * dx + cos * dy + halfSrcH;
                int srcX = (int)Math.Round(sx);
                int srcY = (int)Math.Round(sy);
                // The unsigned cast also rejects negative coordinates in a single comparison.
                if ((uint)srcX >= (uint)width || (uint)srcY >= (uint)height)
                    continue;
                output[outY * outputSide + outX] = src[srcY * width + srcX];
            }
        }
        return (output, outputSide, outputSide);
    }

    private static bool[,] Rotate90(bool[,] src)
    {
        int width = src.GetLength(0);
        int height = src.GetLength(1);
        bool[,] dst = new bool[height, width];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                dst[y, x] = src[width - 1 - x, y];
        return dst;
    }

    private static bool SampleDark(double px, double py, byte[] gray, int width, int height, int threshold)
    {
        int x = (int)Math.Round(px);
        int y = (int)Math.Round(py);
        // Points mapped outside the image read as light.
        if (x < 0 || x >= width || y < 0 || y >= height)
            return false;
        return gray[y * width + x] < threshold;
    }
}
