namespace AlnoTo.Barcode;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Holds no mutable static state, and each call builds its own buffers and predicates, so
/// concurrent calls on different images share nothing.
/// </summary>
public static class QrPhotoReader
{
    private const int MaxRobustFinderCandidates = 10;

    // 5x5 alignment pattern template: 1 = dark module, 0 = light module.
    //   1 1 1 1 1
    //   1 0 0 0 1
    //   1 0 1 0 1
    //   1 0 0 0 1
    //   1 1 1 1 1
    private static readonly int[,] AlignmentTemplate =
    {
        { 1, 1, 1, 1, 1 },
        { 1, 0, 0, 0, 1 },
        { 1, 0, 1, 0, 1 },
        { 1, 0, 0, 0, 1 },
        { 1, 1, 1, 1, 1 },
    };

    // Luminance offsets around the local Otsu threshold tried by the robust pass:
    // 0, then ±10, ±20, ±30, ±40.
    private static ReadOnlySpan<int> ThresholdSweep => [0, MaxRobustFinderCandidates, -10, 20, -20, 30, -30, 40, -40];

    // Sampling offsets in pixels: 0 means a single point sample, otherwise a
    // 3x3 majority vote with the given spacing.
    private static ReadOnlySpan<double> RobustSampleRadii => [0d, 1.5];

    /// <summary>
    /// Decodes a QR code from a CONVENTIONAL grayscale photo. Locates the
    /// finder patterns by scanning for the 1:1:3:1:1 dark/light ratio,
    /// estimates the module size, rediscovers each finder's true center via
    /// 2D extent analysis, derives the symbol dimension and delegates to
    /// <see cref="QrCodeReader"/>.
    /// </summary>
    ///
    /// <param name="gray">row-major 8-bit luminance buffer of <paramref name="width"/> * <paramref name="height"/> bytes</param>
    /// <param name="width">image width in pixels</param>
    /// <param name="height">image height in pixels</param>
    /// <param name="text">decoded payload; null when no QR was found</param>
    ///
    /// <returns>true when a QR was located and decoded</returns>
    ///
    /// <remarks>
    /// When the normal path fails, the method runs a bounded robust pass that
    /// uses an Otsu threshold (falling back to a Sauvola mask) to find finder
    /// candidates, then tries candidate triples with local Otsu threshold
    /// sweeps, alignment-based perspective sampling and several sampling radii.
    /// </remarks>
    ///
    /// <example>
    /// <code>
    /// if (QrPhotoReader.TryDecode(gray, width, height, out var text))
    ///     Console.WriteLine(text);
    /// </code>
    /// </example>
    public static bool TryDecode(byte[] gray, int width, int height, out string? text)
    {
        text = null;
        if (!TryLocate(gray, width, height, out Finder tl, out Finder tr, out Finder bl, out System.Func<int, int, bool> dark, out double moduleEst))
            {
                return false;
            }

        // Finder centers sit 3.5 modules in from each edge, so they span dim - 7 modules. For a
        // 21-module symbol with 4 px modules, distAvg is 56 and 56 / 4 + 7 gives 21.
        double distAvg = (Distance(tl, tr) + Distance(tl, bl)) / 2.0;
        // With distAvg 56 and moduleEst 4 the range is 19..29, so 21, 25 and 29 are tried,
        // smallest first.
        foreach (int dim in CandidateDimensions(distAvg, moduleEst))
        {
            // (1) Affine sampling (fast)
            if (QrCodeReader.TryDecode(SampleAtDimension(dark, tl, tr, bl, dim), out text))
                return true;
            // (2) QR v2+ perspective + alignment refinement
            if (dim >= 25 && TryDecodeWithPerspective(dark, width, height, tl, tr, bl, dim, moduleEst, out text))
                return true;
        }

        // (3) Robust pass (Otsu, Sauvola, multi-candidate triple search,
        //     threshold sweep, majority sampling)
        return TryDecodeRobust(gray, width, height, out text);
    }

    private static bool TryDecodeRobust(byte[] gray, int width, int height, out string? text)
    {
        text = null;
        if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height)
        {
            return false;
        }

        // Image-wide Otsu threshold
        int otsu = OtsuThreshold(gray, 0, 0, width - 1, height - 1, width);
        var candidates = FindFinders(MakeThresholdDark(gray, width, height, otsu), width, height);
        if (candidates.Count < 3)
        {
            // Fallback: Sauvola mask
            candidates = FindFinders(MakeMapDark(SauvolaBinarize(gray, width, height), width, height), width, height);
        }
        if (candidates.Count < 3) return false;

