/*
 * Performs the AV1 inverse transforms that turn dequantized coefficients into residuals. Inverse2D
 * looks up the block size and transform type. It runs a one-dimensional kernel over each row into
 * an intermediate buffer, rounds and clamps that buffer, then runs a kernel down each column and
 * rounds again. The DCT and ADST kernels work in place on a long array and are built from
 * Butterfly rotations and clamping Hadamard steps, using factors scaled by 4096 that Round2 scales
 * back. The kernels share only read-only tables, so calls carry no state from one to the next.
 */
using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Inverse-Transformationen fuer AV1 (Kapitel 7.7). Die trigonometrischen Faktoren
/// sind ganzzahlige, mit 2^12 skalierte Konstanten. Die Kosinustabelle deckt eine
/// Viertelwelle ab und wird fuer die uebrigen Winkel gespiegelt.
/// </summary>
internal static class Av1InverseTransform
{
    /// <summary>
    /// Holds 65 entries, indices 0 through 64 for one quarter wave. Cos128 folds every other angle
    /// onto this range.
    /// </summary>
    private static readonly int[] Cos128Lookup =
    [
        4096, 4095, 4091, 4085, 4076, 4065, 4052, 4036, 4017, 3996, 3973, 3948, 3920, 3889,
        3857, 3822, 3784, 3745, 3703, 3659, 3612, 3564, 3513, 3461, 3406, 3349, 3290, 3229,
        3166, 3102, 3035, 2967, 2896, 2824, 2751, 2675, 2598, 2520, 2440, 2359, 2276, 2191,
        2106, 2019, 1931, 1842, 1751, 1660, 1567, 1474, 1380, 1285, 1189, 1092, 995, 897,
        799, 700, 601, 501, 401, 301, 201, 101, 0,
    ];

    /// <summary>Sinuskonstanten der 4-Punkt-ADST.</summary>
    private const long Sinpi1 = 1321;

    private const long Sinpi2 = 2482;
    private const long Sinpi3 = 3344;
    private const long Sinpi4 = 3803;

    /// <summary>
    /// Both tables are indexed by the numeric value of Av1TransformSize and hold base-2 logarithms.
    /// For example, index 5 gives width 1 &lt;&lt; 2 = 4 and height 1 &lt;&lt; 3 = 8.
    /// </summary>
    private static readonly int[] WidthLog2 = [2, 3, 4, 5, 6, 2, 3, 3, 4, 4, 5, 5, 6, 2, 4, 3, 5, 4, 6];
    private static readonly int[] HeightLog2 = [2, 3, 4, 5, 6, 3, 2, 4, 3, 5, 4, 6, 5, 4, 2, 5, 3, 6, 4];

    /// <summary>Verschiebung nach der Zeilentransformation je Transformationsgroesse.</summary>
    private static readonly int[] RowShift =
        [0, 1, 2, 2, 2, 0, 0, 1, 1, 1, 1, 1, 1, 1, 1, 2, 2, 2, 2];

    /// <summary>
    /// Turns the logarithm tables into sample counts; any size outside the 19 table entries throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal static int Width(Av1TransformSize size) => 1 << WidthLog2[(int)size];
    internal static int Height(Av1TransformSize size) => 1 << HeightLog2[(int)size];
    internal static int RowShiftOf(Av1TransformSize size) => RowShift[(int)size];

    /// <summary>
    /// Divides by 2^n and rounds half upward, because the arithmetic shift floors. For example,
    /// Round2(5, 1) = (5 + 1) &gt;&gt; 1 = 3 and Round2(-5, 1) = -4 &gt;&gt; 1 = -2. When n is 0
    /// the value is returned unchanged, which avoids shifting by -1.
    /// </summary>
    internal static long Round2(long x, int n) => n == 0 ? x : (x + (1L << (n - 1))) >> n;

