using System;
using System.Collections.Generic;
using System.IO;
using AlnoTo.Fonts;

namespace Cff2Charstrings
{
    /// <summary>Helpers for reading SFNT tables, computing table checksums and writing table tags.</summary>
    internal static class TableHelpers
    {
        /// <summary>Reads the tables of an SFNT font, sorted by tag (ordinal).</summary>
        public static List<(string tag, byte[] data)> ReadSortedTables(ReadOnlySpan<byte> sfnt, out uint sfntVersion)
        {
            // Throws when nothing usable was read, including input under 12 bytes or a directory
            // whose entries all point outside the data.
            var tables = SfntWriter.ReadTables(sfnt, out sfntVersion);
            if (tables.Count == 0)
            {
                throw new InvalidDataException(Resources.Messages.lG());
            }
            // This is the same ordinal order SfntWriter.Write uses, so a read-modify-write keeps
            // the directory order.
            tables.Sort((left, right) => string.CompareOrdinal(left.Tag, right.Tag));
            return tables;
        }

        /// <summary>Sums big-endian 32-bit words, padding the tail with zeros.</summary>
        public static uint CalculateChecksum(ReadOnlySpan<byte> data)
        {
            // The sum wraps modulo 2^32. A partial last word is padded with zero bytes, e.g. 5
            // bytes make two words.
            var sum = 0u;
            for (var i = 0; i < data.Length; i += 4)
            {
                uint word = 0;
                for (var j = 0; j < 4; j++)
                {
                    var next = i + j < data.Length ? data[i + j] : (byte)0;
                    word = (word << 8) | next;
                }
                sum += word;
            }
            return sum;
        }

        /// <summary>Writes a 4-byte table tag, padded with spaces.</summary>
        public static void WriteTag(Span<byte> destination, string tag)
        {
            for (var i = 0; i < 4; i++)
            {
                // Characters beyond the fourth are ignored, and each character is cast straight to
                // a byte.
                destination[i] = i < tag.Length ? (byte)tag[i] : (byte)' ';
            }
        }
    }
}
