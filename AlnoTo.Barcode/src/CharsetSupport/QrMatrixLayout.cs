/*
 * Builds the fixed parts of a QR module grid and places codeword bits into it. BuildMatrix first
 * draws timing, finder and alignment patterns and reserves the format and version areas, marking
 * each module in a parallel isFunction grid so that data placement and masking skip them. It then
 * lays the interleaved codewords along the zig-zag path, picks or takes a mask and applies it. The
 * real format and version words are written last, because the format word encodes the chosen mask.
 * BuildFunctionPattern repeats only the drawing step, so QrCodeReader.TryDecode can skip the same
 * modules when reading.
 */
using System;
using App.Text;

namespace CharsetSupport
{
/// <summary>
/// QR format and version information codes.
/// </summary>
internal static class FormatVersionCodes
{
    /// <summary>The BCH generator polynomial of the format information.</summary>
    private const int FormatGenerator = 1335;

    /// <summary>The XOR mask applied to the format information (the value mandated by Annex C).</summary>
    private const int FormatMask = 0b101010000010010;

    /// <summary>The BCH generator polynomial of the version information.</summary>
    private const int VersionGenerator = 7973;

    /// <summary>
    /// Returns the masked 15-bit format information for an error-correction level and a mask pattern.
    /// </summary>
    internal static int GetFormatBits(AlnoTo.Barcode.QrErrorCorrectionLevel level, int mask)
    {
        // A mask outside 0-7 would not fit the three low bits of the format data.
        if (mask is < 0 or > 7)
        {
            throw new System.ArgumentOutOfRangeException(nameof(mask), mask, StringTable.CachedString1004());
        }

        // This check runs before ErrorTable is indexed, so a bad level fails with an argument
        // error rather than an index error.
        if ((int)level < 0 || (int)level > 3)
        {
            throw new System.ArgumentOutOfRangeException(nameof(level), level, StringTable.CachedString1005());
        }

        // The level is mapped through ErrorTable to its two-bit code and joined with the three
        // mask bits into a five-bit value. Ten BCH check bits follow, and the whole 15-bit word is
        // XORed with FormatMask. Example: level value 0 with mask 0 gives data 1 << 3 = 8 and
        // remainder 982, so (8 << 10 | 982) ^ 0x5412 = 0x77C4.
        int data = ErrorTable[(int)level] << 3 | mask;
        int bits = BchRemainder(data, FormatGenerator, 10);
        return (data << 10 | bits) ^ FormatMask;
    }

    /// <summary>
    /// Returns the 18-bit version information for versions 7 to 40.
    /// </summary>
    internal static int GetVersionBits(int version)
    {
        if (version is < 7 or > 40)
        {
            throw new System.ArgumentOutOfRangeException(nameof(version), version, StringTable.CachedString1032());
        }

        // VersionGenerator has 13 bits, so the six version bits are followed by a 12-bit
        // remainder. Example: version 7 gives 7 << 12 = 0x7000, and one reduction by 0x1F25 << 2
        // leaves 0xC94, so the result is 0x7C94.
        int bits = BchRemainder(version, VersionGenerator, 12);
        return (version << 12) | bits;
    }

    /// <summary>
    /// Divides value times x^shift by the generator polynomial over GF(2) and returns the
    /// remainder, which always has fewer bits than the generator. Both callers pass a shift one
    /// less than the generator's bit length, so the remainder fills exactly the check-bit field.
    /// </summary>
    private static int BchRemainder(int value, int generator, int shift)
    {
        int generatorBits = 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)generator);
        int remainder = value << shift;
        int remainderBits = 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)remainder);
        // Each pass XORs the generator, aligned under the current top bit, which clears that bit.
        // For a zero input LeadingZeroCount returns 32, so remainderBits is 0 and the loop is
        // skipped.
        while (remainderBits >= generatorBits)
        {
            remainder ^= generator << (remainderBits - generatorBits);
            remainderBits = 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)remainder);
        }

        return remainder;
    }
    /// <summary>
    /// Indexed by the numeric value of the error-correction level (checked to be 0-3 first); each
    /// entry is the two-bit level code written into the format word.
    /// </summary>
    private static readonly int[] ErrorTable = [1, 0, 3, 2];
}

/// <summary>
/// The data mask patterns defined by ISO/IEC 18004.
/// </summary>
internal static class MaskPatterns
{
    /// <summary>The number of data mask patterns defined by the standard.</summary>
    internal const int MaskPatternCount = 8;