    /// <summary>Bitumkehrung in <paramref name="numBits"/> Bits.</summary>
    private static int Brev(int numBits, int x)
    {
        // Bit i of x is moved to bit numBits-1-i, and bits of x above numBits are ignored. For
        // example, Brev(3, 1) = 4 and Brev(3, 6) = 3.
        var t = 0;
        for (var i = 0; i < numBits; i++)
            t += ((x >> i) & 1) << (numBits - 1 - i);
        return t;
    }

    private static long Cos128(int angle)
    {
        // Masking with 255 wraps any angle, including negative ones, into one turn of 256 steps.
        // The quarter-wave table is then mirrored: for example, angle 96 gives -Cos128Lookup[32],
        // and angle 200 gives Cos128Lookup[56].
        var a = angle & 255;
        if (a <= 64) return Cos128Lookup[a];
        if (a <= 128) return -Cos128Lookup[128 - a];
        if (a <= 192) return -Cos128Lookup[a - 128];
        return Cos128Lookup[256 - a];
    }

    /// <summary>
    /// Shifts the angle back by a quarter turn of 64 steps. So Sin128(64) = Cos128(0) = 4096, and
    /// Sin128(0) = Cos128(-64) = Cos128(192) = 0.
    /// </summary>
    private static long Sin128(int angle) => Cos128(angle - 64);

    /// <summary>
    /// Rotates the pair t[a], t[b] by the angle. Both products carry the 2^12 table scale, so
    /// Round2 by 12 brings the results back to the input scale. When flip is set, t[a] receives the
    /// second rotated value and t[b] the first.
    /// </summary>
    private static void Butterfly(long[] t, int a, int b, int angle, bool flip)
    {
        // Both new values are computed from the old t[a] and t[b] before either element is
        // overwritten.
        var x = (t[a] * Cos128(angle)) - (t[b] * Sin128(angle));
        var y = (t[a] * Sin128(angle)) + (t[b] * Cos128(angle));
        t[a] = Round2(x, 12);
        t[b] = Round2(y, 12);
        if (flip)
        {
            // Ergebnisse vertauschen.
            (t[a], t[b]) = (t[b], t[a]);
        }
    }

    private static void Hadamard(long[] t, int a, int b, bool flip, int r)
    {
        // Swapping the indices decides which element receives the sum and which receives the
        // difference. With flip set, t[b] gets t[b] + t[a] and t[a] gets t[b] - t[a].
        if (flip)
            (a, b) = (b, a);
        var x = t[a];
        var y = t[b];
        // Clamps both outputs to the signed r-bit range. For example, r = 16 bounds them to -32768
        // through 32767.
        var lo = -(1L << (r - 1));
        var hi = (1L << (r - 1)) - 1;
        t[a] = Math.Clamp(x + y, lo, hi);
        t[b] = Math.Clamp(x - y, lo, hi);
    }

    /// <summary>Kapitel 7.7.2.3, BitReversalPermutation (vor der DCT-Rotation).</summary>
    private static void DctPermutation(long[] t, int n)
    {
        // Copies only the first 2^n entries, so t must hold at least that many values. Anything
        // beyond them is left as it was. For n = 2 the new order is 0, 2, 1, 3.
        var len = 1 << n;
        var temp = new long[len];
        Array.Copy(t, temp, len);
        for (var i = 0; i < len; i++)
            t[i] = temp[Brev(n, i)];
    }

