/*
 * Turns a dark/light module matrix of a rectangular Micro QR symbol into text. TryDecode runs a
 * fixed pipeline. The matrix size picks one of 32 version indexes, which is shared by all the
 * per-version tables, and ReadFormat gets the error-correction level from the format bits.
 * SetupGrid then flags every function module, so CollectBits can read the remaining modules in
 * zigzag order and undo the mask. The resulting codewords are deinterleaved into blocks,
 * Reed-Solomon corrected per block and parsed as one segment. A failing step makes TryDecode
 * return false with a null text.
 */
using System.Numerics;
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Dekodiert rechteckige Micro QR (rMQR) anhand ihrer binären Matrix.
/// </summary>
public static partial class RectMicroQrReader
{
    /// <summary>
    /// GF(256) arithmetic for block correction, built with 285 as the primitive polynomial
    /// argument, created once and shared by every decode call.
    /// </summary>
    private static readonly RsField Field = new(256, 285);

    /// <summary>
    /// Height and Width are read pairwise: index i is the version whose symbol is Height[i] rows by
    /// Width[i] columns. For example, index 0 is 7x43 and index 31 is 17x139. That index selects
    /// the entry in every other per-version table here.
    /// </summary>
    private static readonly int[] Height = [7, 7, 7, 7, 7, 9, 9, 9, 9, 9, 11, 11, 11, 11, 11, 11,
        13, 13, 13, 13, 13, 13, 15, 15, 15, 15, 15, 17, 17, 17, 17, 17];

    private static readonly int[] Width = [43, 59, 77, 99, 139, 43, 59, 77, 99, 139, 27, 43, 59, 77, 99, 139,
        27, 43, 59, 77, 99, 139, 43, 59, 77, 99, 139, 43, 59, 77, 99, 139];

    /// <summary>
    /// Data codeword counts, indexed first by the level read from the format (0 or 1) and then by
    /// version. The rest of TotalCodewords[version] are correction codewords: version 0 at level 0
    /// has 6 data and 13 - 6 = 7 correction codewords.
    /// </summary>
    private static readonly int[][] DataCodewords = [
        [6, 12, 20, 28, 44, 12, 21, 31, 42, 63, 7, 19, 31, 43, 57, 84, 12, 27, 38, 53, 73,
         106, 33, 48, 67, 88, 127, 39, 56, 78, 100, 152],
        [3, 7, 10, 14, 24, 7, 11, 17, 22, 33, 5, 11, 15, 23, 29, 42, 7, 13, 20, 29, 35,
         54, 15, 26, 31, 48, 69, 21, 28, 38, 56, 76]
    ];

    /// <summary>
    /// Data plus correction codewords per version; TryDecode reads exactly eight times this many
    /// bits from the symbol.
    /// </summary>
    private static readonly int[] TotalCodewords = [13, 21, 32, 44, 68, 21, 33, 49, 66, 99,
        15, 31, 47, 67, 89, 132, 21, 41, 60, 85, 113, 166, 51, 74, 103, 136, 199,
        61, 88, 122, 160, 232];

    /// <summary>
    /// Bit widths of the character count after the mode indicator, per version, for numeric,
    /// alphanumeric and byte mode respectively.
    /// </summary>
    private static readonly int[] NumericCci = [4, 5, 6, 7, 7, 5, 6, 7, 7, 8, 4, 6, 7, 7, 8,
        8, 5, 6, 7, 7, 8, 8, 7, 7, 8, 8, 9, 7, 8, 8, 8, 9];

    private static readonly int[] AlphanumericCci = [3, 5, 5, 6, 6, 5, 5, 6, 6, 7, 4, 5, 6, 6,
        7, 7, 5, 6, 6, 7, 7, 8, 6, 7, 7, 7, 8, 6, 7, 7, 8, 8];

    private static readonly int[] ByteCci = [3, 4, 5, 5, 6, 4, 5, 5, 6, 6, 3, 5, 5, 6, 6,
        7, 4, 5, 6, 6, 7, 7, 6, 6, 7, 7, 7, 6, 6, 7, 7, 8];

