/*
 * Decodes a rectangular micro-QR-style symbol, given as a grid of boolean modules, into text.
 * TryDecode gets a version index by matching the grid's height and width against the two dimension
 * tables, then matches the format bits to get an error-correction level that must agree with that
 * version. FillFunctionPattern then builds a map of non-data modules, so TryReadModuleData can
 * zigzag over only the data modules and unmask them. The collected bits are packed into bytes,
 * split into blocks and repaired by ReedSolomonDecoder in TryCorrectErrors, and
 * TryParseDataCodewords turns the repaired data bytes into a string from one mode segment. Each
 * step reports failure by returning false, and TryDecode stops at the first one.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using App.Text;
using CharsetSupport;

namespace AlnoTo.Barcode;

public static class RectMicroQrReader
{
    private const string AlphaNumericCharacters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    /// <summary>
    /// Field of 256 elements reduced by 285, passed to ReedSolomonDecoder for every block.
    /// </summary>
    private static readonly GaloisField ReedSolomonPolynomial = new(256, 285);

    /// <summary>
    /// Module height of each of the 32 versions, read in pairs with VersionWidthSortKeys; the index
    /// whose height and width both match the grid is the version index used by every other
    /// per-version table. For example a 7-row, 43-column grid gives index 0, and 9×43 gives index
    /// 5.
    /// </summary>
    private static readonly int[] VersionDimensionSortKeys =
    [
        7, 7, 7, 7, 7, 9, 9, 9, 9, 9, 11, 11, 11, 11, 11, 11, 13, 13, 13, 13, 13, 13,
        15, 15, 15, 15, 15, 17, 17, 17, 17, 17,
    ];

    /// <summary>
    /// Module width per version index; FillFunctionPattern also scans its first five entries to
    /// pick a row of AlignmentPatternColumnTable.
    /// </summary>
    private static readonly int[] VersionWidthSortKeys =
    [
        43, 59, 77, 99, 139, 43, 59, 77, 99, 139, 27, 43, 59, 77, 99, 139, 27, 43, 59,
        77, 99, 139, 43, 59, 77, 99, 139, 43, 59, 77, 99, 139,
    ];

    /// <summary>
    /// Data codewords per version, with one row per error-correction level (0 or 1, from the format
    /// bits); the rest of TotalCodewordCountTable's count is error-correction codewords. At version
    /// index 0 and level 0 that is 6 data codewords out of 13, leaving 7.
    /// </summary>
    private static readonly int[][] RawDataCodewordCountTable =
    [
        [6, 12, 20, 28, 44, 12, 21, 31, 42, 63, 7, 19, 31, 43, 57, 84, 12, 27, 38, 53, 73, 106, 33, 48, 67, 88, 127, 39, 56, 78, 100, 152],
        [3, 7, 10, 14, 24, 7, 11, 17, 22, 33, 5, 11, 15, 23, 29, 42, 7, 13, 20, 29, 35, 54, 15, 26, 31, 48, 69, 21, 28, 38, 56, 76],
    ];

    /// <summary>
    /// Data plus error-correction codewords for each version; TryDecode reads eight times this many
    /// bits from the grid.
    /// </summary>
    private static readonly int[] TotalCodewordCountTable =
    [
        13, 21, 32, 44, 68, 21, 33, 49, 66, 99, 15, 31, 47, 67, 89, 132, 21, 41, 60, 85, 113,
        166, 51, 74, 103, 136, 199, 61, 88, 122, 160, 232,
    ];

    /// <summary>
    /// Width in bits of the numeric-mode character count, per version index; the rows group
    /// versions by symbol height, five or six per height, as in the dimension tables.
    /// </summary>
    private static readonly int[] NumericDataLengthBitsTable =
    [
        4, 5, 6, 7, 7,
        5, 6, 7, 7, 8,
        4, 6, 7, 7, 8, 8,
        5, 6, 7, 7, 8, 8,
        7, 7, 8, 8, 9,
        7, 8, 8, 8, 9,
    ];

    /// <summary>
    /// Width in bits of the alphanumeric-mode character count, laid out like
    /// NumericDataLengthBitsTable.
    /// </summary>
    private static readonly int[] AlphaNumericDataLengthBitsTable =
    [
        3, 5, 5, 6, 6,
        5, 5, 6, 6, 7,
        4, 5, 6, 6, 7, 7,
        5, 6, 6, 7, 7, 8,
        6, 7, 7, 7, 8,
        6, 7, 7, 8, 8,
    ];

    /// <summary>
    /// Width in bits of the byte-mode length field, laid out like NumericDataLengthBitsTable.
    /// </summary>
    private static readonly int[] ByteDataLengthBitsTable =
    [
        3, 4, 5, 5, 6,
        4, 5, 5, 6, 6,
        3, 5, 5, 6, 6, 7,
        4, 5, 6, 6, 7, 7,
        6, 6, 7, 7, 7,
        6, 6, 7, 7, 8,
    ];

    /// <summary>
    /// Number of interleaved error-correction blocks per version, with one row per level;
    /// TryCorrectErrors divides the codewords among them.
    /// </summary>
    private static readonly int[][] ErrorCorrectionInterleaveGroupTable =
    [
        [1, 1, 1, 1, 1, 1, 1, 1, 1, 2, 1, 1, 1, 1, 2, 2, 1, 1, 1, 2, 2, 3, 1, 1, 2, 2, 3, 1, 2, 2, 3, 4],
        [1, 1, 1, 1, 2, 1, 1, 2, 2, 3, 1, 1, 2, 2, 2, 3, 1, 1, 2, 2, 3, 4, 2, 2, 3, 4, 5, 2, 2, 3, 4, 6],
    ];

    /// <summary>
    /// Rows are picked by symbol width in FillFunctionPattern; each non-zero entry is a column
    /// marked as a vertical pattern line, and zero entries are skipped. Width 43 uses row 0, which
    /// gives one line at column 21.
    /// </summary>
    private static readonly int[][] AlignmentPatternColumnTable =
    [
        [21, 0, 0, 0],
        [19, 39, 0, 0],
        [25, 51, 0, 0],
        [23, 49, 75, 0],
        [27, 55, 83, 111],
    ];

    /// <summary>
    /// The 64 format words TryReadFormatInformation compares against: entry index % 32 is the
    /// version index and index / 32 the error-correction level.
    /// </summary>
    private static readonly uint[] FormatInformationTable =
    [
        129714, 124311, 121821, 115960, 112748, 108361, 104707, 99878,
        98062, 90155, 89697, 82244, 81360, 74485, 72895, 66458,
        61898, 61167, 53413, 53120, 45844, 44081, 37499, 36190,
        29814, 27475, 21785, 19004, 13992, 10637, 6087, 2274,
        258919, 257090, 250376, 249133, 242105, 241308, 233686, 233459,
        227035, 223742, 219060, 215185, 209925, 207648, 202090, 199247,
        194591, 190266, 186736, 181845, 178881, 173540, 170926, 165003,
        163235, 156294, 154828, 148457, 147325, 139352, 138770, 131383,
    ];

    public static bool TryDecode(bool[,] matrix, out string? text)
    {
        text = null;

        // A null grid fails quietly instead of throwing.
        if (matrix is null)
            return false;

        // Dimension 0 is rows and dimension 1 columns, so every lookup is matrix[row, column].
        var symbolHeight = matrix.GetLength(0);
        var symbolWidth = matrix.GetLength(1);
        var versionIndex = -1;
        // The first entry matching both dimensions wins; a size that is in neither table leaves -1
        // and fails.
        for (var index = 0; index < 32; ++index)
        {
            if (VersionDimensionSortKeys[index] != symbolHeight || VersionWidthSortKeys[index] != symbolWidth)
                continue;

            versionIndex = index;
            break;
        }

        if (versionIndex < 0)
            return false;

        // Fails when the format bits are too damaged or belong to another version than the one the
        // grid size gives.
        if (!TryReadFormatInformation(matrix, symbolWidth, versionIndex, out var errorCorrectionLevel))
            return false;

        // One flag byte per module, indexed row * width + column; only its upper nibble decides
        // whether the module is skipped.
        var functionFlags = new byte[symbolHeight * symbolWidth];
        FillFunctionPattern(functionFlags, symbolWidth, symbolHeight);

        var totalCodewordCount = TotalCodewordCountTable[versionIndex];
        // Counts bits, eight per codeword: version index 0 has 13 codewords, so 104 module bits
        // are read.
        var dataCodewordCount = totalCodewordCount * 8;
        var dataBeforeCorrection = new int[dataCodewordCount];
        if (!TryReadModuleData(matrix, functionFlags, symbolWidth, symbolHeight, dataCodewordCount, dataBeforeCorrection))
            return false;

        var codewords = new byte[totalCodewordCount];
        // Packs the bits most significant first: the bits 1,0,1,0,0,0,0,1 become 0xA1.
        for (var index = 0; index < totalCodewordCount; ++index)
        {
            byte value = 0;
            for (var bitIndex = 0; bitIndex < 8; ++bitIndex)
            {
                if (dataBeforeCorrection[index * 8 + bitIndex] != 0)
                    value |= (byte)(0x80 >> bitIndex);
            }
            codewords[index] = value;
        }

        // On success the result holds only the data codewords, with the error-correction codewords
        // dropped.
        if (!TryCorrectErrors(codewords, versionIndex, errorCorrectionLevel, out var correctedCodewords) || correctedCodewords is null)
            return false;

        return TryParseDataCodewords(correctedCodewords, versionIndex, out text);
    }

    private static bool TryReadFormatInformation(bool[,] matrix, int symbolWidth, int versionIndex, out int errorCorrectionLevel)
    {
        errorCorrectionLevel = 0;

        // The module at row y+1, column x+8 goes to bit x*5+y, so column 8 fills bits 0-4, column
        // 9 bits 5-9 and column 10 bits 10-14; a set module at row 3, column 9 sets bit 7. Rows
        // 1-3 of column 11 then give bits 15-17.
        uint read = 0;
        for (var y = 0; y < 5; y++)
        {
            for (var x = 0; x < 3; x++)
            {
                if (matrix[y + 1, x + 8])
                    read |= 1u << (x * 5 + y);
            }
        }

        if (matrix[1, 11]) read |= 1 << 15;
        if (matrix[2, 11]) read |= 1 << 16;
        if (matrix[3, 11]) read |= 1 << 17;

        // Nearest entry by Hamming distance; because equal distances are skipped, a tie keeps the
        // earlier index.
        var bestDistance = int.MaxValue;
        var bestIndex = -1;
        for (var index = 0; index < FormatInformationTable.Length; ++index)
        {
            var diff = BitOperations.PopCount(FormatInformationTable[index] ^ read);
            if (diff >= bestDistance)
                continue;

            bestDistance = diff;
            bestIndex = index;
        }

        // Up to 4 differing bits are accepted, and the match must name the version found from the
        // grid size; a closer match to another version rejects the grid.
        if (bestIndex < 0 || bestDistance > 4 || bestIndex % 32 != versionIndex)
            return false;

        // Indexes 0-31 give level 0 and indexes 32-63 give level 1.
        errorCorrectionLevel = bestIndex / 32;
        return true;
    }

    /// <summary>
    /// Walks the grid in two-column strips from the right edge, going up and down in turn, and
    /// reads the right module before the left one on each row. Any module whose flag has a Pattern
    /// or Reserved upper nibble is skipped, so the map from FillFunctionPattern must be complete
    /// before this runs.
    /// </summary>
    private static bool TryReadModuleData(
        bool[,] matrix,
        byte[] functionFlags,
        int symbolWidth,
        int symbolHeight,
        int bitCount,
        int[] output)
    {
        var frame = new MatrixHolder(matrix);

        // The first strip covers columns width-2 and width-1; each columnStep moves the strip two
        // columns to the left.
        var column = symbolWidth - 2;
        var direction = 1;
        var columnStep = 0;
        var row = symbolHeight - 1;
        var bitIndex = 0;
        // Bounds the loop when the grid holds fewer data modules than needed (a 7×43 grid allows
        // 1204 steps), in which case the final check fails.
        var guard = symbolWidth * symbolHeight * 4;
        while (bitIndex < bitCount && guard-- > 0)
        {
            var col = column - columnStep * 2;
            var offset = row * symbolWidth;
            // Color values occupy bits 4-7, so this mask ignores the Dark/Light bit.
            if (col + 1 < symbolWidth && (functionFlags[offset + col + 1] & 0b1111_0000) == 0)
                output[bitIndex++] = frame.GetBit(row, col + 1);

            // The count is checked again so that the last bit taken from the right column does not
            // write past the output.
            if (bitIndex < bitCount && col >= 0 && (functionFlags[offset + col] & 0b1111_0000) == 0)
                output[bitIndex++] = frame.GetBit(row, col);

            // Direction 1 moves up. At an edge the strip shifts left and the direction flips, but
            // the row stays at that edge, so the edge row is also read for the new strip.
            if (direction == 1)
            {
                --row;
                if (row == -1)
                {
                    ++columnStep;
                    row = 0;
                    direction = 0;
                }
            }
            else
            {
                ++row;
                if (row == symbolHeight)
                {
                    ++columnStep;
                    row = symbolHeight - 1;
                    direction = 1;
                }
            }
        }

        // Succeeds only if every requested bit was collected.
        return bitIndex == bitCount;
    }

    private static bool TryCorrectErrors(byte[] codewords, int versionIndex, int errorCorrectionLevel, out byte[]? correctedCodewords)
    {
        correctedCodewords = null;

        var dataCodewordCount = RawDataCodewordCountTable[errorCorrectionLevel][versionIndex];
        var eccCodewordCount = TotalCodewordCountTable[versionIndex] - dataCodewordCount;
        var groupCount = ErrorCorrectionInterleaveGroupTable[errorCorrectionLevel][versionIndex];
        // With version index 9 and level 0 there are 63 data and 36 error-correction codewords in
        // 2 groups, so each group has 31 data codewords plus 18 error-correction codewords.
        // longGroupCount is 2 - 63 % 2 = 1, so groups from index 1 on take one extra data
        // codeword. When the data divides evenly, longGroupCount equals groupCount and no group
        // takes an extra codeword.
        var dataCodewordsInShortGroup = dataCodewordCount / groupCount;
        var longGroupCount = groupCount - dataCodewordCount % groupCount;
        var eccCodewordsPerGroup = eccCodewordCount / groupCount;
        var correctedData = new List<byte>(dataCodewordCount);

        for (var group = 0; group < groupCount; ++group)
        {
            var dataCodewordCountInGroup = dataCodewordsInShortGroup + (group >= longGroupCount ? 1 : 0);
            var receivedBlock = new int[dataCodewordCountInGroup + eccCodewordsPerGroup];

            // Codewords are interleaved round-robin: data codeword i of group g sits at i *
            // groupCount + g.
            for (var i = 0; i < dataCodewordsInShortGroup; ++i)
                receivedBlock[i] = codewords[i * groupCount + group];
            // The extra codewords follow all the full rounds, in group order; in the example,
            // group 1's 32nd data codeword is at 31 * 2 + 0 = 62.
            if (group >= longGroupCount)
                receivedBlock[dataCodewordsInShortGroup] = codewords[dataCodewordsInShortGroup * groupCount + (group - longGroupCount)];
            // Error-correction codewords follow all the data and are interleaved the same way:
            // group 0's are at 63, 65, … and group 1's at 64, 66, … in the example.
            for (var i = 0; i < eccCodewordsPerGroup; ++i)
                receivedBlock[dataCodewordCountInGroup + i] = codewords[dataCodewordCount + i * groupCount + group];

            // startPow 0 makes the first syndrome root the field's power 0; one uncorrectable
            // block fails the whole decode.
            if (!ReedSolomonDecoder.Decode(receivedBlock, eccCodewordsPerGroup, ReedSolomonPolynomial, 0, out var corrected) || corrected is null)
                return false;

            // Only the data part of each corrected block is kept, and the blocks are joined in
            // group order.
            for (var i = 0; i < dataCodewordCountInGroup; ++i)
                correctedData.Add((byte)corrected[i]);
        }

        correctedCodewords = [.. correctedData];
        return true;
    }

    /// <summary>
    /// Parses a single segment, made of a 3-bit mode, a character count whose width depends on mode
    /// and version, and then the characters; bits after that segment are ignored.
    /// </summary>
    private static bool TryParseDataCodewords(byte[] codewords, int versionIndex, out string? text)
    {
        var reader = new BitReader(codewords);
        text = null;

        var indicator = reader.ReadBits(3);
        // 1 is numeric, 2 alphanumeric and 3 byte mode; 0 and 4-7 are rejected.
        if (indicator is < 1 or > 3)
            return false;

        var lengthBits = indicator switch
        {
            1 => NumericDataLengthBitsTable[versionIndex],
            2 => AlphaNumericDataLengthBitsTable[versionIndex],
            _ => ByteDataLengthBitsTable[versionIndex],
        };

        var length = reader.ReadBits(lengthBits);
        // ReadBits returns -1 once the data runs out, and every read below checks for it.
        if (length < 0)
            return false;

        var builder = new StringBuilder();
        switch (indicator)
        {
            case 1:
            {
                var remaining = length;
                // Three digits per 10 bits, with values above 999 rejected; a count of 7 reads two
                // 10-bit groups and then 4 bits for the last digit.
                while (remaining >= 3)
                {
                    var value = reader.ReadBits(10);
                    if (value is < 0 or > 999)
                        return false;

                    builder.Append(value.ToString(StringTable.CachedString762(), CultureInfo.InvariantCulture));
                    remaining -= 3;
                }

                // A two-digit remainder takes 7 bits, holding 0-99.
                if (remaining == 2)
                {
                    var value = reader.ReadBits(7);
                    if (value is < 0 or > 99)
                        return false;
                    builder.Append(value.ToString(StringTable.GetString189(), CultureInfo.InvariantCulture));
                }
                else if (remaining == 1)
                {
                    var value = reader.ReadBits(4);
                    if (value is < 0 or > 9)
                        return false;
                    builder.Append((char)('0' + value));
                }
                break;
            }

            case 2:
            {
                var remaining = length;
                // Two characters per 11 bits, stored as first * 45 + second, so values must be
                // below 45 * 45 = 2025. For example 1000 gives indexes 22 and 10 into the table
                // that StringTable.CachedString815 returns.
                while (remaining >= 2)
                {
                    var value = reader.ReadBits(11);
                    if (value is < 0 or >= 2025)
                        return false;
                    builder.Append(StringTable.CachedString815()[value / 45]);
                    builder.Append(StringTable.CachedString815()[value % 45]);
                    remaining -= 2;
                }

                // An odd count ends with one character in 6 bits, bounded by that table's length.
                if (remaining == 1)
                {
                    var value = reader.ReadBits(6);
                    if (value < 0 || value >= StringTable.CachedString815().Length)
                        return false;
                    builder.Append(StringTable.CachedString815()[value]);
                }
                break;
            }

            default:
            {
                // One 8-bit read per byte; Latin-1 maps every byte value to exactly one character.
                var bytes = new byte[length];
                for (var index = 0; index < length; ++index)
                {
                    var value = reader.ReadBits(8);
                    if (value < 0)
                        return false;
                    bytes[index] = (byte)value;
                }
                builder.Append(Encoding.Latin1.GetString(bytes));
                break;
            }
        }

        text = builder.ToString();
        return true;
    }

    /// <summary>
    /// Marks the 7×7 square at the top-left corner as Pattern; bit 6 of each row value is column 0,
    /// so the Dark/Light bit follows the drawn shape.
    /// </summary>
    private static void FillFinderPattern(byte[] flags, int width)
    {
        int[] smallFinder =
        [
            0b1111111,
            0b1000001,
            0b1011101,
            0b1011101,
            0b1011101,
            0b1000001,
            0b1111111,
        ];

        for (var y = 0; y < 7; y++)
        {
            var row = y * width;
            for (var x = 0; x < 7; x++)
                flags[row + x] = (byte)(Color.Pattern | ((smallFinder[y] & (0b1000000 >> x)) != 0 ? Flag.Dark : Flag.Light));
        }
    }

    /// <summary>
    /// Builds the per-module map that TryReadModuleData uses to skip non-data modules. Where
    /// regions overlap, later writes replace earlier ones, so the finder overwrites the border
    /// cells in its corner.
    /// </summary>
    private static void FillFunctionPattern(byte[] flags, int width, int height)
    {
        // All four edges become Reserved, dark at even positions and light at odd ones.
        for (var x = 0; x < width; ++x)
        {
            flags[x] = (byte)(Color.Reserved | ((x & 1) == 0 ? Flag.Dark : Flag.Light));
            flags[(height - 1) * width + x] = (byte)(Color.Reserved | ((x & 1) == 0 ? Flag.Dark : Flag.Light));
        }

        for (var y = 0; y < height; ++y)
        {
            flags[y * width + 0] = (byte)(Color.Reserved | ((y & 1) == 0 ? Flag.Dark : Flag.Light));
            flags[y * width + width - 1] = (byte)(Color.Reserved | ((y & 1) == 0 ? Flag.Dark : Flag.Light));
        }

        FillFinderPattern(flags, width);

        int[] largeFinder =
        [
            0b011111,
            0b010001,
            0b010101,
            0b010001,
            0b011111,
        ];

        // Bit (0b010000 >> y) of largeFinder[x] gives row y, column x of the 5×5 bottom-right
        // pattern; the shape is symmetric about its diagonal.
        for (var y = 0; y < 5; ++y)
        {
            for (var x = 0; x < 5; ++x)
                flags[(y + height - 5) * width + width - 5 + x] = (byte)(Color.Pattern | ((largeFinder[x] & (0b010000 >> y)) != 0 ? Flag.Dark : Flag.Light));
        }

        // Single Pattern modules next to the bottom-left corner (rows height-2 and height-1) and
        // the top-right corner (rows 0 and 1).
        flags[(height - 2) * width + 0] = Color.Pattern | Flag.Dark;
        flags[(height - 2) * width + 1] = Color.Pattern | Flag.Light;
        flags[(height - 1) * width + 1] = Color.Pattern | Flag.Dark;
        flags[width - 2] = Color.Pattern | Flag.Dark;
        flags[width * 2 - 2] = Color.Pattern | Flag.Light;
        flags[width * 2 - 1] = Color.Pattern | Flag.Dark;

        // A light Reserved separator fills column 7 in rows 0-6 and, only in grids taller than 7
        // rows, row 7 in columns 0-7.
        for (var y = 0; y < 7; ++y)
            flags[y * width + 7] = (byte)(Color.Reserved | Flag.Light);

        if (height > 7)
        {
            for (var x = 0; x < 8; ++x)
                flags[7 * width + x] = (byte)(Color.Reserved | Flag.Light);
        }

        // Only widths above 27 get vertical pattern lines; the search maps widths 43 to 139 onto
        // rows 0-4 of AlignmentPatternColumnTable.
        if (width > 27)
        {
            var alignmentIndex = 0;
            for (var index = 0; index < 5; ++index)
            {
                if (width == VersionWidthSortKeys[index])
                {
                    alignmentIndex = index;
                    break;
                }
            }

            for (var index = 0; index < 4; ++index)
            {
                var column = AlignmentPatternColumnTable[alignmentIndex][index];
                if (column == 0)
                    continue;

                // The whole column is marked as Pattern, alternating dark and light by row; the
                // writes below add dark modules on both sides in rows 1-2 and in rows height-3 to
                // height-2.
                for (var y = 0; y < height; ++y)
                    flags[y * width + column] = (byte)(Color.Pattern | ((y & 1) == 0 ? Flag.Dark : Flag.Light));

                // Top
                flags[width + column - 1] = (byte)(Color.Pattern | Flag.Dark);
                flags[width * 2 + column - 1] = (byte)(Color.Pattern | Flag.Dark);
                flags[width + column + 1] = (byte)(Color.Pattern | Flag.Dark);
                flags[width * 2 + column + 1] = (byte)(Color.Pattern | Flag.Dark);

                // Bottom
                flags[width * (height - 3) + column - 1] = (byte)(Color.Pattern | Flag.Dark);
                flags[width * (height - 2) + column - 1] = (byte)(Color.Pattern | Flag.Dark);
                flags[width * (height - 3) + column + 1] = (byte)(Color.Pattern | Flag.Dark);
                flags[width * (height - 2) + column + 1] = (byte)(Color.Pattern | Flag.Dark);
            }
        }

        // Reserves the 5×3 block at rows 1-5, columns 8-10 (the one TryReadFormatInformation
        // reads) and a second block at rows height-6 to height-2, columns width-8 to width-6.
        for (var y = 0; y < 5; ++y)
        {
            for (var x = 0; x < 3; ++x)
            {
                flags[width * (y + 1) + x + 8] = Color.Reserved | Flag.Light;
                flags[width * (height - 6) + width * y + x + width - 8] = Color.Reserved | Flag.Light;
            }
        }

        // Column 11 in rows 1-3 holds format bits 15-17; the three cells in row height-6 extend
        // the lower reserved block.
        flags[width + 11] = Color.Reserved | Flag.Light;
        flags[width * 2 + 11] = Color.Reserved | Flag.Light;
        flags[width * 3 + 11] = Color.Reserved | Flag.Light;
        flags[width * (height - 6) + width - 5] = Color.Reserved | Flag.Light;
        flags[width * (height - 6) + width - 4] = Color.Reserved | Flag.Light;
        flags[width * (height - 6) + width - 3] = Color.Reserved | Flag.Light;
    }

    /// <summary>
    /// The low bit of a flag byte: whether a function module is drawn dark or light.
    /// </summary>
    private static class Flag
    {
        public const byte Light = 0;
        public const byte Dark = 1;
    }

    /// <summary>
    /// The upper nibble of a flag byte; any non-zero value makes TryReadModuleData skip the module.
    /// </summary>
    private static class Color
    {
        public const byte Pattern = 1 << 4;
        public const byte Reserved = 2 << 4;
    }

    /// <summary>
    /// Wraps the grid and undoes the data mask on every read.
    /// </summary>
    private readonly struct MatrixHolder(bool[,] matrix)
    {
        public readonly bool[,] Matrix = matrix;

        public int GetBit(int row, int column)
        {
            var value = Matrix[row, column] ? 1 : 0;
            // The mask flips modules where row / 2 + column / 3 is even: row 3, column 4 gives 1 +
            // 1 = 2 and is flipped, while row 2, column 1 gives 1 and is kept.
            if ((row / 2 + column / 3) % 2 == 0)
                value ^= 1;
            return value;
        }
    }

    /// <summary>
    /// Reads bits most significant first. It is a mutable struct, so calls must go through one
    /// variable, because a copy keeps its own position.
    /// </summary>
    private struct BitReader(byte[] data)
    {
        public int BitPosition;
        public int BitLength = data.Length * 8;
        public byte[] Data = data;

        public int ReadBits(int bitLength)
        {
            // A request past the end returns -1 and leaves the position unchanged.
            if (BitPosition + bitLength > BitLength)
                return -1;

            var value = 0;
            for (var index = 0; index < bitLength; ++index)
            {
                // BitPosition >> 3 picks the byte and BitPosition & 7 the bit counted from the
                // top: position 10 reads byte 1 with mask 0x20.
                var bit = ((Data[BitPosition >> 3] & (0x80 >> (BitPosition & 0x7))) != 0) ? 1 : 0;
                value = (value << 1) | bit;
                ++BitPosition;
            }

            return value;
        }
    }
}