    /// <summary>Kapitel 7.7.2, eindimensionale inverse DCT der Laenge 2^n.</summary>
    internal static void InverseDct(long[] t, int n, int r)
    {
        // Lengths 4 to 64 correspond to n = 2 to 6. Each stage is guarded by n, so shorter
        // transforms skip the stages that touch higher indices. The stages must run in this order
        // because each one reads what earlier stages wrote into t.
        DctPermutation(t, n);
        if (n == 6)
            for (var i = 0; i < 16; i++)
                Butterfly(t, 32 + i, 63 - i, 63 - (4 * Brev(4, i)), false);
        if (n >= 5)
            for (var i = 0; i < 8; i++)
                Butterfly(t, 16 + i, 31 - i, 6 + (Brev(3, 7 - i) << 3), false);
        if (n == 6)
            for (var i = 0; i < 16; i++)
                Hadamard(t, 32 + (i * 2), 33 + (i * 2), (i & 1) != 0, r);
        if (n >= 4)
            for (var i = 0; i < 4; i++)
                Butterfly(t, 8 + i, 15 - i, 12 + (Brev(2, 3 - i) << 4), false);
        if (n >= 5)
            for (var i = 0; i < 8; i++)
                Hadamard(t, 16 + (2 * i), 17 + (2 * i), (i & 1) != 0, r);
        if (n == 6)
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 2; j++)
                    Butterfly(t, 62 - (4 * i) - j, 33 + (4 * i) + j,
                        60 - (16 * Brev(2, i)) + (64 * j), true);
        if (n >= 3)
            for (var i = 0; i < 2; i++)
                Butterfly(t, 4 + i, 7 - i, 56 - (32 * i), false);
        if (n >= 4)
            for (var i = 0; i < 4; i++)
                Hadamard(t, 8 + (2 * i), 9 + (2 * i), (i & 1) != 0, r);
        if (n >= 5)
            for (var i = 0; i < 2; i++)
                for (var j = 0; j < 2; j++)
                    Butterfly(t, 30 - (4 * i) - j, 17 + (4 * i) + j,
                        24 + (j << 6) + ((1 - i) << 5), true);
        if (n == 6)
            for (var i = 0; i < 8; i++)
                for (var j = 0; j < 2; j++)
                    Hadamard(t, 32 + (4 * i) + j, 35 + (4 * i) - j, (i & 1) != 0, r);
        // Runs for every length. The first pair, t[0] and t[1], is flipped; the second pair, t[2]
        // and t[3], is not.
        for (var i = 0; i < 2; i++)
            Butterfly(t, 2 * i, (2 * i) + 1, 32 + (16 * i), 1 - i == 1);
        if (n >= 3)
            for (var i = 0; i < 2; i++)
                Hadamard(t, 4 + (2 * i), 5 + (2 * i), i == 1, r);
        if (n >= 4)
            for (var i = 0; i < 2; i++)
                Butterfly(t, 14 - i, 9 + i, 48 + (64 * i), true);
        if (n >= 5)
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 2; j++)
                    Hadamard(t, 16 + (4 * i) + j, 19 + (4 * i) - j, (i & 1) != 0, r);
        if (n == 6)
            for (var i = 0; i < 2; i++)
                for (var j = 0; j < 4; j++)
                    Butterfly(t, 61 - (8 * i) - j, 34 + (8 * i) + j, 56 - (32 * i) + ((j >> 1) << 6), true);
        // Combines elements 0 with 3 and 1 with 2. This completes the 4-point core on which every
        // longer length builds.
        for (var i = 0; i < 2; i++)
            Hadamard(t, i, 3 - i, false, r);
        if (n >= 3)
            Butterfly(t, 6, 5, 32, true);
        if (n >= 4)
            for (var i = 0; i < 2; i++)
                for (var j = 0; j < 2; j++)
                    Hadamard(t, 8 + (4 * i) + j, 11 + (4 * i) - j, i == 1, r);
        if (n >= 5)
            for (var i = 0; i < 4; i++)
                Butterfly(t, 29 - i, 18 + i, 48 + ((i >> 1) << 6), true);
        if (n == 6)
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                    Hadamard(t, 32 + (8 * i) + j, 39 + (8 * i) - j, (i & 1) != 0, r);
        if (n >= 3)
            for (var i = 0; i < 4; i++)
                Hadamard(t, i, 7 - i, false, r);
        if (n >= 4)
            for (var i = 0; i < 2; i++)
                Butterfly(t, 13 - i, 10 + i, 32, true);
        if (n >= 5)
            for (var i = 0; i < 2; i++)
                for (var j = 0; j < 4; j++)
                    Hadamard(t, 16 + (i * 8) + j, 23 + (i * 8) - j, i == 1, r);
        if (n == 6)
            for (var i = 0; i < 8; i++)
                Butterfly(t, 59 - i, 36 + i, i < 4 ? 48 : 112, true);
        if (n >= 4)
            for (var i = 0; i < 8; i++)
                Hadamard(t, i, 15 - i, false, r);
        if (n >= 5)
            for (var i = 0; i < 4; i++)
                Butterfly(t, 27 - i, 20 + i, 32, true);
        if (n == 6)
            for (var i = 0; i < 8; i++)
            {
                Hadamard(t, 32 + i, 47 - i, false, r);
                Hadamard(t, 48 + i, 63 - i, true, r);
            }
        if (n >= 5)
            for (var i = 0; i < 16; i++)
                Hadamard(t, i, 31 - i, false, r);
        if (n == 6)
            for (var i = 0; i < 8; i++)
                Butterfly(t, 55 - i, 40 + i, 32, true);
        // Only the 64-point transform reaches this final mirror step over all 64 elements. Every
        // shorter length finishes at its own last guarded Hadamard stage.
        if (n == 6)
            for (var i = 0; i < 32; i++)
                Hadamard(t, i, 63 - i, false, r);
    }

    private static void AdstInputPermutation(long[] t, int n)
    {
        var len = 1 << n;
        var temp = new long[len];
        Array.Copy(t, temp, len);
        for (var i = 0; i < len; i++)
        {
            // Odd positions take their left neighbour and even positions take elements counted
            // from the end. For n = 3 the sources are 7, 0, 5, 2, 3, 4, 1, 6.
            var idx = (i & 1) != 0 ? i - 1 : len - i - 1;
            t[i] = temp[idx];
        }
    }

    private static void AdstOutputPermutation(long[] t, int n)
    {
        var len = 1 << n;
        var temp = new long[len];
        Array.Copy(t, temp, len);
        for (var i = 0; i < len; i++)
        {
            var a = (i >> 3) & 1;
            var b = ((i >> 2) & 1) ^ ((i >> 3) & 1);
            var c = ((i >> 1) & 1) ^ ((i >> 2) & 1);
            // Assembles a 4-bit source index from XOR combinations of the bits of i. For i = 1
            // only the top bit is set, so idx = 8.
            var idx = (((i & 1) ^ ((i >> 1) & 1)) << 3) | (c << 2) | (b << 1) | a;
            // Shifting right keeps the top n bits, so the same 4-bit construction serves both
            // lengths. With n = 3, i = 1 reads temp[4].
            idx >>= 4 - n;
            // Every odd output position is negated.
            t[i] = (i & 1) != 0 ? -temp[idx] : temp[idx];
        }
    }

    private static void InverseAdst4(long[] t)
    {
        // Products of the inputs with the four sine constants. Every t[0..3] is read into s or y
        // before any t element is written.
        Span<long> s = stackalloc long[7];
        s[0] = Sinpi1 * t[0];
        s[1] = Sinpi2 * t[0];
        s[2] = Sinpi3 * t[1];
        s[3] = Sinpi4 * t[2];
        s[4] = Sinpi1 * t[2];
        s[5] = Sinpi2 * t[3];
        s[6] = Sinpi4 * t[3];
        // This input combination is scaled by Sinpi3 to give the third output on its own.
        var y = t[0] - t[2] + t[3];
        s[0] += s[3];
        s[1] -= s[4];
        s[3] = s[2];
        s[2] = Sinpi3 * y;
        s[0] += s[5];
        s[1] -= s[6];
        var x0 = s[0] + s[3];
        var x1 = s[1] + s[3];
        var x2 = s[2];
        var x3 = s[0] + s[1];
        x3 -= s[3];
        // The sums carry the 2^12 constant scale, which Round2 removes. Unlike the longer ADSTs,
        // this path applies no r-bit clamp.
        t[0] = Round2(x0, 12);
        t[1] = Round2(x1, 12);
        t[2] = Round2(x2, 12);
        t[3] = Round2(x3, 12);
    }

    /// <summary>
    /// Eight-point ADST: permute the input, run alternating rotation and clamping stages, then
    /// apply the sign-flipping output permutation.
    /// </summary>
    private static void InverseAdst8(long[] t, int r)
    {
        AdstInputPermutation(t, 3);
        for (var i = 0; i < 4; i++)
            Butterfly(t, 2 * i, (2 * i) + 1, 60 - (16 * i), true);
        for (var i = 0; i < 4; i++)
            Hadamard(t, i, 4 + i, false, r);
        for (var i = 0; i < 2; i++)
            Butterfly(t, 4 + (3 * i), 5 + i, 48 - (32 * i), true);
        for (var i = 0; i < 2; i++)
            for (var j = 0; j < 2; j++)
                Hadamard(t, (4 * j) + i, 2 + (4 * j) + i, false, r);
        for (var i = 0; i < 2; i++)
            Butterfly(t, 2 + (4 * i), 3 + (4 * i), 32, true);
        AdstOutputPermutation(t, 3);
    }

    /// <summary>
    /// Same pattern as InverseAdst8 with one more rotation and Hadamard level, for 16 points.
    /// </summary>
    private static void InverseAdst16(long[] t, int r)
    {
        AdstInputPermutation(t, 4);
        for (var i = 0; i < 8; i++)
            Butterfly(t, 2 * i, (2 * i) + 1, 62 - (8 * i), true);
        for (var i = 0; i < 8; i++)
            Hadamard(t, i, 8 + i, false, r);
        for (var i = 0; i < 2; i++)
        {
            Butterfly(t, 8 + (2 * i), 9 + (2 * i), 56 - (32 * i), true);
            Butterfly(t, 13 + (2 * i), 12 + (2 * i), 8 + (32 * i), true);
        }
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 2; j++)
                Hadamard(t, (8 * j) + i, 4 + (8 * j) + i, false, r);
        for (var i = 0; i < 2; i++)
            for (var j = 0; j < 2; j++)
                Butterfly(t, 4 + (8 * j) + (3 * i), 5 + (8 * j) + i, 48 - (32 * i), true);
        for (var i = 0; i < 2; i++)
            for (var j = 0; j < 4; j++)
                Hadamard(t, (4 * j) + i, 2 + (4 * j) + i, false, r);
        for (var i = 0; i < 4; i++)
            Butterfly(t, 2 + (4 * i), 3 + (4 * i), 32, true);
        AdstOutputPermutation(t, 4);
    }

    /// <summary>
    /// The case label selects the kernel length. Any n other than 2 or 3 runs the 16-point path,
    /// and only the 4-point path ignores r.
    /// </summary>
    internal static void InverseAdst(long[] t, int n, int r)
    {
        switch (n)
        {
            case 2: InverseAdst4(t); break;
            case 3: InverseAdst8(t, r); break;
            default: InverseAdst16(t, r); break;
        }
    }

    internal static void InverseWalshHadamard(long[] t, int shift)
    {
        // Scales the four inputs down by shift before combining them. Inverse2D uses shift 2 for
        // rows and 0 for columns. Only t[0..3] are read, and the only rounding comes from the
        // shifts.
        var a = t[0] >> shift;
        var b = t[1] >> shift;
        var c = t[2] >> shift;
        var d = t[3] >> shift;
        a += b;
        c -= d;
        var e = (a - c) >> 1;
        d = e - d;
        b = e - b;
        a -= d;
        c += b;
        // Results are written in the order a, d, b, c rather than in the order the names were
        // computed.
        t[0] = a;
        t[1] = d;
        t[2] = b;
        t[3] = c;
    }

    /// <summary>
    /// Scales each of the 2^n entries by a per-length factor without mixing elements. The 4- and
    /// 16-point lengths use 2^12-scaled factors with rounding, and the 8-point length doubles
    /// exactly.
    /// </summary>
    internal static void InverseIdentity(long[] t, int n)
    {
        var len = 1 << n;
        switch (n)
        {
            case 2:
                for (var i = 0; i < len; i++)
                    t[i] = Round2(t[i] * 5793, 12);
                break;
            case 3:
                for (var i = 0; i < len; i++)
                    t[i] *= 2;
                break;
            case 4:
                for (var i = 0; i < len; i++)
                    t[i] = Round2(t[i] * 11586, 12);
                break;
            // The default branch also covers n = 5 and n = 6, multiplying each entry by 4.
            default:
                for (var i = 0; i < len; i++)
                    t[i] *= 4;
                break;
        }
    }

    /// <summary>
    /// Within a two-part type name, the second part selects the row kernel and the first part
    /// selects the column kernel. H types name only a row kernel, and V types name only a column
    /// kernel. Types that match neither the DCT nor the ADST set fall through to the identity
    /// kernel in Inverse2D.
    /// </summary>
    private static bool RowIsDct(Av1TransformType typ) =>
        typ is Av1TransformType.DctDct
            or Av1TransformType.AdstDct
            or Av1TransformType.FlipadstDct
            or Av1TransformType.HDct;

    private static bool RowIsAdst(Av1TransformType typ) =>
        typ is Av1TransformType.DctAdst
            or Av1TransformType.AdstAdst
            or Av1TransformType.DctFlipadst
            or Av1TransformType.FlipadstFlipadst
            or Av1TransformType.AdstFlipadst
            or Av1TransformType.FlipadstAdst
            or Av1TransformType.HAdst
            or Av1TransformType.HFlipadst;

    private static bool ColumnIsDct(Av1TransformType typ) =>
        typ is Av1TransformType.DctDct
            or Av1TransformType.DctAdst
            or Av1TransformType.DctFlipadst
            or Av1TransformType.VDct;

    private static bool ColumnIsAdst(Av1TransformType typ) =>
        typ is Av1TransformType.AdstDct
            or Av1TransformType.AdstAdst
            or Av1TransformType.FlipadstDct
            or Av1TransformType.FlipadstFlipadst
            or Av1TransformType.AdstFlipadst
            or Av1TransformType.FlipadstAdst
            or Av1TransformType.VAdst
            or Av1TransformType.VFlipadst;

    /// <summary>
    /// True for types whose column kernel is a flipped ADST. Inverse2D runs the plain ADST for
    /// these and does not reorder rows itself.
    /// </summary>
    internal static bool FlipUpDown(Av1TransformType typ) =>
        typ is Av1TransformType.FlipadstDct
            or Av1TransformType.FlipadstFlipadst
            or Av1TransformType.FlipadstAdst
            or Av1TransformType.VFlipadst;

    /// <summary>
    /// True for types whose row kernel is a flipped ADST. Inverse2D leaves the column order of its
    /// result unchanged.
    /// </summary>
    internal static bool FlipLeftRight(Av1TransformType typ) =>
        typ is Av1TransformType.DctFlipadst
            or Av1TransformType.FlipadstFlipadst
            or Av1TransformType.AdstFlipadst
            or Av1TransformType.HFlipadst;

    /// <summary>
    /// Zweidimensionale Inverse-Transformation nach Kapitel 7.7.3. Die dequantisierten
    /// Koeffizienten liegen zeilenweise in einem Block der vollen Transformationsgroesse;
    /// gelesen werden nur die ersten 32 Zeilen und Spalten, der Rest gilt als null.
    /// Die Rueckgabe enthaelt die Residuen zeilenweise.
    /// </summary>
    internal static long[] Inverse2D(
        long[] dequant, Av1TransformSize size, Av1TransformType typ, int bitDepth, bool lossless)
    {
        // Checks the input length before any indexing, so a short coefficient array raises
        // InvalidDataException instead of IndexOutOfRangeException.
        ArgumentNullException.ThrowIfNull(dequant);
        var wLog = WidthLog2[(int)size];
        var hLog = HeightLog2[(int)size];
        var w = 1 << wLog;
        var h = 1 << hLog;
        if (dequant.Length < w * h)
            throw new InvalidDataException(
                $"AV1: der Koeffizientensatz ist mit {dequant.Length} Werten zu klein fuer einen Block von {w} mal {h}.");

        // Lossless blocks skip both rounding shifts because the Walsh-Hadamard path must be exact.
        var rowShift = lossless ? 0 : RowShift[(int)size];
        var colShift = lossless ? 0 : 4;
        // Clamp widths for the row and column stages. For example, bit depth 8 gives r1 = 16 and
        // r2 = max(14, 16) = 16. Bit depth 12 gives r1 = 20 and r2 = 18.
        var r1 = bitDepth + 8;
        var r2 = Math.Max(bitDepth + 6, 16);

        // 7.7.3 (1): 1D-Zeilentransformationen, Rundungsversatz und Saettigung.
        var intermediate = new long[w * h];
        // A single buffer, large enough for the longer side, is reused for every row and column.
        // Kernels touch only the first 2^n entries, so stale values past the current length do no
        // harm.
        var row = new long[Math.Max(w, h)];
        for (var i = 0; i < h; i++)
        {
            // Coefficients outside the top-left 32×32 area are replaced by zero. A 64-wide block
            // therefore feeds its row kernel with zeros in the upper half.
            for (var j = 0; j < w; j++)
                row[j] = i < 32 && j < 32 ? dequant[(i * w) + j] : 0;
            // Only a log difference of exactly 1 triggers the scaling, so 4:1 blocks such as 4×16
            // pass unscaled. For example, a coefficient of 100 becomes Round2(289600, 12) = 71.
            if (Math.Abs(wLog - hLog) == 1)
            {
                // Bloecke im Seitenverhaeltnis 2:1 werden mit 1/sqrt(2) skaliert.
                for (var j = 0; j < w; j++)
                    row[j] = Round2(row[j] * 2896L, 12);
            }
            // Lossless mode always uses the 4-point Walsh-Hadamard transform, whatever type is
            // passed, so it expects a 4×4 block.
            if (lossless)
                InverseWalshHadamard(row, 2);
            else if (RowIsDct(typ))
                InverseDct(row, wLog, r1);
            else if (RowIsAdst(typ))
                InverseAdst(row, wLog, r1);
            else
                InverseIdentity(row, wLog);
            // Each row is rounded by the per-size shift before being stored. Saturation to r2
            // follows only after all rows are done.
            for (var j = 0; j < w; j++)
                intermediate[(i * w) + j] = Round2(row[j], rowShift);
        }
        // The intermediate values are clamped to signed r2 bits, for example -32768 through 32767
        // when r2 is 16, before the column pass reads them.
        var hi = (1L << (r2 - 1)) - 1;
        var lo = -(1L << (r2 - 1));
        for (var k = 0; k < intermediate.Length; k++)
            intermediate[k] = Math.Clamp(intermediate[k], lo, hi);

        // 7.7.3 (3): 1D-Spaltentransformationen von links nach rechts.
        var resultVals = new long[w * h];
        // Columns are gathered from the row-major intermediate buffer into the shared buffer,
        // transformed, and written back column by column.
        for (var j = 0; j < w; j++)
        {
            for (var i = 0; i < h; i++)
                row[i] = intermediate[(i * w) + j];
            if (lossless)
                InverseWalshHadamard(row, 0);
            else if (ColumnIsDct(typ))
                InverseDct(row, hLog, r2);
            else if (ColumnIsAdst(typ))
                InverseAdst(row, hLog, r2);
            else
                InverseIdentity(row, hLog);
            // The final rounding divides by 16 outside lossless mode. For example, 37 becomes (37
            // + 8) >> 4 = 2, and the output stays in row-major order.
            for (var i = 0; i < h; i++)
                resultVals[(i * w) + j] = Round2(row[i], colShift);
        }
        return resultVals;
    }
}