    /// <summary>
    /// Number of Reed-Solomon blocks, indexed by level and then version like DataCodewords;
    /// DeinterleaveAndCorrect splits the codewords across this many blocks.
    /// </summary>
    private static readonly int[][] Blocks = [
        [1, 1, 1, 1, 1, 1, 1, 1, 1, 2, 1, 1, 1, 1, 2, 2, 1, 1, 1, 2, 2, 3,
         1, 1, 2, 2, 3, 1, 2, 2, 3, 4],
        [1, 1, 1, 1, 2, 1, 1, 2, 2, 3, 1, 1, 2, 2, 2, 3, 1, 1, 2, 2, 3, 4,
         2, 2, 3, 4, 5, 2, 2, 3, 4, 6]
    ];

    /// <summary>
    /// Columns of the vertical alignment lines for widths 43, 59, 77, 99 and 139, in that order. A
    /// 0 pads rows with fewer lines and is skipped. SetupGrid picks the row by matching the width
    /// against the first five Width entries.
    /// </summary>
    private static readonly int[][] TableD1 = [
        [21, 0, 0, 0], [19, 39, 0, 0], [25, 51, 0, 0], [23, 49, 75, 0], [27, 55, 83, 111]
    ];

    /// <summary>
    /// Expected 18-bit left format patterns. Entry i stands for level i / 32 and version i % 32, so
    /// the first 32 entries are level 0 and the next 32 are level 1. ReadFormat picks the nearest
    /// one by Hamming distance.
    /// </summary>
    private static readonly uint[] FormatInfoLeft = [ 129714, 124311,
  121821, 115960, 112748, 108361, 104707, 99878, 98062, 90155, 89697, 82244, 81360, 74485,
  72895, 66458, 61898, 61167, 53413, 53120, 45844, 44081, 37499, 36190, 29814, 27475, 21785,
  19004, 13992, 10637, 6087, 2274, 258919, 257090, 250376, 249133, 242105, 241308, 233686,
  233459, 227035, 223742, 219060, 215185, 209925, 207648, 202090, 199247, 194591, 190266, 186736,
  181845, 178881, 173540, 170926, 165003, 163235, 156294, 154828, 148457, 147325, 139352, 138770, 131383
    ];

    /// <summary>
    /// Alphanumeric character set: a character's position here is its value, so a pair value ranges
    /// up to 45 * 45 - 1.
    /// </summary>
    private const string Alphanumeric = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    /// <summary>Versucht, den Text aus einem rechteckigen Micro QR zu lesen.</summary>
    public static bool TryDecode(bool[,] matrix, out string? text)
    {
        text = null;
        if (matrix is null)
        {
            return false;
        }

        // The matrix is indexed [row, column] and must match a listed size exactly, so any
        // surrounding margin makes the lookup fail.
        var height = matrix.GetLength(0);
        var width = matrix.GetLength(1);

        // Version anhand von Höhe / Breite bestimmen.
        var version = -1;
        // Each height/width pair occurs once in the tables, so at most one version can match.
        for (var i = 0; i < 32; i++)
        {
            if (Height[i] == height && Width[i] == width)
            {
                version = i;
                break;
            }
        }

        if (version < 0)
        {
            return false;
        }

        // The level must come from the format bits, because the size alone does not say how many
        // codewords are data.
        if (!ReadFormat(matrix, width, version, out var level))
        {
            return false;
        }

        // One byte per module in row-major order. SetupGrid sets flag 0x10 or 0x20 in the high
        // nibble of function modules, and CollectBits skips any cell with a high-nibble bit.
        var grid = new byte[height * width];
        SetupGrid(grid, width, height);

        var total = TotalCodewords[version];
        var totalBits = total * 8;
        var bits = new int[totalBits];
        if (!CollectBits(matrix, grid, width, height, totalBits, bits))
        {
            return false;
        }

        // Packs the bits into codewords most significant bit first: bits 1,0,1,0,0,0,0,0 become
        // 0xA0.
        var full = new byte[total];
        for (var i = 0; i < total; i++)
        {
            byte value = 0;
            for (var j = 0; j < 8; j++)
            {
                if (bits[i * 8 + j] != 0)
                {
                    value |= (byte)(0x80 >> j);
                }
            }

            full[i] = value;
        }

        // The datastream holds only the corrected data codewords of all blocks, in block order;
        // correction codewords are dropped.
        if (!DeinterleaveAndCorrect(full, version, level, out var datastream) || datastream is null)
        {
            return false;
        }

        return DecodeDatastream(datastream, version, out text);
    }

