/*
 * Derives logarithmic size values from a transform size. Exponent and Mantissa return
 * InverseTransform's width and height, and Minimum, Maximum and Midpoint map the smaller or larger
 * side to a square TxSize.
 */
namespace Transforms;

/// <summary>Logarithmic size helpers for transform block sizes.</summary>
internal static class LogScale
{
    internal static int Exponent(TxSize size) => InverseTransform.TxWidth(size);

    internal static int Mantissa(TxSize size) => InverseTransform.TxHeight(size);

    internal static int ExponentLog2(TxSize size) => CeilLog2(Exponent(size));

    internal static int MantissaLog2(TxSize size) => CeilLog2(Mantissa(size));

    internal static TxSize Minimum(TxSize size) => SquareSize(Math.Min(Exponent(size), Mantissa(size)));

    internal static TxSize Maximum(TxSize size) => SquareSize(Math.Max(Exponent(size), Mantissa(size)));

    /// <summary>
    /// Rounds the mean of the two enum values up; for example, 1 and 2 give 2.
    /// </summary>
    internal static int Midpoint(TxSize size) => ((int)Minimum(size) + (int)Maximum(size) + 1) >> 1;

    /// <summary>
    /// Maps side 4 to 0, 8 to 1 and 16 to 2 as TxSize values.
    /// </summary>
    private static TxSize SquareSize(int dimension) => (TxSize)(CeilLog2(dimension) - 2);

    /// <summary>
    /// Smallest exponent whose power of two is not below value; 1 or less gives 0, and 5 gives 3.
    /// </summary>
    private static int CeilLog2(int value)
    {
        var result = 0;
        while ((1 << result) < value)
        {
            result++;
        }
        return result;
    }
}
