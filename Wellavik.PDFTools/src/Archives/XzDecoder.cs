/*
 * Decodes one or more concatenated .xz streams from a byte span into a single byte array. Decode
 * walks each stream in turn: the stream header, then blocks until the index indicator byte, then
 * the index and the footer. Zero bytes between streams are skipped as padding. For each block it
 * parses the header into a filter list and locates the compressed bytes, either from the declared
 * size or by scanning LZMA2 chunk headers. DekodiereFilter runs LZMA2 and then the delta and x86
 * filters, and PruefePruefsumme verifies the block check. LiesVli advances the shared read
 * position through every variable-length field, while the output gathers in one MemoryStream that
 * is checked against a size cap.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using AlnoTo.Kompression;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Entpackt .xz-Ströme.
///
/// Unterstützt Stromfolgen, mehrere Blöcke, CRC32-, CRC64- und SHA-256-Prüfsummen,
/// alle LZMA2-Steuerungen und die Filterketten aus Delta und x86. Der XZ-Index und
/// der Stromfuß werden vollständig anhand ihrer CRC32-Prüfsummen kontrolliert.
///
/// Nicht unterstützt sind BCJ-Varianten außerhalb von x86 sowie andere Primärfilter als LZMA2.
/// </summary>
public static class XzDecoder
{
    private static readonly byte[] MagicHeader = [0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00];
    private static readonly byte[] MagicFooter = [0x59, 0x5A];
    /// <summary>
    /// Filter IDs as they appear in the block header's filter list; DekodiereFilter requires LZMA2
    /// as the last entry.
    /// </summary>
    private const ulong FilterLzma2 = 0x21;
    private const ulong FilterX86 = 0x04;
    private const ulong FilterDelta = 0x03;
    /// <summary>
    /// Check IDs taken from the low nibble of the second stream flag byte; Decode maps each one to
    /// the size of the check field that follows every block.
    /// </summary>
    private const int CheckKeine = 0;
    private const int CheckCrc32 = 1;
    private const int CheckCrc64 = 4;
    private const int CheckSha256 = 10;
    /// <summary>
    /// Indexed by bits 1 to 3 of prevMask in DekodiereX86, which record recent E8/E9 bytes; a false
    /// entry blocks conversion of the current opcode.
    /// </summary>
    private static readonly bool[] X86ErlaubterStatus = [true, true, true, false, true, false, false, false];
    /// <summary>
    /// For a given prevMask state, selects which operand byte of the converted address the
    /// re-conversion loop tests, at shift 24 - 8 * bit.
    /// </summary>
    private static readonly int[] X86BitNummer = [0, 1, 2, 2, 3, 3, 3, 3];

    /// <summary>
    /// Strict mode: every block check is verified, and any output beyond hoechstens throws.
    /// </summary>
    public static byte[] Decode(ReadOnlySpan<byte> daten, int hoechstens = 536870912)
    {
        return Decode(daten, hoechstens, fruehAufhoeren: false);
    }

    /// <summary>
    /// With fruehAufhoeren set, block checks are skipped and decoding returns as soon as the output
    /// reaches hoechstens, so a prefix can be obtained without an exception.
    /// </summary>
    public static byte[] Decode(ReadOnlySpan<byte> daten, int hoechstens, bool fruehAufhoeren)
    {
        using var ausgabe = new MemoryStream();
        int at = 0;
        while (at < daten.Length)
        {
            while (at < daten.Length && daten[at] == 0) at++;
            // If only zero bytes remain, decoding ends with what has been collected, so empty or
            // all-zero input yields an empty array.
            if (at >= daten.Length) break;
            // The stream header is 12 bytes: 6 magic bytes, 2 flag bytes and a 4-byte CRC32 over
            // those flags.
            if (at + 12 > daten.Length) throw new InvalidDataException("Der XZ-Stromkopf ist unvollstaendig.");
            if (!daten.Slice(at, 6).SequenceEqual(MagicHeader))
                throw new InvalidDataException("Kein gueltiger XZ-Strom (Kennung fehlt).");
            var flags = daten.Slice(at + 6, 2);
            uint headerCrc = BinaryPrimitives.ReadUInt32LittleEndian(daten.Slice(at + 8, 4));
            if (Crc32.Compute(flags) != headerCrc) throw new InvalidDataException("Die Pruefsumme des XZ-Stromkopfes stimmt nicht.");
            if (flags[0] != 0) throw new InvalidDataException("Unbekannte XZ-Stromflags.");
            int checkType = flags[1] & 0x0F;
            // Any check ID other than 0, 1, 4 or 10 is rejected before any block is read.
            int checkSize = checkType switch { CheckKeine => 0, CheckCrc32 => 4, CheckCrc64 => 8, CheckSha256 => 32, _ => throw new NotSupportedException($"Der XZ-Pruefsummentyp {checkType} wird nicht unterstuetzt.") };
            at += 12;
            while (at < daten.Length)
            {
                byte sizeByte = daten[at];
                // A zero where a block header size byte would be is the index indicator, which
                // ends the block loop.
                if (sizeByte == 0) break;
                int blockStart = at;
                // The size byte counts 4-byte units minus one; for example 0x02 gives a 12-byte
                // header, CRC included.
                int headerSize = (sizeByte + 1) * 4;
                if (at + headerSize > daten.Length) throw new InvalidDataException("Der XZ-Blockkopf reicht ueber das Dateiende hinaus.");
                var header = daten.Slice(blockStart, headerSize);
                uint blockHeaderCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(headerSize - 4, 4));
                // The CRC covers the whole header, including its zero padding, except the last
                // four bytes.
                if (Crc32.Compute(header.Slice(0, headerSize - 4)) != blockHeaderCrc) throw new InvalidDataException("Die Pruefsumme des XZ-Blockkopfes stimmt nicht.");
                // Skips the size byte already consumed above.
                at++;
                byte blockFlags = daten[at++];
                // The low two bits give one to four filters.
                int filterCount = (blockFlags & 0x03) + 1;
                bool compressedSizePresent = (blockFlags & 0x40) != 0;
                bool uncompressedSizePresent = (blockFlags & 0x80) != 0;
                long compressedSize = -1;
                if (compressedSizePresent) compressedSize = (long)LiesVli(daten, ref at);
                // The uncompressed size is read only to move past it and is not compared with the
                // decoded length.
                if (uncompressedSizePresent) LiesVli(daten, ref at);
                var filters = new List<(ulong ID, byte[] props)>(filterCount);
                for (int filter = 0; filter < filterCount; filter++)
                {
                    ulong id = LiesVli(daten, ref at);
                    ulong propSizeVli = LiesVli(daten, ref at);
                    // Bytes left before the header CRC; a property size reaching into the CRC or
                    // beyond is rejected.
                    int propRest = blockStart + headerSize - 4 - at;
                    if (propRest < 0 || propSizeVli > (ulong)propRest) throw new InvalidDataException("Die XZ-Filtereigenschaften reichen ueber den Blockkopf hinaus.");
                    int propSize = (int)propSizeVli;
                    byte[] props = daten.Slice(at, propSize).ToArray();
                    at += propSize;
                    filters.Add((id, props));
                }
                // Jumps past any header padding and the CRC, wherever filter parsing stopped.
                at = blockStart + headerSize;
                ReadOnlySpan<byte> compressed;
                if (compressedSize >= 0)
                {
                    // compressedSize is a long, so this sum cannot wrap before the comparison.
                    if (at + compressedSize > daten.Length) throw new InvalidDataException("Der XZ-Block bricht vor dem Datenende ab.");
                    compressed = daten.Slice(at, (int)compressedSize);
                    at += (int)compressedSize;
                }
                else
                {
                    // Without a declared size, the block's extent is found by walking LZMA2 chunk
                    // headers up to the end marker.
                    int dataStart = at;
                    int scan = at;
                    while (scan < daten.Length)
                    {
                        byte control = daten[scan++];
                        // The zero end marker is consumed and so becomes part of the compressed
                        // slice.
                        if (control == 0) break;
                        if (control is 1 or 2)
                        {
                            if (scan + 2 > daten.Length) throw new InvalidDataException("Der XZ-Block bricht vor dem Datenende ab.");
                            // Uncompressed chunk: the two size bytes store length minus one, so
                            // 0x00 0x0F means 16 data bytes.
                            int uncompressed = ((daten[scan] << 8) | daten[scan + 1]) + 1;
                            scan += 2 + uncompressed;
                        }
                        else if (control >= 0x80)
                        {
                            // Bits 5 and 6 of an LZMA chunk's control byte hold the reset level;
                            // levels 2 and 3 put one properties byte after the two size fields.
                            int reset = (control >> 5) & 0x03;
                            if (scan + 4 > daten.Length) throw new InvalidDataException("Der XZ-Block bricht vor dem Datenende ab.");
                            // Skips the two bytes of uncompressed size, which are not needed to
                            // find the chunk's end.
                            scan += 2;
                            int compressedChunk = ((daten[scan] << 8) | daten[scan + 1]) + 1;
                            scan += 2;
                            if (reset is 2 or 3) scan++;
                            scan += compressedChunk;
                        }
                    }
                    // The last chunk's length can carry scan past the end, so the bound is checked
                    // only after the walk.
                    if (scan > daten.Length) throw new InvalidDataException("Der XZ-Block bricht vor dem Datenende ab.");
                    compressed = daten.Slice(dataStart, scan - dataStart);
                    at = scan;
                }
                // Block padding brings the compressed length to a multiple of four; for example 13
                // bytes need 3 padding bytes.
                int pad = (4 - compressed.Length % 4) % 4;
                at += pad;
                // In early-stop mode the LZMA2 cap is the fixed default instead of hoechstens, so
                // a single large block is not rejected before the prefix check below.
                int lzmaPuffer = fruehAufhoeren ? 536870912 : hoechstens;
                byte[] blockBytes = DekodiereFilter(compressed, filters, lzmaPuffer);
                // The check field is always skipped so that the position stays aligned, even when
                // it is not verified.
                if (checkSize > 0)
                {
                    if (at + checkSize > daten.Length) throw new InvalidDataException("Die XZ-Pruefsumme fehlt.");
                    var check = daten.Slice(at, checkSize);
                    at += checkSize;
                    // Im Probelaufmodus werden nur Kopf, Filter und Ausgabegrenze geprüft.
                    if (!fruehAufhoeren) PruefePruefsumme(blockBytes, checkType, check);
                }
                ausgabe.Write(blockBytes);
                // The returned array can exceed hoechstens by the rest of the last block, and any
                // later blocks and streams are not read.
                if (fruehAufhoeren && ausgabe.Length >= hoechstens) return ausgabe.ToArray();
                if (ausgabe.Length > hoechstens) throw new InvalidDataException($"Die entpackten Daten ueberschreiten die Grenze von {hoechstens} Bytes.");
            }
            // The block loop only exits on a zero byte, so the index must start exactly there.
            if (at >= daten.Length || daten[at] != 0) throw new InvalidDataException("Der XZ-Index fehlt.");
            int indexStart = at;
            at++;
            // Each record holds two VLIs, the unpadded and uncompressed block sizes; they are read
            // only to reach the index CRC and are not compared with the blocks decoded.
            ulong records = LiesVli(daten, ref at);
            for (ulong record = 0; record < records; record++)
            {
                _ = LiesVli(daten, ref at);
                _ = LiesVli(daten, ref at);
            }
            // Padding is measured from the indicator byte; for example a 5-byte index body gets 3
            // padding bytes.
            int indexPad = (4 - (at - indexStart) % 4) % 4;
            at += indexPad;
            if (at + 4 > daten.Length) throw new InvalidDataException("Die XZ-Index-Pruefsumme fehlt.");
            uint indexCrc = BinaryPrimitives.ReadUInt32LittleEndian(daten.Slice(at, 4));
            // The CRC covers the indicator, record count, records and padding.
            if (Crc32.Compute(daten.Slice(indexStart, at - indexStart)) != indexCrc) throw new InvalidDataException("Die Pruefsumme des XZ-Index stimmt nicht.");
            at += 4;
            if (at + 12 > daten.Length) throw new InvalidDataException("Der XZ-Stromfuss fehlt.");
            // Footer layout is a 4-byte CRC, a 4-byte backward size, 2 flag bytes and 2 magic
            // bytes; the CRC covers the backward size and the flags.
            uint footerCrc = BinaryPrimitives.ReadUInt32LittleEndian(daten.Slice(at, 4));
            if (Crc32.Compute(daten.Slice(at + 4, 6)) != footerCrc) throw new InvalidDataException("Die Pruefsumme des XZ-Stromfusses stimmt nicht.");
            if (!daten.Slice(at + 10, 2).SequenceEqual(MagicFooter)) throw new InvalidDataException("Die XZ-Stromfuss-Kennung fehlt.");
            at += 12;
        }
        return ausgabe.ToArray();
    }

    /// <summary>
    /// Filters are stored in encoding order, so the last one is the primary LZMA2 filter and runs
    /// first, and the rest are undone from the end backwards; deckel is passed on to
    /// Lzma2Decoder.Decode.
    /// </summary>
    private static byte[] DekodiereFilter(ReadOnlySpan<byte> compressed, List<(ulong ID, byte[] props)> filters, int deckel)
    {
        if (filters.Count == 0 || filters[^1].ID != FilterLzma2) throw new NotSupportedException("Der primaere Filter eines XZ-Blocks muss LZMA2 sein.");
        byte[] data = Lzma2Decoder.Decode(compressed, deckel);
        for (int filter = filters.Count - 2; filter >= 0; filter--)
        {
            var item = filters[filter];
            if (item.ID == FilterDelta)
            {
                // The property byte stores distance minus one, so 0x00 means 1 and 0xFF means 256;
                // without properties the distance is 1.
                int distance = item.props.Length == 0 ? 1 : item.props[0] + 1;
                data = DekodiereDelta(data, distance);
            }
            else if (item.ID == FilterX86)
            {
                uint startOffset = 0;
                // Without a 4-byte property the start offset is 0; any extra bytes are ignored.
                if (item.props.Length >= 4) startOffset = BinaryPrimitives.ReadUInt32LittleEndian(item.props);
                data = DekodiereX86(data, startOffset);
            }
            else throw new NotSupportedException($"Der XZ-Filter 0x{item.ID:X2} wird nicht unterstuetzt.");
        }
        return data;
    }

    /// <summary>
    /// Adds to each byte the decoded byte `distance` positions earlier; for example distance 2
    /// turns [1,1,1,1] into [1,1,2,2]. The input array is left unchanged.
    /// </summary>
    private static byte[] DekodiereDelta(byte[] input, int distance)
    {
        var output = (byte[])input.Clone();
        // The distance comes from one byte, so it is at most 256, which keeps this stack buffer
        // small.
        Span<byte> history = stackalloc byte[distance];
        history.Clear();
        int at = 0;
        for (int position = 0; position < output.Length; position++)
        {
            byte value = (byte)(output[position] + history[at]);
            history[at] = value;
            output[position] = value;
            at = (at + 1) % distance;
        }
        return output;
    }

    /// <summary>
    /// Undoes the x86 branch filter: the operands of E8/E9 opcodes, stored as absolute addresses,
    /// are turned back into relative ones. prevMask tracks recent E8/E9 bytes so that overlapping
    /// candidates are handled. Works on a copy of the input.
    /// </summary>
    private static byte[] DekodiereX86(byte[] input, uint startOffset)
    {
        var output = (byte[])input.Clone();
        // Fewer than five bytes cannot hold an opcode with its 4-byte operand.
        if (output.Length < 5) return output;
        int last = output.Length - 5;
        uint prevMask = 0;
        // Starting at -5 makes the first opcode's offset exceed 5, which clears the mask.
        int prevPosition = -5;
        for (int position = 0; position <= last; position++)
        {
            byte opcode = output[position];
            if (opcode is not 0xE8 and not 0xE9) continue;
            // The distance to the previous E8/E9 ages the mask: more than 5 bytes clears it,
            // otherwise it is shifted once per byte.
            int offset = position - prevPosition;
            prevPosition = position;
            if (offset > 5) prevMask = 0;
            else for (int i = 0; i < offset; i++) prevMask = (prevMask & 0x77) << 1;
            byte high = output[position + 4];
            // A candidate is skipped when its top operand byte is not 0x00 or 0xFF, or when the
            // mask state forbids it; the mask then records it so that nearby opcodes are judged
            // with it.
            if (!IstX86HighByte(high) || !X86ErlaubterStatus[(prevMask >> 1) & 0x7] || (prevMask >> 1) >= 0x10)
            {
                prevMask |= 1;
                if (IstX86HighByte(high)) prevMask |= 0x10;
                continue;
            }
            uint displacement = (uint)(output[position + 1] | (output[position + 2] << 8) | (output[position + 3] << 16) | (output[position + 4] << 24));
            uint dest;
            while (true)
            {
                // Absolute to relative: for example with start offset 0, position 16 and stored
                // 0x115, dest = 0x115 - 21 = 0x100.
                dest = displacement - (startOffset + (uint)position + 5);
                if (prevMask == 0) break;
                int bit = X86BitNummer[prevMask >> 1];
                // If the byte selected by the mask is itself 0x00 or 0xFF, part of the value is
                // inverted and the subtraction is repeated.
                if (!IstX86HighByte((byte)(dest >> (24 - bit * 8)))) break;
                displacement = dest ^ ((1u << (32 - bit * 8)) - 1);
            }
            output[position + 1] = (byte)dest;
            output[position + 2] = (byte)(dest >> 8);
            output[position + 3] = (byte)(dest >> 16);
            // The top byte becomes 0xFF when bit 24 of dest is set and 0x00 otherwise,
            // sign-extending the 25-bit result.
            output[position + 4] = (byte)~(((dest >> 24) & 1) - 1);
            prevMask = 0;
            // Together with the loop's increment, this moves past the 4 operand bytes just
            // rewritten.
            position += 4;
        }
        return output;
    }

    private static bool IstX86HighByte(byte value)
    {
        return value == 0x00 || value == 0xFF;
    }

    /// <summary>
    /// CheckKeine matches no branch and so passes without a comparison; the CRCs are read
    /// little-endian and SHA-256 is compared byte by byte.
    /// </summary>
    private static void PruefePruefsumme(byte[] blockBytes, int checkType, ReadOnlySpan<byte> checkData)
    {
        if (checkType == CheckCrc32)
        {
            uint expected = BinaryPrimitives.ReadUInt32LittleEndian(checkData);
            uint actual = Crc32.Compute(blockBytes);
            if (expected != actual) throw new InvalidDataException($"XZ-Pruefsummenfehler CRC32: erwartet 0x{expected:X8}, berechnet 0x{actual:X8}.");
        }
        else if (checkType == CheckCrc64)
        {
            ulong expected = BinaryPrimitives.ReadUInt64LittleEndian(checkData);
            ulong actual = Crc64.Compute(blockBytes);
            if (expected != actual) throw new InvalidDataException($"XZ-Pruefsummenfehler CRC64: erwartet 0x{expected:X16}, berechnet 0x{actual:X16}.");
        }
        else if (checkType == CheckSha256)
        {
            byte[] actual = SHA256.HashData(blockBytes);
            if (!checkData.SequenceEqual(actual)) throw new InvalidDataException("XZ-Pruefsummenfehler SHA-256.");
        }
    }

    /// <summary>
    /// Reads an XZ variable-length integer, 7 bits per byte, low bits first, with the high bit
    /// marking continuation; for example 0x80 0x01 gives 128. Advances at past the bytes read.
    /// </summary>
    private static ulong LiesVli(ReadOnlySpan<byte> daten, ref int at)
    {
        ulong value = 0;
        int shift = 0;
        for (int i = 0; i < 9; i++)
        {
            if (at >= daten.Length) throw new InvalidDataException("XZ-VLI bricht vorzeitig ab.");
            byte b = daten[at++];
            value |= (ulong)(b & 0x7F) << shift;
            shift += 7;
            if ((b & 0x80) == 0) return value;
        }
        // Nine bytes carry 63 bits, so a value that is still unfinished after nine bytes is
        // rejected.
        throw new InvalidDataException("XZ-VLI ist laenger als 9 Bytes.");
    }
}
