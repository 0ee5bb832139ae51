/*
 * Builds an rMQR matrix at one fixed level. Encode picks the narrowest mode and the smallest-area
 * version that holds the text. Build writes mode, count, payload, terminator and pad codewords,
 * Interleave splits them into Reed-Solomon blocks, PlaceData fills the free modules under the
 * mask, and DrawFormat writes both format copies last. Geometry, capacities, count widths, the
 * function grid and the left format word all come from RectMicroQrReader, so encoder and reader
 * share one set of tables.
 */
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Kodiert rechteckige Micro-QR-Codes (rMQR, ISO/IEC 23941) mit der Fehlerkorrekturstufe M in die
/// Version mit der kleinsten Flaeche, die den Text fasst.
/// </summary>
public static class RectMicroQr
{
    /// <summary>Das rechte Formatwort ist das linke mit einer anderen Maske.</summary>
    private const int LeftFormatMask = 0x1FAB2;
    private const int RightFormatMask = 0x20A7B;

    private const string Alphanumeric = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    /// <summary>Kodiert den Text; [Zeile, Spalte].</summary>
    /// <exception cref="QrEncodingException">Der Text passt in keine rMQR-Version oder enthaelt
    /// Zeichen ausserhalb von ISO-8859-1.</exception>
    public static bool[,] Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0)
        {
            throw new QrEncodingException("Der Text ist leer.");
        }

        // This single value is passed to every capacity, block and format lookup, so no other
        // level is ever produced.
        const int level = 0;
        // These are the 3-bit mode indicators written first: 1 for numeric, 2 for alphanumeric, 3
        // for byte. Fits, PayloadBits and Build switch on these numbers.
        var mode = QrDataEncoder.SelectNarrowestMode(text) switch
        {
            QrEncodingMode.Numeric => 1,
            QrEncodingMode.Alphanumeric => 2,
            _ => 3,
        };

        // Every version is tested and the smallest area is kept. Because the comparison is strict,
        // the earlier version wins when two areas are equal.
        var best = -1;
        for (var version = 0; version < RectMicroQrReader.VersionCount; version++)
        {
            var fits = Fits(text, mode, level, version);
            var area = RectMicroQrReader.VersionHeight(version) * RectMicroQrReader.VersionWidth(version);
            if (fits && (best < 0 || area < RectMicroQrReader.VersionHeight(best) * RectMicroQrReader.VersionWidth(best)))
            {
                best = version;
            }
        }

        if (best < 0)
        {
            throw new QrEncodingException($"Der Text ({text.Length} Zeichen) passt in keine rMQR-Version.");
        }

        return Build(text, mode, level, best);
    }

    private static bool Fits(string text, int mode, int level, int version)
    {
        var countBits = RectMicroQrReader.CharacterCountBits(mode, version);
        // The length must fit the count field (3 bits allow at most 7 characters), and mode, count
        // and payload bits must fit the data capacity. Terminator and padding may be cut short, so
        // they are not counted here.
        return text.Length < 1 << countBits
            && PayloadBits(text, mode) + 3 + countBits <= RectMicroQrReader.DataCodewordCount(level, version) * 8;
    }

    /// <summary>
    /// Numeric: 8 digits need 2 * 10 + 7 = 27 bits. Alphanumeric: 5 characters need 2 * 11 + 6 = 28
    /// bits. Byte mode assumes Latin-1's one byte per character.
    /// </summary>
    private static int PayloadBits(string text, int mode) => mode switch
    {
        1 => text.Length / 3 * 10 + (text.Length % 3) switch { 1 => 4, 2 => 7, _ => 0 },
        2 => text.Length / 2 * 11 + text.Length % 2 * 6,
        _ => text.Length * 8,
    };

    private static bool[,] Build(string text, int mode, int level, int version)
    {
        var height = RectMicroQrReader.VersionHeight(version);
        var width = RectMicroQrReader.VersionWidth(version);
        var dataCount = RectMicroQrReader.DataCodewordCount(level, version);

        var buffer = new QrBitBuffer();
        buffer.Append(mode, 3);
        buffer.Append(text.Length, RectMicroQrReader.CharacterCountBits(mode, version));
        switch (mode)
        {
            case 1:
                for (var index = 0; index < text.Length; index += 3)
                {
                    var group = text.Substring(index, Math.Min(3, text.Length - index));
                    buffer.Append(int.Parse(group, System.Globalization.CultureInfo.InvariantCulture), group.Length * 3 + 1);
                }
                break;
            case 2:
                for (var index = 0; index < text.Length; index += 2)
                {
                    if (index + 1 < text.Length)
                    {
                        buffer.Append(Alphanumeric.IndexOf(text[index]) * 45 + Alphanumeric.IndexOf(text[index + 1]), 11);
                    }
                    else
                    {
                        buffer.Append(Alphanumeric.IndexOf(text[index]), 6);
                    }
                }
                break;
            default:
                foreach (var value in Encoding.Latin1.GetBytes(text))
                {
                    buffer.Append(value, 8);
                }
                break;
        }

        // Terminator (hoechstens drei Nullbits), Nullbits bis zur Bytegrenze, dann Fuellwoerter.
        buffer.Append(0, Math.Min(3, dataCount * 8 - buffer.BitLength));
        // Fits keeps the bits within the capacity. The capacity is a whole number of bytes, so
        // padding up to the next byte boundary cannot go past it.
        while (buffer.BitLength % 8 != 0)
        {
            buffer.AppendBit(false);
        }

        var data = new List<byte>(buffer.ToCodewords());
        for (var pad = 0; data.Count < dataCount; pad++)
        {
            data.Add(pad % 2 == 0 ? (byte)0xEC : (byte)0x11);
        }

        var codewords = Interleave(data, level, version);
        var grid = RectMicroQrReader.FunctionGrid(width, height);
        // The matrix starts from the grid's function-pattern colours in bit 0x01. Modules whose
        // high nibble is set are reserved, and PlaceData skips them.
        var matrix = new bool[height, width];
        for (var row = 0; row < height; row++)
        {
            for (var column = 0; column < width; column++)
            {
                matrix[row, column] = (grid[row * width + column] & 0x01) != 0;
            }
        }

        PlaceData(matrix, grid, width, height, codewords);
        // The format is drawn after the data, onto reserved modules, and the data mask is not
        // applied to it.
        DrawFormat(matrix, width, height, RectMicroQrReader.LeftFormatWord(level, version));
        return matrix;
    }

    /// <summary>Teilt die Daten auf die Bloecke (die kurzen vorn), rechnet je Block die
    /// Fehlerkorrektur und verschraenkt Daten und Korrektur reihum.</summary>
    private static byte[] Interleave(List<byte> data, int level, int version)
    {
        var blocks = RectMicroQrReader.BlockCount(level, version);
        // Example: 13 data codewords in 2 blocks give shortLength 6 and shortBlocks 1, so block 0
        // holds 6 codewords and block 1 holds 7.
        var ecPerBlock = (RectMicroQrReader.TotalCodewordCount(version) - data.Count) / blocks;
        var shortLength = data.Count / blocks;
        var shortBlocks = blocks - data.Count % blocks;
        var dataBlocks = new byte[blocks][];
        var ecBlocks = new byte[blocks][];
        var offset = 0;
        for (var block = 0; block < blocks; block++)
        {
            var length = shortLength + (block >= shortBlocks ? 1 : 0);
            dataBlocks[block] = data.GetRange(offset, length).ToArray();
            ecBlocks[block] = ReedSolomonEncoder.ComputeErrorCorrection(dataBlocks[block], ecPerBlock);
            offset += length;
        }

        var result = new List<byte>(RectMicroQrReader.TotalCodewordCount(version));
        // The rounds run up to shortLength inclusive, so in the last round only the long blocks
        // add a codeword; in the example above, that is block 1's seventh.
        for (var round = 0; round <= shortLength; round++)
        {
            foreach (var block in dataBlocks)
            {
                if (round < block.Length)
                {
                    result.Add(block[round]);
                }
            }
        }

        for (var round = 0; round < ecPerBlock; round++)
        {
            foreach (var block in ecBlocks)
            {
                result.Add(block[round]);
            }
        }

        return [.. result];
    }

    /// <summary>Setzt die Bits in der Zickzackfolge, in der RectMicroQrReader sie liest, und
    /// kehrt sie unter der Maske ((Zeile / 2 + Spalte / 3) gerade) um.</summary>
    private static void PlaceData(bool[,] matrix, byte[] grid, int width, int height, byte[] codewords)
    {
        // The walk starts at columns width-2 and width-3 at the bottom and moves upward. Once the
        // codewords run out, the remaining free modules get data bit 0 before the mask.
        var totalBits = codewords.Length * 8;
        var taken = 0;
        var column = width - 3;
        var direction = 1;
        var layer = 0;
        var row = height - 1;

        void Set(int r, int c)
        {
            var bit = taken < totalBits && (codewords[taken >> 3] >> (7 - (taken & 7)) & 1) != 0;
            taken++;
            // C# evaluates == before ^, so the bit is inverted wherever r / 2 + c / 3 is even: at
            // row 0, column 0, but not at row 2, column 0.
            matrix[r, c] = bit ^ (r / 2 + c / 3) % 2 == 0;
        }

        // x can reach -1; in that pass only column 0 is visited, through x + 1.
        while (column - layer * 2 >= -1)
        {
            var x = column - layer * 2;
            if (x + 1 < width && (grid[row * width + x + 1] & 0xF0) == 0)
            {
                Set(row, x + 1);
            }

            if (x >= 0 && (grid[row * width + x] & 0xF0) == 0)
            {
                Set(row, x);
            }

            if (direction == 1)
            {
                row--;
                // At an edge, the walk moves two columns left, reverses direction and starts again
                // on the same edge row.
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
    }

    /// <summary>Links: Bit Spalte * 5 + Zeile in Zeilen 1 bis 5 der Spalten 8 bis 10, Bits 15 bis 17
    /// in Spalte 11; rechts dasselbe vor dem Teil-Suchmuster.</summary>
    private static void DrawFormat(bool[,] matrix, int width, int height, int left)
    {
        // XOR with the left mask removes it and XOR with the right mask applies the other mask, so
        // one computed word serves both copies.
        var right = left ^ LeftFormatMask ^ RightFormatMask;
        for (var row = 0; row < 5; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                matrix[row + 1, column + 8] = (left >> (column * 5 + row) & 1) != 0;
                // Right copy: bits 0 to 14 go in rows height-6 to height-2 of columns width-8 to
                // width-6.
                matrix[height - 6 + row, width - 8 + column] = (right >> (column * 5 + row) & 1) != 0;
            }
        }

        for (var bit = 0; bit < 3; bit++)
        {
            matrix[bit + 1, 11] = (left >> (15 + bit) & 1) != 0;
            // Right copy: bits 15 to 17 go in row height-6, columns width-5 to width-3.
            matrix[height - 6, width - 5 + bit] = (right >> (15 + bit) & 1) != 0;
        }
    }
}
