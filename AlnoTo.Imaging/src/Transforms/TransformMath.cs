/*
 * Builds forward transforms by inverting the decoder's own inverse kernels. GetBasis feeds unit
 * impulses through the inverse DCT, the one-dimensional transform or rect scaling, collects the
 * responses as basis columns, and inverts that matrix by Gauss-Jordan elimination. Each result is
 * cached per kind and size. ForwardTransform applies the row basis and then the column basis, then
 * divides by a shape-dependent scale. LiftingTransform4x4 is a separate integer 4x4 lifting
 * transform run over columns and then rows.
 */
namespace Transforms;

using System;
using System.Collections.Concurrent;

/// <summary>
/// Forward transforms for the encoder. The bases are the inverses of the decoder's inverse transforms.
/// </summary>
internal static class TransformMath
{
    /// <summary>
    /// Impulses are 65536 so that fixed-point rounding in the inverse kernels stays small next to
    /// the response before it is divided back out.
    /// </summary>
    private const int UnitScale = 65536;
    private const int RoundingWidth = 48;
    /// <summary>
    /// GetOrAdd may run the factory more than once for the same key under contention, but every run
    /// yields the same matrix.
    /// </summary>
    private static readonly ConcurrentDictionary<(int Type, int Log2Size), double[,]> BasisCache = new ConcurrentDictionary<(int Type, int Log2Size), double[,]>();

    /// <summary>
    /// Columns are transformed first into a long intermediate and rows second, and only the final
    /// values are narrowed to int.
    /// </summary>
    internal static int[] LiftingTransform4x4(ReadOnlySpan<int> residual)
    {
        long[] intermediate = new long[16];
        Span<long> scratch = stackalloc long[4];
        for (int column = 0; column < 4; column++)
        {
            for (int row = 0; row < 4; row++) { scratch[row] = residual[row * 4 + column]; }
            ForwardWht4(scratch);
            for (int row = 0; row < 4; row++) { intermediate[row * 4 + column] = scratch[row]; }
        }

        int[] coefficients = new int[16];
        for (int row = 0; row < 4; row++)
        {
            for (int column = 0; column < 4; column++) { scratch[column] = intermediate[row * 4 + column]; }
            ForwardWht4(scratch);
            for (int column = 0; column < 4; column++) { coefficients[row * 4 + column] = (int)scratch[column]; }
        }
        return coefficients;
    }

