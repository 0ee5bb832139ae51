/*
 * Computes Reed–Solomon check bytes with Gf256: a generator polynomial with roots at powers 0 to
 * size-1, then the remainder of the data divided by it.
 */
using App.Text;

namespace CharsetSupport;

internal static class ReedSolomonEncoder
{
    internal static byte[] BuildGeneratorPolynomial(int size)
    {
        if (size < 1)
            throw new ArgumentOutOfRangeException(StringTable.CachedString1038(), size, StringTable.CachedString1039());

        // Coefficients run highest degree first. The inner loop runs downward so each coefficient
        // uses the previous step's values, and size 1 gives [1, 1].
        var coefficients = new byte[size + 1];
        coefficients[0] = 1;

        var bufferLength = 1;
        for (var index = 0; index < size; ++index)
        {
            var pow = Gf256.Exp(index);
            for (var i = bufferLength; i >= 1; --i)
                coefficients[i] = (byte)(coefficients[i] ^ Gf256.Multiply(coefficients[i - 1], pow));
            ++bufferLength;
        }

        return coefficients;
    }

    internal static byte[] ComputeRemainder(ReadOnlySpan<byte> dividend, int size)
    {
        if (size < 1)
            throw new ArgumentOutOfRangeException(StringTable.CachedString1040(), size, StringTable.CachedString1041());

        var coefficients = BuildGeneratorPolynomial(size);
        var array = new byte[size];

        // Shift-register division; the size remainder bytes are the check bytes, and an empty
        // dividend leaves them all zero.
        foreach (var value in dividend)
        {
            var factor = value ^ array[0];
            Array.Copy(array, 1, array, 0, array.Length - 1);
            array[^1] = 0;

            if (factor != 0)
            {
                for (var i = 0; i < array.Length; i++)
                    array[i] = (byte)(array[i] ^ Gf256.Multiply(coefficients[i + 1], factor));
            }
        }

        return array;
    }
}
