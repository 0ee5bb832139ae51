/*
 * Modular addition, subtraction, multiplication and exponentiation over integers modulo the prime
 * 929.
 */
namespace CharsetSupport;

/// <summary>Arithmetic over the prime field GF(929).</summary>
internal static class Gf929 {
    internal const int Modulus = 929;

    internal static int Add(int a, int b) {
        return (a + b) % Modulus;
    }

    internal static int Subtract(int a, int b) {
        // Adding Modulus keeps the result non-negative for operands in 0..928, e.g. Subtract(3, 5)
        // = 927.
        return (a - b + Modulus) % Modulus;
    }

    internal static int Multiply(int a, int b) {
        return a * b % Modulus;
    }

    /// <summary>Raises a value to a non-negative power by square-and-multiply.</summary>
    internal static int Power(int value, int exponent) {
        ArgumentOutOfRangeException.ThrowIfNegative(exponent);
        int result = 1;
        int factor = value % Modulus;
        // Each set exponent bit multiplies in the current square, so exponent 5 (binary 101)
        // yields value^1 times value^4, and exponent 0 returns 1.
        for (int remaining = exponent; remaining > 0; remaining >>= 1) {
            if ((remaining & 1) == 1) {
                result = Multiply(result, factor);
            }
            factor = Multiply(factor, factor);
        }
        return result;
    }
}
