/*
 * Reads a Micro QR matrix back into text by reversing MicroQr's steps and reusing its tables,
 * function map, module order and mask routine. TryDecode gets the version from the side length and
 * transposes the matrix into the encoder's [column, row] layout. It then lets ReadFormat pick the
 * symbol number and mask, unmasks the modules, collects the data bits and passes them to the
 * Reed-Solomon decoder. DecodeBits turns the corrected bits into text. Each failure returns false
 * instead of throwing.
 */
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Dekodiert Micro-QR-Codes (M1 bis M4) aus ihrer Modulmatrix, [Zeile, Spalte].
/// </summary>
public static class MicroQrReader
{
    private static readonly RsField Field = new(256, 0x11D);

    /// <summary>Versucht, den Text eines Micro-QR-Codes zu lesen.</summary>
    public static bool TryDecode(bool[,] matrix, out string? text)
    {
        text = null;
        if (matrix is null)
        {
            return false;
        }

        var size = matrix.GetLength(0);
        // Only square matrices of side 11, 13, 15 or 17 can be M1 to M4; all other sizes are
        // rejected before any module is read.
        if (size != matrix.GetLength(1) || size < 11 || size > 17 || size % 2 == 0)
        {
            return false;
        }

        var version = (size - 9) / 2;

        // Intern [Spalte, Zeile], wie beim Kodieren.
        var modules = new bool[size, size];
        for (var x = 0; x < size; x++)
        {
            for (var y = 0; y < size; y++)
            {
                modules[x, y] = matrix[y, x];
            }
        }

        if (!ReadFormat(modules, version, out var symbol, out var mask))
        {
            return false;
        }

        var isFunction = MicroQr.FunctionMap(size);
        // The masks only invert non-function modules, so applying the same mask again removes it;
        // this must happen before the data modules are collected.
        MicroQr.ApplyMask(modules, isFunction, mask, size);
        var dataBits = MicroQr.DataBits[symbol];
        var ecCount = MicroQr.ErrorCorrectionCodewords[symbol];
        var stream = new List<bool>();
        foreach (var (x, y) in MicroQr.DataPositions(isFunction, size))
        {
            stream.Add(modules[x, y]);
        }

        if (stream.Count < dataBits + ecCount * 8)
        {
            return false;
        }

        // Packs only the first dataBits bits. For M1 (20 bits) that gives three codewords, and the
        // third holds the half word in its upper four bits.
        var data = MicroQr.ToCodewords(stream, dataBits);
        var received = new List<int>(data.Length + ecCount);
        foreach (var codeword in data)
        {
            received.Add(codeword);
        }

        // The error-correction codewords begin right at bit dataBits, not at a byte boundary: at
        // bit 20 for M1 and at bit 84 for M3-L.
        for (var index = 0; index < ecCount; index++)
        {
            var value = 0;
            for (var bit = 0; bit < 8; bit++)
            {
                value = value << 1 | (stream[dataBits + index * 8 + bit] ? 1 : 0);
            }

            received.Add(value);
        }

        if (!ReedSolomonDecoder.TryDecode(received, ecCount, Field, 0, out var corrected) || corrected is null)
        {
            return false;
        }

        // Ein Halbwort (M1, M3) darf in seinen unteren vier Bits nichts tragen.
        if (dataBits % 8 != 0 && (corrected[data.Length - 1] & 0x0F) != 0)
        {
            return false;
        }

        var bits = new List<bool>(dataBits);
        for (var index = 0; index < dataBits; index++)
        {
            bits.Add((corrected[index >> 3] >> (7 - (index & 7)) & 1) != 0);
        }

        return DecodeBits(bits, version, out text);
    }