    /// <summary>
    /// Only the format copy beside the finder is read; the copy near the sub-finder is ignored.
    /// </summary>
    private static bool ReadFormat(bool[,] matrix, int width, int version, out int level)
    {
        level = 0;
        uint f0 = 0;
        // The area at rows 1 to 5, columns 8 to 10 fills bits 0 to 14 column by column (bit =
        // column * 5 + row). Column 11, rows 1 to 3, supplies bits 15 to 17.
        for (var row = 0; row < 5; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                if (matrix[row + 1, column + 8])
                {
                    f0 |= 1u << (column * 5 + row);
                }
            }
        }

        if (matrix[1, 11])
        {
            f0 |= 1u << 15;
        }

        if (matrix[2, 11])
        {
            f0 |= 1u << 16;
        }

        if (matrix[3, 11])
        {
            f0 |= 1u << 17;
        }

        // Only a strictly smaller distance replaces best, so on a tie the earlier entry wins, and
        // level 0 is preferred over level 1.
        var best = -1;
        var bestErrors = int.MaxValue;
        for (var i = 0; i < FormatInfoLeft.Length; i++)
        {
            var errors = BitOperations.PopCount(FormatInfoLeft[i] ^ f0);
            if (errors < bestErrors)
            {
                bestErrors = errors;
                best = i;
            }
        }

        // Up to 4 wrong bits are tolerated, but the matched entry must name the same version as
        // the matrix size. Example: best = 37 means version 37 % 32 = 5 and level 37 / 32 = 1.
        if (best < 0 || bestErrors > 4 || best % 32 != version)
        {
            return false;
        }

