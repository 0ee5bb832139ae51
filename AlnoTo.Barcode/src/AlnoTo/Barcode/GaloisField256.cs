namespace AlnoTo.Barcode;

/// <summary>
/// Endlicher Körper mit 256 Elementen für QR-Reed-Solomon.
/// </summary>
/// <remarks>
/// <para>
/// Für QR-Codes gilt das Primpolynom 0x11d = x^8+x^4+x^3+x^2+1.
/// </para>
/// <para>
/// Multiplikation läuft über Log/AntiLog: A × B = 2^((log₂A + log₂B) mod 255).
/// Der Primitivwert ist 2; ×2 verschiebt links und reduziert bei Überlauf mit dem
/// Primpolynom.
/// </para>
/// </remarks>
internal static class GaloisField256
{
    private const int PrimitivePolynomial = 0x11d;
    private static readonly int[] ExpTable;
    private static readonly int[] LogTable;

    static GaloisField256()
    {
        ExpTable = new int[256];
        LogTable = new int[256];
        int x = 1;
        // Because 2 is primitive, the 255 steps visit each non-zero element exactly once.
        // LogTable[0] stays 0, and Log rejects 0.
        for (int i = 0; i < 255; i++)
        {
            ExpTable[i] = x;
            LogTable[x] = i;
            x <<= 1;                 // × 2
            if (x >= 256) x ^= PrimitivePolynomial;
        }
        ExpTable[255] = ExpTable[0];
    }

    internal static int Exp(int exponent)
    {
        // C# % keeps the sign, so -1 % 255 is -1, corrected here to 254.
        int e = exponent % 255;
        if (e < 0) e += 255;
        return ExpTable[e];
    }

    internal static int Log(int value)
    {
        if (value is < 1 or > 255)
            throw new ArgumentOutOfRangeException(nameof(value), value,
                "Der Logarithmus ist nur fuer Koerperelemente 1..255 definiert (insbesondere nicht fuer 0).");
        return LogTable[value];
    }

    /// <summary>
    /// Zero has no logarithm. Example: 2 × 128 = Exp(1 + 7) = 256 ^ 0x11d = 29.
    /// </summary>
    internal static int Multiply(int a, int b)
        => a == 0 || b == 0 ? 0 : ExpTable[(LogTable[a] + LogTable[b]) % 255];
}
