/*
 * Converts a name-keyed CFF font program into a CID-keyed one with a single Font DICT and returns
 * the new bytes. MakeCidKeyed walks the source header and INDEX structures with ReadIndex, decodes
 * the Top and Private DICTs with ParseDict, and reads operands through the lookup helpers. It then
 * builds a new String INDEX, a charset where CIDs equal glyph indices, a one-range FDSelect and an
 * FDArray. It sizes the Top DICT and Font DICT from calls with zero offsets, computes the final
 * layout, and rebuilds both with the real offsets. The Name INDEX, Global Subr INDEX, Private DICT
 * and local subrs are copied byte for byte.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace AlnoTo.Fonts
{
    public static partial class CidKeyedCffWriter
    {
        /// <summary>
        /// Throws InvalidDataException on malformed structure and NotSupportedException when the
        /// input is already CID-keyed, has a charstring type other than 2, or keeps its local subrs
        /// apart from the Private DICT; supplement goes into the ROS operator unchanged.
        /// </summary>
        public static byte[] MakeCidKeyed(
            byte[] nameKeyedCff,
            string registry = "Adobe",
            string ordering = "Identity",
            int supplement = 0)
        {
            ArgumentNullException.ThrowIfNull(nameKeyedCff);
            ArgumentException.ThrowIfNullOrEmpty(registry);
            ArgumentException.ThrowIfNullOrEmpty(ordering);

            var src = nameKeyedCff.AsSpan();
            // The header needs at least four bytes: major, minor, header size and offSize. Byte 2
            // gives the real header size, which may exceed 4, so the whole declared header is
            // copied.
            if (src.Length < 4)
            {
                throw new InvalidDataException("Non-CFF font data.");
            }

            int headerSize = src[2];

            if (headerSize < 4 || headerSize > src.Length)
            {
                throw new InvalidDataException("Bad CFF header size.");
            }

            byte[] header = src[..headerSize].ToArray();
            int offset = headerSize;

            int nameIndexStart = offset;
            // The Name INDEX is kept verbatim, and Next is the byte after it, where the Top DICT
            // INDEX starts.
            offset = ReadIndex(src, offset).Next;
            byte[] nameIndex = src.Slice(nameIndexStart, offset - nameIndexStart).ToArray();

            (List<(int Start, int Length)> TopDictOffsets, int TopDictIndexEnd) = ReadIndex(src, offset);
            // Only a single-font CFF is handled, and its one Top DICT is the source for every
            // lookup below.
            if (TopDictOffsets.Count != 1)
            {
                throw new InvalidDataException("CFF Top DICT INDEX must contain exactly 1 entry.");
            }

            offset = TopDictIndexEnd;
            // The old String INDEX is skipped and not written; the output gets a new one holding
            // only registry and ordering.
            offset = ReadIndex(src, offset).Next; // String INDEX
            int globalSubrIndexStart = offset;
            int globalSubrIndexEnd = ReadIndex(src, offset).Next;
            // An INDEX stores only offsets relative to itself, so the copied global subrs stay
            // valid at their new position.
            byte[] globalSubrIndex = src.Slice(globalSubrIndexStart, globalSubrIndexEnd - globalSubrIndexStart).ToArray();

            // Start from ReadIndex is already an absolute position in src, so no base is added.
            ReadOnlySpan<byte> topDictValue = src.Slice(TopDictOffsets[0].Start, TopDictOffsets[0].Length);
            var topOps = ParseDict(topDictValue);

            // Operator 1230 is the escaped ROS operator (12 30) that BuildTopDict writes, so
            // finding it means the input is already CID-keyed.
            if (ContainsOperator(topOps, 1230))
            {
                throw new NotSupportedException("Font is already CID-keyed.");
            }

            // Charstring type must be Type 2
            int rosPresent = GetOperatorIntOperand(topOps, 1206, 2);
            // A Top DICT without operator 1206 yields the default 2 and passes.
            if (rosPresent != 2)
            {
                throw new NotSupportedException(
                    $"Unexpected Top DICT operator 1206={rosPresent}; expected 2. Font must be non-CID CFF.");
            }

            // Operator 17 holds the CharStrings INDEX position measured from the start of the CFF
            // data; -1 marks it missing because a real offset cannot be negative.
            int charStringsOffset = GetOperatorIntOperand(topOps, 17, -1);
            if (charStringsOffset < 0)
            {
                throw new InvalidDataException("Top DICT missing CharStrings offset.");
            }

            // Operator 18 carries two operands, the Private DICT size followed by its absolute
            // offset.
            if (!TryGetOperatorTwoIntOperands(topOps, 18, out int privateSize, out int privateOffset) || privateSize < 0 || privateOffset < 0)
            {
                throw new InvalidDataException("Top DICT missing Private operator.");
            }

            // The FontMatrix (12 7) is copied as is; without it the default 0.001 scale would apply.
            byte[] fontMatrix = topOps.Find(e => e.Operator == 1207)?.Bytes ?? [];

            // Parse glyph charstrings
            (List<(int Start, int Length)> charStringOffsets, _) = ReadIndex(src, charStringsOffset);
            // The glyph count becomes CIDCount, sets the charset length and is the FDSelect
            // sentinel.
            int numGlyphs = charStringOffsets.Count;
            if (numGlyphs == 0)
            {
                throw new InvalidDataException("Font has no glyphs.");
            }

            var glyphCharstrings = new List<byte[]>(numGlyphs);
            foreach ((int start, int length) in charStringOffsets)
            {
                glyphCharstrings.Add(src.Slice(start, length).ToArray());
            }

            byte[] charStringsIndex = BuildIndex(glyphCharstrings);

            // Read existing Private DICT for re-use
            if (privateOffset + privateSize > src.Length)
            {
                throw new InvalidDataException("Private DICT out of range.");
            }

            byte[] privateDictBytes = src.Slice(privateOffset, privateSize).ToArray();
            var privateOps = ParseDict(privateDictBytes);

            // Preserve local subrs
            byte[] privateLocalSubrIndex = Array.Empty<byte>();
            // Operator 19 holds an offset relative to the start of the Private DICT, not to the
            // file.
            int localSubrsOffset = GetOperatorIntOperand(privateOps, 19, -1);
            if (localSubrsOffset >= 0)
            {
                int absoluteSubrStart = privateOffset + localSubrsOffset;
                // The Private DICT is written verbatim, relative offset included, and the subrs
                // follow it directly, so the offset stays correct only when the subrs begin
                // exactly where the Private DICT ends, that is, when the offset equals
                // privateSize.
                if (absoluteSubrStart != privateOffset + privateSize)
                {
                    throw new NotSupportedException("Local subrs not adjacent to Private DICT; cannot safely preserve.");
                }

                int absoluteSubrEnd = ReadIndex(src, absoluteSubrStart).Next;
                privateLocalSubrIndex = src.Slice(absoluteSubrStart, absoluteSubrEnd - absoluteSubrStart).ToArray();
            }

            byte[] registryBytes = Encoding.ASCII.GetBytes(registry);
            byte[] orderingBytes = Encoding.ASCII.GetBytes(ordering);
            // Registry and ordering become the first two custom strings; CFF numbers String INDEX
            // entries from 391, after its standard strings, which is why the Top DICT refers to
            // them by SIDs 391 and 392.
            byte[] stringIndex = BuildIndex(new List<byte[]> { registryBytes, orderingBytes });

            // Build charset format 0
            byte[] charset = new byte[1 + (numGlyphs - 1) * 2];
            // Format 0 leaves out glyph 0, which is always CID 0, and lists one two-byte CID for
            // each remaining glyph. Glyph g gets CID g, so for 3 glyphs the array is 00 00 01 00
            // 02.
            charset[0] = 0x00;
            for (int g = 1; g < numGlyphs; g++)
            {
                BinaryPrimitives.WriteUInt16BigEndian(charset.AsSpan(1 + (g - 1) * 2), (ushort)g);
            }

            // Build FDSelect format 3 with a single range mapping every glyph to FD 0
            byte[] fdSelect = new byte[8];
            // Layout is the format byte, the range count, the first glyph of the range, its FD
            // index and then the sentinel: 1+2+2+1+2 = 8 bytes.
            fdSelect[0] = 0x03; // format = 3
            BinaryPrimitives.WriteUInt16BigEndian(fdSelect.AsSpan(1), 1); // nRanges = 1
            BinaryPrimitives.WriteUInt16BigEndian(fdSelect.AsSpan(3), 0); // first glyph = 0
            fdSelect[5] = 0x00; // FD index = 0
            BinaryPrimitives.WriteUInt16BigEndian(fdSelect.AsSpan(6), (ushort)numGlyphs); // sentinel = numGlyphs

            // Placeholders fix the sizes of the dictionaries before offsets are known
            byte[] fontDictPlaceholder = BuildFontDict(0, 0);
            // The FDArray length depends only on the Font DICT size, which stays fixed because
            // BuildFontDict writes both operands as five-byte integers.
            int fdArrayLength = BuildIndex(new List<byte[]> { fontDictPlaceholder }).Length;
            // Uses the same SIDs, supplement, glyph count and FontMatrix as the final call, so
            // only the four offsets differ, and those have a fixed encoded width.
            byte[] topDictPlaceholder = BuildTopDict(391, 392, supplement, numGlyphs, 0, 0, 0, 0, fontMatrix);
            int topDictIndexLength = BuildIndex(new List<byte[]> { topDictPlaceholder }).Length;

            // New layout: header → Name → Top DICT → String → Global subrs → charset → FDSelect → CharStrings → FDArray → Private DICT → local subrs
            int charsetOffset = header.Length
                + nameIndex.Length
                + topDictIndexLength
                + stringIndex.Length
                + globalSubrIndex.Length;
            // Each part starts right where the previous one ends, so these sums must follow the
            // same order as the writes below.
            int fdSelectOffset = charsetOffset + charset.Length;
            int newCharStringsOffset = fdSelectOffset + fdSelect.Length;
            int fdArrayOffset = newCharStringsOffset + charStringsIndex.Length;
            int newPrivateOffset = fdArrayOffset + fdArrayLength;

            // The Private DICT keeps its original length but moves to newPrivateOffset, directly
            // after the FDArray.
            byte[] fontDict = BuildFontDict(privateDictBytes.Length, newPrivateOffset);
            // Guards the assumption that filling in real offsets does not change the size used for
            // the layout.
            if (fontDict.Length != fontDictPlaceholder.Length)
            {
                throw new InvalidDataException("Font DICT size changed after layout.");
            }

            byte[] fdArray = BuildIndex(new List<byte[]> { fontDict });

            byte[] topDict = BuildTopDict(391, 392, supplement, numGlyphs, charsetOffset, newCharStringsOffset, fdArrayOffset, fdSelectOffset, fontMatrix);
            if (topDict.Length != topDictPlaceholder.Length)
            {
                throw new InvalidDataException("Top DICT size changed after layout.");
            }

            byte[] topDictIndex = BuildIndex(new List<byte[]> { topDict });

            // Assemble CID-keyed CFF
            using var output = new MemoryStream();
            // The write order must match the offsets computed above. Changing the order, or the
            // length of any part, shifts the offsets already stored in the Top DICT and Font DICT.
            output.Write(header);
            output.Write(nameIndex);
            output.Write(topDictIndex);
            output.Write(stringIndex);
            output.Write(globalSubrIndex);
            output.Write(charset);
            output.Write(fdSelect);
            output.Write(charStringsIndex);
            output.Write(fdArray);
            output.Write(privateDictBytes);
            output.Write(privateLocalSubrIndex);
            return output.ToArray();
        }

        /// <summary>
        /// Only the FontMatrix comes from the source Top DICT; no other source entry is written.
        /// Offsets go through EncodeInt32 so each takes five bytes whatever its value, which lets a
        /// call with zero offsets predict the final length. SIDs, supplement and count use the
        /// compact EncodeInt.
        /// </summary>
        private static byte[] BuildTopDict(
            int registrySid, int orderingSid, int supplement, int cidCount,
            int charsetOffset, int charStringsOffset,
            int fdArrayOffset, int fdSelectOffset, byte[] fontMatrix)
        {
            using var w = new MemoryStream();
            // SID 391 encodes as F8 1B: 391 - 108 = 283, giving 283 / 256 + 247 = 248 and 283 %
            // 256 = 27.
            w.Write(EncodeInt(registrySid)); w.Write(EncodeInt(orderingSid)); w.Write(EncodeInt(supplement));
            w.WriteByte(12); w.WriteByte(30); // ROS
            w.Write(EncodeInt(cidCount));
            w.WriteByte(12); w.WriteByte(34); // CIDCount
            w.Write(EncodeInt32(charsetOffset)); w.WriteByte(15); // charset
            w.Write(EncodeInt32(charStringsOffset)); w.WriteByte(17); // CharStrings
            w.Write(EncodeInt32(fdArrayOffset)); w.WriteByte(12); w.WriteByte(36); // FDArray
            w.Write(EncodeInt32(fdSelectOffset)); w.WriteByte(12); w.WriteByte(37); // FDSelect
            // The FontMatrix bytes already end in their own operator, or are empty when the source
            // had none.
            w.Write(fontMatrix);
            return w.ToArray();
        }

        /// <summary>
        /// The result is always 11 bytes: size and offset as five-byte integers, then operator 18,
        /// in the size-then-offset order that Private expects.
        /// </summary>
        private static byte[] BuildFontDict(int privateSize, int privateOffset)
        {
            using var w = new MemoryStream();
            w.Write(EncodeInt32(privateSize));
            w.Write(EncodeInt32(privateOffset));
            w.WriteByte(18); // Private
            return w.ToArray();
        }

        /// <summary>
        /// An INDEX is a two-byte count, a one-byte offSize, count+1 offsets of offSize bytes each,
        /// then the item data. Offsets count from 1 at the first data byte. Each item is returned
        /// as an absolute start and length in data, together with the position just past the index.
        /// </summary>
        private static (List<(int Start, int Length)> Offsets, int Next) ReadIndex(ReadOnlySpan<byte> data, int start)
        {
            if (start < 0 || start + 2 > data.Length)
            {
                throw new InvalidDataException("CFF INDEX out of range.");
            }

            int count = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(start));
            // An empty INDEX is only its count field, with no offSize or offsets, so it ends two
            // bytes after start.
            if (count == 0)
            {
                return (new List<(int Start, int Length)>(), start + 2);
            }

            if (start + 3 > data.Length)
            {
                throw new InvalidDataException("CFF INDEX missing offSize.");
            }

            int offSize = data[start + 2];
            if (offSize is < 1 or > 4)
            {
                throw new InvalidDataException("Bad CFF INDEX offSize.");
            }

            int pos = start + 3;
            if (pos + (count + 1) * offSize > data.Length)
            {
                throw new InvalidDataException("CFF INDEX truncated.");
            }

            // Offsets are 1-based, so the base is one byte before the data. For count 2 and
            // offSize 1 at start 10: pos is 13, data begins at 16, dataBase is 15, and offsets 1,
            // 4, 6 give items (16,3) and (19,2) and Next 21.
            int dataBase = pos + (count + 1) * offSize - 1;
            var offsets = new List<(int Start, int Length)>(count);

            int prev = ReadUnsigned(data, pos, 0, offSize);
            if (prev < 1)
            {
                throw new InvalidDataException("First INDEX offset must be >= 1.");
            }

            for (int i = 0; i < count; i++)
            {
                int current = ReadUnsigned(data, pos, i + 1, offSize);
                if (current < prev)
                {
                    throw new InvalidDataException("INDEX offsets must be non-decreasing.");
                }

                int itemStart = dataBase + prev;
                int itemLength = current - prev;
                if (itemStart < 0 || itemStart + itemLength > data.Length)
                {
                    throw new InvalidDataException("INDEX item out of range.");
                }

                offsets.Add((itemStart, itemLength));
                prev = current;
            }

            // The last offset marks the end of the item data, which is where the next structure
            // begins.
            int nextIndexStart = dataBase + ReadUnsigned(data, pos, count, offSize);
            if (nextIndexStart < 0 || nextIndexStart > data.Length)
            {
                throw new InvalidDataException("CFF INDEX extends beyond file.");
            }

            return (offsets, nextIndexStart);
        }

        /// <summary>
        /// Reads entry offsetIndex of the offset array at pos as a big-endian unsigned number of
        /// offSize bytes.
        /// </summary>
        private static int ReadUnsigned(ReadOnlySpan<byte> data, int pos, int offsetIndex, int offSize)
        {
            int val = 0;
            for (int i = 0; i < offSize; i++)
            {
                val = (val << 8) | data[pos + offsetIndex * offSize + i];
            }

            return val;
        }

        /// <summary>
        /// Splits a DICT into entries, each an operator with the operands before it. Bytes 0 to 21
        /// are operators and the rest start operands. Each entry keeps its raw bytes, so it can be
        /// written out again unchanged.
        /// </summary>
        private static List<CffDictEntry> ParseDict(ReadOnlySpan<byte> data)
        {
            var result = new List<CffDictEntry>();
            var operands = new List<long?>();
            int pos = 0;
            int start = 0;

            while (pos < data.Length)
            {
                byte b = data[pos];
                if (b <= 21)
                {
                    int op;
                    switch (b)
                    {
                        case 12:
                            if (pos + 1 >= data.Length)
                                throw new InvalidDataException("Truncated 2-byte operator.");
                            // The escape byte 12 makes a two-byte operator, recorded as 1200 plus
                            // the second byte; for example, 12 7 becomes 1207.
                            op = 1200 + data[pos + 1];
                            pos += 2;
                            break;
                        default:
                            op = b;
                            pos++;
                            break;
                    }
                    // start is the end of the previous operator, so Bytes covers this operator's
                    // operands as well as the operator.
                    var entry = new CffDictEntry { Operator = op, Bytes = data[start..pos].ToArray() };
                    entry.Operands.AddRange(operands);
                    result.Add(entry);
                    operands = [];
                    start = pos;
                    continue;
                }

                switch (b)
                {
                    // Tag 28 is followed by a big-endian signed 16-bit value and tag 29 by a
                    // signed 32-bit value; RequireBytes counts the tag byte too.
                    case 28:
                        RequireBytes(data, pos, 3);
                        operands.Add(BinaryPrimitives.ReadInt16BigEndian(data.Slice(pos + 1)));
                        pos += 3;
                        break;
                    case 29:
                        RequireBytes(data, pos, 5);
                        operands.Add(BinaryPrimitives.ReadInt32BigEndian(data.Slice(pos + 1)));
                        pos += 5;
                        break;
                    case 30:
                    {
                        // A real number is packed in nibbles and ends at a nibble of 0xF. Its
                        // bytes are skipped without decoding, and null is recorded, which the
                        // lookup helpers treat as not an integer.
                        int p = pos + 1;
                        while (p < data.Length)
                        {
                            byte nibbleByte = data[p++];
                            if ((nibbleByte & 0x0F) == 0x0F || (nibbleByte >> 4) == 0x0F)
                            {
                                break;
                            }
                        }

                        operands.Add(null);
                        pos = p;
                        break;
                    }
                    case >= 32 and <= 246:
                        // One-byte integers: 139 is 0, 32 is -107 and 246 is 107.
                        operands.Add(b - 139);
                        pos++;
                        break;
                    case >= 247 and <= 250:
                        RequireBytes(data, pos, 2);
                        // For example, 248 followed by 0x10 gives 1*256 + 16 + 108 = 380.
                        operands.Add((b - 247) * 256 + data[pos + 1] + 108);
                        pos += 2;
                        break;
                    case >= 251 and <= 254:
                        RequireBytes(data, pos, 2);
                        // For example, 251 followed by 0x00 gives -108.
                        operands.Add(-(b - 251) * 256 - data[pos + 1] - 108);
                        pos += 2;
                        break;
                    default:
                        // Only bytes 22 to 27, 31 and 255 reach this point.
                        throw new InvalidDataException($"Reserved token 0x{b:X2} in DICT.");
                }
            }

            return result;
        }

        private static void RequireBytes(ReadOnlySpan<byte> data, int pos, int need)
        {
            if (pos + need > data.Length)
            {
                throw new InvalidDataException("DICT truncated operand.");
            }
        }

        private static bool ContainsOperator(List<CffDictEntry> ops, int op)
        {
            foreach (var entry in ops)
            {
                if (entry.Operator == op)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the last operand of the first matching entry whose last operand is an integer.
        /// Entries whose last operand is a real are passed over, and defaultValue is returned when
        /// nothing matches.
        /// </summary>
        private static int GetOperatorIntOperand(List<CffDictEntry> ops, int op, int defaultValue)
        {
            foreach (var u in ops)
            {
                if (u.Operator == op && u.Operands.Count >= 1)
                {
                    var last = u.Operands[^1];
                    if (last is { } val)
                    {
                        return checked((int)val);
                    }
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// a gets the second-to-last operand and b the last, and both must be integers; on false,
        /// both come back as zero.
        /// </summary>
        private static bool TryGetOperatorTwoIntOperands(List<CffDictEntry> ops, int op, out int a, out int b)
        {
            foreach (var entry in ops)
            {
                if (entry.Operator == op && entry.Operands.Count >= 2)
                {
                    var prev = entry.Operands[^2];
                    var last = entry.Operands[^1];
                    if (prev.HasValue && last.HasValue)
                    {
                        a = checked((int)prev.Value);
                        b = checked((int)last.Value);
                        return true;
                    }
                }
            }

            a = 0;
            b = 0;
            return false;
        }

        /// <summary>
        /// Picks the shortest of the one-, two- and five-byte integer forms. For example, 380
        /// becomes F8 10 and -108 becomes FB 00; values beyond ±1131 take the five-byte form.
        /// </summary>
        private static byte[] EncodeInt(int val)
        {
            if (val is >= -107 and <= 107)
            {
                return [(byte)(val + 139)];
            }

            if (val is >= 108 and <= 1131)
            {
                int adjusted = val - 108;
                return [(byte)(adjusted / 256 + 247), (byte)(adjusted % 256)];
            }

            if (val is >= -1131 and <= -108)
            {
                int adjusted = -val - 108;
                return [(byte)(adjusted / 256 + 251), (byte)(adjusted % 256)];
            }

            return EncodeInt32(val);
        }

        // 5-byte integer
        private static byte[] EncodeInt32(int val)
        {
            var buf = new byte[5];
            // Tag 29 followed by four big-endian bytes. The fixed width is what keeps the
            // dictionary sizes independent of the offset values.
            buf[0] = 29;
            BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(1), val);
            return buf;
        }

        /// <summary>
        /// One parsed DICT entry. It keeps both the decoded values for lookups and the original
        /// encoding for copying.
        /// </summary>
        private sealed class CffDictEntry
        {
            /// <summary>
            /// One-byte operators keep their byte value, and escaped ones are stored as 1200 plus
            /// the second byte.
            /// </summary>
            public int Operator { get; set; }

            /// <summary>
            /// Operands in the order they appear, with null for each real number.
            /// </summary>
            public List<long?> Operands { get; } = [];

            /// <summary>
            /// The raw encoding, operands followed by operator, as found in the source DICT.
            /// </summary>
            public byte[] Bytes { get; set; } = [];
        }
    }
}
