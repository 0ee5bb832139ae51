/*
 * Serializes MAPI-style properties into binary blocks. BuildPropertyBlock turns a property set
 * into 6-byte entries keyed by property id. BuildRowTable lays out rows of fixed-width cells
 * followed by a presence bitmap, plus a descriptor header. Small fixed-size values go inline;
 * other values go to a PageBuilder through AppendOrDelegate, whose 4-byte return value is stored
 * in their place. GetPropertyBytes, SerializeMV and PackValue choose the encoding from the type
 * code, and each builder finishes by passing its root reference to FinishPages.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlnoTo.Office.Mail;

namespace PstStorage
{
    internal static class TableWriter
    {
        public static List<byte[]> BuildPropertyBlock(IEnumerable<MapiProperty> properties, PropertyRecorder codec)
        {
            var alloc = new PageBuilder(188, codec.Source().EncodedHeapSize());
            var entryEinträge = new List<(byte[] EntryId, byte[] Eintrag)>();
            // When a property id occurs more than once, only the last occurrence is kept; entries
            // are emitted in ascending id order.
            foreach (var prop in properties.GroupBy(x => x.PropertyId).Select(x => x.Last()).OrderBy(x => x.PropertyId))
            {
                var eintrag = new byte[6];
                BinaryPrimitives.WriteUInt16LittleEndian(eintrag, prop.PropertyType);
                // Types 0x0002–0x0004, 0x000A and 0x000B are packed straight into the 4-byte value
                // slot. Every other type, including 8-byte ones, is serialized and replaced by the
                // reference the allocator returns.
                var wert = IsFourByteType(prop.PropertyType) ? PackValue(prop) : alloc.AppendOrDelegate(GetPropertyBytes(prop), codec);
                BinaryPrimitives.WriteUInt32LittleEndian(eintrag.AsSpan(2), wert);
                entryEinträge.Add((BitConverter.GetBytes(prop.PropertyId), eintrag));
            }
            // The 6 passed here matches the length of each entry built above: a 2-byte type
            // followed by a 4-byte value.
            return alloc.FinishPages(alloc.BuildRoot(2, 6, entryEinträge));
        }

        public static List<byte[]> BuildRowTable(
            IEnumerable<uint> spalten,
            IReadOnlyList<(uint RowId, IReadOnlyDictionary<uint, object> Werte)> zeilen,
            PropertyRecorder codec,
            IReadOnlyDictionary<uint, PageBuilder>? spaltenHeaps = null)
        {
            // The two 0x67F2/0x67F3 columns are always added. Duplicates are removed and tags are
            // sorted ascending; this order is later used for the column descriptors.
            var spaltenTags = spalten.Concat([0x67F20003u, 0x67F30003u]).Distinct().OrderBy(x => x).ToList();
            // Physical layout order: the 0x67F2 column, then 0x67F3, then 8- and 4-byte cells,
            // then 2-byte, then 1-byte. OrderBy is stable, so tags keep their ascending order
            // within each class.
            var Spalten = spaltenTags.OrderBy(GetColumnTypeRank).ThenBy(GetSizeClass).ToList();
            var spaltenOffset = new Dictionary<uint, int>();
            int offset = 0;
            int pos01 = 0;
            int pos24 = 0;
            int pos48 = 0;
            // Offsets are assigned in layout order. pos01 ends up at the end of the last cell of 4
            // or more bytes, pos24 at the end of the last cell of 2 or more bytes, and pos48 at
            // the end of all cells, which is where the bitmap begins. For example, an extra
            // 0x0037001F, 0x0E060040 and 0x0057000B give offsets 0, 4, 8, 12, 20, so pos01 = pos24
            // = 20 and pos48 = 21.
            foreach (var tag in Spalten)
            {
                spaltenOffset[tag] = offset;
                offset += GetValueSize((ushort)tag);
                var Größ = GetValueSize((ushort)tag);
                if (Größ >= 4) pos01 = offset;
                pos24 = Größ >= 2 ? offset : pos24;
                pos48 = offset;
            }
            pos24 = Math.Max(pos24, pos01);
            var spaltenBitmask = pos48;
            // Row length is the cell area plus one bitmap bit per column, rounded up to whole
            // bytes. In the example: 21 + (5+7)/8 = 22.
            var längeUebeProfi = spaltenBitmask + ((spaltenTags.Count + 7) / 8);
            // Each column's bitmap bit index is its position in layout order, not in tag order.
            var spaltenMaske = Spalten.Select((tag, Wert) => (tag, Wert)).ToDictionary(x => x.tag, x => x.Wert);
            var odbAlloc1 = new PageBuilder(124, codec.Source().EncodedHeapSize());
            var dataStream = new byte[längeUebeProfi * zeilen.Count];
            for (int index = 0; index < zeilen.Count; index++)
            {
                var Zeile = dataStream.AsSpan(index * längeUebeProfi, längeUebeProfi);
                foreach (var Tag in Spalten)
                {
                    // 0x67F3 defaults to the 1-based row position when the row supplies no value.
                    // Other columns missing from the row yield null, which leaves both the cell
                    // bytes and the bitmap bit at zero.
                    object? zellenWert = Tag switch
                    {
                        0x67F20003 => (int)zeilen[index].RowId,
                        0x67F30003 => zeilen[index].Werte.GetValueOrDefault(0x67F30003u) ?? (index + 1),
                        _ => zeilen[index].Werte.GetValueOrDefault(Tag),
                    };
                    if (zellenWert is not null)
                    {
                        // A per-column heap from spaltenHeaps takes precedence; otherwise the
                        // table's own heap receives the value.
                        var heap = spaltenHeaps is not null ? spaltenHeaps.GetValueOrDefault(Tag) ?? odbAlloc1 : odbAlloc1;
                        WritePropertyValue(Zeile.Slice(spaltenOffset[Tag], GetValueSize((ushort)Tag)), new MapiProperty((ushort)(Tag >> 16), (ushort)Tag, zellenWert, null), x => heap.AppendOrDelegate(x, codec));
                        // Bits are filled most-significant first: column index 9 sets 0x40 in
                        // bitmap byte 1.
                        Zeile[spaltenBitmask + spaltenMaske[Tag] / 8] |= (byte)(0x80 >> (spaltenMaske[Tag] % 8));
                    }
                }
            }

            var hidRows = 0u;
            if (dataStream.Length > 0)
            {
                // Row data up to 0x0DFC bytes is stored on the table's own heap. Larger data is
                // split into pages and written as a separate data tree.
                if (dataStream.Length <= 0x0DFC)
                {
                    hidRows = odbAlloc1.Append(dataStream);
                }
                else
                {
                    var seiteKapazität = codec.Source().PageCapacity();
                    // Rows per page are rounded down, so no row straddles two pages.
                    var blattZeileGroße = seiteKapazität / längeUebeProfi;
                    var seiten = new List<byte[]>();
                    for (var von = 0; von < zeilen.Count; von += blattZeileGroße)
                    {
                        var count = Math.Min(blattZeileGroße, zeilen.Count - von);
                        // Every page except the last is padded to full capacity. The last page
                        // holds only its rows: with a capacity of 100 and 22-byte rows, 10 rows
                        // give pages of 100, 100 and 44 bytes (4+4+2 rows).
                        var vielleichtZeile = von + count < zeilen.Count ? seiteKapazität : count * längeUebeProfi;
                        var block = new byte[vielleichtZeile];
                        dataStream.AsSpan(von * längeUebeProfi, count * längeUebeProfi).CopyTo(block);
                        seiten.Add(block);
                    }
                    hidRows = codec.AddEntry(codec.Source().WriteDataTree(seiten), 0, 31);
                }
            }
            // Row index: keys are 4-byte RowIds in ascending order, each mapped to that row's
            // 0-based position in the row data.
            var zeilenIndex = odbAlloc1.BuildRoot(4, 4, zeilen.Select((zeile, position) => (zeile.RowId, position)).OrderBy(x => x.RowId).Select(x => (BitConverter.GetBytes(x.RowId), BitConverter.GetBytes(x.position))).ToList());
            // Header layout: a 22-byte fixed part followed by an 8-byte descriptor per column.
            // Offsets 2/4/6/8 hold pos01, pos24, bitmap offset and row length; offsets 10 and 14
            // hold the index and row-data references; bytes 18–21 stay zero.
            var eintragWirkerer = new byte[22 + 8 * spaltenTags.Count];
            eintragWirkerer[0] = 0x7C;
            eintragWirkerer[1] = (byte)spaltenTags.Count;
            BinaryPrimitives.WriteUInt16LittleEndian(eintragWirkerer.AsSpan(2), (ushort)pos01);
            BinaryPrimitives.WriteUInt16LittleEndian(eintragWirkerer.AsSpan(4), (ushort)pos24);
            BinaryPrimitives.WriteUInt16LittleEndian(eintragWirkerer.AsSpan(6), (ushort)spaltenBitmask);
            BinaryPrimitives.WriteUInt16LittleEndian(eintragWirkerer.AsSpan(8), (ushort)längeUebeProfi);
            BinaryPrimitives.WriteUInt32LittleEndian(eintragWirkerer.AsSpan(10), zeilenIndex);
            BinaryPrimitives.WriteUInt32LittleEndian(eintragWirkerer.AsSpan(14), hidRows);
            // Descriptors follow ascending tag order and hold tag, cell offset, cell size and
            // bitmap bit index.
            for (int i = 0; i < spaltenTags.Count; i++)
            {
                var span = eintragWirkerer.AsSpan(22 + 8 * i);
                BinaryPrimitives.WriteUInt32LittleEndian(span, spaltenTags[i]);
                BinaryPrimitives.WriteUInt16LittleEndian(span[4..], (ushort)spaltenOffset[spaltenTags[i]]);
                span[6] = (byte)GetValueSize((ushort)spaltenTags[i]);
                span[7] = (byte)spaltenMaske[spaltenTags[i]];
            }
            // The header is appended last, and its reference becomes the root passed to
            // FinishPages.
            return odbAlloc1.FinishPages(odbAlloc1.Append(eintragWirkerer));
        }

        public static void WritePropertyValue(Span<byte> ziel, MapiProperty property, Func<byte[], uint> reference)
        {
            var type = property.PropertyType;
            if (IsFourByteType(type))
            {
                // Keeps only the low-order bytes the slot can hold: 2 for type 0x0002 and 1 for
                // 0x000B.
                BitConverter.GetBytes(PackValue(property)).AsSpan()[..ziel.Length].CopyTo(ziel);
                return;
            }
            if (IsEightByteType(type))
            {
                GetPropertyBytes(property)[..8].CopyTo(ziel);
                return;
            }
            // Variable-length values are serialized, and the slot receives the 4-byte reference
            // returned by the delegate.
            BinaryPrimitives.WriteUInt32LittleEndian(ziel, reference(GetPropertyBytes(property)));
        }

        public static byte[] GetPropertyBytes(MapiProperty property)
        {
            var type = property.PropertyType;
            // A BinaryBlob value is serialized the same way whatever the type code. Otherwise, the
            // 0x1000 flag routes the value to multi-value encoding before single-value matching.
            if (property.Value is BinaryBlob link) return link.Serialize();
            if ((type & 0x1000) != 0) return SerializeMV(type, property.Value);
            // Strings in 0x001F become UTF-16LE and strings in 0x001E become Latin-1. For
            // 0x0006/0x0014, ints are widened to 8 bytes. Any type/value pair not listed throws
            // ArgumentException.
            return (type, property.Value) switch
            {
                (0x001F, string s) => Encoding.Unicode.GetBytes(s),
                (0x001E, byte[] b) => b,
                (0x001E, string s) => Encoding.Latin1.GetBytes(s),
                (0x000D or 0x0102, byte[] b) => b,
                (0x0048, Guid g) => g.ToByteArray(),
                (0x0040, DateTime d) => BitConverter.GetBytes(FileTime(d)),
                (0x0040, long l) => BitConverter.GetBytes(l),
                (0x0005 or 0x0007, double d) => BitConverter.GetBytes(d),
                (0x0006 or 0x0014, long l) => BitConverter.GetBytes(l),
                (0x0006 or 0x0014, int i) => BitConverter.GetBytes((long)i),

                _ => throw new ArgumentException($"Unbekannter PropertyValue-Typ: {property.Value.GetType().Name}, Type 0x{type:X4}, pid 0x{property.PropertyId:X4}"),
            };
        }

        public static bool IsFourByteType(ushort type) => type is (>= 0x0002 and <= 0x0004) or 0x000A or 0x000B;

        public static bool IsEightByteType(ushort type) => type is (>= 0x0005 and <= 0x0007) or 0x0014 or 0x0040;

        /// <summary>
        /// Gives the width of a cell in a row: 2 for 0x0002, 1 for 0x000B, 8 for 8-byte types, and
        /// 4 for everything else. For variable-length types, 4 is the size of the stored reference.
        /// </summary>
        public static int GetValueSize(ushort type) => type switch
        {
            0x0002 => 2,
            0x000B => 1,
            _ => IsEightByteType(type) ? 8 : 4
        };

        static int GetColumnTypeRank(uint tag) => tag switch
        {
            0x67F20003 => 0,
            0x67F30003 => 1,
            _ => 2
        };

        static int GetSizeClass(uint tag) => GetValueSize((ushort)tag) switch
        {
            8 or 4 => 0,
            2 => 1,
            _ => 2
        };

        /// <summary>
        /// A short is zero-extended, so -1 becomes 0x0000FFFF. A float keeps its IEEE bit pattern,
        /// and a BinaryBlob contributes the first 4 bytes of its serialization, read little-endian.
        /// </summary>
        static uint PackValue(MapiProperty property) => property.Value switch
        {
            BinaryBlob link => BinaryPrimitives.ReadUInt32LittleEndian(link.Serialize()),
            bool b => (uint)(b ? 1 : 0),
            short s => (ushort)s,
            int i => (uint)i,
            float f => BitConverter.SingleToUInt32Bits(f),
            _ => throw new ArgumentException($"Unbekannter PropertyValue-Typ: {property.Value.GetType().Name}, Type 0x{property.PropertyType:X4}, pid 0x{property.PropertyId:X4}")
        };
        /// <summary>
        /// DateTime.MinValue maps to 0, because ToFileTimeUtc throws for dates before 1601. Other
        /// values are converted to UTC first, so Unspecified kinds are treated as local time.
        /// </summary>
        static long FileTime(DateTime dateTime) => dateTime == DateTime.MinValue ? 0L : dateTime.ToUniversalTime().ToFileTimeUtc();
        static byte[] SerializeMV(ushort type, object value)
        {
            var skalarenWert = (ushort)(type & ~0x1000);
            // Variable-length element types use a count-and-offset layout. For string[], 0x001E
            // uses Latin-1 and the other two types use UTF-16.
            if (skalarenWert is 0x001E or 0x001F or 0x0102)
            {
                byte[][] werte = value switch
                {
                    string[] s => s.Select(x => skalarenWert == 30 ? Encoding.Latin1.GetBytes(x) : Encoding.Unicode.GetBytes(x)).ToArray(),
                    byte[][] b => b,
                    _ => throw new ArgumentException($"Unbekannter PropertyValue-Typ: {value.GetType().Name}, Type 0x{type:X4}")
                };
                var stream = new MemoryStream();
                stream.Write(BitConverter.GetBytes(werte.Length));
                // Offsets are measured from the start of the buffer. For two values of 3 and 5
                // bytes: count 2, offsets 12 and 15, and a total length of 20.
                var wertOffset = 4 + 4 * werte.Length;
                foreach (var wert in werte)
                {
                    stream.Write(BitConverter.GetBytes(wertOffset));
                    wertOffset += wert.Length;
                }
                foreach (var wert in werte)
                {
                    stream.Write(wert);
                }
                return stream.ToArray();
            }
            // Fixed-size arrays are plain concatenations of their element bytes, with no count
            // prefix. DateTimes pass through FileTime.
            return value switch
            {
                short[] a => a.SelectMany(BitConverter.GetBytes).ToArray(),
                int[] a => a.SelectMany(BitConverter.GetBytes).ToArray(),
                float[] a => a.SelectMany(BitConverter.GetBytes).ToArray(),
                double[] a => a.SelectMany(BitConverter.GetBytes).ToArray(),
                long[] a => a.SelectMany(BitConverter.GetBytes).ToArray(),
                DateTime[] a => a.SelectMany(x => BitConverter.GetBytes(FileTime(x))).ToArray(),
                Guid[] a => a.SelectMany(x => x.ToByteArray()).ToArray(),
                _ => throw new ArgumentException($"Unbekannter PropertyValue-Typ: {value.GetType().Name}, Type 0x{type:X4}")
            };
        }
    }
}
