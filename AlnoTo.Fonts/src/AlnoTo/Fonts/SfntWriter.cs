/*
 * Assembles a complete SFNT file from tagged table byte arrays and splits one back into tables.
 * Write sorts the tables by tag and lays them out 4-byte aligned after a 12-byte header and
 * 16-byte directory entries. It records a checksum per table, then fills head's checkSumAdjustment
 * from a checksum of the whole file; Pad4 and CalcChecksum serve that layout. ReadTables walks the
 * directory independently and copies out each table whose range fits the input.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Fonts
{
    /// <summary>
    /// Minimal table-directory utilities to read/write SFNT fonts without depending on a third-party font library.
    /// </summary>
    public static class SfntWriter
    {
        public const uint OpenTypeCff = 0x4F54544F; // 'OTTO'
        public const uint TrueType = 0x00010000;

        /// <summary>Serializes tag/byte[] tables into a single SFNT (TrueType/OpenType) file.</summary>
        public static byte[] Write(uint sfntVersion, IReadOnlyList<(string tag, byte[] data)> tables)
        {
            // Tables are ordered by ordinal tag comparison so the directory entries come out
            // sorted; duplicate tags are not merged.
            var sorted = tables.OrderBy(t => t.tag, StringComparer.Ordinal).ToList();
            var numTables = sorted.Count;

            // searchRange / entrySelector / rangeShift relative to (numTables * 16) directory block size
            var entrySelector = 1;
            // The variable entrySelector ends as the largest power of two not above numTables and,
            // times 16, becomes the searchRange field, while pow becomes the entrySelector field.
            // For 9 tables: 8, so searchRange is 128, entrySelector is 3 and rangeShift is 144-128
            // = 16.
            int pow = 0;
            while (entrySelector * 2 <= numTables)
            {
                entrySelector *= 2;
                pow++;
            }
            entrySelector *= 16;
            var rangeShift = (numTables * 16) - entrySelector;

            // Layout
            var offsets = new int[numTables];
            // Table data starts after the header and directory. Each table's slot is rounded up to
            // 4 bytes, and the gap bytes stay zero from allocation.
            var dataStart = 12 + (numTables * 16);
            for (int i = 0; i < numTables; i++)
            {
                offsets[i] = dataStart;
                dataStart += Pad4(sorted[i].data.Length);
            }

            var bytes = new byte[dataStart];
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(0), sfntVersion);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), (ushort)numTables);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), (ushort)entrySelector);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(8), (ushort)pow);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(10), (ushort)rangeShift);

            var dirOffset = 12;
            for (int i = 0; i < numTables; i++)
            {
                // Tags are padded with spaces and cut to four characters, each char written as one
                // byte.
                var tag = (sorted[i].tag + "    ")[..4];
                bytes[dirOffset] = (byte)tag[0];
                bytes[dirOffset + 1] = (byte)tag[1];
                bytes[dirOffset + 2] = (byte)tag[2];
                bytes[dirOffset + 3] = (byte)tag[3];
                sorted[i].data.CopyTo(bytes, offsets[i]);
                if (sorted[i].tag == "head" && sorted[i].data.Length >= 12)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(offsets[i] + 8), 0);
                }
                // The checksum is taken after copying, over the zero-padded length. For head
                // checkSumAdjustment at +8 is set to 0 first, before the adjustment below.
                BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(dirOffset + 4), CalcChecksum(bytes, offsets[i], sorted[i].data.Length));
                BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(dirOffset + 8), (uint)offsets[i]);
                BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(dirOffset + 12), (uint)sorted[i].data.Length);
                dirOffset += 16;
            }

            var headerIdx = sorted.FindIndex(t => t.tag == "head");
            if (headerIdx >= 0)
            {
                var headOffset = offsets[headerIdx];
                if (headOffset + 12 <= bytes.Length)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(headOffset + 8), 0);
                    // This runs only after every directory entry is written, because the
                    // whole-file sum includes those entries. With the adjustment at zero, storing
                    // 0xB1B0AFBA minus the sum makes the file total equal that constant.
                    var total = CalcChecksum(bytes, 0, bytes.Length);
                    BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(headOffset + 8), 0xB1B0AFBA - total);
                }
            }

            return bytes;
        }

        /// <summary>Reads tables from an SFNT (TrueType/CFF) byte stream.</summary>
        public static List<(string tag, byte[] data)> ReadTables(ReadOnlySpan<byte> sfnt, out uint sfntVersion)
        {
            var tables = new List<(string tag, byte[] data)>();
            sfntVersion = 0;
            // Input shorter than the header yields an empty list and version 0. A truncated
            // directory stops the loop, and entries whose offset and length overrun the input are
            // skipped, so the result can hold fewer tables than numTables. Each table is copied
            // out in directory order.
            if (sfnt.Length < 12)
            {
                return tables;
            }

            sfntVersion = BinaryPrimitives.ReadUInt32BigEndian(sfnt);
            var numTables = BinaryPrimitives.ReadUInt16BigEndian(sfnt[4..]);
            var dirOffset = 12;
            for (int i = 0; i < numTables; i++)
            {
                if (dirOffset + 16 > sfnt.Length) break;
                var tag = System.Text.Encoding.ASCII.GetString(sfnt.Slice(dirOffset, 4));
                // Offsets of 2^31 or more turn negative through the int cast and are dropped by
                // the check below. The long sum keeps offset + length from overflowing.
                var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(sfnt[(dirOffset + 8)..]);
                var length = (int)BinaryPrimitives.ReadUInt32BigEndian(sfnt[(dirOffset + 12)..]);
                if (offset >= 0 && length >= 0 && offset + (long)length <= sfnt.Length)
                {
                    tables.Add((tag, sfnt.Slice(offset, length).ToArray()));
                }
                dirOffset += 16;
            }
            return tables;
        }

        /// <summary>
        /// Rounds up to a multiple of 4, e.g. 54 to 56.
        /// </summary>
        private static int Pad4(int n) => (n + 3) & ~3;

        /// <summary>
        /// Sums big-endian 32-bit words over the padded length, reading bytes past length as zero
        /// even if the array holds data there. Example: bytes 01 02 03 04 05 give 0x01020304 +
        /// 0x05000000 = 0x06020304.
        /// </summary>
        private static uint CalcChecksum(byte[] data, int offset, int length)
        {
            var sum = 0u;
            var end = offset + Pad4(length);
            for (var i = offset; i < end; i += 4)
            {
                uint word = 0;
                for (var j = 0; j < 4; j++)
                {
                    word = (word << 8) | (i + j < offset + length ? data[i + j] : 0u);
                }
                sum += word;
            }
            return sum;
        }
    }
}