    /// <summary>
    /// Returns true when the data mask inverts the given module.
    /// </summary>
    internal static bool ShouldInvert(int mask, int y, int x) => mask switch
    {
        0 => (x + y) % 2 == 0,
        1 => x % 2 == 0,
        2 => y % 3 == 0,
        3 => (x + y) % 3 == 0,
        4 => (x / 2 + y / 3) % 2 == 0,
        5 => x * y % 2 + x * y % 3 == 0,
        6 => (x * y % 2 + x * y % 3) % 2 == 0,
        7 => ((x + y) % 2 + x * y % 3) % 2 == 0,
        _ => throw new System.ArgumentOutOfRangeException(nameof(mask), mask, StringTable.CachedString1004()),
    };
}

/// <summary>
/// The module-grid layout of a QR Code symbol.
/// </summary>
internal static class MatrixBuilder
{
    /// <summary>
    /// Builds the module grid of a symbol from its interleaved codewords.
    /// </summary>
    /// <returns>The module grid and the mask actually used.</returns>
    internal static (bool[,] modules, int version) BuildMatrix(byte[] dataBits, int version, AlnoTo.Barcode.QrErrorCorrectionLevel level, int? forcedMask)
    {
        int size = QrCapacityTable.GetSymbolSize(version);
        var modules = new bool[size, size];
        var isFunction = new bool[size, size];

        // Function patterns must exist before Arrange runs, since Arrange fills only modules whose
        // isFunction entry is still false.
        MatrixBuilder.DrawFunctionPatterns(modules, isFunction, version);
        MatrixBuilder.Arrange(modules, isFunction, dataBits, size);

        // SelectMask scores masked copies, so modules here is still unmasked when ApplyMask runs.
        int mask = forcedMask ?? MatrixBuilder.SelectMask(modules, isFunction, level, size);
        MatrixBuilder.ApplyMask(modules, isFunction, mask, size);
        // Overwrites the zero placeholders reserved earlier with the real format word, which
        // depends on the mask chosen above.
        MatrixBuilder.DrawFormatInformation(modules, isFunction, level, mask, size);
        MatrixBuilder.DrawVersionInformation(modules, isFunction, version, size);

        // The second tuple element carries the mask, not the version passed in.
        return (modules, mask);
    }

    /// <summary>
    /// Returns a mask (true where a function pattern occupies the module).
    /// </summary>
    internal static bool[,] BuildFunctionPattern(int version)
    {
        int size = QrCapacityTable.GetSymbolSize(version);
        var modules = new bool[size, size];
        var isFunction = new bool[size, size];
        // The modules grid is filled only as a side effect of drawing and is discarded; only the
        // isFunction map is returned.
        MatrixBuilder.DrawFunctionPatterns(modules, isFunction, version);
        return isFunction;
    }

#region Function patterns

    private static void DrawFunctionPatterns(bool[,] modules, bool[,] isFunction, int version)
    {
        int size = modules.GetLength(0);

        for (int i = 0; i < size; i++)
        {
            // Timing lines run along index 6 in both directions, dark on even positions; the
            // finders drawn next overwrite their ends.
            MatrixBuilder.SetFunctionModule(modules, isFunction, 6, i, i % 2 == 0);
            MatrixBuilder.SetFunctionModule(modules, isFunction, i, 6, i % 2 == 0);
        }

        // Centres sit three modules in from the corners, so the clipped 9x9 drawing leaves a 7x7
        // finder plus a one-module light separator inside the symbol.
        MatrixBuilder.DrawFinderPattern(modules, isFunction, 3, 3);
        MatrixBuilder.DrawFinderPattern(modules, isFunction, size - 4, 3);
        MatrixBuilder.DrawFinderPattern(modules, isFunction, 3, size - 4);

        var alignment = QrCapacityTable.GetAlignmentPatternPositions(version);
        int count = alignment.Count;
        for (int index = 0; index < count; index++)
        {
            for (int right = 0; right < count; right++)
            {
                // Every pair of positions is drawn except the three corner pairs that would land
                // on a finder. Example: with two positions, only the pair (1, 1) is drawn; with
                // none, nothing is.
                var overlapsFinder = index == 0 && right == 0
                    || index == 0 && right == count - 1
                    || index == count - 1 && right == 0;
                if (!overlapsFinder)
                {
                    MatrixBuilder.DrawAlignmentPattern(modules, isFunction, alignment[index], alignment[right]);
                }
            }
        }

        // Writing zero bits here marks the format and version modules as function modules for
        // placement and masking; their real values are drawn later.
        MatrixBuilder.ReserveFormatAndVersionAreas(modules, isFunction, version, size);
    }

