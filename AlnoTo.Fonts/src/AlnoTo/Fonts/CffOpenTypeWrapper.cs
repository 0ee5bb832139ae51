/*
 * Converts a bare CFF font program into an OpenType font with 'OTTO' outlines, parsing only as
 * much of the CFF as the sfnt tables around it need. ParseTopDict reads the header and then the
 * Name, Top DICT, String and Global Subr INDEXes in file order. It decodes the Top and Private
 * DICTs with ParseDict, gets each glyph's advance width by running the start of its charstring
 * through Execute, and reads the charset into a GID-to-SID array. Wrap builds cmap, head, hhea,
 * hmtx, maxp, name, OS/2 and post from that result and passes them to SfntWriter, with the input
 * array itself as the 'CFF ' table. GetGlyphNames reuses the same parse and resolves SIDs through
 * StandardStrings or the font's String INDEX. The two entry points share state only through the
 * ParsedFont instance that each parse returns.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

public static class CffOpenTypeWrapper
{
    /// <summary>
    /// Parse failures are not caught here, so malformed input ends this call with
    /// InvalidDataException or an index exception.
    /// </summary>
    public static byte[] Wrap(byte[] bareCff)
    {
        ArgumentNullException.ThrowIfNull(bareCff);

        ParsedFont font = ParseTopDict(bareCff);
        int[] advances = new int[font.GlyphCount];
        for (int i = 0; i < font.GlyphCount; i++)
        {
            // ParseTopDict fills FdSelectors with the width that Execute decodes for each glyph,
            // so this copies advance widths in GID order.
            advances[i] = font.FdSelectors[i];
        }

        // Every glyph gets its own long metric, so numberOfHMetrics equals the glyph count.
        int numberOfHMetricsValue = advances.Length;

        Dictionary<int, int> cmapMapping = [];
        // CID-keyed fonts have no glyph names here, so their cmap is built from an empty mapping.
        if (!font.IsCidFont)
        {
            // Starts at 1 so that glyph 0 (.notdef) never receives a code point.
            for (int i = 1; i < font.GlyphCount; i++)
            {
                string glyphName = FindGlyphName(font.GlyphToSid[i], font.IndexData);
                
                if (glyphName != null && GlyphNames.TryToUnicode(glyphName, out string unicodeStr)
                    && unicodeStr.Length == 1) // PUA等、2文字以上に展開される場合はスキップ
                {
                    // TryAdd keeps the lowest glyph ID when two glyphs resolve to the same
                    // character: if glyphs 5 and 9 both name 'A', U+0041 maps to 5.
                    cmapMapping.TryAdd(unicodeStr[0], i);
                }
            }
        }

        /* unitsPerEm は FontMatrix から復元（既定 1000）。 */
        int unitsPerEm = font.UnitsPerEm <= 0 ? 1000 : font.UnitsPerEm;
        // With unitsPerEm 1000 this gives ascender 800 and descender -200; with 2048 it gives 1638
        // (1638.4 rounded) and -410 (409.6 rounded).
        int ascender = (int)Math.Round(unitsPerEm * 0.8);
        int descender = -(int)Math.Round(unitsPerEm * 0.2);

        List<(string Tag, byte[] Data)> tables = new()
        {
            ("CFF ", bareCff),
            ("cmap", SfntTableBuilders.CmapFormat4(cmapMapping)),
            ("head", SfntTableBuilders.Head(
                unitsPerEm, 0, font.FontBBox.Xmin, font.FontBBox.Ymin, font.FontBBox.Xmax, font.FontBBox.Ymax)),
            ("hhea", SfntTableBuilders.Hhea(ascender, descender, font.GlyphCount, numberOfHMetricsValue)),
            ("hmtx", SfntTableBuilders.Hmtx(advances, null)),
            ("maxp", SfntTableBuilders.Maxp05(font.GlyphCount)),
            ("name", SfntTableBuilders.Name(font.FontName)),
            ("OS/2", SfntTableBuilders.Os2(ascender, descender)),
            ("post", SfntTableBuilders.Post30())
        };

        // The four bytes of the tag spell 'OTTO' in ASCII.
        return SfntWriter.Write(0x4F54544Fu, tables); // 'OTTO'
    }

    /// <summary>
    /// Returns null when the parse throws one of the three listed exception types or when the font
    /// is CID-keyed; any other exception still propagates, and individual entries are null when a
    /// SID points past the String INDEX.
    /// </summary>
    internal static string[] GetGlyphNames(byte[] bareCff)
    {
        ParsedFont font;
        try
        {
            font = ParseTopDict(bareCff);
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            return null;
        }

        if (font.IsCidFont) return null; // CID 名の復元は既定の範疇外
        string[] names = new string[font.GlyphCount];
        for (int i = 0; i < font.GlyphCount; i++)
        {
            // Glyph 0 is named .notdef whatever its charset entry says.
            names[i] = i == 0 ? ".notdef" :
                (i < font.GlyphToSid.Length ? FindGlyphName(font.GlyphToSid[i], font.IndexData) : null);
        }
        return names;
    }

    private static string FindGlyphName(int sid, IReadOnlyList<byte[]> custom)
    {
        // SIDs 0..390 come from the 391-entry standard table; a custom SID such as 395 reads
        // String INDEX entry 4.
        if (sid < StandardStrings.SidBoundary) return StandardStrings.Names[sid];
        int ci = sid - StandardStrings.SidBoundary;
        if (ci < 0 || ci >= custom.Count) return null;
        return Encoding.ASCII.GetString(custom[ci]);
    }

    /// <summary>
    /// The INDEXes must be read in this order because each one begins where the previous one ends;
    /// ReadIndex returns that end offset for the next call.
    /// </summary>
    private static ParsedFont ParseTopDict(byte[] bareCff)
    {
        ReadOnlySpan<byte> span = bareCff;
        // The header needs at least 4 bytes, and its byte 2 gives the header size, which is where
        // the Name INDEX starts.
        if (span.Length < 4) throw new InvalidDataException();

        byte headerSize = span[2];
        if (headerSize < 4 || headerSize > span.Length) throw new InvalidDataException();

        int cursor = headerSize;
        (List<(int Offset, int Length)> NameEntries, int next) nameIndex = ReadIndex(span, cursor);
        List<(int Offset, int Length)> nameEntries = nameIndex.NameEntries;
        cursor = nameIndex.next;
        (List<(int Offset, int Length)> TopEntries, int next) topIndex = ReadIndex(span, cursor);
        List<(int Offset, int Length)> topEntries = topIndex.TopEntries;
        cursor = topIndex.next;
        // Only the first Top DICT is read; any further fonts in the set are ignored.
        if (topEntries.Count < 1) throw new InvalidDataException(); // 凡そ Font Set を想定しない
        (List<(int Offset, int Length)> Entries, int Next) stringIndex = ReadIndex(span, cursor);
        List<(int Offset, int Length)> stringEntries = stringIndex.Entries;
        // The Global Subr INDEX follows the String INDEX.
        List<(int Offset, int Length)> globalSubrs = ReadIndex(span, stringIndex.Next).Entries;
        ParsedFont font = new();

        // The strings are copied out of the span so that FindGlyphName can look them up later by
        // SID minus 391.
        List<byte[]> custom = new(stringEntries.Count);
        foreach ((int offset, int length) in stringEntries)
        {
            custom.Add(span.Slice(offset, length).ToArray());
        }

        font.IndexData = custom;
        // If the Name INDEX is empty, the name keeps the ParsedFont default "CFF".
        if (nameEntries.Count > 0)
        {
            font.FontName = Encoding.ASCII.GetString(
                span.Slice(nameEntries[0].Offset, nameEntries[0].Length));
        }

        /* Top DICT */
        List<CffOperation> top = ParseDict(span.Slice(topEntries[0].Offset, topEntries[0].Length));
        // ParseDict stores the two-byte operator 12 30 as 1200 + 30, so 1230 is ROS, and its
        // presence marks the font as CID-keyed.
        font.IsCidFont = HasOperator(top, 1230); // ROS

        if (TryFindOperands(top, 1207, out double[] matrix) && matrix.Length >= 1 && matrix[0] > 0) // FontMatrix
        {
            // A FontMatrix scale of 0.001 gives 1000 units per em, and 0.00048828125 gives 2048.
            font.UnitsPerEm = (int)Math.Round(1.0 / matrix[0]);
        }

        if (TryFindOperands(top, 5, out double[] bbox) && bbox.Length >= 4) // FontBBox
        {
            // The casts truncate toward zero, so a bound of -12.7 becomes -12.
            font.FontBBox = ((int)bbox[0], (int)bbox[1], (int)bbox[2], (int)bbox[3]);
        }

        /* CharStrings は Top DICT の key 17 から得る。 */
        int charStringsOffset = FindInt(top, 17, -1);
        // The fallback of -1 makes a missing CharStrings key fail here instead of reading from
        // offset 0.
        if (charStringsOffset < 0 || charStringsOffset >= span.Length) throw new InvalidDataException();
        List<(int Offset, int Length)> charStringEntries = ReadIndex(span, charStringsOffset).Entries;
        font.GlyphCount = charStringEntries.Count;
        if (font.GlyphCount == 0) throw new InvalidDataException();

        /* Private DICT（key 18: size, offset）から defaultWidthX / nominalWidthX を得る。 */
        int defaultWidth = 0, nominalWidth = 0;
        List<(int Offset, int Length)> localSubrs = new();

        // The Private DICT is read only when its size and offset describe a slice inside the
        // buffer; otherwise both widths stay 0 and there are no local subroutines.
        if (TryReadTwoValues(top, 18, out int privateSize, out int privateOffset)
            && privateSize > 0 && privateOffset > 0 && privateOffset < span.Length
            && privateSize <= span.Length - privateOffset)
        {
            List<CffOperation> privateDict = ParseDict(span.Slice(privateOffset, privateSize));
            // FindInt truncates, so a defaultWidthX of 500.5 is used as 500.
            defaultWidth = FindInt(privateDict, 20, 0);
            nominalWidth = FindInt(privateDict, 21, 0);
            // Key 19 is the Local Subr INDEX, at an offset counted from the Private DICT.
            int subrsOffset = FindInt(privateDict, 19, 0);
            // A Subrs value of 64 with the Private DICT at 2000 reads the Local Subr INDEX at
            // 2064.
            if (subrsOffset > 0) localSubrs = ReadIndex(span, privateOffset + subrsOffset).Entries;
        }

        font.FdSelectors = new int[font.GlyphCount];
        for (int i = 0; i < font.GlyphCount; i++)
        {
            // Execute never throws on a malformed charstring; it falls back to defaultWidth for
            // that glyph.
            font.FdSelectors[i] = Execute(span, charStringEntries[i].Offset, charStringEntries[i].Length, defaultWidth, nominalWidth, localSubrs, globalSubrs);
        }

        /* Charset の取得 */
        font.GlyphToSid = new int[font.GlyphCount];
        // A missing charset key gives 0, which is then handled as the first predefined charset.
        int charsetOffset = FindInt(top, 15, 0);

        if (font.IsCidFont)
        {
            for (int i = 0; i < font.GlyphCount; i++)
            {
                // CID fonts keep GID as the lookup key, so each glyph maps to its own index.
                font.GlyphToSid[i] = i;
            }
        }
        /* 定義済み Charset（0..2） */
        else if (charsetOffset is >= 0 and <= 2)
        {
            for (int i = 0; i < font.GlyphCount; i++)
            {
                font.GlyphToSid[i] = i;
            }
        }
        else if (charsetOffset > 0 && charsetOffset < span.Length)
        {
            ReadCharset(span, charsetOffset, font.GlyphToSid);
        }
        return font;
    }

    /// <summary>
    /// The array must be sized to the glyph count before the call. Entries that the charset data
    /// does not reach keep their earlier value, and an unknown format byte fills nothing beyond
    /// glyph 0.
    /// </summary>
    internal static void ReadCharset(ReadOnlySpan<byte> span, int charsetOffset, int[] gidToSid)
    {
        // Glyph 0 is not stored in charset data and is always SID 0.
        gidToSid[0] = 0;
        byte format = span[charsetOffset];
        int cursor = charsetOffset + 1;
        int glyph = 1;
        int glyphCount = gidToSid.Length;

        switch (format)
        {
            case 0:
                {
                    /* Format 0 – 1 Entry 2 バイト */
                    while (glyph < glyphCount && cursor + 1 < span.Length)
                    {
                        gidToSid[glyph++] = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(cursor));
                        cursor += 2;
                    }

                    break;
                }
            case 1:
                {
                    /* Format 1 – 3 バイト毎 */
                    while (glyph < glyphCount && cursor + 2 < span.Length)
                    {
                        int first = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(cursor));
                        byte nLeft = span[cursor + 2];
                        cursor += 3;

                        // A range covers nLeft + 1 glyphs: first 34 with nLeft 2 assigns SIDs 34,
                        // 35 and 36 to the next three glyphs.
                        for (int k = 0; k <= nLeft && glyph < glyphCount; k++)
                        {
                            gidToSid[glyph++] = first + k;
                        }
                    }

                    break;
                }
            case 2:
                {
                    /* Format 2 – 4 バイト（Format 1 の強化版） */
                    while (glyph < glyphCount && cursor + 3 < span.Length)
                    {
                        int first = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(cursor));
                        // Same range layout as format 1, but nLeft is two bytes, so a single range
                        // can cover up to 65536 glyphs.
                        int nLeft = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(cursor + 2));
                        cursor += 4;

                        for (int k = 0; k <= nLeft && glyph < glyphCount; k++)
                        {
                            gidToSid[glyph++] = first + k;
                        }
                    }

                    break;
                }
        }
    }

    /// <summary>
    /// Reads only up to the first operator other than a subroutine call or return to find the
    /// advance width; a subroutine runs on the same operands. A Type 2 charstring may begin
    /// with one extra operand, the width delta. When it is present the width is nominalWidth plus
    /// that operand; otherwise it is defaultWidth. Truncated or reserved bytes, and an empty
    /// charstring, also give defaultWidth.
    /// </summary>
    private static int Execute(ReadOnlySpan<byte> span, int offset, int length, int defaultWidth, int nominalWidth,
        List<(int Offset, int Length)> localSubrs, List<(int Offset, int Length)> globalSubrs)
    {
        int cursor = offset;
        int end = offset + length;
        List<double> operands = new(8);
        Stack<(int Cursor, int End)> calls = new();

        while (cursor < end)
        {
            int singleByteValue = span[cursor];

            // Byte 28 and bytes 32..255 start operands, and every other byte below 32 is an
            // operator. A byte 28 without two following bytes falls through to the final else.
            if (singleByteValue >= 32 || singleByteValue == 28)
            {
                if (singleByteValue == 28 && cursor + 2 < end)
                {
                    // Bytes 28 FF 38 push -200, since the two bytes are read as a signed 16-bit
                    // value.
                    operands.Add((short)((span[cursor + 1] << 8) | span[cursor + 2]));
                    cursor += 3;
                }
                else if (singleByteValue >= 32 && singleByteValue <= 246)
                {
                    // Byte 139 pushes 0, byte 32 pushes -107 and byte 246 pushes 107.
                    operands.Add(singleByteValue - 139);
                    cursor += 1;
                }
                else if (singleByteValue >= 247 && singleByteValue <= 250
                    && cursor + 1 < end)
                {
                    // Bytes 247 00 push 108, and bytes 250 FF push 1131.
                    operands.Add((singleByteValue - 247) * 256 + span[cursor + 1] + 108);
                    cursor += 2;
                }
                else if (singleByteValue >= 251 && singleByteValue <= 254 && cursor + 1 < end)
                {
                    // Bytes 251 00 push -108, and bytes 254 FF push -1131.
                    operands.Add(-(singleByteValue - 251) * 256 - span[cursor + 1] - 108);
                    cursor += 2;
                }
                else if (singleByteValue == 255 && cursor + 4 < end)
                {
                    // The four bytes form a 16.16 fixed value: 00 01 80 00 gives 98304, and 98304
                    // / 65536 = 1.5.
                    int value32 = (span[cursor + 1] << 24) | (span[cursor + 2] << 16) | (span[cursor + 3] << 8) | span[cursor + 4];

                    operands.Add(value32 / 65536.0);
                    cursor += 5;
                }
                else
                {
                    // A truncated multi-byte operand ends the scan with defaultWidth.
                    return defaultWidth;
                }
            }

            else
            {
                switch (singleByteValue)
                {
                    case 1:  // hstem
                    case 3:  // vstem
                    case 18: // hstemhm
                    case 19: // hintmask
                    case 20: // cntrmask
                    case 23: // vstemhm
                        {
                            // Stem hints take operands in pairs, so an odd count means one extra
                            // leading width: 3 operands with nominalWidth 600 and first operand 50
                            // give 650.
                            if ((operands.Count & 1) != 1) return defaultWidth;

                            return nominalWidth + (int)operands[0];
                        }

                    case 21: // rmoveto
                        {
                            // rmoveto takes two operands, so a third one is the width.
                            if (operands.Count <= 2) return defaultWidth;

                            return nominalWidth + (int)operands[0];
                        }

                    case 4:  // vmoveto
                    case 22: // hmoveto
                        {
                            // hmoveto and vmoveto take one operand, so a second one is the width.
                            if (operands.Count <= 1) return defaultWidth;

                            return nominalWidth + (int)operands[0];
                        }

                    case 14: // endchar
                        {
                            int cnt = operands.Count;
                            // endchar normally takes 0 or 4 operands, so a count of 1 or 5 carries
                            // a width; any other count gives defaultWidth.
                            if (!(cnt == 1 || cnt == 5)) return defaultWidth;

                            return nominalWidth + (int)operands[0];
                        }

                    case 10: // callsubr
                    case 29: // callgsubr
                        {
                            // A subroutine works on the same operand stack, so a width pushed
                            // before the call belongs to the first stem or move inside it. The
                            // bias depends on the subroutine count; nesting is at most 10 deep.
                            List<(int Offset, int Length)> subrs = singleByteValue == 10 ? localSubrs : globalSubrs;
                            // With 200 subroutines the bias is 107, so an operand of -107 calls
                            // subroutine 0.
                            int bias = subrs.Count < 1240 ? 107 : subrs.Count < 33900 ? 1131 : 32768;
                            if (operands.Count == 0 || calls.Count >= 10) return defaultWidth;
                            // The subroutine number is the last operand, and it is removed so that
                            // a width pushed earlier stays at operands[0].
                            int index = (int)operands[^1] + bias;
                            operands.RemoveAt(operands.Count - 1);
                            if (index < 0 || index >= subrs.Count) return defaultWidth;

                            // Execution resumes after the call byte in the caller's charstring,
                            // inside the caller's bounds.
                            calls.Push((cursor + 1, end));
                            (cursor, end) = (subrs[index].Offset, subrs[index].Offset + subrs[index].Length);
                            continue;
                        }

                    case 11: // return
                        {
                            // A return with no pending call ends the scan with defaultWidth.
                            if (calls.Count == 0) return defaultWidth;

                            (cursor, end) = calls.Pop();
                            continue;
                        }

                    default:
                        {
                            // Any other operator (drawing, escape or reserved) is reached before a
                            // width could appear, so the glyph has the default width.
                            return defaultWidth;
                        }
                }
            }
        }
        // Also reached when a subroutine runs out of bytes without a return while calls are still
        // pending.
        return defaultWidth;
    }

    /// <summary>
    /// Returns each entry as an absolute offset and length into the span, plus the offset just past
    /// the INDEX, where the next structure starts.
    /// </summary>
    private static (List<(int Offset, int Length)> Entries, int Next) ReadIndex(ReadOnlySpan<byte> span, int offset)
    {
        /* count を読む */
        EnsureRange(span, offset, 2);
        int count = (span[offset] << 8) | span[offset + 1];
        offset += 2;

        if (count == 0)
        {
            // An empty INDEX is only its 2-byte count, so the next structure starts right after
            // it.
            return (new List<(int, int)>(), offset);
        }

        /* offSize を読む */
        EnsureRange(span, offset, 1);
        byte offSize = span[offset];
        offset += 1;
        // Offsets are 1 to 4 bytes wide; any other width throws.
        if (offSize is < 1 or > 4) throw new InvalidDataException("CFF INDEX: offSize");

        // count + 1 offsets are read, and the last one marks the end of the data.
        int[] offsets = new int[count + 1];
        for (int i = 0; i <= count; i++)
        {
            EnsureRange(span, offset, offSize);
            int value = 0;
            for (int j = 0; j < offSize; j++)
            {
                value = (value << 8) | span[offset + j];
            }

            offsets[i] = value;
            offset += offSize;
        }

        /* INDEX の内のデータ始まりは、直前の offset の末位の1 byte後からである */
        int dataStart = offset - 1;

        var entries = new List<(int Offset, int Length)>(count);
        // Offsets are counted from 1 at the first data byte: with count 2, offSize 1 at offset 10
        // and offsets 1, 4, 9, the data starts at 16, so the entries are (16, 3) and (19, 5), and
        // the next structure starts at 24.
        int dataEnd = dataStart + offsets[count];

        for (int i = 0; i < count; i++)
        {
            int entryOffset = dataStart + offsets[i];
            int entryLength = offsets[i + 1] - offsets[i];

            // An entry that runs past the buffer, or whose offsets go backwards, makes the whole
            // INDEX invalid.
            if (entryLength < 0 || entryOffset < 0 || entryOffset + entryLength > span.Length)
            {
                throw new InvalidDataException("CFF INDEX entry");
            }

            entries.Add((entryOffset, entryLength));
        }

        return (entries, dataEnd);
    }

    /// <summary>
    /// Returns the operators in file order, each paired with the operands that came before it;
    /// operands after the last operator are dropped.
    /// </summary>
    private static List<CffOperation> ParseDict(ReadOnlySpan<byte> span)
    {
        List<CffOperation> dict = new();
        List<double> operands = new();
        int cursor = 0;

        while (cursor < span.Length)
        {
            int singleByteValue = span[cursor];

            // Bytes 0..21 are operators, and they consume the operands collected so far.
            if (singleByteValue <= 21)
            {
                int value = singleByteValue;
                cursor += 1;
                if (singleByteValue == 12)
                {
                    if (cursor >= span.Length) throw new InvalidDataException("12 but non data.");
                    // Bytes 12 07 become operator 1207, so escaped operators cannot collide with
                    // the one-byte codes 0..21.
                    value = 1200 + span[cursor]; // Escape
                    cursor += 1;
                }

                dict.Add(new(value, operands.ToArray()));
                operands.Clear();

                continue;
            }

            /* int16 */
            if (singleByteValue == 28)
            {
                EnsureRange(span, cursor, 3);

                operands.Add((short)((span[cursor + 1] << 8) | span[cursor + 2]));
                cursor += 3;
            }

            /* int32 */
            else if (singleByteValue == 29)
            {
                EnsureRange(span, cursor, 5);

                int v = (span[cursor + 1] << 24) | (span[cursor + 2] << 16) | (span[cursor + 3] << 8) | span[cursor + 4];

                operands.Add(v);
                cursor += 5;
            }

            /* real（nibble 列） */
            else if (singleByteValue == 30)
            {
                cursor += 1;

                // ReadDictReal moves the cursor past the real number's terminating nibble.
                operands.Add(ReadDictReal(span, ref cursor));
            }

            else if (singleByteValue >= 32 && singleByteValue <= 246)
            {
                operands.Add(singleByteValue - 139);
                cursor += 1;
            }

            else if (singleByteValue >= 247 && singleByteValue <= 250)
            {
                EnsureRange(span, cursor, 2);
                
                operands.Add((singleByteValue - 247) * 256 + span[cursor + 1] + 108);
                cursor += 2;
            }

            else if (singleByteValue >= 251 && singleByteValue <= 254)
            {
                EnsureRange(span, cursor, 2);

                operands.Add( - (singleByteValue - 251) * 256 - span[cursor + 1] - 108);
                cursor += 2;
            }

            /* それ以外のオペコードは実装していない */
            else
            {
                // Bytes 22..27, 31 and 255 throw here.
                throw new InvalidDataException("Unknown dict operator");
            }
        }

        return dict;
    }

    /// <summary>
    /// Builds a decimal string from nibbles and parses it with the invariant culture: after byte
    /// 30, the bytes E2 A2 5F give -, 2, ., 2, 5 and the end nibble, which is -2.25. Text that
    /// fails to parse yields 0.
    /// </summary>
    private static double ReadDictReal(ReadOnlySpan<byte> span, ref int cursor)
    {
        StringBuilder buffer = new();
        double lastValue = 0;
        while (cursor < span.Length)
        {
            byte b = span[cursor++];

            foreach (int nibble in new[] { b >> 4, b & 0x0F })
            {
                // Nibble 13 appends nothing and is skipped.
                if (nibble <= 9) buffer.Append((char)('0' + nibble));
                else if (nibble == 10) buffer.Append('.');
                else if (nibble == 11) buffer.Append('E');
                else if (nibble == 12) buffer.Append("E-");
                else if (nibble == 14) buffer.Append('-');
                else if (nibble == 15)
                {
                    if (!double.TryParse(buffer.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        return 0;
                    return value;
                }
            }
        }

        // When the bytes run out before an end nibble, whatever was collected is parsed.
        if (!double.TryParse(buffer.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out lastValue))
            return 0;
        return lastValue;
    }

    private static void EnsureRange(ReadOnlySpan<byte> span, int offset, int bytes)
    {
        // Throws when the bytes from offset to offset + bytes - 1 are not all inside the span.
        if (offset < 0 || offset + bytes > span.Length)
        {
            throw new InvalidDataException("CFF ReadInt");
        }
    }

    /// <summary>
    /// Matches an operator even when it has no operands.
    /// </summary>
    private static bool HasOperator(List<CffOperation> dict, int op) => dict.Exists(cand => cand.Operator == op);

    /// <summary>
    /// Returns the first operand of the first matching operator that has operands, truncated to
    /// int; otherwise it returns the fallback.
    /// </summary>
    private static int FindInt(List<CffOperation> dict, int op, int fallback)
    {
        foreach (CffOperation item in dict)
        {
            if (item.Operator == op && item.Operands.Length != 0) return (int)item.Operands[0];
        }

        return fallback;
    }

    /// <summary>
    /// Returns the first match, even if its operand array is empty, so callers check the length
    /// themselves.
    /// </summary>
    private static bool TryFindOperands(List<CffOperation> dict, int op, out double[] operands)
    {
        foreach (CffOperation item in dict)
        {
            if (item.Operator == op) { operands = item.Operands; return true; }
        }

        operands = Array.Empty<double>();
        return false;
    }

    /// <summary>
    /// Skips matches with fewer than two operands and truncates both values to int.
    /// </summary>
    private static bool TryReadTwoValues(List<CffOperation> dict, int op, out int a, out int b)
    {
        foreach (CffOperation item in dict)
        {
            if (item.Operator == op && item.Operands.Length >= 2)
            {
                a = (int)item.Operands[0];
                b = (int)item.Operands[1];
                return true;
            }
        }

        a = 0;
        b = 0;
        return false;
    }

    /// <summary>
    /// Holds the results of one ParseTopDict call; GlyphToSid and FdSelectors are indexed by glyph
    /// ID and have GlyphCount entries once parsing succeeds.
    /// </summary>
    private sealed class ParsedFont
    {
        public int GlyphCount;
        public bool IsCidFont;
        public int[] GlyphToSid = Array.Empty<int>();
        public int[] FdSelectors = Array.Empty<int>();
        public int UnitsPerEm = 1000;
        /// <summary>
        /// Used as the head bounds whenever the Top DICT has no FontBBox with four operands.
        /// </summary>
        public (int Xmin, int Ymin, int Xmax, int Ymax) FontBBox = (0, -200, 1000, 800);
        public string FontName = "CFF";
        /// <summary>
        /// Raw String INDEX entries, indexed by SID minus 391.
        /// </summary>
        public List<byte[]> IndexData = new();
    }

    /// <summary>
    /// Operator holds the one-byte code, or 1200 plus the second byte for escaped operators.
    /// </summary>
    private readonly record struct CffOperation(int Operator, double[] Operands);
}