        int maxVotes = candidates.Max(f => f.Votes);
        // A candidate needs at least 3 votes and at least a quarter of the strongest. With
        // maxVotes 40 the floor is 10; with maxVotes 8 it is 3.
        int voteFloor = Math.Max(3, maxVotes / 4);
        // Try the top 10 candidates by votes to find the correct triple
        var strong = candidates.Where(f => f.Votes >= voteFloor).OrderByDescending(f => f.Votes).Take(MaxRobustFinderCandidates).ToList();
        for (int a = 0; a < strong.Count; a++)
        {
            for (int b = a + 1; b < strong.Count; b++)
            {
                for (int c = b + 1; c < strong.Count; c++)
                {
                    if (TryDecodeTriple(gray, width, height, strong[a], strong[b], strong[c], out text))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private static bool TryDecodeTriple(byte[] gray, int width, int height, Finder p0, Finder p1, Finder p2, out string? text)
    {
        text = null;
        // Try all three candidates as TL anchor to find the best orientation
        var perms = new[] { (p0, p1, p2), (p1, p0, p2), (p2, p0, p1) };
        foreach (var (anchor, v1, v2) in perms)
        {
            double d1 = Distance(anchor, v1), d2 = Distance(anchor, v2);
            // Rejects near-coincident candidates. This also keeps d1 * d2 away from zero in the
            // angle test.
            if (d1 < 4 || d2 < 4) continue;
            // The two legs must agree within 25%: lengths 100 and 80 pass (0.2), while 100 and 70
            // fail (0.3).
            if (Math.Abs(d1 - d2) / Math.Max(d1, d2) > 0.25) continue;

            double ux = v1.X - anchor.X, uy = v1.Y - anchor.Y;
            double vx = v2.X - anchor.X, vy = v2.Y - anchor.Y;
            // This is the cosine of the corner angle. A limit of 0.3 keeps angles between about
            // 72.5 and 107.5 degrees.
            if (Math.Abs((ux * vx + uy * vy) / (d1 * d2)) > 0.3) continue;

            // With y growing downward, TL (0,0), v1 (10,0) and v2 (0,10) give det 100 > 0, so v1
            // becomes TR. This matches the cross-product rule in OrientFinders.
            double det = ux * vy - uy * vx;
            Finder tl = anchor, tr = det < 0 ? v2 : v1, bl = det < 0 ? v1 : v2;

            int x0 = (int)Math.Min(tl.X, Math.Min(tr.X, bl.X)), x1 = (int)Math.Max(tl.X, Math.Max(tr.X, bl.X));
            int y0 = (int)Math.Min(tl.Y, Math.Min(tr.Y, bl.Y)), y1 = (int)Math.Max(tl.Y, Math.Max(tr.Y, bl.Y));
            // The margin widens the box so the local Otsu histogram also sees the outer finder
            // rings and surrounding light pixels. An x span of 200 px gives a margin of 80.
            int roiMargin = (int)((x1 - x0) * 0.35) + 10;
            int rx0 = Math.Max(0, x0 - roiMargin), rx1 = Math.Min(width - 1, x1 + roiMargin);
            int ry0 = Math.Max(0, y0 - roiMargin), ry1 = Math.Min(height - 1, y1 + roiMargin);
            int localThr = OtsuThreshold(gray, rx0, ry0, rx1, ry1, width);

            // estDim is a pixel distance; it is passed as CandidateDimensions' distAvg.
            double estDim = (d1 + d2) / 2.0, estM = (tl.Module + tr.Module + bl.Module) / 3.0;
            foreach (int delta in ThresholdSweep)
            {
                var dark = MakeThresholdDark(gray, width, height, localThr + delta);
                // Refinement depends on the binarization, so it is redone for every threshold
                // offset.
                var RTL = RefineCenter(dark, width, height, tl);
                var RTR = RefineCenter(dark, width, height, tr);
                var RBL = RefineCenter(dark, width, height, bl);
                // Refined centers are tried first. The original centers are kept as a second try
                // in case refinement moved a center off its pattern.
                foreach (var (trl, trr, trb) in new[] { (RTL, RTR, RBL), (tl, tr, bl) })
                {
                    foreach (int dim in CandidateDimensions(estDim, estM))
                    {
                        if (dim >= 25 && TrySampleWithAlignment(dark, width, height, trl, trr, trb, dim, out text)) return true;
                    }
                }
            }
        }
        return false;
    }

    private static bool TrySampleWithAlignment(Func<int, int, bool> dark, int width, int height, Finder tl, Finder tr, Finder bl, int dim, out string? text)
    {
        text = null;
        // The same dim - 7 module span as in SampleAtDimension. For dim 25, a TL→TR distance of
        // 180 px gives 10 px per module.
        double den = dim - 7.0;
        double ua = (tr.X - tl.X) / den, ub = (tr.Y - tl.Y) / den;
        double va = (bl.X - tl.X) / den, vb = (bl.Y - tl.Y) / den;
        double module = Math.Sqrt(ua * ua + ub * ub);
        // Below one pixel per module the grid cannot be sampled.
        if (module < 1.0) return false;

        // The predicted alignment center lies at grid coordinate sAl on both axes: 3.5 for the TL
        // center plus sBR. For dim 25 that is 3.5 + 15 = 18.5.
        double sAl = dim - 6.5, sBR = sAl - 3.5;
        double predX = tl.X + sBR * ua + sBR * va;
        double predY = tl.Y + sBR * ub + sBR * vb;
        // When no full match is found, the prediction itself becomes the fourth point, so the
        // homography stays close to the affine frame.
        if (!TryFindAlignment(dark, predX, predY, module, out double ax, out double ay))
        {
            ax = predX;
            ay = predY;
        }

        // gx runs along TL→TR and gy along TL→BL. The sampler passes the row as x, so rows step
        // toward TR as they do in SampleAtDimension.
        double[] gx = { 3.5, dim - 3.5, 3.5, sAl }, gy = { 3.5, 3.5, dim - 3.5, sAl };
        double[] ix = { tl.X, tr.X, bl.X, ax }, iy = { tl.Y, tr.Y, bl.Y, ay };
        if (!SolveHomography(gx, gy, ix, iy, out double[] h)) return false;

        foreach (double radius in RobustSampleRadii)
        {
            var mat = new bool[dim, dim];
            for (int r = 0; r < dim; r++)
            {
                for (int c = 0; c < dim; c++)
                {
                    MapPoint(h, r + 0.5, c + 0.5, out double px, out double py);
                    // A radius of 0 selects a single rounded point sample; any larger radius
                    // selects the 3x3 vote.
                    mat[r, c] = radius < 0.1 ? dark((int)Math.Round(px), (int)Math.Round(py)) : SampleMajority(dark, px, py, radius);
                }
            }
            if (QrCodeReader.TryDecode(mat, out text)) return true;
        }
        return false;
    }

    // Searches a +/-3 module window around the predicted alignment center for a
    // point with a dark center, a light ring at one module and a dark ring at two.
    private static bool TryFindAlignment(Func<int, int, bool> dark, double predX, double predY, double module, out double ax, out double ay)
    {
        double best = -1;
        ax = predX;
        ay = predY;
        // The window is stepped in 1 px increments. A 10 px module gives 61 × 61 positions with 9
        // predicate calls each.
        for (double dy = -3 * module; dy <= 3 * module; dy++)
        {
            for (double dx = -3 * module; dx <= 3 * module; dx++)
            {
                double x = predX + dx, y = predY + dy;
                int px = (int)Math.Round(x), py = (int)Math.Round(y);
                bool center = dark(px, py);
                bool lightRing = !dark((int)Math.Round(x + module), py) && !dark((int)Math.Round(x - module), py)
                    && !dark(px, (int)Math.Round(y + module)) && !dark(px, (int)Math.Round(y - module));
                bool darkRing = dark((int)Math.Round(x + 2 * module), py) && dark((int)Math.Round(x - 2 * module), py)
                    && dark(px, (int)Math.Round(y + 2 * module)) && dark(px, (int)Math.Round(y - 2 * module));
                int score = (center ? 1 : 0) + (lightRing ? 1 : 0) + (darkRing ? 1 : 0);
                // Because the comparison is strict, the first full match in scan order wins
                // (top-most, then left-most). Starting best at -1 ensures some position is always
                // recorded.
                if (score > best)
                {
                    best = score;
                    ax = x;
                    ay = y;
                }
            }
        }
        // Success requires all three conditions (score 3); a partial match still leaves the best
        // position in ax/ay.
        return best >= 3;
    }

    private static bool SampleMajority(System.Func<int, int, bool> dark, double px, double py, double r)
    {
        int c = 0;
        for (int dr = -1; dr <= 1; dr++)
        {
            for (int dc = -1; dc <= 1; dc++)
            {
                if (dark((int)Math.Round(px + dc * r), (int)Math.Round(py + dr * r))) c++;
            }
        }
        // True when at least 5 of the 9 samples are dark.
        return c * 2 > 9;
    }

    private static System.Func<int, int, bool> MakeThresholdDark(byte[] gray, int width, int height, int threshold)
        => (x, y) => (uint)x < (uint)width && (uint)y < (uint)height && gray[y * width + x] < threshold;

    private static System.Func<int, int, bool> MakeMapDark(bool[] map, int width, int height)
        => (x, y) => (uint)x < (uint)width && (uint)y < (uint)height && map[y * width + x];

    private static int OtsuThreshold(byte[] gray, int x0, int y0, int x1, int y1, int width)
    {
        // Byte values index the 256 bins directly.
        Span<int> hist = stackalloc int[256];
        long n = 0;
        for (int y = y0; y <= y1; y++)
        {
            int row = y * width;
            for (int x = x0; x <= x1; x++)
            {
                hist[gray[row + x]]++;
                n++;
            }
        }
        // An empty region falls back to the mid-gray threshold 128.
        if (n == 0) return 128;
        double sum = 0;
        for (int i = 0; i < 256; i++) sum += (double)i * hist[i];
        double sum0 = 0;
        long w0 = 0;
        double best = 0;
        int thr = 128;
        for (int t = 0; t < 256; t++)
        {
            w0 += hist[t];
            if (w0 == 0) continue;
            long w1 = n - w0;
            // Stops once every pixel is in the lower class, since there is no split left to score.
            if (w1 == 0) break;
            sum0 += (double)t * hist[t];
            double m0 = sum0 / w0, m1 = (sum - sum0) / w1;
            // This is the between-class variance scaled by n²; the constant factor does not change
            // which t scores highest.
            double between = (double)w0 * w1 * (m0 - m1) * (m0 - m1);
            // The strict comparison keeps the lowest t among ties.
            if (between > best)
            {
                best = between;
                thr = t;
            }
        }
        return thr;
    }

    private static bool TryDecodeWithPerspective(System.Func<int, int, bool> dark, int width, int height, Finder tl, Finder tr, Finder bl, int dim, double moduleEst, out string? text)
    {
        text = null;
        // Homography through the three finder centers (offset 3.5 by module) and an alignment center
        double den = dim - 7.0;
        double ua = (tr.X - tl.X) / den, ub = (tr.Y - tl.Y) / den;
        double va = (bl.X - tl.X) / den, vb = (bl.Y - tl.Y) / den;
        // dim - 10 modules from the TL center puts the prediction at grid coordinate 3.5 + dim -
        // 10 = dim - 6.5, matching gx[3] and gy[3].
        double lastAlign = dim - 6.5 - 3.5;
        double predX = tl.X + lastAlign * ua + lastAlign * va;
        double predY = tl.Y + lastAlign * ub + lastAlign * vb;
        double module = Math.Sqrt(ua * ua + ub * ub);
        double[] gx = { 3.5, dim - 3.5, 3.5, dim - 6.5 }, gy = { 3.5, 3.5, dim - 3.5, dim - 6.5 };
        // Each cluster is tried as the fourth point, nearest to the prediction first. A singular
        // fit is skipped rather than ending the search.
        foreach (var (ax, ay) in FindAlignmentClusters(dark, width, height, predX, predY, module))
        {
            double[] ix = { tl.X, tr.X, bl.X, ax }, iy = { tl.Y, tr.Y, bl.Y, ay };
            if (!SolveHomography(gx, gy, ix, iy, out double[] h)) continue;
            var matrix = new bool[dim, dim];
            for (int row = 0; row < dim; row++)
            {
                for (int col = 0; col < dim; col++)
                {
                    MapPoint(h, row + 0.5, col + 0.5, out double cx, out double cy);
                    matrix[row, col] = dark((int)Math.Round(cx), (int)Math.Round(cy));
                }
            }
            if (QrCodeReader.TryDecode(matrix, out text)) return true;
        }
        return false;
    }

    /// <summary>
    /// Locates the symbol in a plain photo and samples its module grid without decoding.
    /// </summary>
    ///
    /// <returns><c>true</c> and the raw module dark/light matrix when the finders locate coherently;
    /// the matrix may be structurally invalid (random image background) and must be validated by the
    /// caller</returns>
    ///
    /// <remarks>
    /// The dimension is rounded to the nearest valid size (21 + 4k, at most 177 modules) from the
    /// finder distance and the module estimate; only affine sampling is used.
    /// </remarks>
    public static bool TrySampleMatrix(byte[] gray, int width, int height, out bool[,]? matrix)
    {
        matrix = null;
        if (!TryLocate(gray, width, height, out Finder tl, out Finder tr, out Finder bl, out System.Func<int, int, bool> dark, out double moduleEst))
        {
            return false;
        }

        double distAvg = (Distance(tl, tr) + Distance(tl, bl)) / 2.0;
        // The estimate distAvg / moduleEst + 7 is snapped to 21 + 4k: 100 px / 4 + 7 = 32 gives k
        // = round(2.75) = 3, so dim is 33. Math.Round sends a midpoint to the even k.
        int dim = (int)Math.Round(((distAvg / moduleEst) + 7 - 21) / 4.0) * 4 + 21;
        if (dim is < 21 or > 177)
        {
            return false;
        }

        matrix = SampleAtDimension(dark, tl, tr, bl, dim);
        return true;
    }

    private static bool TryLocate(byte[] gray, int width, int height, out Finder tl, out Finder tr, out Finder bl, out System.Func<int, int, bool> dark, out double moduleEst)
    {
        tl = default;
        tr = default;
        bl = default;
        // Assigned so every out parameter is set on early returns.
        dark = (_, _) => false;
        moduleEst = 0;
        if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height)
            {
                return false;
            }

        byte lo = 255, hi = 0;
        // Only the first width * height bytes are scanned; any extra bytes in the buffer are
        // ignored.
        for (int i = 0; i < width * height; i++)
        {
            lo = Math.Min(lo, gray[i]);
            hi = Math.Max(hi, gray[i]);
        }
        if (hi - lo < 32) // contrast too low to separate modules
{
            return false;
        }

        // A midpoint threshold between the darkest and brightest pixel.
        int threshold = (lo + hi) / 2;
        dark = (x, y) => (uint)x < (uint)width && (uint)y < (uint)height && gray[(y * width) + x] < threshold;
        var finders = FindFinders(dark, width, height);
        if (finders.Count < 3)
        {
            // High-contrast binarization can merge modules with a global
            // threshold; retry with a locally stable Sauvola threshold.
            bool[] map = SauvolaBinarize(gray, width, height);
            dark = (x, y) => (uint)x < (uint)width && (uint)y < (uint)height && map[(y * width) + x];
            finders = FindFinders(dark, width, height);
        }
        // Out parameters cannot be captured by a lambda, so the final predicate is copied into a
        // local for the Select below.
        var darkFn = dark;
        if (finders.Count < 3)
        {
            return false;
        }

        // The three most-voted candidates are used. List.Sort is unstable, so ties come out in no
        // fixed order.
        finders.Sort((a, b) => b.Votes.CompareTo(a.Votes));
        if (!OrientFinders(finders.Take(3).Select(f => RefineCenter(darkFn, width, height, f)).ToList(), out tl, out tr, out bl))
        {
            return false;
        }

        moduleEst = (tl.Module + tr.Module + bl.Module) / 3.0;
        return moduleEst > 0;
    }

    /// <summary>
    /// Sauvola adaptive binarization: pixel is dark when it falls below threshold adapted to its
    /// local window mean and standard deviation. Uses integral images of the sum and sum of squares.
    /// </summary>
    private static bool[] SauvolaBinarize(byte[] gray, int width, int height)
    {
        // 64-bit integral images: int sums of squares would overflow on large images
        // and corrupt the Sauvola windows.
        int stride = width + 1;
        // Both integral images have one extra leading row and column of zeros, so window sums need
        // no border cases.
        var integral = new long[stride * (height + 1)];
        var integralSq = new long[stride * (height + 1)];
        for (int y = 0; y < height; y++)
        {
            long rowSum = 0, rowSq = 0;
            for (int x = 0; x < width; x++)
            {
                long v = gray[y * width + x];
                rowSum += v;
                rowSq += v * v;
                // Each cell is the cell above plus the running sum of the current row.
                integral[(y + 1) * stride + x + 1] = integral[y * stride + x + 1] + rowSum;
                integralSq[(y + 1) * stride + x + 1] = integralSq[y * stride + x + 1] + rowSq;
            }
        }

        // The division binds before the |, so the window size is min/12 forced odd, clamped to
        // 21..81, then halved. A 600×800 image gives 51, a radius of 25; a 120 px side gives 11,
        // clamped to 21, a radius of 10.
        int radius = Math.Clamp(Math.Min(width, height) / 12 | 1, 21, 81) / 2;
        var map = new bool[width * height];
        for (int y = 0; y < height; y++)
        {
            int y0 = Math.Max(0, y - radius), y1 = Math.Min(height - 1, y + radius);
            for (int x = 0; x < width; x++)
            {
                int x0 = Math.Max(0, x - radius), x1 = Math.Min(width - 1, x + radius);
                // Windows are clipped at the image border, so the count reflects the pixels
                // actually summed.
                long count = (long)(y1 - y0 + 1) * (x1 - x0 + 1);
                long sum = integral[(y1 + 1) * stride + (x1 + 1)] - integral[y0 * stride + (x1 + 1)]
                         - integral[(y1 + 1) * stride + x0] + integral[y0 * stride + x0];
                long sumSq = integralSq[(y1 + 1) * stride + (x1 + 1)] - integralSq[y0 * stride + (x1 + 1)]
                           - integralSq[(y1 + 1) * stride + x0] + integralSq[y0 * stride + x0];
                double mean = (double)sum / count;
                double variance = (double)sumSq / count - mean * mean;
                // Rounding can make the variance slightly negative; that case is treated as zero.
                double stdev = variance > 0 ? Math.Sqrt(variance) : 0;
                // Uses k = 0.15 and R = 128. In a flat area (stdev 0) the threshold is 0.85 ×
                // mean; at stdev 128 it equals the mean.
                double thr = mean * (1.0 + 0.15 * (stdev / 128.0 - 1.0));
                map[y * width + x] = gray[y * width + x] < thr;
            }
        }
        return map;
    }

    /// <summary>
    /// Valid symbol sizes (21 + 4k modules) within the range implied by the
    /// finder distance and the module estimate, smallest first.
    /// </summary>
    private static IEnumerable<int> CandidateDimensions(double distAvg, double moduleEst)
    {
        // The upper bound divides by 0.7 × moduleEst, allowing the module estimate to be up to
        // about 30% too large. Both ends get two modules of slack.
        double lo = (distAvg / moduleEst) + 7 - 2.0;
        double hi = (distAvg / (0.7 * moduleEst)) + 7 + 2.0;
        for (int dim = 21; dim <= 177; dim += 4)
        {
            if (dim >= lo && dim <= hi)
            {
                yield return dim;
            }
        }
    }

    /// <summary>
    /// Samples a dim x dim module grid between the three refined finder
    /// centers (affine through the finder centers); samples outside the
    /// image read as light.
    /// </summary>
    private static bool[,] SampleAtDimension(System.Func<int, int, bool> dark, Finder tl, Finder tr, Finder bl, int dim)
    {
        double den = dim - 7.0;
        double ux = (tr.X - tl.X) / den, uy = (tr.Y - tl.Y) / den;
        double vx = (bl.X - tl.X) / den, vy = (bl.Y - tl.Y) / den;
        var matrix = new bool[dim, dim];
        for (int row = 0; row < dim; row++)
        {
            for (int col = 0; col < dim; col++)
            {
                // Module index 3 is the TL finder center, so row dim - 4 lands on TR's center and
                // column dim - 4 on BL's.
                double du = row - 3.0, dv = col - 3.0;
                int x = (int)Math.Round(tl.X + (du * ux) + (dv * vx));
                int y = (int)Math.Round(tl.Y + (du * uy) + (dv * vy));
                matrix[row, col] = dark(x, y);
            }
        }
        return matrix;
    }

    // Yields up to eight centers of alignment-pattern clusters (at least two votes)
    // near the predicted position, nearest first.
    private static IEnumerable<(double X, double Y)> FindAlignmentClusters(System.Func<int, int, bool> dark, int width, int height, double predX, double predY, double module)
    {
        // The search box spans 14 modules on each side of the prediction, clipped to the image.
        int radius = (int)Math.Ceiling(module * 14.0);
        int left = Math.Max(0, (int)predX - radius), right = Math.Min(width - 1, (int)predX + radius);
        int top = Math.Max(0, (int)predY - radius), bottom = Math.Min(height - 1, (int)predY + radius);
        var clusters = new List<Finder>();
        for (int y = top; y <= bottom; y++)
        {
            var runs = new List<(bool Dark, int Start, int Length)>();
            bool current = dark(left, y);
            int start = left;
            // Running one step past the right edge flushes the last run.
            for (int x = left + 1; x <= right + 1; x++)
            {
                bool value = x <= right && dark(x, y);
                if (x > right || value != current)
                {
                    runs.Add((current, start, x - start));
                    current = value;
                    start = x;
                }
            }
            for (int i = 1; i + 1 < runs.Count; i++)
            {
                if (runs[i - 1].Dark || !runs[i].Dark || runs[i + 1].Dark) continue; // need white-dark-white
                int line = runs[i].Length;
                // The dark run must be within ±80% of the expected module size.
                if (line < 1 || Math.Abs(line - module) > module * 0.8) continue;
                if (runs[i - 1].Length < line * 0.4 || runs[i + 1].Length < line * 0.4) continue;
                double cx = runs[i].Start + (line / 2.0);
                // At least 20 of the 25 template modules must match.
                if (AlignmentTemplateScore(dark, cx, y, line) < 20) continue;
                AddTightCluster(clusters, cx, y, line, module * 0.7);
            }
        }
        // A cluster needs at least two scan lines to count, which filters out single-row hits.
        return clusters.Where(c => c.Votes >= 2).OrderBy(c => (c.X - predX) * (c.X - predX) + (c.Y - predY) * (c.Y - predY)).Take(8).Select(c => (c.X, c.Y));
    }

    private static void AddTightCluster(List<Finder> clusters, double x, double y, double module, double radius)
    {
        // Reject cluster merging: averaging different alignment marks creates a
        // non-existent center. Only merge if the center is very close.
        for (int i = 0; i < clusters.Count; i++)
        {
            var c = clusters[i];
            if (Math.Abs(c.X - x) <= radius && Math.Abs(c.Y - y) <= radius)
            {
                int n = c.Votes + 1;
                // Votes weight the running mean, so each scan line contributes equally.
                clusters[i] = new Finder((c.X * c.Votes + x) / n, (c.Y * c.Votes + y) / n, (c.Module * c.Votes + module) / n, n);
                return;
            }
        }
        clusters.Add(new Finder(x, y, module, 1));
    }


    // Scores 5x5 alignment template against real image. Max is 25.
    private static int AlignmentTemplateScore(Func<int, int, bool> dark, double cx, double cy, double lm)
    {
        int s = 0;
        for (int row = -2; row <= 2; row++)
            for (int col = -2; col <= 2; col++)
            {
                int x = (int)Math.Round(cx + col * lm), y = (int)Math.Round(cy + row * lm);
                bool expected = AlignmentTemplate[row + 2, col + 2] == 1;
                if (dark(x, y) == expected) s++;
            }
        return s;
    }

    /// <summary>Solves an 8x8 linear system (Gauss elimination with partial pivoting).</summary>
    private static bool SolveHomography(double[] gx, double[] gy, double[] ix, double[] iy, out double[] h)
    {
        h = new double[8];
        // This is an 8×9 augmented system. The ninth homography coefficient is fixed at 1,
        // matching the + 1 in MapPoint.
        var a = new double[8, 9];
        for (int i = 0; i < 4; i++)
        {
            double x = gx[i], y = gy[i], u = ix[i], v = iy[i];
            a[2 * i, 0] = x;
            a[2 * i, 1] = y;
            a[2 * i, 2] = 1;
            a[2 * i, 6] = -u * x;
            a[2 * i, 7] = -u * y;
            a[2 * i, 8] = u;
            a[2 * i + 1, 3] = x;
            a[2 * i + 1, 4] = y;
            a[2 * i + 1, 5] = 1;
            a[2 * i + 1, 6] = -v * x;
            a[2 * i + 1, 7] = -v * y;
            a[2 * i + 1, 8] = v;
        }

        for (int col = 0; col < 8; col++)
        {
            int pivot = col;
            for (int row = col + 1; row < 8; row++)
            {
                if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col])) pivot = row;
            }
            // A near-zero pivot means the points cannot fix a homography, for example three
            // collinear correspondences.
            if (Math.Abs(a[pivot, col]) < 1e-9) return false;
            for (int k = 0; k < 9; k++) (a[col, k], a[pivot, k]) = (a[pivot, k], a[col, k]);
            // Rows above the pivot are eliminated as well as rows below, leaving a diagonal system
            // that is read off directly after the loop.
            for (int row = 0; row < 8; row++)
            {
                if (row == col) continue;
                double f = a[row, col] / a[col, col];
                for (int k = col; k < 9; k++) a[row, k] -= f * a[col, k];
            }
        }
        for (int i = 0; i < 8; i++) h[i] = a[i, 8] / a[i, i];
        return true;
    }

    private static void MapPoint(double[] h, double x, double y, out double u, out double v)
    {
        double w = (h[6] * x) + (h[7] * y) + 1;
        u = (((h[0] * x) + (h[1] * y) + h[2]) / w);
        v = (((h[3] * x) + (h[4] * y) + h[5]) / w);
    }

    // Row-by-row run-length scan: finds horizontal 1:1:3:1:1 sequences,
    // validates each with a perpendicular (vertical) cross-check of the same
    // ratio at the candidate column, then votes by center proximity.
    private static List<Finder> FindFinders(System.Func<int, int, bool> dark, int width, int height)
    {
        var candidates = new List<Finder>();
        for (int y = 0; y < height; y++)
        {
            var runs = new List<(bool Dark, int Start, int Length)>();
            bool current = dark(0, y);
            int start = 0;
            // Running to x == width flushes the last run of the row.
            for (int x = 1; x <= width; x++)
            {
                bool value = x < width && dark(x, y);
                if (x == width || value != current)
                {
                    runs.Add((current, start, x - start));
                    current = value;
                    start = x;
                }
            }

            // Every window of five consecutive runs is tried, but only one with a
            // dark-light-dark-light-dark pattern can match.
            for (int i = 0; i + 4 < runs.Count; i++)
            {
                if (!runs[i].Dark || runs[i + 1].Dark || !runs[i + 2].Dark || runs[i + 3].Dark || !runs[i + 4].Dark)
                {
                    continue;
                }
                if (!MatchesFinderRatio(new[] { runs[i].Length, runs[i + 1].Length, runs[i + 2].Length, runs[i + 3].Length, runs[i + 4].Length }, out double module))
                {
                    continue;
                }
                double centerX = runs[i + 2].Start + (runs[i + 2].Length / 2.0);
                if (!CrossCheckVertical(dark, (int)centerX, y, module, height, out double centerY))
                {
                    continue;
                }
                AddCandidate(candidates, centerX, centerY, module);
            }
        }
        return candidates;
    }

    /// <summary>
    /// Vertical cross-check through a horizontal 1:1:3:1:1 center: walks the
    /// column from the anchor pixel, re-tests the same run-length ratio and
    /// checks the center run against the horizontal module estimate.
    /// </summary>
    private static bool CrossCheckVertical(System.Func<int, int, bool> dark, int centerX, int startY, double module, int height, out double centerY)
    {
        centerY = startY;
        // The vertical walk has to start inside the dark core.
        if (!dark(centerX, startY))
        {
            return false;
        }
        int up = startY;
        while (up > 0 && dark(centerX, up - 1))
        {
            up--;
        }
        int down = startY;
        while (down < height - 1 && dark(centerX, down + 1))
        {
            down++;
        }

        int centerLength = down - up + 1;
        int topDarkLength = 0, topLightLength = 0, bottomLightLength = 0, bottomDarkLength = 0;
        int y = up - 1;
        while (y >= 0 && !dark(centerX, y)) { bottomLightLength++; y--; }
        while (y >= 0 && dark(centerX, y)) { bottomDarkLength++; y--; }
        y = down + 1;
        while (y < height && !dark(centerX, y)) { topLightLength++; y++; }
        while (y < height && dark(centerX, y)) { topDarkLength++; y++; }

        if (topDarkLength == 0 || bottomDarkLength == 0 || topLightLength == 0 || bottomLightLength == 0)
        {
            return false;
        }
        if (!MatchesFinderRatio(new[] { bottomDarkLength, bottomLightLength, centerLength, topLightLength, topDarkLength }, out _))
        {
            return false;
        }

        centerY = (up + down) / 2.0;
        double expected = module * 2;
        return Math.Abs(centerLength - (3 * module)) < 3 * expected;
    }

    private static bool MatchesFinderRatio(int[] runs, out double module)
    {
        module = 0;
        int total = runs[0] + runs[1] + runs[2] + runs[3] + runs[4];
        // Fewer than 7 pixels cannot hold 7 modules of at least one pixel each.
        if (total < 7)
        {
            return false;
        }
        double estimate = total / 7.0;
        // The outer runs may differ from one module by less than half a module, and the center run
        // by less than 1.5. With a total of 14 (module 2), outer runs must be exactly 2 and the
        // center run 4..8.
        double tolerance = estimate / 2.0;
        module = estimate;
        return Math.Abs(estimate - runs[0]) < tolerance
            && Math.Abs(estimate - runs[1]) < tolerance
            && Math.Abs((3 * estimate) - runs[2]) < 3 * tolerance
            && Math.Abs(estimate - runs[3]) < tolerance
            && Math.Abs(estimate - runs[4]) < tolerance;
    }

    private static void AddCandidate(List<Finder> candidates, double x, double y, double module)
    {
        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            // Hits within two modules on each axis merge into one candidate as a vote-weighted
            // mean.
            if (Math.Abs(candidate.X - x) <= module * 2 && Math.Abs(candidate.Y - y) <= module * 2)
            {
                int votes = candidate.Votes + 1;
                candidates[i] = new Finder(
                    ((candidate.X * candidate.Votes) + x) / votes,
                    ((candidate.Y * candidate.Votes) + y) / votes,
                    ((candidate.Module * candidate.Votes) + module) / votes,
                    votes);
                return;
            }
        }
        candidates.Add(new Finder(x, y, module, 1));
    }

    /// <summary>
    /// Picks TL as the finder opposite the longest triangle side and assigns
    /// TR/BL by the sign of the cross product.
    /// </summary>
    private static bool OrientFinders(List<Finder> f, out Finder tl, out Finder tr, out Finder bl)
    {
        tl = default;
        tr = default;
        bl = default;
        if (f.Count < 3)
        {
            return false;
        }

        double a = Distance(f[0], f[1]);
        double b = Distance(f[0], f[2]);
        double c = Distance(f[1], f[2]);

        int top, first, second;
        // The longest side joins TR and BL, so TL is the point opposite it. Ties fall to the
        // earlier branch.
        if (c >= a && c >= b)
        {
            top = 0;
            first = 1;
            second = 2;
        }
        else if (b >= a && b >= c)
        {
            top = 1;
            first = 0;
            second = 2;
        }
        else
        {
            top = 2;
            first = 0;
            second = 1;
        }

        tl = f[top];
        double cross = ((f[first].X - tl.X) * (f[second].Y - tl.Y)) - ((f[first].Y - tl.Y) * (f[second].X - tl.X));
        // With y growing downward, a positive cross product means first lies clockwise from second
        // around TL, which makes it TR.
        if (cross > 0)
        {
            tr = f[first];
            bl = f[second];
        }
        else
        {
            tr = f[second];
            bl = f[first];
        }
        return true;
    }

    /// <summary>
    /// Snaps a finder center to the middle of its own 7x7 pattern by
    /// computing the outer extent (dark core, light ring, dark ring) along
    /// each axis, repeated four times.
    /// </summary>
    private static Finder RefineCenter(System.Func<int, int, bool> dark, int width, int height, Finder f)
    {
        double cx = f.X;
        double cy = f.Y;
        // The axes alternate because each extent is measured along a line through the other
        // coordinate; four rounds let both settle.
        for (int k = 0; k < 4; k++)
        {
            // If an extent cannot be found, that coordinate is left unchanged.
            if (FinderExtent(dark, (int)Math.Round(cx), (int)Math.Round(cy), width, height, horizontal: true, out double lo, out double hi))
            {
                cx = (lo + hi) / 2.0;
            }
            if (FinderExtent(dark, (int)Math.Round(cx), (int)Math.Round(cy), width, height, horizontal: false, out lo, out hi))
            {
                cy = (lo + hi) / 2.0;
            }
        }
        return new Finder(cx, cy, f.Module, f.Votes);
    }

    private static bool FinderExtent(System.Func<int, int, bool> dark, int cx, int cy, int width, int height, bool horizontal, out double lo, out double hi)
    {
        lo = 0;
        hi = 0;
        if ((uint)cx >= (uint)width || (uint)cy >= (uint)height || !dark(cx, cy))
        {
            return false;
        }
        int limit = horizontal ? width : height;
        int start = horizontal ? cx : cy;
        bool D(int t) => horizontal ? dark(t, cy) : dark(cx, t);

        // Walks through the dark core, the light ring and the outer dark ring, returning the last
        // pixel of that ring or the image edge. The midpoint of lo and hi is the pattern center.
        int Edge(int dir)
        {
            int p = start;
            while (p + dir >= 0 && p + dir < limit && D(p + dir))
            {
                p += dir;
            }
            while (p + dir >= 0 && p + dir < limit && !D(p + dir))
            {
                p += dir;
            }
            while (p + dir >= 0 && p + dir < limit && D(p + dir))
            {
                p += dir;
            }
            return p;
        }

        lo = Edge(-1);
        hi = Edge(1);
        return hi > lo;
    }

    private static double Distance(Finder a, Finder b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    // A finder (or alignment) pattern candidate: center, estimated module size
    // and the number of scan lines that voted for it.
    private readonly record struct Finder(double X, double Y, double Module, int Votes);
}
