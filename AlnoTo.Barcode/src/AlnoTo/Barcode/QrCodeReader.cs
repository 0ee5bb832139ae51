/*
 * Turns a square grid of modules, where true means dark, back into text. TryDecode checks that the
 * side length fits a QR version and gets the level and mask from ReadFormat. It then rebuilds the
 * function-module map from QrMatrixBuilder and passes the data through a fixed chain of stages.
 * ExtractCodewords walks the same column-pair zigzag the builder writes, undoes the mask and packs
 * the bits into bytes. DeinterleaveAndCorrect splits those bytes back into Reed-Solomon blocks and
 * corrects each block, and DecodeBitstream reads the mode segments with a private MSB-first
 * BitReader. Each stage reports failure by returning false, and text then stays null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Dekodiert QR-Codes aus der rohen Module-Matrix.
/// </summary>
/// <remarks>
/// Die Datenmodule werden in derselben zweispaltigen Zickzack-Reihenfolge gelesen, in der
/// <see cref="QrMatrixBuilder"/> sie schreibt; Funktionsmodule werden dabei übersprungen.
/// </remarks>
public static partial class QrCodeReader
{
    /// <summary>
    /// The index of a character in this string is its 0–44 alphanumeric value; for example, value
    /// 10 is 'A' and value 36 is the space.
    /// </summary>
    private const string Alphanumeric = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    /// <summary>
    /// The same field instance is created once and passed to the Reed-Solomon correction of every
    /// block.
    /// </summary>
    private static readonly RsField Field = new(256, 0x11D);

    /// <summary>Versucht, den in <paramref name="modules"/> abgebildeten Code zu dekodieren.</summary>
    /// <returns><c>true</c>, wenn der Code als QR-Code erkannt und decodiert wurde.</returns>
    public static bool TryDecode(bool[,] modules, out string text)
    {
        // Assigned first so that every early return leaves text null.
        text = null;

        if (modules is null)
        {
            return false;
        }

        var size = modules.GetLength(0);

        // A valid side length is square, at least 21, and of the form 17 + 4·version. For example,
        // 25 gives version 2, while 23 is rejected because (23 − 17) % 4 is 2.
        if (size != modules.GetLength(1) || size < 21 || (size - 17) % 4 != 0)
        {
            return false;
        }

        var version = (size - 17) / 4;

        // This bounds the version from above as well. A side of 181 passes the arithmetic check
        // but gives version 41, which is rejected here.
        if (version < QrModuleMatrix.MinimumVersion || version > QrModuleMatrix.MaximumVersion)
        {
            return false;
        }

        // The format comes first because the mask is needed to undo the masking and the level
        // decides the block layout.
        if (!ReadFormat(modules, size, out var level, out var mask))
        {
            return false;
        }

        // The function map depends only on the version, so it marks exactly the modules that the
        // builder kept free of data.
        var functionMap = QrMatrixBuilder.BuildFunctionMap(version);
        var interleaved = ExtractCodewords(
            modules,
            functionMap,
            mask,
            size,
            QrVersionTables.GetTotalCodewords(version));

        // A single uncorrectable block makes the whole decode fail.
        if (!DeinterleaveAndCorrect(interleaved, version, level, out var dataCodewords))
        {
            return false;
        }

        // The version is passed on because the width of each character-count field depends on it.
        return DecodeBitstream(dataCodewords, version, out text);
    }

    /// <summary>
    /// Extrahiert den Datenstrom in der vom Kodierer genutzten Zickzack-Reihenfolge
    /// und hebt die Maske auf.
    /// </summary>
    private static byte[] ExtractCodewords(
        bool[,] modules,
        bool[,] isFunction,
        int mask,
        int size,
        int totalCodewords)
    {
        var bits = new List<bool>(totalCodewords * 8);

        // Here x is the right column of a pair, stepping left by two. Column 6, the vertical
        // timing line, is skipped by jumping to 5, so the last pairs are (5,4), (3,2) and (1,0).
        for (var x = size - 1; x >= 1; x -= 2)
        {
            if (x == 6)
            {
                x = 5;
            }

            var column = x;

            for (var upward = 0; upward < size; upward++)
            {
                for (var columnOffset = 0; columnOffset < 2; columnOffset++)
                {
                    var px = column - columnOffset;
                    // This picks the direction for each pair. With side 21, x = 20 gives (21 & 2)
                    // = 0, so the pair is read bottom to top; x = 18 gives 19 & 2 = 2, so it is
                    // read top to bottom.
                    var py = (x + 1 & 2) == 0 ? size - 1 - upward : upward;

                    // Function modules are skipped without consuming a bit position.
                    if (isFunction[px, py])
                    {
                        continue;
                    }

                    var dark = modules[px, py];

                    // The same mask function the encoder used is applied again, and inverting
                    // twice restores the original bit.
                    if (QrMaskPatterns.Applies(mask, px, py))
                    {
                        dark = !dark;
                    }

                    bits.Add(dark);
                }
            }
        }

        var codewords = new byte[totalCodewords];

        // Bits beyond totalCodewords·8 are ignored. If fewer bits were read, the codewords that
        // lack a full 8 bits stay 0.
        for (var index = 0; index < totalCodewords && index * 8 + 7 < bits.Count; index++)
        {
            var value = 0;

            for (var bit = 0; bit < 8; bit++)
            {
                var flag = bits[index * 8 + bit];
                // The first bit read becomes bit 7 of the codeword.
                value = value << 1 | (flag ? 1 : 0);
            }

            codewords[index] = (byte)value;
        }

        return codewords;
    }

    /// <summary>
    /// Verteilt die in Blöcke verschachtelten Daten- und Prüfwörter zurück auf ihre Blöcke
    /// und führt die RS-Korrektur je Block durch.
    /// </summary>
    private static bool DeinterleaveAndCorrect(
        byte[] interleaved,
        int version,
        QrErrorCorrectionLevel level,
        out byte[] dataCodewords)
    {
        dataCodewords = null;

        var dataPerBlock = QrVersionTables.GetDataCodewordsPerBlock(version, level);
        var errorPerBlock = QrVersionTables.GetErrorCorrectionCodewordsPerBlock(version, level);
        // The number of blocks equals the length of the per-block data list. Every block shares
        // the same count of error-correction codewords.
        var blocks = dataPerBlock.Count;

        var data = new int[blocks][];
        var errors = new int[blocks][];

        for (var index = 0; index < blocks; index++)
        {
            data[index] = new int[dataPerBlock[index]];
            errors[index] = new int[errorPerBlock];
        }

        var position = 0;
        var maxData = 0;

        foreach (var count in dataPerBlock)
        {
            if (count > maxData)
            {
                maxData = count;
            }
        }

        // Each round takes the next data codeword of each block in block order, and blocks that
        // are already full are skipped. With blocks of 15 and 16, rounds 0–14 take two codewords
        // each and round 15 takes one, 31 in total.
        for (var round = 0; round < maxData; round++)
        {
            for (var block = 0; block < blocks; block++)
            {
                if (round >= dataPerBlock[block])
                {
                    continue;
                }

                // Returns false instead of reading past a truncated array.
                if (position >= interleaved.Length)
                {
                    return false;
                }

                data[block][round] = interleaved[position++];
            }
        }

        // The error-correction codewords follow all the data, also round-robin. No block is
        // skipped here because every block has the same count.
        for (var round = 0; round < errorPerBlock; round++)
        {
            for (var block = 0; block < blocks; block++)
            {
                if (position >= interleaved.Length)
                {
                    return false;
                }

                errors[block][round] = interleaved[position++];
            }
        }

        var blockResults = new List<byte>();

        for (var block = 0; block < blocks; block++)
        {
            // Each block is rebuilt as its data followed by its error-correction codewords before
            // it is corrected.
            var codeword = new int[dataPerBlock[block] + errorPerBlock];
            Array.Copy(data[block], codeword, dataPerBlock[block]);
            Array.Copy(errors[block], 0, codeword, dataPerBlock[block], errorPerBlock);

            if (!ReedSolomonDecoder.TryDecode(codeword, errorPerBlock, Field, 0, out var corrected))
            {
                return false;
            }

            // Only the corrected data part is kept, and the blocks are concatenated in block
            // order.
            for (var index = 0; index < dataPerBlock[block]; index++)
            {
                blockResults.Add((byte)corrected[index]);
            }
        }

        dataCodewords = blockResults.ToArray();
        return true;
    }

    /// <summary>Dekodiert den Bitstrom in seine Kodierungssegmente.</summary>
    private static bool DecodeBitstream(byte[] data, int version, out string text)
    {
        text = null;

        var reader = new BitReader(data);
        var builder = new StringBuilder();
        var eci = 0;

        // Fewer than 4 remaining bits end the stream just as a terminator would.
        while (reader.Remaining >= 4)
        {
            var indicator = reader.Read(4);

            // The pad bytes after the terminator are never read.
            if (indicator == 0)
            {
                // Terminator
                break;
            }

            // The ECI value stays in force for all following segments until another ECI replaces
            // it. It only affects Byte segments.
            if (indicator == 7)
            {
                if (!TryReadEciDesignator(reader, out eci))
                {
                    return false;
                }

                continue;
            }

            // Only indicators 1, 2 and 4 start a segment here; any other value makes decoding
            // fail.
            var mode = indicator switch
            {
                1 => (QrEncodingMode?)QrEncodingMode.Numeric,
                2 => QrEncodingMode.Alphanumeric,
                4 => QrEncodingMode.Byte,
                _ => null,
            };

            if (mode is null)
            {
                return false;
            }

            var countBits = QrVersionTables.GetCharacterCountBits(mode.Value, version);

            if (reader.Remaining < countBits)
            {
                return false;
            }

            // The count is in characters for Numeric and Alphanumeric and in bytes for Byte.
            var count = reader.Read(countBits);

            if (!DecodeSegment(reader, mode.Value, count, builder, eci))
            {
                return false;
            }
        }

        text = builder.ToString();
        return true;
    }

    /// <summary>Liest einen ECI-Bezeichner (ein bis drei Byte).</summary>
    private static bool TryReadEciDesignator(BitReader reader, out int eci)
    {
        eci = 0;

        if (reader.Remaining < 8)
        {
            return false;
        }

        var first = reader.Read(8);

        // A first byte of the form 0xxxxxxx is the whole value 0–127; for example, 0x03 gives ECI
        // 3.
        if ((first & 0x80) == 0)
        {
            eci = first & 0x7F;
            return true;
        }

        // A prefix of 10 plus one more byte gives a 14-bit value; for example, 0x81 0x00 gives
        // 256.
        if ((first & 0xC0) == 0x80)
        {
            if (reader.Remaining < 8)
            {
                return false;
            }

            eci = ((first & 0x3F) << 8) | reader.Read(8);
            return true;
        }

        // A prefix of 110 plus two more bytes gives a 21-bit value.
        if ((first & 0xE0) == 0xC0)
        {
            if (reader.Remaining < 16)
            {
                return false;
            }

            eci = ((first & 0x1F) << 16) | reader.Read(16);
            return true;
        }

        // A first byte starting with 111 is rejected.
        return false;
    }

    /// <summary>
    /// Reads exactly count characters of the given mode into sb. It returns false as soon as too
    /// few bits remain for the next group.
    /// </summary>
    private static bool DecodeSegment(
        BitReader reader,
        QrEncodingMode mode,
        int count,
        StringBuilder sb,
        int eci)
    {
        switch (mode)
        {
            case QrEncodingMode.Numeric:
                {
                    var remaining = count;

                    // Each group of three digits is 10 bits. Format "D3" keeps leading zeros, so
                    // the group value 7 becomes "007".
                    while (remaining >= 3)
                    {
                        if (reader.Remaining < 10)
                        {
                            return false;
                        }

                        sb.Append(reader.Read(10).ToString("D3", CultureInfo.InvariantCulture));
                        remaining -= 3;
                    }

                    if (remaining == 2)
                    {
                        if (reader.Remaining < 7)
                        {
                            return false;
                        }

                        // Two leftover digits take 7 bits; "D2" turns the value 5 into "05".
                        sb.Append(reader.Read(7).ToString("D2", CultureInfo.InvariantCulture));
                    }
                    else if (remaining == 1)
                    {
                        if (reader.Remaining < 4)
                        {
                            return false;
                        }

                        sb.Append(reader.Read(4).ToString(CultureInfo.InvariantCulture));
                    }

                    return true;
                }

            case QrEncodingMode.Alphanumeric:
                {
                    var remaining = count;

                    while (remaining >= 2)
                    {
                        if (reader.Remaining < 11)
                        {
                            return false;
                        }

                        var group = reader.Read(11);
                        // Values of 2025 (45·45) or more cannot come from two characters.
                        if (group >= 45 * 45)
                        {
                            return false;
                        }

                        // The pair value is first·45 + second. For example, 462 gives 462 / 45 =
                        // 10 ('A') and 462 % 45 = 12 ('C').
                        sb.Append(Alphanumeric[group / 45]);
                        sb.Append(Alphanumeric[group % 45]);
                        remaining -= 2;
                    }

                    if (remaining == 1)
                    {
                        if (reader.Remaining < 6)
                        {
                            return false;
                        }

                        var single = reader.Read(6);
                        // Six bits can reach 63, but only values 0–44 name a character.
                        if (single >= Alphanumeric.Length)
                        {
                            return false;
                        }

                        sb.Append(Alphanumeric[single]);
                    }

                    return true;
                }

            default:
                {
                    // All bytes are collected before conversion so that a multi-byte UTF-8
                    // sequence inside the segment is decoded as a whole.
                    var bytes = new byte[count];

                    for (var index = 0; index < count; index++)
                    {
                        if (reader.Remaining < 8)
                        {
                            return false;
                        }

                        bytes[index] = (byte)reader.Read(8);
                    }

                    sb.Append(DecodeBytes(bytes, eci));
                    return true;
                }
        }
    }

    /// <summary>
    /// Wählt die Zeichenkodierung der Byte-Kodierung: ECI 3 ist ISO-8859-1;
    /// sonst wird UTF-8 angenommen und bei ungültigen Sequenzen auf Latin-1 zurückgefallen.
    /// </summary>
    private static string DecodeBytes(byte[] bytes, int eci)
    {
        if (eci == 3)
        {
            return Encoding.Latin1.GetString(bytes);
        }

        try
        {
            // The strict decoder throws on invalid sequences, which triggers the Latin-1 fallback.
            // Pure ASCII gives the same text either way.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>Bitweiser Leser für den Datenstrom, MSB zuerst.</summary>
    private sealed class BitReader
    {
        private readonly byte[] _data;
        /// <summary>
        /// This is the absolute bit position from the start of _data.
        /// </summary>
        private int _bit;

        public BitReader(byte[] data)
        {
            _data = data;
        }

        public int Remaining => _data.Length * 8 - _bit;

        /// <summary>
        /// Read does not check bounds, so every caller compares Remaining first. For example, at
        /// _bit = 10 the next bit is bit 5 of byte 1.
        /// </summary>
        public int Read(int count)
        {
            var value = 0;

            for (var index = 0; index < count; index++)
            {
                var bitIndex = _bit >> 3;
                var shift = 7 - (_bit & 7);
                value = value << 1 | (_data[bitIndex] >> shift & 1);
                _bit++;
            }

            return value;
        }
    }
}
