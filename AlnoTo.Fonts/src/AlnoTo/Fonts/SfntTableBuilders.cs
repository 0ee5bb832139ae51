/*
 * Produces the byte content of individual SFNT tables, each as a standalone big-endian array sized
 * to its fixed or computed layout, with fields not passed in left zero or set to fixed defaults.
 * The methods share no state and can be called in any order. Callers hand the results, with their
 * tags, to SfntWriter.Write, which lays them out and fills head's checksum adjustment. Values must
 * agree across tables: the numberOfHMetrics given to Hhea should equal the number of advances
 * given to Hmtx, and numGlyphs in Maxp05 should match that glyph count.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlnoTo.Fonts
{
    /// <summary>
    /// Builders for required SFNT (TrueType/OpenType 'sfnt') tables: head, hhea, hmtx,
    /// maxp, OS/2, name, post, cmap (format 4).
    /// </summary>
    public static class SfntTableBuilders
    {
        /// <summary>
        /// Returns the 54-byte head table. checkSumAdjustment and the created/modified timestamps
        /// stay zero; SfntWriter.Write fills the adjustment once the whole file is laid out. The
        /// bounding box and indexToLocFormat are cast to Int16 without clamping, so callers must
        /// keep them in range.
        /// </summary>
        public static byte[] Head(int unitsPerEm, int indexToLocFormat, int xMin, int yMin, int xMax, int yMax)
        {
            var bytes = new byte[54];
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(0), 0x00010000); // version 1.0
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), 0x00010000); // font revision
            // checkSumAdjustment at +8 left 0
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(12), 0x5F0F3CF5); // magic
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(16), 0); // flags
            // A non-positive unitsPerEm falls back to 1000, so 0 and -5 both yield 1000; values
            // above 65535 are not clamped by the ushort cast.
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(18), (ushort)(unitsPerEm <= 0 ? 1000 : unitsPerEm));
            // created/modified timestamps (LongDateTime) left 0
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(36), (short)xMin);
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(38), (short)yMin);
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(40), (short)xMax);
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(42), (short)yMax);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(44), 0); // macStyle
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(46), 8); // lowestRecPPEM (arbitrary sane default)
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(48), 2); // fontDirectionHint
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(50), (short)indexToLocFormat); // 0 short / 1 long
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(52), 0); // glyphDataFormat
            return bytes;
        }

        /// <summary>
        /// Returns the 36-byte hhea table. Only ascent, descent, advanceWidthMax, caretSlopeRise
        /// and numberOfHMetrics are set. advanceWidthMax is clamped to 0..65535, so 70000 becomes
        /// 65535, while ascent and descent are cast to Int16 directly.
        /// </summary>
        public static byte[] Hhea(int ascent, int descent, int numberOfHMetrics, int advanceWidthMax)
        {
            var bytes = new byte[36];
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(0), 0x00010000); // version 1.0
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(4), (short)ascent);
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(6), (short)descent);
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(8), 0); // lineGap
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(10), (ushort)Math.Clamp(advanceWidthMax, 0, 0xFFFF));
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(18), 1); // caretSlopeRise (upright caret)
            // minLsb/minRsb/xMaxExtent/caretSlopeRun/caretOffset/metricDataFormat left 0
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(34), (ushort)numberOfHMetrics);
            return bytes;
        }

        /// <summary>Builds hmtx from per-glyph advance widths (and implied/explicit left side bearing 0).</summary>
        public static byte[] Hmtx(IReadOnlyList<int> advances, IReadOnlyList<int>? leftSideBearings = null)
        {
            // Every glyph gets a full four-byte metric (advance, then bearing), so no trailing
            // bearing-only array is written. Example: advances [500, 600] with bearings [10] give
            // 01F4 000A 0258 0000; the second bearing defaults to 0 because the list is shorter.
            var bytes = new byte[advances.Count * 4];
            for (var i = 0; i < advances.Count; i++)
            {
                var lsb = leftSideBearings != null && i < leftSideBearings.Count ? leftSideBearings[i] : 0;
                // Advances clamp to 0..65535 and bearings to the Int16 range, so a bearing of -20
                // stays -20 and one of 40000 becomes 32767.
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(i * 4), (ushort)Math.Clamp(advances[i], 0, 0xFFFF));
                BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(i * 4 + 2), (short)Math.Clamp(lsb, short.MinValue, short.MaxValue));
            }
            return bytes;
        }

        /// <summary>maxp version 0.5 (CFF-based fonts) only requires numGlyphs.</summary>
        public static byte[] Maxp05(int numGlyphs)
        {
            // Six bytes: the 0.5 version word followed by numGlyphs clamped to 0..65535. The
            // longer version 1.0 layout with its maximum-profile fields is not produced here.
            var bytes = new byte[6];
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(0), 0x00005000); // version 0.5
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), (ushort)Math.Clamp(numGlyphs, 0, 0xFFFF));
            return bytes;
        }

        /// <summary>OS/2 version 4 (96 bytes).</summary>
        public static byte[] Os2(int ascent, int descent)
        {
            // Only ascent and descent vary; every other field is a fixed default or zero. With
            // ascent 800 and descent -200, the typo ascender and descender are 800 and -200,
            // usWinAscent is 800, usWinDescent is 200, sxHeight is 800*7/10 = 560 and sCapHeight
            // is 800.
            const int length = 96;
            var bytes = new byte[length];
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(0), 4); // version
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(2), 500); // xAvgCharWidth approx
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), 400); // usWeightClass regular
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), 5); // usWidthClass medium
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(8), 0); // fsType embeddable
            // ySubscript* / ySuperscript* / yStrikeout* left 0
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(30), 0); // sFamilyClass
            // panose (32..41) and ulUnicodeRange1..4 (42..57) left 0
            bytes[58] = (byte)'X'; // achVendID
            bytes[59] = (byte)'M';
            bytes[60] = (byte)'P';
            bytes[61] = (byte)'L';
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(62), 0x0040); // fsSelection: regular
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(64), 0x0020); // usFirstCharIndex
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(66), 0xFFFF); // usLastCharIndex
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(68), (short)ascent); // sTypoAscender
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(70), (short)descent);
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(72), 0); // lineGap
            // The win metrics are unsigned, so a negative ascent is floored to 0. Descent is
            // negated, so a positive descent also gives 0.
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(74), (ushort)Math.Max(0, ascent)); // usWinAscent
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(76), (ushort)Math.Max(0, -descent)); // usWinDescent
            // ulCodePageRange1..2 (78..85) left 0
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(86), (short)(ascent * 7 / 10)); // sxHeight approx
            BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(88), (short)ascent); // sCapHeight approx
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(90), 0); // default char
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(92), 32); // breakChar: space
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(94), 0); // usMaxContext
            return bytes;
        }

        /// <summary>
        /// A 32-byte post header at version 3.0, which carries no glyph names. Italic angle,
        /// underline metrics, isFixedPitch and the memory fields all remain zero.
        /// </summary>
        public static byte[] Post30()
        {
            var bytes = new byte[32];
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(0), 0x00030000); // version 3.0
            // italicAngle Fixed 16.16 left 0; underline* left 0
            return bytes;
        }

        /// <summary>name table with PostScript and family/full name (ASCII-safe).</summary>
        public static byte[] Name(string fontName)
        {
            // The normalized name fills the family, full and PostScript name IDs, while the
            // subfamily is always Regular. Each of the four records is emitted twice: once for
            // Macintosh 1/0 in ASCII and once for Windows 3/1, language 1033, in UTF-16BE, giving
            // eight name records.
            var name = NormalizeName(fontName);
            var records = new (int nameId, string value)[]
            {
                (1, name), // Family
                (2, "Regular"), // Subfamily
                (4, name), // Full name
                (6, name), // PostScript name
            };

            using var strings = new MemoryStream();
            var recs = new List<(int platformID, int encodingID, int languageID, int nameID, int length, int offset)>();
            foreach (var (nameId, value) in records)
            {
                // Platform 3/1: UTF-16BE; Platform 1/0: Macintosh ASCII.
                var utf16Be = Encoding.BigEndianUnicode.GetBytes(value);
                // Both encodings of a value go back to back into one shared storage stream, so
                // offsets are byte positions within it. For the name "Abc", the Mac copy sits at
                // offset 0 with length 3 and the UTF-16BE copy at offset 3 with length 6.
                var offset = (int)strings.Position;
                var macBytes = Encoding.ASCII.GetBytes(value);
                strings.Write(macBytes);
                recs.Add((1, 0, 0, nameId, macBytes.Length, offset));
                offset = (int)strings.Position;
                strings.Write(utf16Be);
                recs.Add((3, 1, 1033, nameId, utf16Be.Length, offset));
            }

            var storage = strings.ToArray();
            var recordCount = recs.Count;
            // The header is 6 bytes (format, count, storageOffset) and each record is 12, so eight
            // records put the storage at 6 + 96 = 102.
            var storageOffset = 6 + recordCount * 12;

            var bytes = new byte[storageOffset + storage.Length];
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(0), 0); // format 0
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), (ushort)recordCount);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), (ushort)storageOffset);
            var idx = 6;
            // Records are written sorted by platform, encoding and name ID, the order readers
            // expect. Language is constant within each platform, so it needs no sort key. The sort
            // only reorders directory entries; storage offsets stay as recorded.
            foreach (var (platform, encoding, lang, nameId, length, offset) in recs.OrderBy(r => r.platformID).ThenBy(r => r.encodingID).ThenBy(r => r.nameID))
            {
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(idx), (ushort)platform);
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(idx + 2), (ushort)encoding);
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(idx + 4), (ushort)lang);
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(idx + 6), (ushort)nameId);
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(idx + 8), (ushort)length);
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(idx + 10), (ushort)offset);
                idx += 12;
            }
            storage.CopyTo(bytes, storageOffset);
            return bytes;
        }

        /// <summary>
        /// cmap with a single platform 3 / encoding 1 (UCS-2) subtable keyed by
        /// &lt;see cref="unicodeToGid"/&gt;. The dictionary keys are Unicode code points
        /// (&lt; 0x10000) and values are target glyph IDs (0..65535).
        /// </summary>
        public static byte[] CmapFormat4(IReadOnlyDictionary<int, int> unicodeToGid)
        {
            // Keeps only code points 1..0xFFFE and glyph IDs 1..0xFFFF, so code 0,
            // supplementary-plane code points and mappings to glyph 0 are dropped; the terminator
            // segment alone covers 0xFFFF. Sorting by code is needed because segments must ascend.
            var codes = unicodeToGid
                .Where(kv => kv.Key is > 0 and <= 0xFFFE && kv.Value is > 0 and <= 0xFFFF)
                .OrderBy(kv => kv.Key)
                .ToList();

            // Build segments
            var startCodes = new List<int>();
            var endCodes = new List<int>();
            var glyphIndices = new List<List<int>>();
            for (var i = 0; i < codes.Count; i++)
            {
                // A code exactly one above the previous code extends the current segment, whatever
                // its glyph; any gap starts a new segment. Example: 0x41->3, 0x42->4, 0x44->9 give
                // segments 0x41..0x42 with glyphs [3, 4] and 0x44..0x44 with [9].
                if (i > 0 && codes[i].Key == codes[i - 1].Key + 1)
                {
                    endCodes[endCodes.Count - 1] = codes[i].Key;
                    glyphIndices[glyphIndices.Count - 1].Add(codes[i].Value);
                }
                else
                {
                    startCodes.Add(codes[i].Key);
                    endCodes.Add(codes[i].Key);
                    glyphIndices.Add([codes[i].Value]);
                }
            }
            // Mandatory 0xFFFF terminator segment.
            startCodes.Add(0xFFFF);
            endCodes.Add(0xFFFF);
            glyphIndices.Add([]);

            // Glyph indices blob is carried as one array we can reference by word offset.
            var glyphIndexArray = new List<int>();
            var segmentCount = startCodes.Count;

            var idDeltas = new int[segmentCount];
            var idRangeOffsets = new int[segmentCount];
            for (var s = 0; s < segmentCount; s++)
            {
                // The terminator uses idDelta 1 and no range offset, so 0xFFFF + 1 wraps to glyph
                // 0.
                if (startCodes[s] == 0xFFFF && endCodes[s] == 0xFFFF)
                {
                    idDeltas[s] = 1;
                    idRangeOffsets[s] = 0;
                }
                else
                {
                    // Every real segment maps through glyphIndexArray with idDelta 0.
                    // idRangeOffset is the byte distance from this segment's own idRangeOffset
                    // word to its first glyph: the segmentCount - s words left in the
                    // idRangeOffset array plus the glyphs already queued. In the example, with 3
                    // segments, segment 0 gets (3-0+0)*2 = 6 and segment 1 gets (3-1+2)*2 = 8.
                    idDeltas[s] = 0;
                    idRangeOffsets[s] = (segmentCount - s + glyphIndexArray.Count) * 2;
                    glyphIndexArray.AddRange(glyphIndices[s]);
                }
            }

            // searchRange ends as the largest power of two not above segmentCount, and
            // entrySelector as its log2; the stored searchRange is doubled to bytes. For 3
            // segments this gives 2 and 1, so the searchRange field is 4 and rangeShift is 6-4 =
            // 2. With an empty dictionary only the terminator remains, giving fields 2, 0 and 0.
            var searchRange = 1;
            var entrySelector = 0;
            while (searchRange * 2 <= segmentCount)
            {
                searchRange *= 2;
                entrySelector++;
            }
            var searchRange2 = searchRange * 2;
            var rangeShift = segmentCount * 2 - searchRange2;

            // The 16 bytes cover the 14-byte header plus the reserved pad after endCode. Each
            // segment adds four UInt16 entries (8 bytes) and each glyph ID adds 2. The example
            // gives 16 + 24 + 6 = 46; an empty input gives 24.
            var subtableLength = 16 + segmentCount * 8 + glyphIndexArray.Count * 2;
            var subtable = new byte[subtableLength];
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(0), 4); // format
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(2), (ushort)subtableLength); // length
            // language at 4 = 0
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(6), (ushort)(segmentCount * 2));
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(8), (ushort)searchRange2);
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(10), (ushort)entrySelector);
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(12), (ushort)rangeShift);
            var offset = 14;
            foreach (var endCode in endCodes)
            {
                BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(offset), (ushort)endCode);
                offset += 2;
            }
            // The reserved pad between the endCode and startCode arrays must be zero.
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(offset), 0);
            offset += 2;
            // The remaining arrays follow in the fixed order startCode, idDelta, idRangeOffset,
            // glyphIdArray, each continuing where the last ended. The idRangeOffset values
            // computed above depend on this adjacency.
            var startOffset = offset;
            foreach (var s in startCodes)
            {
                BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(startOffset), (ushort)s);
                startOffset += 2;
            }
            var idDeltaOffset = startOffset;
            foreach (var delta in idDeltas)
            {
                BinaryPrimitives.WriteInt16BigEndian(subtable.AsSpan(idDeltaOffset), (short)delta);
                idDeltaOffset += 2;
            }
            var idRangeOffsetStart = idDeltaOffset;
            foreach (var ro in idRangeOffsets)
            {
                BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(idRangeOffsetStart), (ushort)ro);
                idRangeOffsetStart += 2;
            }
            var gidStart = idRangeOffsetStart;
            foreach (var gid in glyphIndexArray)
            {
                BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(gidStart), (ushort)gid);
                gidStart += 2;
            }

            // Wrap in cmap v0.0 with platform 3 encoding 1.
            var cmapLength = 12 + subtable.Length;
            // The wrapper is a 4-byte header plus one 8-byte encoding record, so the subtable
            // begins at offset 12.
            var cmap = new byte[cmapLength];
            BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(0), 0); // version
            BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(2), 1); // numTables
            BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(4), 3); // platformID
            BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(6), 1); // encodingID
            BinaryPrimitives.WriteUInt32BigEndian(cmap.AsSpan(8), 12); // offset
            subtable.CopyTo(cmap, 12);
            return cmap;
        }

        /// <summary>
        /// Keeps printable ASCII from '!' to '~' except ten PostScript delimiter characters, so
        /// spaces and non-ASCII letters vanish: "My Font (Bold)" becomes "MyFontBold". A null,
        /// empty or fully filtered name becomes "Font", so the name table never holds empty
        /// strings.
        /// </summary>
        private static string NormalizeName(string fontName)
        {
            // ASCII-only PostScript / full name fields (Mac encoding is ASCII).
            var safe = new string((fontName ?? String.Empty).Where(c => c is >= '!' and <= '~' && c is not '[' and not ']' and not '(' and not ')' and not '{' and not '}' and not '<' and not '>' and not '/' and not '%').ToArray());
            return safe.Length == 0 ? "Font" : safe;
        }
    }
}
