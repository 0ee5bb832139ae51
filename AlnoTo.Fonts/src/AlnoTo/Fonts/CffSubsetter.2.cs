/*
 * Subsets the CFF outlines of an sfnt font and reads CID data from its CFF table. Subset copies
 * the CFF table, and SubsetCff parses its header, Name INDEX, Top DICT, String INDEX and global
 * Subrs. When the Top DICT carries ROS, SubsetCff hands over to SubsetCidCff. Both paths replace
 * the charstrings of glyphs that are not kept with a single endchar, use SeacState to reject kept
 * glyphs that end in a seac-style endchar, and write a new table. In that table every rewritten
 * offset is a 5-byte integer, so the layout is first measured with zero offsets and then rebuilt
 * with the real ones. Reassemble places the new table in a fresh sfnt. ExtractCharStrings,
 * TryReadGidToCid and TryReadCidSystemInfo read the original table with the same ReadIndex and
 * ParseDict helpers, and the two Try methods return null instead of throwing.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// CFF-Subsetting: reduziert die CharStrings der CFF-Tabelle auf die genutzten Glyphen
/// (plus .notdef) und baut die sfnt-Datei mit der neuen CFF-Tabelle neu auf.
///
/// Ungenutzte Charstrings werden durch einen leeren Charstring (nur endchar) ersetzt, die
/// GID-Zahl bleibt konstant (kein Charset-Umbau noetig). Glyphen mit seac-artigem endchar
/// werden nicht unterstuetzt; nicht parsbare Faelle signalisieren
/// <see cref="InvalidDataException"/> — der Aufrufer faellt dann auf die ganze Datei zurueck.
///
/// Umfang: Name-keyed CFF (ein Private DICT) und CID-keyed CFF (FDArray/FDSelect),
/// Charset Format 0/1/2, FDSelect Format 0/3.
/// </summary>
public static partial class CffSubsetter
{
    /// <summary>
    /// SIDs below this count are CFF standard strings and have no item in the font's String INDEX,
    /// so SID 391 is String INDEX item 0.
    /// </summary>
    private const int StandardStringCount = 391;

    /// <summary>Reduziert die CFF-Tabelle auf die benutzten Glyphen und baut die Schriftdatei neu.</summary>
    /// <returns>Neue, nach Strip + Subset konsistente <see cref="TrueTypeFont"/>-Datei.</returns>
    public static byte[] Subset(TrueTypeFont font, IEnumerable<int> usedGlyphIds)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(usedGlyphIds);

        // The table bounds are checked against font.Bytes before slicing, so a directory entry
        // that points past the file raises InvalidDataException rather than a slicing exception.
        if (!font.TryGetTable("CFF ", out var tableOffset, out var tableLength) ||
            tableOffset < 0 || tableLength <= 0 ||
            tableOffset + tableLength > font.Bytes.Length)
        {
            throw new InvalidDataException("CFF: Tabelle fehlt oder ist ungueltig platziert.");
        }

        // Eine eigene Kopie: die unten ueberschriebenen CharStrings muessen unabhaengig von
        // der Tabellenposition in font.Bytes sein.
        byte[] cff = font.Bytes.Span.Slice(tableOffset, tableLength).ToArray();
        // font.GlyphCount must equal the CharStrings count exactly, because every GID stays in
        // place. Only the CFF table changes before Reassemble rebuilds the sfnt around it.
        byte[] subsetCff = SubsetCff(cff, usedGlyphIds, font.GlyphCount);
        return Reassemble(font, subsetCff);
    }

    /// <summary>
    /// Returns a copy of every charstring in GID order, read from the CharStrings INDEX at the
    /// offset given by Top DICT operator 17. Only the first Top DICT item is used, and the count is
    /// not compared with the glyph count.
    /// </summary>
    internal static IReadOnlyList<byte[]> ExtractCharStrings(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (!font.TryGetTable("CFF ", out int tableOffset, out int tableLength) ||
            tableOffset < 0 || tableLength <= 0 ||
            tableOffset + tableLength > font.Bytes.Length)
        {
            throw new InvalidDataException("CFF: Tabelle fehlt.");
        }

        var span = font.Bytes.Span.Slice(tableOffset, tableLength);
        // Byte 2 of the CFF header is hdrSize, so the Name INDEX starts right after the header and
        // the Top DICT INDEX follows the Name INDEX directly.
        int pos = span[2];
        (_, pos) = ReadIndex(span, pos);
        (var topDictItems, _) = ReadIndex(span, pos);
        var top = ParseDict(span.Slice(topDictItems[0].Start, topDictItems[0].Length));
        int csOffset = SingleOperand(top, 17, -1);
        if (csOffset < 0)
        {
            throw new InvalidDataException("CFF: kein CharStrings-Operator.");
        }

        (var csItems, _) = ReadIndex(span, csOffset);
        var result = new List<byte[]>(csItems.Count);
        foreach ((int start, int length) in csItems)
        {
            result.Add(span.Slice(start, length).ToArray());
        }

        return result;
    }

    /// <summary>GID→CID-Zuordnung aus dem Charset einer CID-keyed CFF; null, wenn die Schrift
    /// nicht CID-keyed ist oder das Charset nicht lesbar ist.</summary>
    internal static int[] TryReadGidToCid(TrueTypeFont font)
    {
        // In a CID-keyed font the charset holds CIDs where a name-keyed font holds SIDs, so
        // map[gid] is read straight from the charset ranges. Truncated data, unknown formats and
        // the exceptions named in the catch filter all give null instead of an exception.
        ArgumentNullException.ThrowIfNull(font);
        try
        {
            // CFF fehlt oder ist ungueltig platziert: keine (nutzbare) Zuordnung.
            if (!font.TryGetTable("CFF ", out int off, out int len) ||
                off < 0 || len <= 0 || off + len > font.Bytes.Length)
            {
                return null;
            }

            var span = font.Bytes.Span.Slice(off, len);
            if (span.Length < 4)
            {
                return null;
            }

            int pos = span[2];
            (_, pos) = ReadIndex(span, pos);  // Namensindex
            (var topDict, _) = ReadIndex(span, pos);  // Top-DICT
            if (topDict.Count != 1)
            {
                return null;
            }

            var dict = ParseDict(span.Slice(topDict[0].Start, topDict[0].Length));
            // ROS is operator 12 30. Name-keyed fonts lack it, and their charset values are glyph
            // names rather than CIDs, so no map is returned for them.
            if (!HasOperator(dict, 1230))
            {
                return null;  // nicht CID-keyed
            }

            int gc = font.GlyphCount;
            if (gc <= 0)
            {
                return null;
            }

            // map[0] stays 0 from array initialisation, because charset data describes GIDs from 1
            // upward only.
            var map = new int[gc];

            int charsetOffset = SingleOperand(dict, 15, 0);  // default 0: kein Charset
            // Offset 0 yields identity CIDs. Offsets 1 and 2 select predefined charsets, which
            // this method does not expand, so they give null.
            if (charsetOffset <= 2)
            {
                return charsetOffset == 0 ? IdentityCids(gc) : null;
            }

            if (charsetOffset >= span.Length)
            {
                return null;
            }

            byte format = span[charsetOffset];
            int p = charsetOffset + 1;
            int gid = 1;  // GID 0 ist immer .notdef (CID 0)

            if (format == 0)
            {
                // Format 0 has one 2-byte CID per GID, glyphCount - 1 entries in all.
                while (gid < gc)
                {
                    if (p + 2 > span.Length)
                    {
                        return null;
                    }

                    map[gid++] = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p));
                    p += 2;
                }
            }
            else if (format == 1)
            {
                while (gid < gc)
                {
                    if (p + 3 > span.Length)
                    {
                        return null;
                    }

                    ushort first = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p));
                    int nLeft = span[p + 2];
                    p += 3;
                    // nLeft counts the glyphs after first, so a range covers nLeft + 1 GIDs. For
                    // example, first 100 with nLeft 2 gives GIDs 1, 2 and 3 the CIDs 100, 101 and
                    // 102. The gid < gc guard stops a range that runs past the glyph count before
                    // it writes beyond map.
                    for (int k = 0; k <= nLeft && gid < gc; k++)
                    {
                        map[gid++] = first + k;
                    }
                }
            }
            else if (format == 2)
            {
                while (gid < gc)
                {
                    if (p + 4 > span.Length)
                    {
                        return null;
                    }

                    ushort first = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p));
                    // Format 2 is format 1 with a 2-byte nLeft, which lets a single range cover
                    // more than 256 glyphs.
                    int nLeft = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p + 2));
                    p += 4;
                    for (int k = 0; k <= nLeft && gid < gc; k++)
                    {
                        map[gid++] = first + k;
                    }
                }
            }
            else
            {
                return null;  // unbekanntes Charset-Format
            }

            return map;
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException
            or ArgumentOutOfRangeException or ArgumentException)
        {
            // teilweise gueltiges/korruptes CFF: keine (nutzbare) Zuordnung.
            return null;
        }
    }

    /// <summary>CIDSystemInfo (Registry/Ordering/Supplement) aus dem ROS-Operator; null, wenn
    /// nicht vorhanden oder nicht aufloesbar.</summary>
    internal static (string Registry, string Ordering, int Supplement)? TryReadCidSystemInfo(TrueTypeFont font)
    {
        // Registry and Ordering are SIDs resolved through the String INDEX, and Supplement is a
        // plain integer. strIdx is the end of the Top DICT INDEX, which is where the String INDEX
        // begins. A missing ROS, a real-number operand or a SID that does not resolve gives null.
        ArgumentNullException.ThrowIfNull(font);
        try
        {
            if (!font.TryGetTable("CFF ", out int off, out int len) ||
                off < 0 || len <= 0 || off + len > font.Bytes.Length)
            {
                return null;
            }

            var span = font.Bytes.Span.Slice(off, len);
            if (span.Length < 4)
            {
                return null;
            }

            int pos = span[2];
            (_, pos) = ReadIndex(span, pos);
            (var topItems, int strIdx) = ReadIndex(span, pos);
            if (topItems.Count != 1)
            {
                return null;
            }

            (var stringItems, _) = ReadIndex(span, strIdx);
            var dict = ParseDict(span.Slice(topItems[0].Start, topItems[0].Length));
            var cs = dict.Find(e => e.Operator == 1230);
            // The is-not-long tests fail for real operands, which ParseDict stores as null, so all
            // three ROS operands must be integers.
            if (cs is null || cs.IntValues.Count < 3 ||
                cs.IntValues[0] is not long reg || cs.IntValues[1] is not long ord || cs.IntValues[2] is not long sup)
            {
                return null;
            }

            // Only font-specific strings resolve. A Registry or Ordering given as a standard SID
            // makes ResolveSid return null, and the whole result becomes null.
            string? registry = ResolveSid((int)reg, stringItems, span);
            string? ordering = ResolveSid((int)ord, stringItems, span);
            if (registry is null || ordering is null)
            {
                return null;
            }

            return (registry, ordering, (int)sup);
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException
            or ArgumentOutOfRangeException or ArgumentException)
        {
            // teilweise gueltiges/korruptes CFF: keine CIDSystemInfo.
            return null;
        }
    }

    /// <summary>Zeichenkette aus dem CFF-String-Index. Standardstrings (SID &lt; 391) und
    /// unaufloesbare Eintraege liefern null.</summary>
    private static string? ResolveSid(int sid, List<(int Start, int Length)> stringItems, ReadOnlySpan<byte> span)
    {
        // For example, SID 393 with a five-item String INDEX reads item 2, while SID 400 is out of
        // range and gives null. The item bytes are decoded as ASCII.
        if (sid < StandardStringCount)
        {
            return null;
        }

        int i = sid - StandardStringCount;
        if (i < 0 || i >= stringItems.Count)
        {
            return null;
        }

        (int start, int length) = stringItems[i];
        if (start < 0 || length < 0 || start + length > span.Length)
        {
            return null;
        }

        return Encoding.ASCII.GetString(span.Slice(start, length));
    }

    /// <summary>Identity-CIDs fuer ein fehlendes Charset (Offset 0).</summary>
    private static int[] IdentityCids(int glyphCount)
    {
        // GID i maps to CID i for every glyph, including CID 0 for .notdef.
        var arr = new int[glyphCount];
        for (int i = 0; i < glyphCount; i++)
        {
            arr[i] = i;
        }

        return arr;
    }

    /// <summary>Subsettierung der CFF-Data: behaelt nur die benutzten Glyphen zu den vollen GIDs bei.</summary>
    private static byte[] SubsetCff(byte[] cff, IEnumerable<int> usedGlyphIds, int glyphCount)
    {
        // For a name-keyed font, the header, Name INDEX, String INDEX, global Subrs, charset,
        // Private DICT and local Subrs are copied byte for byte. Only the Top DICT and the
        // CharStrings INDEX are rebuilt. A CID-keyed font goes to SubsetCidCff with the raw blocks
        // read so far.
        ReadOnlySpan<byte> span = cff;
        if (span.Length < 4)
        {
            throw new InvalidDataException("CFF: zu kurz.");
        }

        int hdrSize = span[2];
        if (hdrSize < 4 || hdrSize > span.Length)
        {
            throw new InvalidDataException("CFF: ungueltige hdrSize.");
        }

        int pos = hdrSize;
        // The header is copied whole, including any bytes beyond the first four when hdrSize is
        // larger.
        var header = span.Slice(0, hdrSize).ToArray();
        int nameStart = pos;
        (_, pos) = ReadIndex(span, pos);                             // Namensindex (ein Font)
        // The Name INDEX is kept as raw bytes, from its count field to the end position ReadIndex
        // returns.
        byte[] nameIndex = span.Slice(nameStart, pos - nameStart).ToArray();
        (var topDictItems, pos) = ReadIndex(span, pos);              // Top-DICT
        // Exactly one Top DICT is required because only that one font's offsets are rewritten.
        if (topDictItems.Count != 1)
        {
            throw new InvalidDataException("CFF: Top DICT INDEX muss genau einen Font enthalten.");
        }

        int stringIndexStart = pos;
        (_, pos) = ReadIndex(span, pos);                             // String-Index (wird unveraendert wieder angehaengt)
        byte[] stringIndex = span.Slice(stringIndexStart, pos - stringIndexStart).ToArray();
        int gsubrStart = pos;
        (var gsubrItems, pos) = ReadIndex(span, pos);                // globale Subrs
        // The global Subrs are kept unchanged, so the biased callgsubr indices inside kept
        // charstrings stay valid.
        byte[] gsubrIndex = span.Slice(gsubrStart, pos - gsubrStart).ToArray();

        var topDict = ParseDict(span.Slice(topDictItems[0].Start, topDictItems[0].Length));
        if (HasOperator(topDict, 1230))   // 1230 = ROS (CID-keyed)
        {
            return SubsetCidCff(
                    span, glyphCount, usedGlyphIds, topDict,
                    span.Slice(0, hdrSize).ToArray(), nameIndex, stringIndex,
                    gsubrStart, gsubrIndex, gsubrItems);
        }

        // Charset offsets 0 to 2 name predefined charsets that have no bytes in the table. Only a
        // larger offset points to charset data that must be copied.
        int charsetOff = SingleOperand(topDict, 15, 0);          // default 0: kein Charset
        int csOffset = SingleOperand(topDict, 17, -1);
        if (csOffset < 0)
        {
            throw new InvalidDataException("CFF: Top DICT ohne CharStrings-Operator.");
        }

        // Offsets 0 and 1 select a predefined encoding; custom encoding data is not rewritten.
        if (SingleOperand(topDict, 16, 0) > 1)
        {
            throw new InvalidDataException("CFF: eigenes Encoding — Ganzdatei-Fallback.");
        }

        // TryTwoOperands takes the last two operands, which for Private are the size and then the
        // offset. The offset is absolute within the CFF table.
        if (!TryTwoOperands(topDict, 18, out int privSize, out int privOffset) ||
            privSize < 0 || privOffset < 0)
        {
            throw new InvalidDataException("CFF: Top DICT ohne gueltigen Private-Operator.");
        }

        (var csItems, _) = ReadIndex(span, csOffset);            // Charstring-Index schreiben wir neu
        // The counts must match because the rebuilt CharStrings INDEX keeps one item per GID, and
        // the charset is copied for the same glyph count.
        if (csItems.Count != glyphCount)
        {
            throw new InvalidDataException("CFF: CharStrings-Anzahl weicht von maxp ab.");
        }

        if (privOffset + privSize > span.Length)
        {
            throw new InvalidDataException("CFF: Private DICT jenseits der Tabelle.");
        }

        // Private DICT roh uebernehmen, samt lokaler Subrs, die direkt dahinter liegen muessen
        // (ihr relativer Offset bleibt so gueltig).
        byte[] privateDict = span.Slice(privOffset, privSize).ToArray();
        var privDictEntries = ParseDict(privateDict);
        var localSubrItems = new List<(int Start, int Length)>();
        byte[] localSubrIndex = [];
        // Operator 19 (Subrs) gives the local Subr INDEX offset relative to the start of the
        // Private DICT. A value of -1 means there are none, and the lists stay empty.
        int localSubrRelOffset = SingleOperand(privDictEntries, 19, -1);
        if (localSubrRelOffset >= 0)
        {
            int localSubrsAbsolute = privOffset + localSubrRelOffset;
            (localSubrItems, int afterLocalSubrs) = ReadIndex(span, localSubrsAbsolute);
            // For example, a Private DICT of 40 bytes needs a Subrs operand of exactly 40. Any
            // other value throws, because the output places the local Subrs immediately after the
            // copied Private DICT.
            if (localSubrsAbsolute != privOffset + privSize)
            {
                throw new InvalidDataException("CFF: lokale Subrs nicht direkt hinter dem Private DICT.");
            }

            localSubrIndex = span.Slice(localSubrsAbsolute, afterLocalSubrs - localSubrsAbsolute).ToArray();
        }

        // Charset unveraendert uebernehmen: die GID-Zahl bleibt gleich.
        byte[] charsetBytes = [];
        // When hasCharset is false, BuildTopDict copies the charset entry with its original
        // operands, so a predefined charset reference survives unchanged.
        bool hasCharset = charsetOff > 2;
        if (hasCharset)
        {
            // A charset stores no size, so CharsetLength walks its format and ranges to find how
            // many bytes to copy.
            int charsetLen = CharsetLength(span, charsetOff, glyphCount);
            charsetBytes = span.Slice(charsetOff, charsetLen).ToArray();
        }

        // Behalten: .notdef und die benutzten Glyphen.
        var keep = new HashSet<int> { 0 };
        // IDs outside 0 to glyphCount - 1 are ignored, and duplicates collapse in the set, so bad
        // caller input never reaches csItems.
        foreach (int gid in usedGlyphIds)
        {
            if (gid >= 0 && gid < glyphCount)
            {
                keep.Add(gid);
            }
        }

        // seac-Glyphen werden nicht aufgeloest: Ganzdatei-Fallback.
        int usedBias = Bias(gsubrItems.Count);
        int usedLocalBias = Bias(localSubrItems.Count);
        // Only kept glyphs are checked, because the charstring of a dropped glyph is replaced and
        // its endchar no longer matters.
        foreach (int gid in keep)
        {
            (int csStart, int csLength) = csItems[gid];
            // The whole table array is passed because csItems and the Subr lists hold absolute
            // positions within it.
            if (UsesSeac(cff, csStart, csLength, gsubrItems, usedBias, localSubrItems, usedLocalBias))
            {
                throw new InvalidDataException("CFF: seac-Glyphe — Ganzdatei-Fallback.");
            }
        }

        var newItems = new List<byte[]>(csItems.Count);
        for (int g = 0; g < csItems.Count; g++)
        {
            if (keep.Contains(g))
            {
                (int start, int length) = csItems[g];
                // Kept charstrings are copied unchanged. Since both Subr INDEXes are copied too,
                // their callsubr and callgsubr references still point to the same code.
                newItems.Add(span.Slice(start, length).ToArray());
            }
            else
            {
                // leerer Charstring: nur endchar.
                newItems.Add([ 14 ]);
            }
        }

        byte[] newCs = EncodeIndex(newItems);
        byte[] newString = stringIndex;
        byte[] newPriv = privateDict;

        // Layout:
        // header | Index(Name) | neuer Top-Dict | Index(String) | Index(GSubr) | Charset |
        // CharStrings | Private-DICT | lokaler Subr-Index.
        // Offsets haben feste Breite: erst mit Null-Offsets die Groesse bestimmen, dann neu bauen.
        byte[] dict = BuildTopDict(topDict, hasCharset, 0, 0, newPriv.Length, 0);
        byte[] newTop = EncodeIndex(new List<byte[]> { dict });
        // Everything before the charset keeps its length. For example, header 4 + Name 20 + Top 60
        // + String 100 + GSubr 3 puts the charset at offset 187.
        int afterTop = header.Length + nameIndex.Length + newTop.Length + stringIndex.Length + gsubrIndex.Length;
        int outCharsetOff = 0;
        if (hasCharset)
        {
            outCharsetOff = afterTop;
            afterTop += charsetBytes.Length;
        }

        int outCsOff = afterTop;
        afterTop += newCs.Length;
        // The Private offset is absolute in the new table. The local Subrs follow it directly, so
        // their relative offset inside the Private DICT needs no edit.
        int outPrivOff = afterTop;
        afterTop += newPriv.Length;
        byte[] newLocalSubrs = localSubrIndex;
        byte[] newDict = BuildTopDict(topDict, hasCharset, outCharsetOff, outCsOff, newPriv.Length, outPrivOff);
        // A length change would shift every later section and invalidate the offsets just
        // computed, so the method throws rather than write a broken table.
        if (newDict.Length != dict.Length)
        {
            throw new InvalidDataException("CFF: Top-DICT-Groesse instabil.");
        }

        newTop = EncodeIndex(new List<byte[]> { newDict });
        // The write order must match the layout computed above, section by section.
        using var outStream = new MemoryStream();
        outStream.Write(header);
        outStream.Write(nameIndex);
        outStream.Write(newTop);
        outStream.Write(newString);
        outStream.Write(gsubrIndex);
        if (hasCharset)
        {
            outStream.Write(charsetBytes);
        }

        outStream.Write(newCs);
        outStream.Write(newPriv);
        outStream.Write(newLocalSubrs);
        return outStream.ToArray();
    }

    // --- CID-keyed CFF ---

    /// <summary>Ein Font-DICT aus dem FDArray mit seinem Private DICT und dem direkt
    /// dahinter liegenden lokalen Subr-Index.</summary>
    private sealed record CidFontDict(
        List<DictEntry> Dict,
        byte[] PrivBytes,
        byte[] LsubrBytes,
        List<(int Start, int Length)> LocalSubrItems);

    /// <summary>
    /// This path requires a custom charset, CharStrings, FDArray (12 36) and FDSelect (12 37). It
    /// reads every Font DICT in the FDArray with its Private DICT and local Subrs, and checks each
    /// kept glyph for seac against the Subrs of its own FD. It rewrites only the Top DICT offsets
    /// and the Private entry of each Font DICT. Charset, FDSelect, Private DICTs and Subrs are
    /// copied.
    /// </summary>
    private static byte[] SubsetCidCff(
        ReadOnlySpan<byte> span,
        int glyphCount,
        IEnumerable<int> usedGlyphIds,
        List<DictEntry> topDict,
        byte[] header,
        byte[] nameIndex,
        byte[] stringIndex,
        int gsubrStart,
        byte[] gsubrIndex,
        List<(int Start, int Length)> gsubrItems)
    {
        int charsetOff = SingleOperand(topDict, 15, 0);
        int csOffset = SingleOperand(topDict, 17, -1);
        int fdArrayOffset = SingleOperand(topDict, 1236, -1);
        int fdSelectOffset = SingleOperand(topDict, 1237, -1);
        // A charset offset of 2 or less means there are no charset bytes to copy, and this path
        // rejects it just like a missing CharStrings, FDArray or FDSelect operator.
        if (charsetOff <= 2 || csOffset < 0 || fdArrayOffset < 0 || fdSelectOffset < 0)
        {
            throw new InvalidDataException("CFF: CID-keyed ohne Charset/FDArray/FDSelect.");
        }

        (var csItems, _) = ReadIndex(span, csOffset);
        if (csItems.Count != glyphCount)
        {
            throw new InvalidDataException("CFF: CharStrings-Anzahl weicht von maxp ab.");
        }

        byte[] charsetBytes = span.Slice(charsetOff, CharsetLength(span, charsetOff, glyphCount)).ToArray();
        // FdSelectLength runs before ParseFdSelect and throws for any format other than 0 or 3 and
        // for truncated data. That is why ParseFdSelect can treat every non-zero format as format
        // 3.
        byte[] fdSelectBytes = span.Slice(fdSelectOffset, FdSelectLength(span, fdSelectOffset, glyphCount)).ToArray();
        int[] gidToFd = ParseFdSelect(span, fdSelectOffset, glyphCount);
        (var fontDictItems, _) = ReadIndex(span, fdArrayOffset);
        if (fontDictItems.Count == 0)
        {
            throw new InvalidDataException("CFF: leeres FDArray.");
        }

        var fds = new List<CidFontDict>(fontDictItems.Count);
        foreach ((int start, int length) in fontDictItems)
        {
            var dict = ParseDict(span.Slice(start, length));
            // Each Font DICT has its own Private operator with an absolute offset, which is later
            // replaced by the Private DICT's new position.
            if (!TryTwoOperands(dict, 18, out int privSize, out int privOffset) ||
                privSize < 0 || privOffset < 0 || privOffset + privSize > span.Length)
            {
                throw new InvalidDataException("CFF: Font-DICT ohne gueltigen Private-Operator.");
            }

            byte[] privateDict = span.Slice(privOffset, privSize).ToArray();
            var privDictEntries = ParseDict(privateDict);
            var localSubrItems = new List<(int Start, int Length)>();
            byte[] localSubrIndex = [];
            int localSubrRelOffset = SingleOperand(privDictEntries, 19, -1);
            if (localSubrRelOffset >= 0)
            {
                int localSubrsAbsolute = privOffset + localSubrRelOffset;
                if (localSubrsAbsolute != privOffset + privSize)
                {
                    throw new InvalidDataException("CFF: lokale Subrs nicht direkt hinter dem Private DICT.");
                }

                (localSubrItems, int afterLocal) = ReadIndex(span, localSubrsAbsolute);
                localSubrIndex = span.Slice(localSubrsAbsolute, afterLocal - localSubrsAbsolute).ToArray();
            }

            // Each FD keeps three things: its parsed Font DICT for rewriting, the raw Private and
            // local Subr bytes for copying, and the local Subr items for the seac check.
            fds.Add(new CidFontDict(dict, privateDict, localSubrIndex, localSubrItems));
        }

        var keep = new HashSet<int> { 0 };
        foreach (int gid in usedGlyphIds)
        {
            if (gid >= 0 && gid < glyphCount)
            {
                keep.Add(gid);
            }
        }

        int globalBias = Bias(gsubrItems.Count);
        // SeacState takes a byte array, so the span is copied once and shared by every glyph
        // check.
        byte[] cffData = span.ToArray();
        foreach (int gid in keep)
        {
            // A glyph's callsubr indices resolve against the local Subrs of the FD that FDSelect
            // assigns to it, so the check uses that FD's Subr list and bias.
            int fd = gid < gidToFd.Length ? gidToFd[gid] : 0;
            if (fd < 0 || fd >= fds.Count)
            {
                throw new InvalidDataException("CFF: FDSelect verweist auf eine unbekannte FD.");
            }

            CidFontDict fontDict = fds[fd];
            (int start, int length) = csItems[gid];
            if (UsesSeac(cffData, start, length, gsubrItems, globalBias, fontDict.LocalSubrItems,
                    Bias(fontDict.LocalSubrItems.Count)))
            {
                throw new InvalidDataException("CFF: seac-Glyphe — Ganzdatei-Fallback.");
            }
        }

        var newItems = new List<byte[]>(csItems.Count);
        for (int gid = 0; gid < csItems.Count; gid++)
        {
            if (keep.Contains(gid))
            {
                (int start, int length) = csItems[gid];
                newItems.Add(span.Slice(start, length).ToArray());
            }
            else
            {
                newItems.Add([ 14 ]);
            }
        }

        byte[] newCs = EncodeIndex(newItems);
        var fdPrivBlocks = new List<byte[]>(fds.Count);
        foreach (CidFontDict fd in fds)
        {
            // These Font DICTs use offset 0 only to measure the FDArray size. Because the Private
            // operands are five bytes wide, the real dicts come out the same length.
            fdPrivBlocks.Add(BuildFdFontDict(fd.Dict, fd.PrivBytes.Length, 0));
        }

        int fdPrivBlocksSize = EncodeIndex(fdPrivBlocks).Length;

        // Layout (Offsets mit fester Breite, daher zuerst Groessen, dann echte Offsets):
        // header | name | TopDict | string | gsubr | charsetData | fdSelectData |
        // newCSIndex | FDArray-INDEX | je FD: Private DICT + lokale Subrs.
        byte[] outTopSkeleton = BuildCidTopDict(topDict, 0, 0, 0, 0); // made for its size only
        // The Top DICT INDEX size is needed before any offset can be placed, since every later
        // section starts behind it.
        int topDictIndexTotalSize = EncodeIndex(new List<byte[]> { outTopSkeleton }).Length;

        int afterTop = header.Length + nameIndex.Length + topDictIndexTotalSize + stringIndex.Length + gsubrIndex.Length;
        int outCharsetOff = afterTop;
        afterTop += charsetBytes.Length;
        int outFdSelectOff = afterTop;
        afterTop += fdSelectBytes.Length;
        int outCsOff = afterTop;
        afterTop += newCs.Length;
        int outFdArrayOff = afterTop;
        afterTop += fdPrivBlocksSize;
        var outFdPrivOffsets = new int[fds.Count];
        // The Private DICT and local Subrs of each FD sit together, in FDArray order. For example,
        // if the FDArray ends at 5000 and FD 0 has 30 + 200 bytes, FD 0 starts at 5000 and FD 1 at
        // 5230.
        for (int i = 0; i < fds.Count; i++)
        {
            outFdPrivOffsets[i] = afterTop;
            afterTop += fds[i].PrivBytes.Length + fds[i].LsubrBytes.Length;
        }

        var newFdPrivBlocks = new List<byte[]>(fds.Count);
        for (int i = 0; i < fds.Count; i++)
        {
            newFdPrivBlocks.Add(BuildFdFontDict(fds[i].Dict, fds[i].PrivBytes.Length, outFdPrivOffsets[i]));
        }

        byte[] newFdArray = EncodeIndex(newFdPrivBlocks);
        // A different size would move every Private DICT away from the offsets just written into
        // the Font DICTs.
        if (newFdArray.Length != fdPrivBlocksSize)
        {
            throw new InvalidDataException("CFF: FDArray-Groesse instabil.");
        }

        // The real Top DICT must match the skeleton's length, because the offsets were computed
        // from the skeleton's INDEX size.
        byte[] outTop = BuildCidTopDict(topDict, outCharsetOff, outCsOff, outFdArrayOff, outFdSelectOff);
        if (outTop.Length != outTopSkeleton.Length)
        {
            throw new InvalidDataException("CFF: Top-DICT-Groesse instabil.");
        }

        byte[] newTopIndex = EncodeIndex(new List<byte[]> { outTop });
        using var output = new MemoryStream();
        output.Write(header);
        output.Write(nameIndex);
        output.Write(newTopIndex);
        output.Write(stringIndex);
        output.Write(gsubrIndex);
        output.Write(charsetBytes);
        output.Write(fdSelectBytes);
        output.Write(newCs);
        output.Write(newFdArray);
        foreach (CidFontDict fd in fds)
        {
            output.Write(fd.PrivBytes);
            output.Write(fd.LsubrBytes);
        }
        return output.ToArray();
    }

    /// <summary>Laenge der FDSelect-Daten (nur Format 0 und 3).</summary>
    private static int FdSelectLength(ReadOnlySpan<byte> b, int start, int glyphCount)
    {
        // Format 0 has one FD byte per glyph, so 50 glyphs take 51 bytes. Format 3 with nRanges 2
        // takes 3 header bytes, 2 × 3 range bytes and a 2-byte sentinel, 11 bytes in all.
        if (start < 0 || start >= b.Length)
        {
            throw new InvalidDataException("CFF: FDSelect-Offset ungueltig.");
        }

        byte format = b[start];
        switch (format)
        {
            case 0:
                if (start + 1 + glyphCount > b.Length)
                {
                    throw new InvalidDataException("CFF: FDSelect Format 0 abgeschnitten.");
                }

                return 1 + glyphCount;
            case 3:
            {
                if (start + 3 > b.Length)
                {
                    throw new InvalidDataException("CFF: FDSelect Format 3 abgeschnitten.");
                }

                int nRanges = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(start + 1));
                int len = 3 + (nRanges * 3) + 2;
                if (start + len > b.Length)
                {
                    throw new InvalidDataException("CFF: FDSelect Format 3 jenseits der Tabelle.");
                }

                return len;
            }

            default:
                throw new InvalidDataException("CFF: unbekanntes FDSelect-Format.");
        }
    }

    /// <summary>FD-Index je GID aus FDSelect Format 0 oder 3.</summary>
    private static int[] ParseFdSelect(ReadOnlySpan<byte> b, int start, int glyphCount)
    {
        // Each format 3 range fills GIDs from its first GID up to the next range's first GID, and
        // the last range ends at the sentinel. For example, ranges (0, FD 0) and (5, FD 1) with
        // sentinel 10 give GIDs 0–4 FD 0 and GIDs 5–9 FD 1. GIDs no range covers stay 0, and the
        // glyphCount guard keeps writes inside result.
        var result = new int[glyphCount];
        if (b[start] == 0)
        {
            for (int gid = 0; gid < glyphCount; gid++)
            {
                result[gid] = b[start + 1 + gid];
            }

            return result;
        }

        // Format 3: fill closed ranges from the documented layout (nRanges, then
        // {UInt16 gid, Card8 fd} triples, terminated by a sentinel gid).
        int nRanges = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(start + 1));
        int p = start + 3;
        ushort rangeStart = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(p));
        byte rangeFd = b[p + 2];
        p += 3;
        for (int r = 1; r < nRanges; r++)
        {
            ushort nextBoundary = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(p));
            byte nextFd = b[p + 2];
            for (ushort gid = rangeStart; gid < nextBoundary && gid < glyphCount; gid++)
            {
                result[gid] = rangeFd;
            }

            rangeStart = nextBoundary;
            rangeFd = nextFd;
            p += 3;
        }

        ushort sentinel = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(p));
        for (ushort gid = rangeStart; gid < sentinel && gid < glyphCount; gid++)
        {
            result[gid] = rangeFd;
        }

        return result;
    }

    /// <summary>CID-keyed Top DICT mit neuen charset-/CharStrings-/FDArray-/FDSelect-Offsets;
    /// alle anderen Eintraege werden roh uebernommen.</summary>
    private static byte[] BuildCidTopDict(
        List<DictEntry> topDict,
        int charsetOffset,
        int charStringsOffset,
        int fdArrayOffset,
        int fdSelectOffset)
    {
        // Entries are rewritten in their original order. Each of the four offset operators gets a
        // single 5-byte operand in place of its old operands, so the dict length does not depend
        // on the offset values. Every other entry, ROS included, is copied from RawOperands.
        using var ms = new MemoryStream();
        foreach (DictEntry entry in topDict)
        {
            switch (entry.Operator)
            {
                case 15:
                    ms.Write(EncodeInt5(charsetOffset));
                    break;
                case 17:
                    ms.Write(EncodeInt5(charStringsOffset));
                    break;
                case 1236:
                    ms.Write(EncodeInt5(fdArrayOffset));
                    break;
                case 1237:
                    ms.Write(EncodeInt5(fdSelectOffset));
                    break;
                default:
                    foreach (byte[] operand in entry.RawOperands)
                    {
                        ms.Write(operand);
                    }

                    break;
            }

            ms.Write(OperatorBytes(entry.Operator));
        }

        return ms.ToArray();
    }

    /// <summary>Font DICT: Private entry with updated size/offset; everything else copied.</summary>
    private static byte[] BuildFdFontDict(List<DictEntry> fontDict, int privSize, int privOffset)
    {
        // Private gets exactly two 5-byte operands, size then offset, so a new offset never
        // changes the Font DICT length.
        using var ms = new MemoryStream();
        foreach (DictEntry entry in fontDict)
        {
            if (entry.Operator == 18)
            {
                ms.Write(EncodeInt5(privSize));
                ms.Write(EncodeInt5(privOffset));
            }
            else
            {
                foreach (byte[] operand in entry.RawOperands)
                {
                    ms.Write(operand);
                }
            }

            ms.Write(OperatorBytes(entry.Operator));
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Returns each item's absolute start and length plus the position after the INDEX. Offsets are
    /// 1-based and count from the byte before the data. For example, count 2, offSize 1 and offsets
    /// 1, 4, 6 give dataStart p + 5, items (p + 6, 3) and (p + 9, 2), and End p + 11.
    /// </summary>
    private static (List<(int Start, int Length)> Items, int End) ReadIndex(ReadOnlySpan<byte> b, int p)
    {
        if (p < 0 || p + 2 > b.Length)
        {
            throw new InvalidDataException("CFF: INDEX-Header jenseits der Tabelle.");
        }

        int count = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(p));
        // An empty INDEX is just the two count bytes, with no offSize and no offset array.
        if (count == 0)
        {
            return ([], p + 2);
        }

        if (p + 3 > b.Length)
        {
            throw new InvalidDataException("CFF: INDEX ohne offSize.");
        }

        int offSize = b[p + 2];
        if (offSize is < 1 or > 4)
        {
            throw new InvalidDataException("CFF: ungueltige offSize.");
        }

        int offArray = p + 3;
        if (offArray + ((count + 1) * offSize) > b.Length)
        {
            throw new InvalidDataException("CFF: INDEX-Offset-Array abgeschnitten.");
        }

        int dataStart = offArray + ((count + 1) * offSize) - 1;

        var items = new List<(int Start, int Length)>(count);
        int prev = ReadOffset(b, offArray, 0, offSize);
        // The first offset must be at least 1, because offsets count from the byte just before the
        // data. A value of 0 would place the first item inside the offset array.
        if (prev < 1)
        {
            throw new InvalidDataException("CFF: erster INDEX-Offset < 1.");
        }

        for (int i = 0; i < count; i++)
        {
            int next = ReadOffset(b, offArray, i + 1, offSize);
            if (next < prev)
            {
                throw new InvalidDataException("CFF: INDEX-Offsets nicht monoton.");
            }

            int itemStart = dataStart + prev;
            int itemLength = next - prev;
            if (itemStart < 0 || itemStart + itemLength > b.Length)
            {
                throw new InvalidDataException("CFF: INDEX-Objekt jenseits der Tabelle.");
            }

            items.Add((itemStart, itemLength));
            prev = next;
        }

        int end = dataStart + ReadOffset(b, offArray, count, offSize);
        if (end < 0 || end > b.Length)
        {
            throw new InvalidDataException("CFF: INDEX-Ende jenseits der Tabelle.");
        }

        return (items, end);
    }

    /// <summary>
    /// Reads offset i as offSize big-endian bytes from the array at baseP. For example, offSize 3
    /// and bytes 00 01 02 give 258.
    /// </summary>
    private static int ReadOffset(ReadOnlySpan<byte> b, int baseP, int i, int offSize)
    {
        int v = 0;
        for (int k = 0; k < offSize; k++)
        {
            v = (v << 8) | b[baseP + (i * offSize) + k];
        }

        return v;
    }

    /// <summary>Strikter DICT-Parser: unbekannte Bytes sind ein Fehler, kein Ueberlesen
    /// (unbekannte Top-DICT-Eintraege duerfen nicht stillschweigend verschwinden).</summary>
    private static List<DictEntry> ParseDict(ReadOnlySpan<byte> b)
    {
        // Operands build up until an operator byte closes them: 0–21, or 12 plus one byte, stored
        // as 1200 + that byte. Each operand is kept twice, raw for byte-exact copying and as a
        // value in IntValues, where reals are null. Bytes 22–27, 31 and 255 throw. Operands that
        // no operator follows at the end are not returned.
        var entries = new List<DictEntry>();
        var rawOperands = new List<byte[]>();
        var intOperands = new List<long?>();
        int i = 0;
        while (i < b.Length)
        {
            byte v = b[i];
            if (v <= 21)
            {
                int op = v;
                if (v == 12)
                {
                    if (i + 1 >= b.Length)
                    {
                        throw new InvalidDataException("CFF: DICT-Escape abgeschnitten.");
                    }

                    // For example, bytes 12 30 give operator 1230 (ROS), and 12 36 gives 1236
                    // (FDArray).
                    op = 1200 + b[i + 1];
                    i += 2;
                }
                else
                {
                    i += 1;
                }

                var entry = new DictEntry { Operator = op };
                entry.RawOperands.AddRange(rawOperands);
                entry.IntValues.AddRange(intOperands);
                entries.Add(entry);
                rawOperands = [];
                intOperands = [];
            }
            else if (v == 28)
            {
                Require(b, i, 3);
                rawOperands.Add(b.Slice(i, 3).ToArray());
                intOperands.Add(BinaryPrimitives.ReadInt16BigEndian(b.Slice(i + 1)));
                i += 3;
            }
            else if (v == 29)
            {
                Require(b, i, 5);
                rawOperands.Add(b.Slice(i, 5).ToArray());
                intOperands.Add(BinaryPrimitives.ReadInt32BigEndian(b.Slice(i + 1)));
                i += 5;
            }
            else if (v == 30)
            {
                int p = i + 1;
                // Reals are nibble-coded. The scan stops after the byte whose high or low nibble
                // is 0xf, and the whole run is kept raw with no integer value.
                while (p < b.Length)
                {
                    byte nib = b[p++];
                    if ((nib & 0x0f) == 0x0f || (nib >> 4) == 0x0f)
                    {
                        break;
                    }
                }

                rawOperands.Add(b.Slice(i, p - i).ToArray());
                intOperands.Add(null);
                i = p;
            }
            else if (v is >= 32 and <= 246)
            {
                rawOperands.Add(b.Slice(i, 1).ToArray());
                // For example, byte 139 is 0, byte 32 is -107 and byte 246 is 107.
                intOperands.Add(v - 139);
                i += 1;
            }
            else if (v is >= 247 and <= 250)
            {
                Require(b, i, 2);
                rawOperands.Add(b.Slice(i, 2).ToArray());
                // For example, bytes 247 0 give 108, and bytes 250 255 give 3 × 256 + 255 + 108 =
                // 1131.
                intOperands.Add(((v - 247) * 256) + b[i + 1] + 108);
                i += 2;
            }
            else if (v is >= 251 and <= 254)
            {
                Require(b, i, 2);
                rawOperands.Add(b.Slice(i, 2).ToArray());
                // For example, bytes 251 0 give -108, and bytes 254 255 give -1131.
                intOperands.Add(-((v - 251) * 256) - b[i + 1] - 108);
                i += 2;
            }
            else
            {
                throw new InvalidDataException("CFF: ungueltiges DICT-Byte.");
            }
        }

        return entries;
    }

    /// <summary>
    /// Throws when count bytes starting at at would run past the end of b.
    /// </summary>
    private static void Require(ReadOnlySpan<byte> b, int at, int count)
    {
        if (at + count > b.Length)
        {
            throw new InvalidDataException("CFF: DICT-Operand abgeschnitten.");
        }
    }

    private static bool HasOperator(List<DictEntry> dict, int op) => dict.Exists(e => e.Operator == op);

    /// <summary>
    /// Takes the last integer operand of the first entry with operator op. It returns defaultValue
    /// when the operator is absent, has no operands, or its last operand is a real.
    /// </summary>
    private static int SingleOperand(List<DictEntry> dict, int op, int defaultValue)
    {
        foreach (DictEntry entry in dict)
        {
            if (entry.Operator == op && entry.IntValues.Count >= 1 &&
                entry.IntValues[^1] is long value)
            {
                return checked((int)value);
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Takes the last two operands of the first entry with operator op, and succeeds only if both
    /// are integers. For Private, a is the size and b the offset.
    /// </summary>
    private static bool TryTwoOperands(List<DictEntry> dict, int op, out int a, out int b)
    {
        foreach (DictEntry entry in dict)
        {
            if (entry.Operator == op && entry.IntValues.Count >= 2 &&
                entry.IntValues[^2] is long x && entry.IntValues[^1] is long y)
            {
                a = checked((int)x);
                b = checked((int)y);
                return true;
            }
        }

        a = 0;
        b = 0;
        return false;
    }

    /// <summary>Operand mit fester Breite (29 + Int32), damit neu gesetzte Offsets die
    /// DICT-Groesse nicht veraendern.</summary>
    private static byte[] EncodeInt5(int value)
    {
        // For example, 1000 becomes 29 00 00 03 E8, and a zero offset takes the same five bytes.
        byte[] f5 = [ 29, 0, 0, 0, 0 ];
        BinaryPrimitives.WriteInt32BigEndian(f5.AsSpan(1), value);
        return f5;
    }

    /// <summary>
    /// Escaped operators go back to two bytes, so 1236 becomes 12 36. Operators below 1200 take one
    /// byte.
    /// </summary>
    private static byte[] OperatorBytes(int op) =>
        op >= 1200 ? [ 12, (byte)(op - 1200) ] : [ (byte)op ];

    /// <summary>Top DICT (Name-keyed) mit neuen CharStrings- und Private-Angaben. Der
    /// charset-Offset wird nur neu gesetzt, wenn ein Charset beibehalten wurde; sonst bleibt
    /// der Eintrag roh erhalten.</summary>
    private static byte[] BuildTopDict(List<DictEntry> topDict, bool hasCharset, int charsetOffset, int charStringsOffset, int privSize, int privOffset)
    {
        // Rewrites the charset, CharStrings and Private entries with 5-byte operands and copies
        // every other entry raw, in its original order. Because the operand widths are fixed, a
        // call with zero offsets gives the same length as the final call.
        using var ms = new MemoryStream();
        foreach (DictEntry entry in topDict)
        {
            switch (entry.Operator)
            {
                case 15 when hasCharset:   // charset
                    ms.Write(EncodeInt5(charsetOffset));
                    break;
                case 17:   // CharStrings
                    ms.Write(EncodeInt5(charStringsOffset));
                    break;
                case 18:   // Private: Groesse + Ort (absolut in der CFF-Tabelle)
                    ms.Write(EncodeInt5(privSize));
                    ms.Write(EncodeInt5(privOffset));
                    break;
                default:
                    foreach (byte[] operand in entry.RawOperands)
                    {
                        ms.Write(operand);
                    }

                    break;
            }

            ms.Write(OperatorBytes(entry.Operator));
        }

        return ms.ToArray();
    }

    /// <summary>Laenge des Charset ab offset (format 0/1/2 aufgeloest).</summary>
    private static int CharsetLength(ReadOnlySpan<byte> b, int start, int glyphCount)
    {
        // For example, glyphCount 10 in format 1 with ranges of nLeft 4 and nLeft 3 takes
        // remaining from 9 to 4 to 0, for a length of 1 + 2 × 3 = 7. Format 0 has length 1 + 2 ×
        // (glyphCount - 1).
        if (start < 0 || start >= b.Length)
        {
            throw new InvalidDataException("CFF: charset-Offset ungueltig.");
        }

        byte format = b[start];
        int remaining = glyphCount - 1;   // ohne .notdef
        int p = start + 1;
        switch (format)
        {
            case 0:    // Format 0: ein SID je Glyph
                p += remaining * 2;
                break;
            case 1:
                while (remaining > 0)
                {
                    if (p + 3 > b.Length)
                    {
                        throw new InvalidDataException("CFF: charset Format 1 abgeschnitten.");
                    }

                    int nLeft = b[p + 2];
                    p += 3;
                    remaining -= nLeft + 1;
                }

                break;
            case 2:
                while (remaining > 0)
                {
                    if (p + 4 > b.Length)
                    {
                        throw new InvalidDataException("CFF: charset Format 2 abgeschnitten.");
                    }

                    int nLeft = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(p + 2));
                    p += 4;
                    remaining -= nLeft + 1;
                }

                break;
            default:
                throw new InvalidDataException("CFF: unbekanntes charset-Format.");
        }

        if (p > b.Length)
        {
            throw new InvalidDataException("CFF: charset jenseits der Tabelle.");
        }

        return p - start;
    }

    /// <summary>
    /// For example, 1239 Subrs give bias 107, so a callsubr operand of -107 calls Subr 0. From 1240
    /// to 33899 Subrs the bias is 1131, and above that 32768.
    /// </summary>
    private static int Bias(int count) => count < 1240 ? 107 : (count < 33900 ? 1131 : 32768);

    /// <summary>Prueft per Charstring-Interpretation (inklusive Subr-Aufrufen), ob der Glyph
    /// mit einem seac-artigen endchar (mindestens vier Operanden) endet.</summary>
    private static bool UsesSeac(byte[] cff, int charStringStart, int charStringLength, List<(int Start, int Length)> gsubr, int gsubrBias, List<(int Start, int Length)> lsubr, int lsubrBias)
    {
        // Result is false when the charstring ends or returns without reaching endchar.
        var walker = new SeacState(cff, gsubr, gsubrBias, lsubr, lsubrBias);
        walker.Run(charStringStart, charStringLength, 0);
        return walker.Result;
    }

    /// <summary>Baut die sfnt-Datei neu: CFF-Tabelle ersetzt, verworfene Layout-Tabellen
    /// weggelassen, Tabellen 4-Byte-ausgerichtet, Pruefsummen und head.checkSumAdjustment neu.</summary>
    private static byte[] Reassemble(TrueTypeFont font, byte[] newCff)
    {
        ReadOnlySpan<byte> data = font.Bytes.Span;

        // 1. Tabellen sammeln: CFF ersetzt, verworfene Layout-Tabellen ausgelassen.
        var kept = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        // Tags listed in TrueTypeSubsetter.DroppedLayoutTables are left out, and the CFF table is
        // replaced. Any other table is copied only if its directory entry lies inside the file;
        // otherwise it is omitted. The ordinal SortedDictionary writes the directory in ascending
        // tag order.
        foreach (string tag in font.TableTags)
        {
            if (TrueTypeSubsetter.DroppedLayoutTables.Contains(tag))
            {
                continue;
            }

            if (tag == "CFF ")
            {
                kept[tag] = newCff;
                continue;
            }

            if (font.TryGetTable(tag, out int tableOffset, out int tableLength) &&
                    tableOffset >= 0 && tableOffset + tableLength <= data.Length)
            {
                kept[tag] = data.Slice(tableOffset, tableLength).ToArray();
            }
        }

        int count = kept.Count;
        // The directory is a 12-byte header followed by one 16-byte record per table, and table
        // data starts right after it.
        int headerRecordEnd = 12 + (count * 16);

        // 2. Offsets der Tabellen, jeweils 4-Byte-ausgerichtet.
        var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
        int totalLength = headerRecordEnd;
        foreach ((string? tag, byte[]? tableBytes) in kept)
        {
            offsets[tag] = totalLength;
            // For example, a 13-byte table takes 16 bytes. The output array starts zero-filled, so
            // the padding is zero.
            totalLength += Align4(tableBytes.Length);
        }

        var output = new byte[totalLength];

        // sfnt-Header: gleiche Version wie das Original (OpenType oder TrueType-Outlines).
        data.Slice(0, 4).CopyTo(output);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(4), (ushort)count);
        // For example, with 10 tables entrySelector is floor(log2 10) = 3 and searchRange is 8 ×
        // 16 = 128, so rangeShift is 160 - 128 = 32.
        int searchRange = (int)Math.Pow(2, Math.Floor(Math.Log2(Math.Max(1, count)))) * 16;
        int entrySelector = (int)Math.Floor(Math.Log2(Math.Max(1, count)));
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(6), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(10), (ushort)((count * 16) - searchRange));

        // 3. Tabellendaten und Tabellenverzeichnis schreiben.
        int recordAt = 12;
        foreach ((string? tag, byte[]? tableBytes) in kept)
        {
            Array.Copy(tableBytes, 0, output, offsets[tag], tableBytes.Length);
            if (tag == "head" && tableBytes.Length >= 12)
            {
                // The head table checksum is taken with checkSumAdjustment set to 0.
                BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(offsets[tag] + 8), 0);
            }

            byte[] tagBytes = Encoding.ASCII.GetBytes(tag);
            Array.Copy(tagBytes, 0, output, recordAt, 4);
            // The checksum is taken from output after the copy, so the head checksum already sees
            // the zeroed adjustment. Checksum pads any trailing partial word with zeros.
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(recordAt + 4), Checksum(output.AsSpan(offsets[tag], tableBytes.Length)));
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(recordAt + 8), (uint)offsets[tag]);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(recordAt + 12), (uint)tableBytes.Length);
            recordAt += 16;
        }

        // head.checkSumAdjustment: erst 0 setzen, dann 0xB1B0AFBA minus Dateipruefsumme.
        if (offsets.TryGetValue("head", out int headOffset) && headOffset + 12 <= output.Length)
        {
            // Every table and directory record is in place at this point, so this sum covers the
            // finished file with the adjustment field at 0.
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(headOffset + 8), 0);
            uint fileChecksum = 0xB1B0AFBA - Checksum(output);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(headOffset + 8), fileChecksum);
        }

        return output;
    }

    /// <summary>
    /// For example, 13 becomes 16 and 16 stays 16.
    /// </summary>
    private static int Align4(int n) => (n + 3) & ~3;

    /// <summary>
    /// Adds big-endian 32-bit words with uint wraparound. A trailing one to three bytes are
    /// zero-padded, so 01 02 counts as 0x01020000.
    /// </summary>
    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        int i = 0;
        for (; i + 4 <= data.Length; i += 4)
        {
            sum += BinaryPrimitives.ReadUInt32BigEndian(data.Slice(i));
        }

        if (i < data.Length)
        {
            Span<byte> padded = stackalloc byte[4];
            data.Slice(i).CopyTo(padded);
            sum += BinaryPrimitives.ReadUInt32BigEndian(padded);
        }

        return sum;
    }

    /// <summary>Schreibt einen INDEX-Offset big-endian mit der offSize des Schreibers.</summary>
    private static void WriteOffset(int value, ref OffsetWriter a)
    {
        // For example, offSize 3 and value 0x0102 write 00 01 02, most significant byte first.
        for (int i = a.offSize - 1; i >= 0; i--)
        {
            a.ms.WriteByte((byte)((value >> (i * 8)) & 0xff));
        }
    }

    /// <summary>
    /// RawOperands and IntValues run in parallel, one item per operand in source order. Operator
    /// holds escaped operators as 1200 plus their second byte.
    /// </summary>
    private sealed class DictEntry
    {
        public int Operator { get; init; }

        public List<byte[]> RawOperands { get; } = [];

        public List<long?> IntValues { get; } = [];
    }

    /// <summary>Minimaler Type-2-Charstring-Interpreter, der nur Operandenstapel, Stems und
    /// Subr-Aufrufe verfolgt, um ein seac-artiges endchar zu erkennen.</summary>
    private sealed class SeacState
    {
        private readonly byte[] _cff;
        private readonly List<(int Start, int Length)> _gsubr;
        private readonly int _gsubrBias;
        private readonly List<(int Start, int Length)> _lsubr;
        private readonly int _lsubrBias;
        /// <summary>
        /// Pushing a 49th operand throws, so a malformed charstring cannot write past the stack.
        /// </summary>
        private readonly double[] _stack = new double[48];
        private int _sp;
        /// <summary>
        /// The stem count carries across Subr calls, because the byte length of hintmask and
        /// cntrmask depends on every stem declared before them.
        /// </summary>
        private int _numStems;
        /// <summary>
        /// Once set, _finished makes every active Run return, so endchar inside a Subr also ends
        /// the caller's interpretation.
        /// </summary>
        private bool _finished;

        public SeacState(byte[] cff, List<(int Start, int Length)> gsubr, int gsubrBias, List<(int Start, int Length)> lsubr, int lsubrBias)
        {
            _cff = cff;
            _gsubr = gsubr;
            _gsubrBias = gsubrBias;
            _lsubr = lsubr;
            _lsubrBias = lsubrBias;
        }

        /// <summary>
        /// Stays false until an endchar is reached with at least four operands on the stack.
        /// </summary>
        public bool Result { get; private set; }

        /// <summary>
        /// Interprets start to start + length at the given nesting depth. Subr calls recurse, and
        /// return (11) ends only the current Subr while keeping the stack. Nesting deeper than 60
        /// throws.
        /// </summary>
        public void Run(int start, int length, int depth)
        {
            if (_finished)
            {
                return;
            }

            if (depth > 60)
            {
                throw new InvalidDataException("CFF: Subr-Rekursion zu tief.");
            }

            int end = start + length;
            if (start < 0 || end > _cff.Length)
            {
                throw new InvalidDataException("CFF: Charstring jenseits der Tabelle.");
            }

            ReadOnlySpan<byte> span = _cff;
            int p = start;
            while (p < end && !_finished)
            {
                byte b = _cff[p];
                // Operands are byte 28 and bytes 32–255. Among these, 255 is a 16.16 fixed value
                // and the other ranges match the DICT integer forms.
                if (b >= 32 || b == 28)   // Operand
                {
                    double operand;
                    if (b == 28)
                    {
                        RequireCs(p, end, 3);
                        operand = BinaryPrimitives.ReadInt16BigEndian(span.Slice(p + 1));
                        p += 3;
                    }
                    else if (b < 247)
                    {
                        operand = b - 139;
                        p += 1;
                    }
                    else if (b < 251)
                    {
                        RequireCs(p, end, 2);
                        operand = ((b - 247) * 256) + _cff[p + 1] + 108;
                        p += 2;
                    }
                    else if (b < 255)
                    {
                        RequireCs(p, end, 2);
                        operand = -((b - 251) * 256) - _cff[p + 1] - 108;
                        p += 2;
                    }
                    else   // 255: 16.16-Fixed, 65536 = 1.0
                    {
                        RequireCs(p, end, 5);
                        operand = BinaryPrimitives.ReadInt32BigEndian(span.Slice(p + 1)) / 65536.0;
                        p += 5;
                    }

                    if (_sp >= _stack.Length)
                    {
                        throw new InvalidDataException("CFF: Charstring-Stapel ueberlaeuft.");
                    }

                    _stack[_sp++] = operand;
                }
                else
                {
                    switch (b)
                    {
                        case 1: case 3: case 18: case 23:   // hstem/vstem/hstemhm/vstemhm
                            // For example, a width plus two stem pairs is 5 operands, and 5 / 2
                            // counts 2 stems. Integer division drops the odd width operand.
                            _numStems += _sp / 2;
                            _sp = 0;
                            p += 1;
                            break;
                        case 19: case 20:                    // hintmask/cntrmask
                            _numStems += _sp / 2;
                            _sp = 0;
                            // The mask has one bit per stem, rounded up to whole bytes, so 9 stems
                            // take 2 mask bytes after the operator. Operands before the mask count
                            // as implied vstems.
                            p += 1 + ((_numStems + 7) / 8);
                            if (p > end)
                            {
                                throw new InvalidDataException("CFF: hintmask-Bytes jenseits des Charstrings.");
                            }

                            break;
                        case 10:   // callsubr (lokal)
                            if (_sp < 1)
                            {
                                throw new InvalidDataException("CFF: callsubr ohne Index.");
                            }

                            // The popped operand plus the local bias gives the Subr index.
                            // Operands below it stay on the stack and carry into the Subr, as the
                            // interpreter expects.
                            int lsubrRef = (int)_stack[--_sp] + _lsubrBias;
                            if (lsubrRef is < 0 || lsubrRef >= _lsubr.Count)
                            {
                                throw new InvalidDataException("CFF: lokaler Subr-Index ausserhalb.");
                            }

                            (int lsubrStart, int lsubrLength) = _lsubr[lsubrRef];
                            Run(lsubrStart, lsubrLength, depth + 1);
                            p += 1;
                            break;
                        case 29:   // callgsubr (global)
                            if (_sp < 1)
                            {
                                throw new InvalidDataException("CFF: callgsubr ohne Index.");
                            }

                            int gsubrRef = (int)_stack[--_sp] + _gsubrBias;
                            if (gsubrRef is < 0 || gsubrRef >= _gsubr.Count)
                            {
                                throw new InvalidDataException("CFF: globaler Subr-Index ausserhalb.");
                            }

                            (int gsubrItemStart, int gsubrItemLength) = _gsubr[gsubrRef];
                            Run(gsubrItemStart, gsubrItemLength, depth + 1);
                            p += 1;
                            break;
                        case 11:   // return
                            // The caller resumes after its call with whatever the Subr left on the
                            // stack.
                            return;
                        case 14:   // endchar — mit vier Operanden das seac (alle anderen enden ohne Zeichnung)
                            // For example, endchar after a width and four seac operands sees 5
                            // operands and returns true, while a plain endchar with only a width
                            // sees 1 and returns false.
                            Result = _sp >= 4;
                            _finished = true;
                            return;
                        case 12:   // 2-Byte-Operatoren: alle ohne Wirkung auf die Zeichnung
                            RequireCs(p, end, 2);
                            _sp = 0;
                            p += 2;
                            break;
                        default:   // alle anderen Zeichenoperatoren
                            _sp = 0;
                            p += 1;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Throws when an operand's count bytes starting at at would pass end, the end of the
        /// current charstring or Subr.
        /// </summary>
        private static void RequireCs(int at, int end, int count)
        {
            if (at + count > end)
            {
                throw new InvalidDataException("CFF: Charstring-Operand abgeschnitten.");
            }
        }
    }

    /// <summary>
    /// Pairs the byte width of INDEX offsets with the stream that WriteOffset writes them to.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct OffsetWriter
    {
        public int offSize;
        public MemoryStream ms;
    }
}
