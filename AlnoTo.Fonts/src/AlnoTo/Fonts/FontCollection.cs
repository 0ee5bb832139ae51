using System.Buffers.Binary;
using System.Text;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

    /// <summary>
    /// Reading and writing TrueType Collection (<c>.ttc</c>) archives — the <c>ttcf</c> container holding several
    /// <c>sfnt</c> font payloads that share tables. Each face is exposed as its own record; on write the identical
    /// tables are de-duplicated.
    /// </summary>
public static class FontCollection
    {
        private const uint TtcfTag = 0x74746366; // "ttcf"

        /// <summary>
        /// Whether <paramref name="bytes"/> begins with the <c>ttcf</c> tag (<c>0x74746366</c>). Needs ≥ 4 bytes.
        /// </summary>
        public static bool IsCollection(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(bytes) == TtcfTag;

        /// <summary>
        /// Splits a TTC into its faces, in file order. Each face is the list of its <c>sfnt</c>-table
        /// (tag, payload) pairs (with payloads copied out). Returns an empty list when the container is malformed.
        /// </summary>
        public static List<(uint SfntVersion, List<(string Tag, byte[] Payload)> Tables)> Read(byte[] ttc)
        {
            var result = new List<(uint SfntVersion, List<(string Tag, byte[] Payload)> Tables)>();
            // Sixteen bytes is the smallest header that can hold one face offset: the 12-byte
            // header plus one 4-byte offset.
            if (ttc == null || ttc.Length < 16)
            {
                return result;
            }

            // Checked casts of offsets at or above 2^31 throw OverflowException, and out-of-range
            // slices throw ArgumentOutOfRangeException; either one discards every face, not just
            // the bad one.
            try
            {
                Span<byte> span = ttc.AsSpan();
                if (BinaryPrimitives.ReadUInt32BigEndian(span) != TtcfTag)
                {
                    return result;
                }

                // Header v1/v2: u32 tag, u16 major, u16 minor, u32 numFonts, Offset32 TableDirectory[numFonts], ….
                int numFonts = checked((int)BinaryPrimitives.ReadUInt32BigEndian(span[8..]));
                // The face count is capped at 65536, and the whole offset array must lie inside
                // the file; 3 faces need at least 24 bytes.
                if (numFonts <= 0 || numFonts > 64 * 1024 || 12L + (4L * numFonts) > ttc.Length)
                {
                    return result;
                }

                for (int i = 0; i < numFonts; i++)
                {
                    int offset = checked((int)BinaryPrimitives.ReadUInt32BigEndian(span[(12 + (4 * i))..]));
                    List<(string Tag, byte[] Payload)>? tables = ReadFace(ttc, offset, out uint sfntVersion);
                    // Faces with no readable table are dropped, so result indices can differ from
                    // the header's face order.
                    if (tables == null)
                    {
                        continue;
                    }

                    // Keep each face's own sfnt data self-describing: order it by table tag.
                    tables.Sort((a, b) => string.CompareOrdinal(a.Tag, b.Tag));
                    result.Add((sfntVersion, tables));
                }
            }
            catch (Exception ex) when (ex is OverflowException or ArgumentOutOfRangeException)
            {
                return new(); // malformed container — treat as unreadable
            }

            return result;
        }

        /// <summary>
        /// Reads one <c>sfnt</c> face directory (a <c>TableDirectory</c> at <paramref name="face"/>) out of the TTC
        /// bytes. Returns its table list, or <c>null</c> if the directory is malformed.
        /// </summary>
        private static List<(string Tag, byte[] Payload)>? ReadFace(byte[] ttc, int face, out uint sfntVersion)
        {
            sfntVersion = 0;
            // A table directory header is 12 bytes: sfntVersion, numTables, then searchRange,
            // entrySelector and rangeShift, which are not read.
            if (face < 0 || face + 12 > ttc.Length)
            {
                return null;
            }

            Span<byte> span = ttc.AsSpan();
            sfntVersion = BinaryPrimitives.ReadUInt32BigEndian(span[face..]);
            int numTables = BinaryPrimitives.ReadUInt16BigEndian(span[(face + 4)..]);

            var tables = new List<(string Tag, byte[] Payload)>();
            int record = face + 12;
            for (int t = 0; t < numTables; t++)
            {
                // A directory cut short by the end of the file keeps the records read so far.
                if (record + 16 > ttc.Length)
                {
                    break;
                }

                string tag = Encoding.ASCII.GetString(span.Slice(record, 4));

                // skip the checksum
                int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(span[(record + 8)..]);
                // These casts are unchecked, so values at or above 2^31 turn negative and fail the
                // test below.
                int length = (int)BinaryPrimitives.ReadUInt32BigEndian(span[(record + 12)..]);
                // Tables reaching past the end of the file are left out silently; the long sum
                // keeps offset + length from overflowing int.
                if (offset >= 0 && length >= 0 && offset + (long)length <= ttc.Length)
                {
                    // Payloads are copied, so the result does not alias the input array.
                    tables.Add((tag, span.Slice(offset, length).ToArray()));
                }

                record += 16;
            }

            return tables.Count > 0 ? tables : null;
        }

        /// <summary>
        /// Packs several <c>sfnt</c> faces into one TTC. Duplicate tables (same tag and payload, across and within
        /// faces) are stored once, shared by every face that references them.
        /// </summary>
        public static byte[] Write(IReadOnlyList<(uint SfntVersion, IReadOnlyList<(string Tag, byte[] Payload)> Tables)> fonts)
        {
            ArgumentNullException.ThrowIfNull(fonts);
            if (fonts.Count == 0)
            {
                throw new ArgumentException("At least one font face is required.", nameof(fonts));
            }

            int faceCount = fonts.Count;

            // Lay out each face's TableDirectory (4-byte aligned), sequentially.
            var faceOffsets = new int[faceCount];
            var dirLength = new int[faceCount];
            // The 12-byte header is followed by one 4-byte directory offset per face; with 2 faces
            // the first directory starts at 20.
            int cursor = 12 + (4 * faceCount); // after the header + TableDirectory offsets
            for (int f = 0; f < faceCount; f++)
            {
                faceOffsets[f] = cursor;
                // Each directory is 12 bytes plus 16 per table, always a multiple of 4; 10 tables
                // give 172.
                dirLength[f] = 12 + (16 * fonts[f].Tables.Count);
                cursor += Align(dirLength[f]);
            }

            // All directories come before any table data, so every table offset is known before
            // the directories are written.
            int tablesStart = cursor;

            // De-dup the shared tables: identical (tag, payload) pairs are stored once (first occurrence), and every
            // face references that copy's offset.
            var sharedOffsets = new Dictionary<string, int>();
            var tableData = new MemoryStream();
            var assigned = new List<int[]>(faceCount); // per face: the offset of each table, in its own table order
            for (int f = 0; f < faceCount; f++)
            {
                var offsets = new int[fonts[f].Tables.Count];
                for (int t = 0; t < fonts[f].Tables.Count; t++)
                {
                    (string Tag, byte[] Payload) table = fonts[f].Tables[t];
                    string key = DedupKey(table.Tag, table.Payload);
                    if (!sharedOffsets.TryGetValue(key, out int offset))
                    {
                        // Offsets are absolute within the file; the zero padding keeps every
                        // stored payload starting on a 4-byte boundary.
                        offset = tablesStart + (int)tableData.Length;
                        tableData.Write(table.Payload);
                        while (tableData.Length % 4 != 0)
                        {
                            tableData.WriteByte(0);
                        }

                        sharedOffsets[key] = offset;
                    }

                    offsets[t] = offset;
                }

                assigned.Add(offsets);
            }

            var result = new byte[tablesStart + tableData.Length];
            Span<byte> span = result.AsSpan();
            BinaryPrimitives.WriteUInt32BigEndian(span, TtcfTag);
            BinaryPrimitives.WriteUInt16BigEndian(span[4..], 1);
            BinaryPrimitives.WriteUInt16BigEndian(span[6..], 0); // version 1.0
            BinaryPrimitives.WriteUInt32BigEndian(span[8..], (uint)faceCount);
            for (int f = 0; f < faceCount; f++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(span[(12 + (4 * f))..], (uint)faceOffsets[f]);
            }

            for (int f = 0; f < faceCount; f++)
            {
                (uint SfntVersion, IReadOnlyList<(string Tag, byte[] Payload)> Tables) face = fonts[f];
                int numTables = face.Tables.Count;
                // searchRange is 16 times the largest power of two not above numTables; 10 tables
                // give power 8, searchRange 128, entrySelector 3 and rangeShift 160 − 128 = 32.
                int entrySelector = 0, maxPowerOfTwo = 1;
                while (maxPowerOfTwo * 2 <= numTables)
                {
                    maxPowerOfTwo *= 2;
                    entrySelector++;
                }

                maxPowerOfTwo *= 16;
                int rangeShift = (numTables * 16) - maxPowerOfTwo;

                int directoryOffset = faceOffsets[f];
                BinaryPrimitives.WriteUInt32BigEndian(span[directoryOffset..], face.SfntVersion);
                BinaryPrimitives.WriteUInt16BigEndian(span[(directoryOffset + 4)..], (ushort)numTables);
                BinaryPrimitives.WriteUInt16BigEndian(span[(directoryOffset + 6)..], (ushort)maxPowerOfTwo);
                BinaryPrimitives.WriteUInt16BigEndian(span[(directoryOffset + 8)..], (ushort)entrySelector);
                BinaryPrimitives.WriteUInt16BigEndian(span[(directoryOffset + 10)..], (ushort)rangeShift);

                int record = directoryOffset + 12;
                for (int t = 0; t < numTables; t++)
                {
                    (string Tag, byte[] Payload) table = face.Tables[t];
                    TableHelpers.WriteTag(span[record..], table.Tag);
 // The checksum covers only the unpadded payload, so a shared table gets the same checksum in
 // every face that uses it.
 uint checksum = TableHelpers.CalculateChecksum(table.Payload);
                    BinaryPrimitives.WriteUInt32BigEndian(span[(record + 4)..], checksum);
 BinaryPrimitives.WriteUInt32BigEndian(span[(record + 8)..], (uint)assigned[f][t]);
 BinaryPrimitives.WriteUInt32BigEndian(span[(record + 12)..], (uint)table.Payload.Length);
                    record += 16;
                }
            }

    byte[] tableBytes = tableData.ToArray();
        tableBytes.CopyTo(span[tablesStart..]);

            return result;
        }

        /// <summary>
        /// Rounds up to a multiple of 4: 13 becomes 16, and 16 stays 16.
        /// </summary>
        private static int Align(int n) => (n + 3) & ~3;

        /// <summary>Key under which two identical tables collide into one stored copy.</summary>
        internal static string DedupKey(string tag, byte[] payload) =>
            tag + "\n" + Convert.ToBase64String(payload);
    }