    private static void DrawFinderPattern(bool[,] modules, bool[,] isFunction, int x, int y)
    {
        int size = modules.GetLength(0);
        for (int dy = -4; dy <= 4; dy++)
        {
            for (int dx = -4; dx <= 4; dx++)
            {
                int xx = x + dx, yy = y + dy;
                if (xx >= 0 && xx < size && yy >= 0 && yy < size)
                {
                    // Chebyshev distance picks the ring: 0 and 1 form the dark 3x3 core, 2 is
                    // light, 3 is the dark outer ring and 4 is the light separator.
                    int distance = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    MatrixBuilder.SetFunctionModule(modules, isFunction, xx, yy, distance != 2 && distance != 4);
                }
            }
        }
    }

    private static void DrawAlignmentPattern(bool[,] modules, bool[,] isFunction, int x, int y)
    {
        for (int dy = -2; dy <= 2; dy++)
        {
            for (int dx = -2; dx <= 2; dx++)
            {
                // Only distance 1 is light. No clipping is done, so each position must lie at
                // least two modules from every edge.
                int distance = Math.Max(Math.Abs(dx), Math.Abs(dy));
                MatrixBuilder.SetFunctionModule(modules, isFunction, x + dx, y + dy, distance != 1);
            }
        }
    }

    private static void ReserveFormatAndVersionAreas(bool[,] modules, bool[,] isFunction, int version, int size)
    {
        MatrixBuilder.DrawFormatBits(modules, isFunction, 0, size);
        // Version areas exist only from version 7 upward, matching DrawVersionInformation.
        if (version >= 7)
        {
            MatrixBuilder.DrawVersionBits(modules, isFunction, 0, size);
        }
    }

    private static void DrawVersionInformation(bool[,] modules, bool[,] isFunction, int version, int size)
    {
        if (version < 7)
        {
            return;
        }

        MatrixBuilder.DrawVersionBits(modules, isFunction, FormatVersionCodes.GetVersionBits(version), size);
    }

    private static void DrawVersionBits(bool[,] modules, bool[,] isFunction, int versionBits, int size)
    {
        for (int i = 0; i < 18; i++)
        {
            bool bit = MatrixBuilder.HasBit(versionBits, i);
            // The 18 bits fill a block three wide and six tall, and the next line writes a copy
            // with x and y swapped. Example: bit 4 lands at (size - 10, 1) and at (1, size - 10).
            int x = size - 11 + i % 3;
            int y = i / 3;
            MatrixBuilder.SetFunctionModule(modules, isFunction, x, y, bit);
            MatrixBuilder.SetFunctionModule(modules, isFunction, y, x, bit);
        }
    }

    /// <summary>
    /// The unsigned shift keeps a set sign bit from spreading into the tested bit; index 0 is the
    /// least significant bit.
    /// </summary>
    private static bool HasBit(int value, int index) => ((uint)value >>> index & 1) != 0;

    private static void SetFunctionModule(bool[,] modules, bool[,] isFunction, int x, int y, bool dark)
    {
        // isFunction is only ever set and never cleared, so a drawn module stays excluded from
        // data placement and masking.
        modules[x, y] = dark;
        isFunction[x, y] = true;
    }

#endregion

#region Data placement and masking

    /// <summary>
    /// Places the data codewords following the zig-zag path defined by the standard.
    /// </summary>
    private static void Arrange(bool[,] modules, bool[,] isFunction, byte[] dataCodewords, int size)
    {
        int bitIndex = 0;
        int totalBits = dataCodewords.Length * 8;

        // Column pairs are walked right to left. Timing column 6 is skipped by moving to 5, so the
        // last pairs are (5,4), (3,2) and (1,0). QrCodeReader.ReadCodewords walks the same path,
        // so the two must stay in step.
        for (int right = size - 1; right >= 1; right -= 2)
        {
            if (right == 6)
            {
                right = 5;
            }

            for (int row = 0; row < size; row++)
            {
                for (int pair = 0; pair < 2; pair++)
                {
                    int xx = right - pair;
                    // Direction alternates by pair: ((right + 1) & 2) == 0 means upward from the
                    // last row. Example for size 21: right 20 goes up, 18 goes down, 8 goes up,
                    // and after the jump, 5 goes down.
                    int y = ((right + 1) & 2) == 0 ? size - 1 - row : row;
                    if (!isFunction[xx, y] && bitIndex < totalBits)
                    {
                        // Bits are taken most significant first. Once totalBits are placed, any
                        // free modules left stay light before masking.
                        modules[xx, y] = (dataCodewords[bitIndex >> 3] >> (7 - (bitIndex & 7)) & 1) != 0;
                        bitIndex++;
                    }
                }
            }
        }
    }

