namespace CharsetSupport;

/// <summary>Arithmetic over GF(256).</summary>
internal static class Gf256 {
    // Primitive polynomial 0x11D (x^8 + x^4 + x^3 + x^2 + 1).
    private const int PrimitivePolynomial = 0x11D;
    private const int FieldSize = 256;

    // ExpTable[i] = alpha^i for i in [0,254]; ExpTable[255] = ExpTable[0] for circular convenience.
    // LogTable[x] = log_alpha(x); LogTable[0] is unused.
    private static readonly int[] ExpTable;
    private static readonly int[] LogTable;

    static Gf256() {
        ExpTable = new int[FieldSize];
        LogTable = new int[FieldSize];
        int value = 1;
        // 255 steps visit every non-zero element once, so LogTable[0] is never written and stays
        // 0.
        for (int i = 0; i < FieldSize - 1; i++) {
            ExpTable[i] = value;
            LogTable[value] = i;
            value <<= 1;
            // Bit 8 is set here, and XOR with 0x11D clears it. For example, 0x80 shifted left
            // becomes 0x100, which reduces to 0x1D.
            if (value >= FieldSize) {
                value ^= PrimitivePolynomial;
            }
        }
        ExpTable[255] = ExpTable[0]; // wrap-around alias for (value + 255) % 255 lookups
    }

    /// <summary>alpha^n within GF(256); negative exponents wrap around.</summary>
    internal static int Exp(int n) {
        // C# remainder keeps the dividend's sign, so -1 becomes -1 here and then 254.
        int i = n % 255;
        if (i < 0) {
            i += 255;
        }
        return ExpTable[i];
    }

    /// <summary>Discrete log base alpha within GF(256) (x must be non-zero).</summary>
    internal static int Log(int x) {
        if (x < 1 || x > 255) {
            throw new ArgumentOutOfRangeException(nameof(x), x, "Discrete log is undefined for zero or out-of-range values.");
        }
        return LogTable[x];
    }

    /// <summary>Multiplication in GF(256) using log/exp tables.</summary>
    internal static int Multiply(int a, int b) {
        if (a == 0 || b == 0) {
            return 0;
        }
        // a and b must be within 0..255. The log sum reaches at most 508, and mod 255 keeps the
        // index in range.
        return ExpTable[(LogTable[a] + LogTable[b]) % 255];
    }
}
