namespace AlnoTo.Imaging;

/// <summary>
/// A point on a code-block's rate-distortion curve: how many coding passes have been
/// selected, the number of bytes that choice costs, and the distortion still remaining.
/// </summary>
public readonly record struct Jpeg2000TruncationPoint(int Passes, int Length, double Distortion);

/// <summary>
/// Rate-distortion optimisation over code-block truncation points: keeps only the points
/// worth consulting (the convex hull of each block's lengths/distortions curve) and selects
/// pass counts under a byte budget.
/// </summary>
public static class Jpeg2000RateControl {
    /// <summary>
    /// The points worth consulting: starting from the first point, repeatedly the later point
    /// with the steepest distortion drop per added byte. Points that add no bytes or remove no
    /// distortion are never chosen.
    /// </summary>
    public static IReadOnlyList<Jpeg2000TruncationPoint> ConvexHull(IReadOnlyList<Jpeg2000TruncationPoint> points) {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0) {
            return [];
        }

        // The first point always starts the hull, whatever its length or distortion; later points
        // enter only as the steepest step from the last point taken.
        List<Jpeg2000TruncationPoint> hull = [points[0]];
        int current = 0;
        while (true) {
            int best = -1;
            double bestSlope = 0.0;
            for (int i = current + 1; i < points.Count; i++) {
                int dLength = points[i].Length - points[current].Length;
                // Only points that are strictly longer and strictly less distorted than the
                // current one count. So every hull step has a positive length and a positive
                // distortion drop, and SelectPasses relies on that when it divides by the length
                // step.
                if (dLength <= 0) {
                    continue;
                }

                double dDistortion = points[current].Distortion - points[i].Distortion;
                if (dDistortion <= 0) {
                    continue;
                }

                double slope = dDistortion / dLength;
                // The strict comparison keeps the earliest of equally steep points. Example: from
                // (length 0, distortion 100), the points (10, 60), (20, 50) and (25, 20) give
                // slopes 4, 2.5 and 3.2, so (10, 60) is next. From there the slopes are 1 and
                // 2.67, so the hull is (0, 100), (10, 60), (25, 20).
                if (slope > bestSlope) {
                    bestSlope = slope;
                    best = i;
                }
            }

            // current only moves forward, so the loop ends after at most Count rounds.
            if (best < 0) {
                return hull;
            }

            hull.Add(points[best]);
            current = best;
        }
    }

    /// <summary>
    /// Chooses how many coding passes to keep in each block so the total fits in
    /// <paramref name="budget"/> bytes, by a bisection over the slope threshold: each block's
    /// truncation point is where its hull's incremental slope first falls below the threshold,
    /// and the <i>smallest</i> threshold whose selection still fits is the answer. A count of 0
    /// means the block contributes nothing.
    /// </summary>
    /// <param name="blocks">One rate-distortion curve per code-block.</param>
    /// <param name="budget">The byte limit for the selection's total length.</param>
    /// <returns>The selected pass count per block, in the same order as <paramref name="blocks"/>.</returns>
    public static int[] SelectPasses(IReadOnlyList<IReadOnlyList<Jpeg2000TruncationPoint>> blocks, int budget) {
        ArgumentNullException.ThrowIfNull(blocks);
        IReadOnlyList<Jpeg2000TruncationPoint>[] hulls = new IReadOnlyList<Jpeg2000TruncationPoint>[blocks.Count];
        double maxSlope = 0.0;
        for (int i = 0; i < blocks.Count; i++) {
            // A null curve is treated as empty and yields an empty hull, so that block gets 0
            // passes.
            hulls[i] = ConvexHull(blocks[i] ?? []);
            for (int j = 1; j < hulls[i].Count; j++) {
                int dLength = hulls[i][j].Length - hulls[i][j - 1].Length;
                double dDistortion = hulls[i][j - 1].Distortion - hulls[i][j].Distortion;
                maxSlope = Math.Max(maxSlope, dDistortion / dLength);
            }
        }

        // With no positive budget or no hull step, every slope is below double.MaxValue, so every
        // block gets 0 passes.
        if (budget <= 0 || maxSlope <= 0.0) {
            return SelectAtThreshold(hulls, double.MaxValue, out _);
        }

        double low = 0.0;
        // Twice the steepest slope is above every step, so this starting selection takes nothing
        // and costs 0 bytes. best therefore starts as a selection that fits.
        double high = maxSlope * 2.0;
        int[] best = SelectAtThreshold(hulls, high, out long bestLength);
        if (bestLength > budget) {
            return best;
        }

        // A lower threshold accepts a longer prefix of each hull and so never costs fewer bytes.
        // Sixty halvings shrink the interval by 2^60, beyond a double's precision relative to
        // maxSlope, so a fixed count stands in for a tolerance.
        for (int i = 0; i < 60; i++) {
            double mid = (low + high) / 2.0;
            int[] candidate = SelectAtThreshold(hulls, mid, out long length);
            // Example: with the hull above (step slopes 4 and 2.67) and a budget of 20, a
            // threshold between 2.67 and 4 takes one step (10 bytes) and one at or below 2.67
            // takes both (25 bytes). The search settles just above 2.67 and keeps the passes of
            // (10, 60).
            if (length <= budget) {
                best = candidate;
                high = mid;
            }
            else {
                low = mid;
            }
        }

        return best;
    }

    private static int[] SelectAtThreshold(IReadOnlyList<Jpeg2000TruncationPoint>[] hulls, double threshold, out long totalLength) {
        int[] counts = new int[hulls.Length];
        totalLength = 0L;
        for (int i = 0; i < hulls.Length; i++) {
            IReadOnlyList<Jpeg2000TruncationPoint> hull = hulls[i];
            int count = 0;
            int length = 0;
            // No hull step is steeper than the one before it, because a steeper later step would
            // have made its end point the steeper choice earlier. Stopping at the first step below
            // the threshold therefore keeps exactly the steps at or above it.
            for (int j = 1; j < hull.Count; j++) {
                int dLength = hull[j].Length - hull[j - 1].Length;
                double slope = (hull[j - 1].Distortion - hull[j].Distortion) / dLength;
                if (slope < threshold) {
                    break;
                }

                // Passes and Length are the point's cumulative totals, not increments. A block
                // with no accepted step costs 0 even if its first point has a non-zero length.
                count = hull[j].Passes;
                length = hull[j].Length;
            }

            counts[i] = count;
            // The total is summed in a long so that many large blocks cannot overflow it.
            totalLength += length;
        }

        return counts;
    }
}

