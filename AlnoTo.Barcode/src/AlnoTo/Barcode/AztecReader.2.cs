/*
 * Decodes a square grid of dark and light modules holding an Aztec symbol into text, and reports
 * failure through a false return. TryDecode checks the grid size and the centre pattern, then
 * tries each candidate configuration for that size. For each candidate, TryDecodeWith reads and
 * corrects the mode message, samples the data spiral, corrects the code words with Reed-Solomon,
 * removes stuffed bits and passes the bit string to DecodeModeStream. DecodeModeStream walks that
 * string with a latched mode and an optional one-code shift, resolving each code through Token.
 * The only state shared between calls is the read-only character tables.
 */
namespace AlnoTo.Barcode;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Reads an Aztec Code symbol back to text - the inverse of <see cref="AztecCode"/>. A malformed
/// symbol returns <c>false</c> instead of throwing. The steps are spiral extraction, Reed-Solomon
/// decoding, bit unstuffing and the character-mode table walk.
/// </summary>
public static class AztecReader
{
    public static bool TryDecode(bool[,] symbol, out string? text)
    {
        text = null;
        if (symbol is null)
        {
            return false;
        }

        // Aztec symbols are square, and the smallest one is 15 modules wide.
        var n = symbol.GetLength(0);
        if (n != symbol.GetLength(1) || n < 15)
        {
            return false;
        }

        var center = n / 2;
        // The centre module and the one two columns over must be dark with a light module between
        // them. For n = 15 the centre is 7, so cells [7,7], [7,8] and [7,9] are tested.
        if (!symbol[center, center] || symbol[center, center + 1] || !symbol[center, center + 2])
        {
            return false;
        }

        // Candidates are tried in the order ConfigsForSize yields them, and the first that decodes
        // wins. Every failed path leaves text null.
        foreach (var config in Aztec.ConfigsForSize(n))
        {
            if (TryDecodeWith(symbol, center, config, out text))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryDecodeWith(bool[,] symbol, int center, Aztec.AztecConfig config, out string? text)
    {
        text = null;
        var compact = config.Compact;
        var modeWidth = compact ? 5 : 7;
        int layers;
        int dataCwCount;
        if (!TryReadModeMessage(symbol, center, compact, out layers, out dataCwCount))
        {
            return false;
        }

        // The mode message must agree with the candidate: the layer count must match, and the data
        // word count must lie between 1 and the candidate's total. The remaining words are used as
        // parity for the Reed-Solomon step.
        if (layers != config.Layers || dataCwCount < 1 || dataCwCount > config.Codewords)
        {
            return false;
        }

        var totalBits = config.Codewords * config.CwBits;
        List<((int Row, int Col) Outer, (int Row, int Col) Inner)> coordinates;
        try
        {
            // Each cell pair carries two bits, so totalBits / 2 pairs are requested. An exception
            // from the layout only fails this candidate.
            coordinates = Aztec.SpiralCells(center, modeWidth, compact, config.Layers, totalBits / 2);
        }
        catch (BarcodeEncodingException)
        {
            return false;
        }

        var reversed = new char[coordinates.Count * 2];
        for (var i = 0; i < coordinates.Count; i++)
        {
            reversed[i * 2] = symbol[coordinates[i].Outer.Row, coordinates[i].Outer.Col] ? '1' : '0';
            reversed[i * 2 + 1] = symbol[coordinates[i].Inner.Row, coordinates[i].Inner.Col] ? '1' : '0';
        }

        // After the reversal, the inner module of the last spiral pair becomes the first bit. Each
        // code word below then takes CwBits consecutive characters, most significant bit first.
        Array.Reverse(reversed);
        var codewords = new int[config.Codewords];
        for (var i = 0; i < config.Codewords; i++)
        {
            var value = 0;
            for (var j = 0; j < config.CwBits; j++)
            {
                // For example, with CwBits 6 the characters "000101" give the value 5.
                value = (value << 1) | (reversed[i * config.CwBits + j] == '1' ? 1 : 0);
            }

            codewords[i] = value;
        }

        // The field has 2^CwBits elements, so CwBits 8 gives 256. The parity count is the total
        // minus the data words: 20 code words with 12 data words leave 8 parity words.
        var field = new RsField(1 << config.CwBits, Aztec.PolynomialFor(config.CwBits));
        if (!ReedSolomonDecoder.TryDecode(
                codewords,
                config.Codewords - dataCwCount,
                field,
                1,
                out var data))
        {
            return false;
        }

        // Only the first dataCwCount corrected words are unstuffed; the parity words are dropped.
        var bits = Unstuff(data, dataCwCount, config.CwBits);
        return DecodeModeStream(bits, out text);
    }

    /// <summary>
    /// The mode message around the core: 28 bits (compact) or 40 bits (full), read as 7 (or 10)
    /// four-bit code words over GF(16) and corrected with Reed-Solomon. It yields the layer count
    /// and the number of data code words.
    /// </summary>
    private static bool TryReadModeMessage(bool[,] symbol, int center, bool compact, out int layers, out int dataCwCount)
    {
        layers = 0;
        dataCwCount = 0;
        // half is the ring's offset from the centre, and ring is the number of positions per side.
        // Compact symbols read 4 × 7 = 28 bits.
        var half = compact ? 5 : 7;
        var ring = compact ? 7 : 11;
        var messageBits = compact ? 28 : 40;
        var bits = new StringBuilder(messageBits);
        var position = 0;
        for (var i = 0; i < messageBits; i++)
        {
            // Full symbols skip the middle position of each side (index 5 of 11), so 44 positions
            // yield 40 bits.
            if (!compact && position % ring == ring / 2)
            {
                position++;
            }

            int row;
            int col;
            // The four sides are walked in turn; the col offset goes into the first array index
            // and the row offset into the second. For a compact symbol, position 0 reads offsets
            // col -5, row -3, and position 7 reads col -3, row 5.
            if (position < ring)
            {
                row = position + 2 - half;
                col = -half;
            }
            else if (position < ring * 2)
            {
                row = half;
                col = (position % ring) + 2 - half;
            }
            else if (position < ring * 3)
            {
                row = half - (position % ring) - 2;
                col = half;
            }
            else
            {
                row = -half;
                col = half - (position % ring) - 2;
            }

            bits.Append(symbol[center + col, center + row] ? '1' : '0');
            position++;
        }

        var message = bits.ToString();
        var total = compact ? 7 : 10;
        var dataCount = compact ? 2 : 4;
        var words = new int[total];
        for (var i = 0; i < total; i++)
        {
            // Every four characters form one word; for example, "1010" gives 10.
            words[i] = Convert.ToInt32(message.Substring(i * 4, 4), 2);
        }

        // Polynomial 19 is x^4 + x + 1. Compact messages keep 5 parity words and full ones keep 6.
        var field = new RsField(16, 19);
        if (!ReedSolomonDecoder.TryDecode(words, total - dataCount, field, 1, out var data))
        {
            return false;
        }

        var value = 0;
        for (var i = 0; i < dataCount; i++)
        {
            value = (value << 4) | data[i];
        }

        // Compact symbols give an 8-bit value: the top 2 bits hold layers - 1 and the low 6 bits
        // hold the data count - 1. For example, 67 gives 2 layers and 4 data words. Full symbols
        // give 16 bits split 5 / 11, so layers range from 1 to 32 and data words from 1 to 2048.
        if (compact)
        {
            layers = (value >> 6) + 1;
            dataCwCount = (value & 63) + 1;
        }
        else
        {
            layers = (value >> 11) + 1;
            dataCwCount = (value & 2047) + 1;
        }

        return true;
    }

    /// <summary>
    /// Concatenates the bits of the data code words. A code word whose leading
    /// <paramref name="cwBits"/> - 1 bits are all zeros or all ones was stuffed, so its last bit
    /// is dropped; every other code word keeps all its bits.
    /// </summary>
    private static string Unstuff(int[] codewords, int dataCwCount, int cwBits)
    {
        var output = new StringBuilder();
        for (var i = 0; i < dataCwCount; i++)
        {
            // With cwBits 6, value 1 gives "000001": its first five bits are all zeros, so only
            // "00000" is kept. Value 37 gives "100101", which is mixed, so all six bits are kept.
            var cw = new char[cwBits];
            for (var j = 0; j < cwBits; j++)
            {
                cw[j] = ((codewords[i] >> (cwBits - 1 - j)) & 1) == 1 ? '1' : '0';
            }

            var withoutFirstBit = new string(cw, 0, cwBits - 1);
            if (!withoutFirstBit.Contains('1') || !withoutFirstBit.Contains('0'))
            {
                output.Append(withoutFirstBit);
            }
            else
            {
                output.Append(cw);
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// This table is indexed by the numeric value of Mode: four 5-bit modes, then Digit with 4-bit
    /// codes.
    /// </summary>
    private static readonly int[] CharSize = [5, 5, 5, 5, 4];
    /// <summary>
    /// MixedChars holds 26 characters for codes 2–27, PunctChars holds 25 for Punct codes 6–30, and
    /// Punct2 holds the two-character results of Punct codes 2–5.
    /// </summary>
    private static readonly string MixedChars = "\x01\x02\x03\x04\x05\x06\x07\x08\x09\x0A\x0B\x0C\x0D\x1B\x1C\x1D\x1E\x1F@\\^_`|~\x7F";
    private static readonly string PunctChars = "!\"#$%&'()*+,-./:;<=>?[]{}";
    private static readonly string[] Punct2 = ["\r\n", ". ", ", ", ": "];

    private static bool DecodeModeStream(string bits, out string? text)
    {
        text = null;
        var output = new StringBuilder();
        var mode = Mode.Upper;
        var pos = 0;
        Mode? shift = null;

        while (true)
        {
            // current is the shifted mode for one code, while mode keeps the latched one for the
            // codes after it.
            var current = shift ?? mode;
            var size = CharSize[(int)current];
            // A remainder too short for one code ends the stream without an error.
            if (pos + size > bits.Length)
            {
                break;
            }

            // A remainder of all ones is padding.
            if (shift is null && !bits.AsSpan(pos).Contains('0'))
            {
                break;
            }

            var code = 0;
            for (var i = 0; i < size; i++)
            {
                code = (code << 1) | (bits[pos + i] == '1' ? 1 : 0);
            }

            pos += size;
            var wasShift = shift.HasValue;
            // The shift is cleared before the token is applied, so it covers exactly one code
            // unless that code sets a new shift.
            shift = null;
            var token = Token(current, code);
            switch (token.Kind)
            {
                case TokenKind.Char:
                    output.Append(token.Text);
                    break;
                case TokenKind.Latch:
                    // A latch reached through a shift fails the decode. For example, Punct code 31
                    // read after an Upper-mode Punct shift does so.
                    if (wasShift)
                    {
                        return false;
                    }

                    mode = token.Mode;
                    break;
                case TokenKind.ShiftUpper:
                    shift = Mode.Upper;
                    break;
                case TokenKind.ShiftPunct:
                    shift = Mode.Punct;
                    break;
                case TokenKind.Binary:
                    if (pos + 5 > bits.Length)
                    {
                        return false;
                    }

                    // The latched mode stays as it was after a binary run. A 5-bit length of 3
                    // reads three bytes. A length of 0 followed by an 11-bit value of 10 reads 41
                    // bytes.
                    var byteCount = ReadInt(bits, ref pos, 5);
                    if (byteCount == 0)
                    {
                        // A zero length is followed by an 11-bit extended length.
                        if (pos + 11 > bits.Length)
                        {
                            return false;
                        }

                        byteCount = ReadInt(bits, ref pos, 11) + 31;
                    }

                    for (var i = 0; i < byteCount; i++)
                    {
                        if (pos + 8 > bits.Length)
                        {
                            return false;
                        }

                        // Each byte becomes the char with that code value, from 0 to 255.
                        output.Append((char)ReadInt(bits, ref pos, 8));
                    }

                    break;
                default:
                    // Invalid tokens fail the decode. Punct code 0 is the case that a 5-bit or
                    // 4-bit read can reach.
                    return false;
            }
        }

        text = output.ToString();
        return true;
    }

    /// <summary>
    /// ReadInt does no bounds check; each caller checks the remaining length first.
    /// </summary>
    private static int ReadInt(string bits, ref int pos, int count)
    {
        var value = 0;
        for (var i = 0; i < count; i++)
        {
            value = (value << 1) | (bits[pos + i] == '1' ? 1 : 0);
        }

        pos += count;
        return value;
    }

    /// <summary>
    /// The declaration order sets the numeric values that CharSize is indexed by.
    /// </summary>
    private enum Mode
    {
        Upper,
        Lower,
        Mixed,
        Punct,
        Digit,
    }

    private enum TokenKind { Char, Latch, ShiftUpper, ShiftPunct, Binary, Invalid }

    /// <summary>
    /// Text is filled only for Char tokens, and Mode matters only for Latch tokens; the other kinds
    /// carry filler values.
    /// </summary>
    private readonly record struct ModeToken(TokenKind Kind, string Text, Mode Mode);

    /// <summary>
    /// The default arm serves Digit mode. For example, Upper code 2 gives "A" and Digit code 11
    /// gives "9". Lower code 28 shifts to Upper for one code, whereas Upper code 28 latches Lower.
    /// Punct is latched only from Mixed and latches back only to Upper.
    /// </summary>
    private static ModeToken Token(Mode mode, int code) => mode switch
    {
        Mode.Upper => code switch
        {
            0 => new ModeToken(TokenKind.ShiftPunct, "", Mode.Upper),
            1 => new ModeToken(TokenKind.Char, " ", Mode.Upper),
            >= 2 and <= 27 => new ModeToken(TokenKind.Char, ((char)('A' + code - 2)).ToString(), Mode.Upper),
            28 => new ModeToken(TokenKind.Latch, "", Mode.Lower),
            29 => new ModeToken(TokenKind.Latch, "", Mode.Mixed),
            30 => new ModeToken(TokenKind.Latch, "", Mode.Digit),
            31 => new ModeToken(TokenKind.Binary, "", Mode.Upper),
            _ => new ModeToken(TokenKind.Invalid, "", Mode.Upper),
        },
        Mode.Lower => code switch
        {
            0 => new ModeToken(TokenKind.ShiftPunct, "", Mode.Lower),
            1 => new ModeToken(TokenKind.Char, " ", Mode.Lower),
            >= 2 and <= 27 => new ModeToken(TokenKind.Char, ((char)('a' + code - 2)).ToString(), Mode.Lower),
            28 => new ModeToken(TokenKind.ShiftUpper, "", Mode.Lower),
            29 => new ModeToken(TokenKind.Latch, "", Mode.Mixed),
            30 => new ModeToken(TokenKind.Latch, "", Mode.Digit),
            31 => new ModeToken(TokenKind.Binary, "", Mode.Lower),
            _ => new ModeToken(TokenKind.Invalid, "", Mode.Lower),
        },
        Mode.Mixed => code switch
        {
            0 => new ModeToken(TokenKind.ShiftPunct, "", Mode.Mixed),
            1 => new ModeToken(TokenKind.Char, " ", Mode.Mixed),
            >= 2 and <= 27 => new ModeToken(TokenKind.Char, MixedChars[code - 2].ToString(), Mode.Mixed),
            28 => new ModeToken(TokenKind.Latch, "", Mode.Lower),
            29 => new ModeToken(TokenKind.Latch, "", Mode.Upper),
            30 => new ModeToken(TokenKind.Latch, "", Mode.Punct),
            31 => new ModeToken(TokenKind.Binary, "", Mode.Mixed),
            _ => new ModeToken(TokenKind.Invalid, "", Mode.Mixed),
        },
        Mode.Punct => code switch
        {
            0 => new ModeToken(TokenKind.Invalid, "", Mode.Punct),
            1 => new ModeToken(TokenKind.Char, "\r", Mode.Punct),
            >= 2 and <= 5 => new ModeToken(TokenKind.Char, Punct2[code - 2], Mode.Punct),
            >= 6 and <= 30 => new ModeToken(TokenKind.Char, PunctChars[code - 6].ToString(), Mode.Punct),
            31 => new ModeToken(TokenKind.Latch, "", Mode.Upper),
            _ => new ModeToken(TokenKind.Invalid, "", Mode.Punct),
        },
        _ => code switch
        {
            0 => new ModeToken(TokenKind.ShiftPunct, "", Mode.Digit),
            1 => new ModeToken(TokenKind.Char, " ", Mode.Digit),
            >= 2 and <= 11 => new ModeToken(TokenKind.Char, ((char)('0' + code - 2)).ToString(), Mode.Digit),
            12 => new ModeToken(TokenKind.Char, ",", Mode.Digit),
            13 => new ModeToken(TokenKind.Char, ".", Mode.Digit),
            14 => new ModeToken(TokenKind.Latch, "", Mode.Upper),
            15 => new ModeToken(TokenKind.ShiftUpper, "", Mode.Digit),
            _ => new ModeToken(TokenKind.Invalid, "", Mode.Digit),
        },
    };
}