    internal static double[] ForwardTransform(ReadOnlySpan<int> residual, TxSize size, TxType type)
    {
        // Types with an identity row or column are rejected before any basis is built.
        if (InverseTransform.UsesIdentityRow(type) || InverseTransform.UsesIdentityColumn(type))
        {
            throw new NotSupportedException("Directional AV1 transforms are decoder-verified but the errata-C forward kernel is intentionally not shipped.");
        }

        int width = LogScale.Exponent(size);
        int height = LogScale.Mantissa(size);
        int log2Width = LogScale.ExponentLog2(size);
        int log2Height = LogScale.MantissaLog2(size);
        double[,] rowBasis = GetBasis(RowKind(type), log2Width);
        double[,] columnBasis = GetBasis(ColumnKind(type), log2Height);
        double scale = OutputScale(size);

        // Row pass: each output column is the dot product of one row of residual samples with a
        // row of the inverted row basis.
        double[] intermediate = new double[height * width];
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                double sum = 0;
                for (int frequency = 0; frequency < width; frequency++)
                {
                    sum += residual[row * width + frequency] * rowBasis[column, frequency];
                }
                intermediate[row * width + column] = sum;
            }
        }

        // Outputs are capped at 32 in each direction. A 64x16 block yields a 32x16 result,
        // although the intermediate stays 64 wide.
        int outputWidth = Math.Min(32, width);
        int outputHeight = Math.Min(32, height);
        double[] output = new double[outputWidth * outputHeight];
        for (int row = 0; row < outputHeight; row++)
        {
            for (int column = 0; column < outputWidth; column++)
            {
                double sum = 0;
                for (int frequency = 0; frequency < height; frequency++)
                {
                    sum += columnBasis[row, frequency] * intermediate[frequency * width + column];
                }
                output[row * outputWidth + column] = sum / scale;
            }
        }
        return output;
    }

    private static double OutputScale(TxSize size)
    {
        int log2Width = LogScale.ExponentLog2(size);
        int log2Height = LogScale.MantissaLog2(size);
        // A 2:1 or 1:2 block multiplies by 0.70703125, and all other shapes use 1. This is divided
        // by 2^(TxRectShift + 4). For a shift of 0, dividing by this scale multiplies a square
        // block's output by 16.
        return (Math.Abs(log2Width - log2Height) == 1 ? 0.70703125 : 1d) / (1L << (InverseTransform.TxRectShift(size) + 4));
    }

    /// <summary>
    /// Kind 0 selects the inverse DCT, 1 the one-dimensional transform and 2 rect scaling when
    /// GetBasis builds the basis.
    /// </summary>
    private static int RowKind(TxType type) => type switch
    {
        TxType.DctDct or TxType.AdstDct or TxType.HDct => 0,
        TxType.DctAdst or TxType.AdstAdst or TxType.HAdst => 1,
        _ => 2,
    };

    private static int ColumnKind(TxType type) => type switch
    {
        TxType.DctDct or TxType.DctAdst or TxType.VDct => 0,
        TxType.AdstDct or TxType.AdstAdst or TxType.VAdst => 1,
        _ => 2,
    };

    private static double[,] GetBasis(int type, int log2Size)
    {
        return BasisCache.GetOrAdd((type, log2Size), static key =>
        {
            int points = 1 << key.Log2Size;
            double[,] basis = new double[points, points];
            long[] unit = new long[points];
            // Column j of the basis is the inverse kernel's response to an impulse at coefficient
            // j, so the basis maps coefficients to samples and its inverse maps samples to
            // coefficients.
            for (int frequency = 0; frequency < points; frequency++)
            {
                Array.Clear(unit);
                unit[frequency] = UnitScale;
                switch (key.Type)
                {
                    case 0: InverseTransform.InverseDct(unit, key.Log2Size, RoundingWidth); break;
                    case 1: InverseTransform.Transform1D(unit, key.Log2Size, RoundingWidth); break;
                    default: InverseTransform.ApplyRectScale(unit, key.Log2Size); break;
                }
                for (int sample = 0; sample < points; sample++)
                {
                    basis[sample, frequency] = unit[sample] / (double)UnitScale;
                }
            }
            return NormalizeBasis(basis);
        });
    }

    /// <summary>
    /// Gauss-Jordan elimination with partial pivoting, where every row operation on the basis is
    /// mirrored on an identity matrix. When the basis reaches identity, the mirrored matrix is its
    /// inverse.
    /// </summary>
    private static double[,] NormalizeBasis(double[,] source)
    {
        int count = source.GetLength(0);
        double[,] basis = (double[,])source.Clone();
        double[,] identity = new double[count, count];
        for (int i = 0; i < count; i++)
        {
            identity[i, i] = 1;
        }
        for (int column = 0; column < count; column++)
        {
            // Choosing the largest-magnitude pivot in the column keeps the divisions numerically
            // stable.
            int pivot = column;
            for (int row = column + 1; row < count; row++)
            {
                if (Math.Abs(basis[row, column]) > Math.Abs(basis[pivot, column]))
                {
                    pivot = row;
                }
            }
            if (pivot != column)
            {
                for (int x = 0; x < count; x++)
                {
                    (basis[column, x], basis[pivot, x]) = (basis[pivot, x], basis[column, x]);
                    (identity[column, x], identity[pivot, x]) = (identity[pivot, x], identity[column, x]);
                }
            }
            double divisor = basis[column, column];
            for (int x = 0; x < count; x++)
            {
                basis[column, x] /= divisor;
                identity[column, x] /= divisor;
            }
            for (int row = 0; row < count; row++)
            {
                if (row == column)
                {
                    continue;
                }
                double factor = basis[row, column];
                if (factor == 0)
                {
                    continue;
                }
                for (int x = 0; x < count; x++)
                {
                    basis[row, x] -= factor * basis[column, x];
                    identity[row, x] -= factor * identity[column, x];
                }
            }
        }
        return identity;
    }

    /// <summary>
    /// Integer lifting steps in which &gt;&gt; 1 floors for negative values. Example: (4, 0, 0, 0)
    /// gives a = 4, half = 2, e = 2 and f = 2, so the output is (2, 2, 2, 2) in the order a, f, d,
    /// e.
    /// </summary>
    private static void ForwardWht4(Span<long> values)
    {
        long a = values[0];
        long b = values[1];
        long c = values[2];
        long d = values[3];
        a += b;
        d -= c;
        long half = (a - d) >> 1;
        long e = half - b;
        long f = half - c;
        a -= f;
        d += e;
        values[0] = a;
        values[1] = f;
        values[2] = d;
        values[3] = e;
    }
}