/// <summary>
/// The packet-header tag tree. Two trees describe a sub-band's packet: one for code-block
/// <b>inclusion</b> (the layer at which a block's data first appears) and one for the number of
/// missing most-significant bit-planes. Each node stores the minimum of its four children, and
/// the coding state of every node is kept across calls.
/// </summary>
public sealed class Jpeg2000TagTree {
    private readonly int _width;
    private readonly int _height;

    /// <summary>values[level] is the row-major array for that level; level 0 is the leaves.</summary>
    private readonly int[][] _values;

    /// <summary>
    /// _low holds each node's coded lower bound, and _known marks nodes whose exact value has been
    /// coded. Both persist across calls, so the other side must repeat the same calls and
    /// thresholds in the same order.
    /// </summary>
    private readonly int[][] _low;
    private readonly bool[][] _known;
    private readonly int[] _widths;

    private Jpeg2000TagTree(int width, int height, int[][] values, int[][] low, bool[][] known, int[] widths) {
        _width = width;
        _height = height;
        _values = values;
        _low = low;
        _known = known;
        _widths = widths;
    }

    /// <summary>
    /// Builds the tree over <paramref name="width"/>×<paramref name="height"/> leaves whose
    /// values are given in row-major order. Each parent is the minimum of its children, the
    /// single root being the minimum over the whole sub-band.
    /// </summary>
    public static Jpeg2000TagTree Build(int[] leafValues, int width, int height) {
        ArgumentNullException.ThrowIfNull(leafValues);
        if (width <= 0 || height <= 0) {
            throw new ArgumentOutOfRangeException(Resources.Messages.BD());
        }

        if (leafValues.Length != width * height) {
            throw new ArgumentException(Resources.Messages.LF(), nameof(leafValues));
        }

        List<int> widths = [];
        List<int> heights = [];
        int w = width;
        int h = height;
        while (true) {
            widths.Add(w);
            heights.Add(h);
            if (w == 1 && h == 1) {
                break;
            }

            // Ceiling halving keeps an odd edge covered: 5×3 leaves give 3×2, then 2×1, then the
            // 1×1 root, four levels in all. A 1×1 input has a single level.
            w = (w + 1) / 2;
            h = (h + 1) / 2;
        }

        int levelCount = widths.Count;
        int[][] values = new int[levelCount][];
        int[][] low = new int[levelCount][];
        bool[][] known = new bool[levelCount][];
        for (int level = 0; level < levelCount; level++) {
            int count = widths[level] * heights[level];
            values[level] = new int[count];
            low[level] = new int[count];
            known[level] = new bool[count];
        }

        // The leaves are copied; the caller's array is not kept.
        System.Array.Copy(leafValues, values[0], leafValues.Length);
        for (int level = 1; level < levelCount; level++) {
            int levelWidth = widths[level];
            int levelHeight = heights[level];
            int childWidth = widths[level - 1];
            int childHeight = heights[level - 1];
            for (int y = 0; y < levelHeight; y++) {
                for (int x = 0; x < levelWidth; x++) {
                    // Child (2x, 2y) always exists because x < ceil(childWidth / 2), so
                    // int.MaxValue is never stored. Edge parents simply have fewer than four
                    // children.
                    int minimum = int.MaxValue;
                    for (int dy = 0; dy < 2; dy++) {
                        for (int dx = 0; dx < 2; dx++) {
                            int childX = x * 2 + dx;
                            int childY = y * 2 + dy;
                            if (childX < childWidth && childY < childHeight) {
                                minimum = Math.Min(minimum, values[level - 1][(childY * childWidth) + childX]);
                            }
                        }
                    }

                    values[level][(y * levelWidth) + x] = minimum;
                }
            }
        }

        return new Jpeg2000TagTree(width, height, values, low, known, [.. widths]);
    }