    private static int SelectMask(bool[,] modules, bool[,] isFunction, AlnoTo.Barcode.QrErrorCorrectionLevel level, int size)
    {
        int best = 0;
        int bestPenalty = int.MaxValue;
        for (int mask = 0; mask < MaskPatterns.MaskPatternCount; mask++)
        {
            // Each candidate gets the mask and its own format word, so the grid passed to
            // MaskPenalty.ScoreTotal includes the format modules.
            var candidate = (bool[,])modules.Clone();
            MatrixBuilder.ApplyMask(candidate, isFunction, mask, size);
            MatrixBuilder.DrawFormatInformation(candidate, isFunction, level, mask, size);

            int penalty = MaskPenalty.ScoreTotal(candidate);
            // The strict comparison keeps the lowest-numbered mask when penalties tie.
            if (penalty < bestPenalty)
            {
                bestPenalty = penalty;
                best = mask;
            }
        }

        return best;
    }

    private static void ApplyMask(bool[,] modules, bool[,] isFunction, int mask, int size)
    {
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Function modules are never inverted, and applying the same mask twice restores
                // the data.
                if (!isFunction[x, y] && MaskPatterns.ShouldInvert(mask, x, y))
                {
                    modules[x, y] = !modules[x, y];
                }
            }
        }
    }

    private static void DrawFormatInformation(bool[,] modules, bool[,] isFunction, AlnoTo.Barcode.QrErrorCorrectionLevel level, int mask, int size)
    {
        MatrixBuilder.DrawFormatBits(modules, isFunction, FormatVersionCodes.GetFormatBits(level, mask), size);
    }

    /// <summary>
    /// Draws both copies of the 15-bit format information and the dark module.
    /// </summary>
    private static void DrawFormatBits(bool[,] modules, bool[,] isFunction, int format, int size)
    {
        // First copy surrounds the top-left finder.
        for (int bit = 0; bit <= 5; bit++)
        {
            // Bits 0-5 go along x = 8 at y 0-5. y = 6 is skipped for the timing line, so bit 6
            // sits at y = 7.
            MatrixBuilder.SetFunctionModule(modules, isFunction, 8, bit, MatrixBuilder.HasBit(format, bit));
        }

        MatrixBuilder.SetFunctionModule(modules, isFunction, 8, 7, MatrixBuilder.HasBit(format, 6));
        MatrixBuilder.SetFunctionModule(modules, isFunction, 8, 8, MatrixBuilder.HasBit(format, 7));
        MatrixBuilder.SetFunctionModule(modules, isFunction, 7, 8, MatrixBuilder.HasBit(format, 8));
        for (int bit = 9; bit < 15; bit++)
        {
            // Bits 9-14 run along y = 8 from x = 5 down to x = 0, skipping timing index 6.
            // Example: bit 9 lands at x = 5 and bit 14 at x = 0.
            MatrixBuilder.SetFunctionModule(modules, isFunction, 14 - bit, 8, MatrixBuilder.HasBit(format, bit));
        }

        // Second copy splits bits 0-7 and bits 8-14 between the other two finders;
        // the dark module is fixed at (8, size - 8).
        for (int bit = 0; bit < 8; bit++)
        {
            // Example: bit 0 lands at x = size - 1 and bit 7 at x = size - 8.
            MatrixBuilder.SetFunctionModule(modules, isFunction, size - 1 - bit, 8, MatrixBuilder.HasBit(format, bit));
        }

        for (int bit = 8; bit < 15; bit++)
        {
            // Bit 8 lands at y = size - 7 and bit 14 at y = size - 1, just past the dark module at
            // y = size - 8.
            MatrixBuilder.SetFunctionModule(modules, isFunction, 8, size - 15 + bit, MatrixBuilder.HasBit(format, bit));
        }

        MatrixBuilder.SetFunctionModule(modules, isFunction, 8, size - 8, true);
    }

#endregion
}
}
