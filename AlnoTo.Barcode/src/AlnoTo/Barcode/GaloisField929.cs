/*
 * Integer arithmetic modulo the prime 929: Add, Subtract and Multiply reduce each result, and
 * Power rejects negative exponents.
 */
using System.Numerics;

namespace AlnoTo.Barcode;

/// <summary>
/// Modularer Restklassenring GF929 (ZZ929). 929 ist eine Primzahl, der Ring ist ein Körper.
/// </summary>
internal static class GaloisField929
{
    internal const int Modulus = 929;

    internal static int Add(int a, int b) => (a + b) % Modulus;

    internal static int Subtract(int a, int b) => (a - b + Modulus) % Modulus;

    internal static int Multiply(int a, int b) => a * b % Modulus;

    internal static int Power(int baseValue, int exponent)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(exponent);
        int result = 1;
        int b = baseValue % Modulus;
        // Square-and-multiply over the exponent's bits: Power(3, 5) uses bits 1, 0, 1 and gives 3
        // × 81 = 243.
        for (int e = exponent; e > 0; e >>= 1)
        {
            if ((e & 1) == 1) result = Multiply(result, b);
            b = Multiply(b, b);
        }
        return result;
    }
}