    /// <summary>Liest Symbolnummer und Maske; gilt das naechste Formatwort dieser Groesse mit
    /// hoechstens drei abweichenden Bits.</summary>
    private static bool ReadFormat(bool[,] modules, int version, out int symbol, out int mask)
    {
        // Reads the modules that MicroQr.DrawFormat writes, with the same shifts, so an undamaged
        // symbol yields exactly the written format word.
        var word = 0;
        for (var column = 1; column <= 8; column++)
        {
            word |= modules[column, 8] ? 1 << (15 - column) : 0;
        }

        for (var row = 1; row <= 7; row++)
        {
            word |= modules[8, row] ? 1 << (row - 1) : 0;
        }

        symbol = -1;
        mask = 0;
        var bestDistance = int.MaxValue;
        // Only symbol numbers of this size's version are tried. Size 17, for example, tests M4-L,
        // M4-M and M4-Q with four masks each, which is 12 words. The strict comparison keeps the
        // first candidate on a tie.
        for (var candidate = 0; candidate < 8; candidate++)
        {
            if (MicroQr.SymbolVersion[candidate] != version)
            {
                continue;
            }

            for (var candidateMask = 0; candidateMask < 4; candidateMask++)
            {
                var distance = System.Numerics.BitOperations.PopCount((uint)(word ^ MicroQr.FormatWord(candidate, candidateMask)));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    symbol = candidate;
                    mask = candidateMask;
                }
            }
        }

        return symbol >= 0 && bestDistance <= 3;
    }

    /// <summary>Liest die Segmente bis zum Terminator (Zeichenanzahl null) oder zum Ende der Daten.</summary>
    private static bool DecodeBits(List<bool> bits, int version, out string? text)
    {
        text = null;
        var result = new StringBuilder();
        var position = 0;

        int Read(int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++)
            {
                value = value << 1 | (bits[position++] ? 1 : 0);
            }

            return value;
        }

        // With version - 1 mode bits, M1 reads no mode bit, so its mode is always 0 (numeric); M4
        // reads three. For M1 this condition is always true, so the loop ends only through the
        // break or return paths below.
        while (bits.Count - position >= version - 1)
        {
            var mode = Read(version - 1);
            if (mode > 2)
            {
                // Kanji wird nicht gelesen.
                return false;
            }

            // If the version has no count field for the mode, or too few bits remain for the
            // count, the segment is treated as end of data, not as an error.
            var countBits = MicroQr.CharacterCountBits[mode][version - 1];
            if (countBits == 0 || bits.Count - position < countBits)
            {
                break;
            }

            var count = Read(countBits);
            // Terminator zeros read as a count of 0. For M2, five zero bits give mode 0 followed
            // by a four-bit count of 0.
            if (count == 0)
            {
                break;
            }

            switch (mode)
            {
                case 0:
                    for (var remaining = count; remaining > 0; remaining -= 3)
                    {
                        var digits = Math.Min(3, remaining);
                        if (bits.Count - position < digits * 3 + 1)
                        {
                            return false;
                        }

                        // Three digits take 10 bits, two take 7 and one takes 4. PadLeft restores
                        // leading zeros: the group 007 is stored as 7 and read back as 007.
                        var value = Read(digits * 3 + 1);
                        result.Append(value.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(digits, '0'));
                    }
                    break;
                case 1:
                    for (var remaining = count; remaining > 0; remaining -= 2)
                    {
                        var width = remaining >= 2 ? 11 : 6;
                        if (bits.Count - position < width)
                        {
                            return false;
                        }

                        var value = Read(width);
                        if (remaining >= 2)
                        {
                            // A pair is stored as first * 45 + second, which is at most 44 * 45 +
                            // 44 = 2024, so larger 11-bit values are rejected. For example, AB is
                            // 10 * 45 + 11 = 461.
                            if (value / 45 >= 45)
                            {
                                return false;
                            }

                            result.Append(MicroQr.AlphanumericCharacters[value / 45]).Append(MicroQr.AlphanumericCharacters[value % 45]);
                        }
                        else
                        {
                            if (value >= 45)
                            {
                                return false;
                            }

                            result.Append(MicroQr.AlphanumericCharacters[value]);
                        }
                    }
                    break;
                default:
                    if (bits.Count - position < count * 8)
                    {
                        return false;
                    }

                    var bytes = new byte[count];
                    for (var index = 0; index < count; index++)
                    {
                        bytes[index] = (byte)Read(8);
                    }

                    result.Append(Encoding.Latin1.GetString(bytes));
                    break;
            }
        }

        text = result.ToString();
        // A symbol that carries only a terminator decodes to an empty string. It then counts as
        // failure, matching the encoder's refusal of empty text, and text is left as "".
        return text.Length > 0;
    }
}
