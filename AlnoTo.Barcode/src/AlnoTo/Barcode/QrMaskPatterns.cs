/*
 * Defines the eight QR mask conditions; a true result means the module at column x, row y is
 * inverted. The encoder and the reader both use this function.
 */
using System;

namespace AlnoTo.Barcode;

/// <summary>
/// Enthält die acht Maskenfunktionen eines QR-Codes.
/// </summary>
internal static class QrMaskPatterns
{
    internal const int Count = 8;

    /// <summary>
    /// Throws for masks outside 0–7. For example, mask 2 flips every module in columns 0, 3, 6 and
    /// so on.
    /// </summary>
    internal static bool Applies(int mask, int x, int y)
    {
        return mask switch
        {
            0 => (y + x) % 2 == 0,
            1 => y % 2 == 0,
            2 => x % 3 == 0,
            3 => (y + x) % 3 == 0,
            4 => (y / 2 + x / 3) % 2 == 0,
            5 => (y * x % 2) + (y * x % 3) == 0,
            6 => ((y * x % 2) + (y * x % 3)) % 2 == 0,
            7 => (((y + x) % 2) + (y * x % 3)) % 2 == 0,
            _ => throw new ArgumentOutOfRangeException(nameof(mask), mask, "Die Maskennummer muss zwischen 0 und 7 liegen."),
        };
    }
}
