/*
 * Builds the byte contents of single sfnt tables (head, hhea, hmtx, maxp 0.5, OS/2 version 4, post
 * 3.0, name and a format-4 cmap) as standalone big-endian arrays. Each method allocates a
 * zero-filled buffer of the table's fixed or computed size and writes only the fields it sets, so
 * every field it skips reads as 0. No method computes table checksums, offsets between tables or
 * head's checkSumAdjustment. The metrics arrive as parameters, so hhea's numberOfHMetrics, the
 * advances given to Hmtx and the count given to Maxp05 only agree if they are passed consistently.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Fonts;

public static class SfntTableBuilders
{
    // Version 1.0, fontRevision 1.0
    public static byte[] Head(int unitsPerEm, int indexToLocFormat, int xMin, int yMin, int xMax, int yMax)
    {
        var t = new byte[54];
        // Both the table version and fontRevision are 16.16 fixed values of 1.0.
        BinaryPrimitives.WriteUInt32BigEndian(t.AsSpan(0), 0x00010000);
        BinaryPrimitives.WriteUInt32BigEndian(t.AsSpan(4), 0x00010000);
        // checkSumAdjustment (8..11) wird beim Schreiben gesetzt
        BinaryPrimitives.WriteUInt32BigEndian(t.AsSpan(12), 0x5F0F3CF5);
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(16), 0);
        // A unitsPerEm of 0 or below falls back to 1000.
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(18), (ushort)(unitsPerEm <= 0 ? 1000 : unitsPerEm));
        // created/modified (20..35) absichtlich 0 — Export reproduzierbar
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(36), (short)xMin);
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(38), (short)yMin);
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(40), (short)xMax);
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(42), (short)yMax);
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(44), 0);                 // macStyle
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(46), 8);                 // lowestRecPPEM
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(48), 2);                  // fontDirectionHint
        // Written as given and not checked against the two allowed values.
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(50), (short)indexToLocFormat); // indexToLocFormat: 0 short, 1 long
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(52), 0);                  // glyphDataFormat
        return t;
    }

    // hhea Version 1.0
    public static byte[] Hhea(int ascent, int descent, int numberOfHMetrics, int advanceWidthMax)
    {
        // Offsets 12 through 33 stay zero: the minimum side bearings, xMaxExtent, caretSlopeRun,
        // caretOffset, the reserved words and metricDataFormat.
        var t = new byte[36];
        BinaryPrimitives.WriteUInt32BigEndian(t.AsSpan(0), 0x00010000);
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(4), (short)ascent);
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(6), (short)descent);
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(8), 0);                  // lineGap
        // Clamped into the uint16 range, so a negative width writes 0 and 70000 writes 65535.
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(10), (ushort)System.Math.Clamp(advanceWidthMax, 0, 0xFFFF));
        // Rise 1 combined with the zero caretSlopeRun at offset 20 describes a vertical caret.
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(18), 1);                 // caretSlopeRise
        // Not clamped; because Hmtx writes a full metric for every glyph, passing advances.Count
        // keeps hhea and hmtx consistent.
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(34), (ushort)numberOfHMetrics);
        return t;
    }

    // hmtx: je Glyph advanceWidth (uint16) + lsb (int16)
    public static byte[] Hmtx(IReadOnlyList<int> advances, IReadOnlyList<int>? leftSideBearings = null)
    {
        // Every glyph gets a full 4-byte record of advance plus bearing, so no trailing
        // bearing-only array is produced; an empty list yields an empty table.
        var t = new byte[advances.Count * 4];
        for (int g = 0; g < advances.Count; g++)
        {
            // A missing or short bearing list gives 0 for the uncovered glyphs; for example, 10
            // advances with 4 bearings leave glyphs 4 to 9 at 0.
            int lsb = leftSideBearings != null && g < leftSideBearings.Count ? leftSideBearings[g] : 0;
            // Both values are clamped instead of wrapping: an advance of -5 becomes 0, and a
            // bearing of 40000 becomes 32767.
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(g * 4), (ushort)System.Math.Clamp(advances[g], 0, 0xFFFF));
            BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(g * 4 + 2), (short)System.Math.Clamp(lsb, short.MinValue, short.MaxValue));
        }
        return t;
    }

    // maxp Version 0.5 (6 Bytes, CFF braucht keine weiteren Felder)
    public static byte[] Maxp05(int numGlyphs)
    {
        var t = new byte[6];
        // 0x00005000 is version 0.5 in 16.16 fixed notation, the short form that carries only
        // numGlyphs.
        BinaryPrimitives.WriteUInt32BigEndian(t.AsSpan(0), 0x00005000);
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(4), (ushort)System.Math.Clamp(numGlyphs, 0, 0xFFFF));
        return t;
    }

    // OS/2 Version 4 (96 Bytes)
    public static byte[] Os2(int ascent, int descent)
    {
        // 96 bytes is the version 4 size; fields that are not written, such as panose and the
        // Unicode and code page ranges, stay zero.
        var t = new byte[96];
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(0), 4);                  // version
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(2), 500);                 // xAvgCharWidth
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(4), 400);                // usWeightClass
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(6), 5);                  // usWidthClass = medium
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(8), 0);                  // fsType installable
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(30), 0);                  // yStrikeoutSize
        // achVendID
        t[58] = (byte)'Z'; t[59] = (byte)'Q'; t[60] = (byte)'X'; t[61] = (byte)'V';
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(62), 0x0040);            // fsSelection: bit6 = regular
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(64), 0x0020);            // usFirstCharIndex = 32
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(66), 0xFFFF);            // usLastCharIndex  = 0xFFFF
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(68), (short)ascent);     // sTypoAscender
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(70), (short)descent);    // sTypoDescender
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(72), 0);                 // sTypoLineGap
        // With ascent 800 and descent -200, usWinAscent is 800 and usWinDescent is 200; a negative
        // ascent or a positive descent is floored to 0.
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(74), (ushort)System.Math.Max(0, ascent));   // usWinAscent
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(76), (ushort)System.Math.Max(0, -descent));  // usWinDescent
        // Integer division truncates: ascent 800 gives 560, and 733 gives 513.
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(86), (short)(ascent * 7 / 10)); // sxHeight
        BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(88), (short)ascent);            // sCapHeight
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(90), 0);                        // usDefaultChar = .notdef
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(92), 32);                       // usBreakChar = Leerzeichen
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(94), 0);                        // usMaxContext
        return t;
    }

    // post Version 3.0
    public static byte[] Post30()
    {
        // Leaving every field after the version at zero gives italic angle 0, no underline metrics
        // and proportional spacing, and version 3.0 stores no glyph names.
        var t = new byte[32];
        BinaryPrimitives.WriteUInt32BigEndian(t.AsSpan(0), 0x00030000);
        return t;
    }

    // name: Version 0, Format 0, Unicode-BMP (3/1/1033) + Mac (1/0/0) je ID 1 (Family),
    // 2 (Subfamily "Regular"), 4 (Full name), 6 (PostScript)
    public static byte[] Name(string fontName)
    {
        // The cleaned name is used unchanged for family, full and PostScript name, so Sanitize's
        // character filter governs all three.
        string clean = Sanitize(fontName);
        var entries = new (int id, string value)[]
        {
            (1, clean), (2, "Regular"), (4, clean), (6, clean)
        };

        // String-Speicher mit Plattform-Kodierung
        using var pool = new MemoryStream();
        // Each row keeps its string's byte length and its offset relative to the start of the
        // pooled storage, which sits at stringOffset in the table.
        var rows = new List<(int platform, int enc, int lang, int nameId, int length, int offset)>();
        foreach (var (nameId, value) in entries)
        {
            // ASCII encoding loses nothing here because Sanitize leaves only characters
            // 0x21..0x7E.
            byte[] mac = System.Text.Encoding.ASCII.GetBytes(value);
            int macOff = (int)pool.Position;
            pool.Write(mac);
            rows.Add((1, 0, 0, nameId, mac.Length, macOff));

            // UTF-16BE doubles the byte length, so "ExportedFont" takes 12 bytes in the Mac row
            // and 24 bytes in the Windows row.
            byte[] uni = System.Text.Encoding.BigEndianUnicode.GetBytes(value); // UTF-16BE
            int uniOff = (int)pool.Position;
            pool.Write(uni);
            rows.Add((3, 1, 1033, nameId, uni.Length, uniOff));
        }
        byte[] strings = pool.ToArray();

        int count = rows.Count;
        // The header is 6 bytes plus 12 bytes per record; 4 name IDs on two platforms give 8
        // records, so storage starts at 102.
        int stringOffset = 6 + count * 12;
        var t = new byte[stringOffset + strings.Length];
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(0), 0);                 // format
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(2), (ushort)count);
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(4), (ushort)stringOffset);
        // Sorting puts the platform 1 rows before the platform 3 rows, each in name ID order 1, 2,
        // 4, 6; the stored offsets remain valid because they point into the pool regardless of
        // record order.
        int p = 6;
        // Einträge: geforderte Sortierung nach platformID, encodingID, languageID, nameID
        foreach (var r in rows.OrderBy(r => (r.platform, r.enc, r.lang, r.nameId)))
        {
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(p), (ushort)r.platform);
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(p + 2), (ushort)r.enc);
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(p + 4), (ushort)r.lang);
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(p + 6), (ushort)r.nameId);
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(p + 8), (ushort)r.length);
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(p + 10), (ushort)r.offset);
            p += 12;
        }
        strings.CopyTo(t, stringOffset);
        return t;
    }

    /// <summary>
    /// Keeps printable ASCII other than space and the bracket, parenthesis, brace, angle, slash and
    /// percent characters, so "My Font (Bold)" becomes "MyFontBold"; a null name or a name with
    /// nothing left falls back to "ExportedFont".
    /// </summary>
    private static string Sanitize(string name)
    {
        var s = new string((name ?? string.Empty).Where(c => c >= '!' && c <= '~'
            && c != '[' && c != ']' && c != '(' && c != ')' && c != '{' && c != '}'
            && c != '<' && c != '>' && c != '/' && c != '%').ToArray());
        return s.Length == 0 ? "ExportedFont" : s;
    }

    // cmap Format 4 (Unicode BMP) als einzige Subtabelle unter Plattform 3 (Encoding 1).
    // Aufbau:
    //   Header (4) + 1 Subtabelle × 8 Bytes = 12 Bytes, danach die Format-4-Tabelle.
    public static byte[] CmapFormat4(IReadOnlyDictionary<int, int> unicodeToGid)
    {
        // 1) Sortierte Liste eindeutiger Unicode-Werte → GID. Am Ende das Sentinel
        //    (0xFFFF → 0), damit jeder Segment-Bereich mindestens einen Eintrag hat.
        var pairs = unicodeToGid
            .Where(kv => kv.Key > 0 && kv.Key <= 0xFFFE && kv.Value > 0 && kv.Value <= 0xFFFF)
            .OrderBy(kv => kv.Key)
            .ToList();

        // 2) Segmentliste bauen: je Segment eine (start, end)-Spanne mit
        //    Range-Sentinel.
        //    Pro Segment gleichzeitig eine indexArray-Sammlung pflegen (für die
        //    idRangeOffset-Tabelle).
        var segStarts = new List<int>();
        // The three lists stay parallel: index k holds one segment's first code, its last code and
        // the glyph IDs for each code in between, in code order.
        var segEnds = new List<int>();
        var segIndexArrays = new List<List<int>>();

        // Segments split only on gaps between codes, not on jumps in glyph IDs, because every
        // segment is resolved through glyphIndexArray; {0x41→3, 0x42→4, 0x61→10} gives 0x41..0x42
        // with [3,4] and 0x61..0x61 with [10].
        for (int i = 0; i < pairs.Count; i++)
        {
            if (i > 0 && pairs[i].Key == pairs[i - 1].Key + 1)
            {
                // Innerhalb einer Lücke-losen Sequenz: erweitere letztes Segment
                segEnds[segEnds.Count - 1] = pairs[i].Key;
                segIndexArrays[segIndexArrays.Count - 1].Add(pairs[i].Value);
                continue;
            }
            // Erstes Segment bzw. neuer Abschnitt nach Lücke
            segStarts.Add(pairs[i].Key);
            segEnds.Add(pairs[i].Key);
            var idx = new List<int>(1) { pairs[i].Value };
            segIndexArrays.Add(idx);
        }

        // End-Sentinel anhängen
        segStarts.Add(0xFFFF);
        segEnds.Add(0xFFFF);
        segIndexArrays.Add(new List<int>());

        int segCount = segStarts.Count;

        // 3) idRangeOffset für jedes Segment bestimmen.
        var idDelta = new int[segCount];
        var idRangeOffset = new int[segCount];
        var glyphIndexArray = new List<int>();

        for (int i = 0; i < segCount; i++)
        {
            int start = segStarts[i];
            int end = segEnds[i];

            if (start == 0xFFFF && end == 0xFFFF)
            {
                // With idDelta 1 the sentinel maps 0xFFFF to (0xFFFF + 1) mod 65536 = 0, which is
                // glyph 0.
                idDelta[i] = 1;
                idRangeOffset[i] = 0;
                continue;
            }

            // idRangeOffset zeigt auf die glyphIndexArray-Position, die das
            // erste Glyph dieses Segments enthält.
            // Berechnung: (segments - i + len(glyphIndexArray)) * 2
            idDelta[i] = 0;
            // The offset is a byte distance measured from this segment's own idRangeOffset slot:
            // segCount − i slots remain before glyphIndexArray begins, plus the entries already
            // appended; with segCount 3, segment 1 gets (3 − 1 + 2) * 2 = 8, which lands on
            // glyphIndexArray[2] = 10.
            idRangeOffset[i] = (segCount - i + glyphIndexArray.Count) * 2;

            // GID-Einträge im glyphIndexArray anhängen
            glyphIndexArray.AddRange(segIndexArrays[i]);
        }

        // 4) Binärsuchstrukturen für die Tabelle
        int searchRange = 1;
        int entrySelector = 0;
        // searchRange ends as twice the largest power of two not above segCount: for segCount 3
        // the loop stops at 2 with entrySelector 1, searchRange becomes 4 and rangeShift is 6 − 4
        // = 2.
        while (searchRange * 2 <= segCount)
        {
            searchRange *= 2;
            entrySelector++;
        }
        searchRange *= 2;
        int rangeShift = segCount * 2 - searchRange;

        // 5) Tabelle zusammenbauen
        int length = 16               // Header (14) + 2 Pad
                   + segCount * 8     // 4 Arrays à segCount * 2 Bytes
                   + glyphIndexArray.Count * 2;
        // For the three-segment example this is 16 + 3 * 8 + 3 * 2 = 46 bytes; because length is
        // written as a ushort, the subtable has to stay below 65536 bytes.
        var t = new byte[length];

        // Header
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(0), 4);                 // format
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(2), (ushort)length);    // length
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(4), 0);                 // language
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(6), (ushort)(segCount * 2)); // segCountX2
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(8), (ushort)searchRange);    // searchRange
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(10), (ushort)entrySelector);  // entrySelector
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(12), (ushort)rangeShift);     // rangeShift

        // endCode starts right after the 14-byte header, and the pad word separates it from
        // startCode, so each later array starts at the cursor the previous loop left behind.
        int p = 14;
        // endCode[segCount]
        foreach (int end in segEnds)
        {
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(p), (ushort)end);
            p += 2;
        }
        // Pad
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(p), 0);
        p += 2;
        // startCode[segCount]
        int q = p;
        foreach (int start in segStarts)
        {
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(q), (ushort)start);
            q += 2;
        }
        // idDelta[segCount] (int16 = signed)
        int r = q;
        foreach (int delta in idDelta)
        {
            // This is a signed write because idDelta is int16 in the format; only 0 and 1 occur
            // here.
            BinaryPrimitives.WriteInt16BigEndian(t.AsSpan(r), (short)delta);
            r += 2;
        }
        // idRangeOffset[segCount]
        int s = r;
        foreach (int offset in idRangeOffset)
        {
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(s), (ushort)offset);
            s += 2;
        }
        // glyphIndexArray
        int u = s;
        foreach (int gid in glyphIndexArray)
        {
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(u), (ushort)gid);
            u += 2;
        }

        // 6) Header + 1 Subtabelle (Plattform 3, Encoding 1), Format-4-Subtabelle bei Offset 12
        var table = new byte[12 + t.Length];
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(0), 0);              // version
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(2), 1);              // numTables
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(4), 3); BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(6), 1);  // platform=3, encoding=1
        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(8), 12u);            // Offset zur Format-4-Subtabelle
        t.CopyTo(table, 12);
        return table;
    }
}