    /// <summary>
    /// Encodes leaf (<paramref name="x"/>, <paramref name="y"/>) up to the threshold
    /// <paramref name="threshold"/>, descending from the root so each node's knowledge is
    /// refined before its children. Bits are handed to <paramref name="writeBit"/>.
    /// </summary>
    public void EncodeValue(int x, int y, int threshold, Action<int> writeBit) {
        ArgumentNullException.ThrowIfNull(writeBit);
        int levels = _widths.Length;
        int low = 0;
        for (int level = levels - 1; level >= 0; level--) {
            int levelWidth = _widths[level];
            // With ceiling halving, the ancestor of leaf x on any level is x >> level, so one
            // formula finds the node on every level.
            int index = ((y >> level) * levelWidth) + (x >> level);
            // A parent is the minimum of its children, so its coded bound also holds for this
            // child. Raising the child's bound here avoids sending those bits again.
            if (_low[level][index] < low) {
                _low[level][index] = low;
            }

            if (!_known[level][index]) {
                // Each 0 says the value exceeds the current bound. The loop stops at the value,
                // followed by a 1 when the value is below the threshold, or at the threshold with
                // nothing more, which leaves the node open for a later, higher threshold. Example:
                // a single leaf of value 2 sends 0 at threshold 1, then 0, 1 at threshold 3, the
                // same bits as 0, 0, 1 in one call.
                while (_low[level][index] < threshold && _low[level][index] < _values[level][index]) {
                    writeBit(0);
                    _low[level][index]++;
                }

                if (_low[level][index] < threshold) {
                    writeBit(1);
                    _known[level][index] = true;
                }
            }

            low = _low[level][index];
        }
    }

    /// <summary>
    /// Decodes leaf (<paramref name="x"/>, <paramref name="y"/>) up to the threshold
    /// <paramref name="threshold"/>, descending from the root, and returns the value when it is
    /// known (below the threshold). Bits come from <paramref name="readBit"/>.
    /// </summary>
    public int DecodeValue(int x, int y, int threshold, Func<int> readBit) {
        ArgumentNullException.ThrowIfNull(readBit);
        int levels = _widths.Length;
        int low = 0;
        for (int level = levels - 1; level >= 0; level--) {
            int levelWidth = _widths[level];
            int index = ((y >> level) * levelWidth) + (x >> level);
            if (_low[level][index] < low) {
                _low[level][index] = low;
            }

            if (!_known[level][index]) {
                // This mirrors EncodeValue: each 0 raises the bound, a 1 fixes the value at the
                // bound, and reaching the threshold leaves the node open.
                while (_low[level][index] < threshold) {
                    if (readBit() != 0) {
                        _known[level][index] = true;
                        break;
                    }

                    _low[level][index]++;
                }
            }

            low = _low[level][index];
        }

        // For a known leaf this is its value. Otherwise the loop stopped at the threshold, so the
        // result is only a bound of at least threshold.
        return low;
    }
}