        level = best / 32;
        return true;
    }

    /// <summary>
    /// Fills bits in placement order, skipping every flagged module, and returns false if the walk
    /// ends before totalBits bits are found.
    /// </summary>
    private static bool CollectBits(bool[,] matrix, byte[] grid, int width, int height,
        int totalBits, int[] bits)
    {
        // A dark module reads as 1. For example, (row 0, column 0) gives (0 + 0) % 2 == 0 and is
        // inverted, while (row 2, column 0) gives (1 + 0) % 2 == 1 and is kept.
        int SymbolBit(int row, int column)
        {
            var darkModule = matrix[row, column] ? 1 : 0;
            if ((row / 2 + column / 3) % 2 == 0)
            {
                // Maske 0 wurde beim Kodieren angewandt - wieder auflösen.
                darkModule ^= 1;
            }

            return darkModule;
        }

        // The walk covers two-column strips from the right, starting with columns width - 2 and
        // width - 3 at the bottom row. layer counts finished strips, and direction 1 means moving
        // up.
        var column = width - 3;
        var direction = 1;
        var layer = 0;
        var row = height - 1;
        var taken = 0;
        var steps = 0;
        // The step cap ends the loop even if the grid leaves too few free modules; each step
        // visits one row of one strip.
        var maxSteps = width * height * 4;
        while (taken < totalBits && steps++ < maxSteps)
        {
            var x = column - layer * 2;
            var rowOffset = row * width;
            // Within a strip, the right column of each row is read before the left one.
            if (x + 1 < width && (grid[rowOffset + x + 1] & 0xF0) == 0)
            {
                bits[taken++] = SymbolBit(row, x + 1);
            }

            // The strips pair the columns width - 2 and width - 3 down to 1 and 0, so x stays at 0 or above.
            if (taken < totalBits && x >= 0 && (grid[rowOffset + x] & 0xF0) == 0)
            {
                bits[taken++] = SymbolBit(row, x);
            }

            // On passing the top or bottom edge, the walk stays on that edge row, moves one strip
            // left and reverses direction.
            if (direction == 1)
            {
                row--;
                if (row == -1)
                {
                    layer++;
                    row = 0;
                    direction = 0;
                }
            }
            else
            {
                row++;
                if (row == height)
                {
                    layer++;
                    row = height - 1;
                    direction = 1;
                }
            }
        }

        return taken == totalBits;
    }

    /// <summary>Verteilt die Codewörter auf die Blöcke, korrigiert sie und setzt die Daten zusammen.</summary>
    private static bool DeinterleaveAndCorrect(byte[] full, int version, int level,
        out byte[]? datastream)
    {
        datastream = null;
        // Each block gets data / numBlocks data codewords, and the last data % numBlocks blocks
        // get one more; all blocks get the same number of correction codewords. Example: version 9
        // at level 0 has 63 data and 99 total codewords in 2 blocks, so block 0 holds 31 data,
        // block 1 holds 32, and each has 36 / 2 = 18 correction codewords.
        var data = DataCodewords[level][version];
        var totalEc = TotalCodewords[version] - data;
        var numBlocks = Blocks[level][version];
        var dataInBlock = data / numBlocks;
        var shortBlocks = numBlocks - data % numBlocks;
        var ecInBlock = totalEc / numBlocks;

        var result = new List<byte>(data);
        for (var block = 0; block < numBlocks; block++)
        {
            var blockDataLength = dataInBlock + (block >= shortBlocks ? 1 : 0);
            var blockCodewords = new int[blockDataLength + ecInBlock];
            // Data codewords are interleaved round robin, so codeword i of block b sits at full[i
            // * numBlocks + b].
            for (var i = 0; i < dataInBlock; i++)
            {
                blockCodewords[i] = full[i * numBlocks + block];
            }

            // A long block takes its extra codeword from the tail of the data section; in the
            // example, block 1's 32nd codeword is full[31 * 2 + 0] = full[62].
            if (block >= shortBlocks)
            {
                blockCodewords[dataInBlock] = full[dataInBlock * numBlocks + (block - shortBlocks)];
            }

            // Correction codewords follow all data codewords and are interleaved the same way,
            // starting at full[data].
            for (var i = 0; i < ecInBlock; i++)
            {
                blockCodewords[blockDataLength + i] = full[data + (i * numBlocks) + block];
            }

            // Roots start at a^0 (first consecutive root 0); one uncorrectable block fails the
            // whole symbol.
            if (!ReedSolomonDecoder.TryDecode(blockCodewords, ecInBlock, Field, 0,
                    out var corrected) || corrected is null)
            {
                return false;
            }

            for (var i = 0; i < blockDataLength; i++)
            {
                result.Add((byte)corrected[i]);
            }
        }

        datastream = [.. result];
        return true;
    }

    /// <summary>
    /// Parses a single segment: a 3-bit mode, a character count whose width depends on mode and
    /// version, then the characters. Bits after that segment are not read, and modes other than 1,
    /// 2 and 3 fail.
    /// </summary>
    private static bool DecodeDatastream(byte[] data, int version, out string? text)
    {
        text = null;
        var pos = 0;
        var total = data.Length * 8;

        // Reads width bits MSB first from pos. If fewer than width bits remain, it returns -1
        // without consuming any, and every caller treats that as failure.
        int Read(int width)
        {
            if (pos + width > total)
            {
                return -1;
            }

            var value = 0;
            for (var i = 0; i < width; i++)
            {
                var bit = (data[pos >> 3] & (0x80 >> (pos & 7))) != 0 ? 1 : 0;
                value = (value << 1) | bit;
                pos++;
            }

            return value;
        }

        var mode = Read(3);
        if (mode < 1 || mode > 3)
        {
            return false;
        }

        var lengthBits = mode switch
        {
            1 => NumericCci[version],
            2 => AlphanumericCci[version],
            _ => ByteCci[version]
        };
        var count = Read(lengthBits);
        if (count < 0)
        {
            return false;
        }

        var builder = new StringBuilder();
        switch (mode)
        {
            case 1:
                // Numeric digits are packed three per 10 bits, plus a 7-bit group for two leftover
                // digits or a 4-bit group for one. Example: count 7 reads two 10-bit groups and
                // one 4-bit digit.
                for (var left = count; left >= 3; left -= 3)
                {
                    var value = Read(10);
                    if (value < 0 || value > 999)
                    {
                        return false;
                    }

                    // D3 keeps leading zeros, so the group value 7 yields "007".
                    builder.Append(value.ToString("D3", System.Globalization.CultureInfo.InvariantCulture));
                }

                if (count % 3 == 2)
                {
                    var value = Read(7);
                    if (value < 0 || value > 99)
                    {
                        return false;
                    }

                    builder.Append(value.ToString("D2", System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (count % 3 == 1)
                {
                    var value = Read(4);
                    if (value < 0 || value > 9)
                    {
                        return false;
                    }

                    builder.Append((char)('0' + value));
                }

                break;

            case 2:
                // Each pair of characters shares 11 bits as first * 45 + second. Value 1234 gives
                // Alphanumeric[27] = 'R', then Alphanumeric[19] = 'J'. An odd count ends with one
                // 6-bit character.
                for (var left = count; left >= 2; left -= 2)
                {
                    var value = Read(11);
                    if (value < 0 || value >= 45 * 45)
                    {
                        return false;
                    }

                    builder.Append(Alphanumeric[value / 45]);
                    builder.Append(Alphanumeric[value % 45]);
                }

                if (count % 2 == 1)
                {
                    var value = Read(6);
                    if (value < 0 || value >= Alphanumeric.Length)
                    {
                        return false;
                    }

                    builder.Append(Alphanumeric[value]);
                }

                break;

            default:
                // Byte mode reads count bytes of 8 bits each; Latin-1 maps each byte to the
                // character with the same code.
                var bytes = new byte[count];
                for (var i = 0; i < count; i++)
                {
                    var value = Read(8);
                    if (value < 0)
                    {
                        return false;
                    }

                    bytes[i] = (byte)value;
                }

                builder.Append(Encoding.Latin1.GetString(bytes));
                break;
        }

        text = builder.ToString();
        return true;
    }

    /// <summary>
    /// Flags the 7x7 finder square at the top-left of a grid whose rows are size wide, with 0x10 as
    /// the flag and bit 0 as the module color.
    /// </summary>
    private static void PlaceFinder(byte[] grid, int size)
    {
        // 7x7-Suchmuster, je Zeile ein Bitmuster (Bit 0x40 = erste Spalte).
        int[] pattern = [0x7F, 0x41, 0x5D, 0x5D, 0x5D, 0x41, 0x7F];
        for (var row = 0; row < 7; row++)
        {
            for (var column = 0; column < 7; column++)
            {
                // The pattern reads the same when transposed, so indexing by column * size + row
                // still yields the same square.
                grid[(column * size) + row] =
                    (byte)(0x10 | ((pattern[column] & (0x40 >> row)) != 0 ? 0x01 : 0x00));
            }
        }
    }

    /// <summary>
    /// Flags every function module of the symbol so CollectBits skips it. Later writes overwrite
    /// earlier ones in shared cells, but the reader only tests the high nibble, so any flag
    /// excludes a cell.
    /// </summary>
    private static void SetupGrid(byte[] grid, int width, int height)
    {
        // Rows of the 5x5 sub-finder for the bottom-right corner, with bit 0x10 as the first
        // module.
        int[] modeAMessage = [0x1F, 0x11, 0x15, 0x11, 0x1F];

        // Rand-Taktmuster.
        for (var column = 0; column < width; column++)
        {
            // The top, bottom, left and right edges are flagged 0x20, dark on even positions; the
            // corner patterns written later replace some of these cells.
            grid[column] = (byte)(0x20 | ((column & 1) == 0 ? 0x01 : 0x00));
            grid[((height - 1) * width) + column] =
                (byte)(0x20 | ((column & 1) == 0 ? 0x01 : 0x00));
        }

        for (var row = 0; row < height; row++)
        {
            grid[row * width] = (byte)(0x20 | ((row & 1) == 0 ? 0x01 : 0x00));
            grid[(row * width) + width - 1] =
                (byte)(0x20 | ((row & 1) == 0 ? 0x01 : 0x00));
        }

        PlaceFinder(grid, width);

        // Teil-Suchmuster unten rechts.
        for (var row = 0; row < 5; row++)
        {
            for (var column = 0; column < 5; column++)
            {
                // Covers rows height - 5 to height - 1 and columns width - 5 to width - 1.
                grid[((row + height - 5) * width) + (width - 5) + column] =
                    (byte)(0x10 | ((modeAMessage[column] & (0x10 >> row)) != 0 ? 0x01 : 0x00));
            }
        }

        // Eckmuster.
        grid[(height - 2) * width] = 0x11;
        // Bottom-left cells (height - 2, 0), (height - 2, 1) and (height - 1, 1) are set here, and
        // top-right cells (0, width - 2), (1, width - 2) and (1, width - 1) follow; 0x11 means
        // dark.
        grid[((height - 2) * width) + 1] = 0x10;
        grid[((height - 1) * width) + 1] = 0x11;
        grid[width - 2] = 0x11;
        grid[(width * 2) - 2] = 0x10;
        grid[(width * 2) - 1] = 0x11;

        // Trennlinien rechts und unterhalb des Suchmusters.
        for (var row = 0; row < 7; row++)
        {
            grid[(row * width) + 7] = 0b100000;
        }

        // With height 7 the finder spans the full height, so there is no row below it to separate.
        if (height > 7)
        {
            for (var column = 0; column < 8; column++)
            {
                grid[(7 * width) + column] = 0b100000;
            }
        }

        // Ausrichtungsmuster mit vertikalen Taktlinien (breitere Versionen).
        if (width > 27)
        {
            // Maps width 43, 59, 77, 99 or 139 to its TableD1 row; width 27 skips this block
            // entirely.
            var sizeIndex = 0;
            for (var i = 0; i < 5; i++)
            {
                if (width == Width[i])
                {
                    sizeIndex = i;
                    break;
                }
            }

            for (var i = 0; i < 4; i++)
            {
                var distance = TableD1[sizeIndex][i];
                if (distance == 0)
                {
                    continue;
                }

                // Each listed column becomes a vertical line over the full height, dark on even
                // rows. The cells on both sides of it in rows 1, 2, height - 3 and height - 2 are
                // flagged dark.
                for (var j = 0; j < height; j++)
                {
                    grid[j * width + distance] =
                        (byte)(0x10 | ((j & 1) == 0 ? 0x01 : 0x00));
                }

                grid[width + distance - 1] = 0x11;
                grid[(width * 2) + distance - 1] = 0x11;
                grid[width + distance + 1] = 0x11;
                grid[(width * 2) + distance + 1] = 0x11;
                grid[(width * (height - 3)) + distance - 1] = 0x11;
                grid[(width * (height - 2)) + distance - 1] = 0x11;
                grid[(width * (height - 3)) + distance + 1] = 0x11;
                grid[(width * (height - 2)) + distance + 1] = 0x11;
            }
        }

        // Formatinformation neben dem Suchmuster und dem Teil-Suchmuster.
        for (var row = 0; row < 5; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                // The left area covers the cells ReadFormat reads, and the right area covers rows
                // height - 6 to height - 2, columns width - 8 to width - 6.
                grid[(width * (row + 1)) + column + 8] = 0b100000;
                grid[(width * (height - 6)) + (width * row) + column + width - 8] =
                    0b100000;
            }
        }

        // Restliche Formatinformation neben dem Suchmuster.
        grid[width + 11] = 0b100000;
        grid[(width * 2) + 11] = 0b100000;
        grid[(width * 3) + 11] = 0b100000;

        // Restliche Formatinformation über dem Teil-Suchmuster.
        grid[(width * (height - 6)) + width - 5] = 0b100000;
        grid[(width * (height - 6)) + width - 4] = 0b100000;
        grid[(width * (height - 6)) + width - 3] = 0b100000;
    }
}