/// <summary>
/// The reversible integer 5/3 lifting wavelet with symmetric boundary extension, applied to
/// one line or a whole image: forward analysis, then inverse synthesis, exact on integers.
/// <c>n</c> is the line length.
/// </summary>
public static class Jpeg2000Wavelet {
    /// <summary>
    /// Whole-sample symmetric extension for a line of length <paramref name="length"/>,
    /// folding any out-of-range index back into <c>[0, length)</c>.
    /// </summary>
    private static int Reflect(int index, int length) {
        // A one-sample line has a period of 0, and the modulo below would throw.
        if (length == 1) {
            return 0;
        }

        // The mirror repeats every 2(length − 1) samples without repeating the edge samples.
        // Example: length 4 gives period 6, so −1 maps to 1 and 4 maps to 2. Because the period is
        // even, the folded index keeps its parity.
        int period = 2 * (length - 1);
        index %= period;
        if (index < 0) {
            index += period;
        }

        return index >= length ? period - index : index;
    }

    /// <summary>Forward 5/3 lifting analysis of the line <paramref name="a"/>, in place.</summary>
    public static void Forward1D(int[] a, int n) {
        if (n <= 1) {
            return;
        }

        // Reflection keeps parity, so predicting odd samples reads only even ones and updating
        // even samples reads only odd ones. That is what lets each step be undone in place. The
        // predict step must run first because the update reads the new odd values.
        for (int i = 1; i < n; i += 2) {
            // >> is an arithmetic shift that floors negative sums. The inverse subtracts the same
            // floored amount, so the rounding cancels exactly.
            a[i] -= (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)]) >> 1;
        }

        for (int i = 0; i < n; i += 2) {
            // Adding 2 before >> 2 rounds the quarter to the nearest integer.
            a[i] += (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)] + 2) >> 2;
        }
    }

    /// <summary>Inverse lifting synthesis of the line <paramref name="a"/>, in place — the exact reverse of <see cref="Forward1D"/>.</summary>
    public static void Inverse1D(int[] a, int n) {
        if (n <= 1) {
            return;
        }

        // The update is undone first; it was computed from the odd samples, which are still
        // exactly as Forward1D left them.
        for (int i = 0; i < n; i += 2) {
            a[i] -= (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)] + 2) >> 2;
        }

        for (int i = 1; i < n; i += 2) {
            a[i] += (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)]) >> 1;
        }
    }

    /// <summary>Forward 2-D analysis of a <paramref name="width"/>×<paramref name="height"/> image, in place: columns then rows.</summary>
    public static void Forward2D(int[] pixels, int width, int height) {
        ArgumentNullException.ThrowIfNull(pixels);
        int[] column = new int[height];
        // Coefficients stay interleaved in place, with the low band at even-even positions, and
        // one call applies one decomposition level.
        for (int x = 0; x < width; x++) {
            for (int y = 0; y < height; y++) {
                column[y] = pixels[(y * width) + x];
            }

            Forward1D(column, height);
            for (int y = 0; y < height; y++) {
                pixels[(y * width) + x] = column[y];
            }
        }

        int[] row = new int[width];
        for (int y = 0; y < height; y++) {
            for (int x = 0; x < width; x++) {
                row[x] = pixels[(y * width) + x];
            }

            Forward1D(row, width);
            for (int x = 0; x < width; x++) {
                pixels[(y * width) + x] = row[x];
            }
        }
    }

    /// <summary>Inverse 2-D synthesis of a <paramref name="width"/>×<paramref name="height"/> image, in place: rows then columns — the exact reverse of <see cref="Forward2D"/>.</summary>
    public static void Inverse2D(int[] pixels, int width, int height) {
        ArgumentNullException.ThrowIfNull(pixels);
        int[] row = new int[width];
        // Rows go first because Forward2D did columns first; keeping the order reversed is what
        // makes the integer round trip exact.
        for (int y = 0; y < height; y++) {
            for (int x = 0; x < width; x++) {
                row[x] = pixels[(y * width) + x];
            }

            Inverse1D(row, width);
            for (int x = 0; x < width; x++) {
                pixels[(y * width) + x] = row[x];
            }
        }

        int[] column = new int[height];
        for (int x = 0; x < width; x++) {
            for (int y = 0; y < height; y++) {
                column[y] = pixels[(y * width) + x];
            }

            Inverse1D(column, height);
            for (int y = 0; y < height; y++) {
                pixels[(y * width) + x] = column[y];
            }
        }
    }
}

/// <summary>
/// The irreversible CDF 9/7 lifting wavelet, applied to one line or a whole image per call,
/// with whole-sample symmetric extension at both ends. Unlike <see cref="Jpeg2000Wavelet"/>
/// this is only approximately, not exactly, reversible in floating point.
/// </summary>
public static class Jpeg2000Wavelet97 {
    private const double Alpha = -1.586134342059924;
    private const double Beta = -0.052980118572961;
    private const double Gamma = 0.882911075530934;
    private const double Delta = 0.443506852043971;
    private const double K = 1.230174104914001;

    /// <summary>
    /// Whole-sample symmetric extension for a line of length <paramref name="length"/>,
    /// folding any out-of-range index back into <c>[0, length)</c>.
    /// </summary>
    private static int Reflect(int index, int length) {
        if (length == 1) {
            return 0;
        }

        int period = 2 * (length - 1);
        index %= period;
        if (index < 0) {
            index += period;
        }

        return index >= length ? period - index : index;
    }

    /// <summary>Forward 4-step (predict α, update β, predict γ, update δ) lifting analysis of the line <paramref name="a"/>, in place, followed by the K-normalisation (odd samples ×K, even samples ÷K, K = 1.230174104914001).</summary>
    public static void Forward1D(double[] a, int n) {
        if (n <= 1) {
            return;
        }

        // The four lifting steps alternate odd and even samples, each reading only the other
        // parity. Each step can therefore be undone in place by subtracting the same term.
        for (int i = 1; i < n; i += 2) {
            a[i] += Alpha * (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)]);
        }

        for (int i = 0; i < n; i += 2) {
            a[i] += Beta * (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)]);
        }

        for (int i = 1; i < n; i += 2) {
            a[i] += Gamma * (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)]);
        }

        for (int i = 0; i < n; i += 2) {
            a[i] += Delta * (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)]);
        }

        for (int i = 1; i < n; i += 2) {
            a[i] *= K;
        }

        for (int i = 0; i < n; i += 2) {
            a[i] /= K;
        }
    }

    /// <summary>Inverse lifting synthesis of the line <paramref name="a"/>, in place — the reverse of <see cref="Forward1D"/>, undoing the K-normalisation first.</summary>
    public static void Inverse1D(double[] a, int n) {
        if (n <= 1) {
            return;
        }

        // The scaling is undone first, then the steps from δ back to α. Each step reads neighbours
        // already restored to the state they had when it ran forward.
        for (int i = 0; i < n; i += 2) {
            a[i] *= K;
        }

        for (int i = 1; i < n; i += 2) {
            a[i] /= K;
        }

        for (int i = 0; i < n; i += 2) {
            a[i] -= Delta * (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)]);
        }

        for (int i = 1; i < n; i += 2) {
            a[i] -= Gamma * (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)]);
        }

        for (int i = 0; i < n; i += 2) {
            a[i] -= Beta * (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)]);
        }

        for (int i = 1; i < n; i += 2) {
            a[i] -= Alpha * (a[Reflect(i - 1, n)] + a[Reflect(i + 1, n)]);
        }
    }

    /// <summary>Forward 2-D analysis of a <paramref name="width"/>×<paramref name="height"/> image, in place: transforms each column, then each row.</summary>
    public static void Forward2D(double[] pixels, int width, int height) {
        ArgumentNullException.ThrowIfNull(pixels);
        double[] column = new double[height];
        for (int x = 0; x < width; x++) {
            for (int y = 0; y < height; y++) {
                column[y] = pixels[(y * width) + x];
            }

            Forward1D(column, height);
            for (int y = 0; y < height; y++) {
                pixels[(y * width) + x] = column[y];
            }
        }

        double[] row = new double[width];
        for (int y = 0; y < height; y++) {
            for (int x = 0; x < width; x++) {
                row[x] = pixels[(y * width) + x];
            }

            Forward1D(row, width);
            for (int x = 0; x < width; x++) {
                pixels[(y * width) + x] = row[x];
            }
        }
    }

    /// <summary>Inverse 2-D synthesis of a <paramref name="width"/>×<paramref name="height"/> image, in place: transforms each row, then each column — the reverse of <see cref="Forward2D"/>.</summary>
    public static void Inverse2D(double[] pixels, int width, int height) {
        ArgumentNullException.ThrowIfNull(pixels);
        double[] row = new double[width];
        for (int y = 0; y < height; y++) {
            for (int x = 0; x < width; x++) {
                row[x] = pixels[(y * width) + x];
            }

            Inverse1D(row, width);
            for (int x = 0; x < width; x++) {
                pixels[(y * width) + x] = row[x];
            }
        }

        double[] column = new double[height];
        for (int x = 0; x < width; x++) {
            for (int y = 0; y < height; y++) {
                column[y] = pixels[(y * width) + x];
            }

            Inverse1D(column, height);
            for (int y = 0; y < height; y++) {
                pixels[(y * width) + x] = column[y];
            }
        }
    }
}
