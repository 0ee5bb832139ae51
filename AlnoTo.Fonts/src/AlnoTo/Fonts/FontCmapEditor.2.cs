using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>
/// Neuaufbau der <c>cmap</c>-Tabelle eines vorhandenen Fonts.
/// </summary>
/// <remarks>
/// <para>
/// Die uebrigen Tabellen werden unveraendert uebernommen; ausgetauscht wird
/// ausschliesslich die Codepunkt-zu-Glyphe-Zuordnung.
/// </para>
/// <para>
/// Die neue <c>cmap</c>-Tabelle enthaelt genau eine Untertabelle im gewaehlten Format:
/// </para>
/// <list type="bullet">
///   <item><description><see cref="CmapEditFormat.Format4" /> — segmentierte Zuordnung
///     (<c>cmap</c> Format 4), eingetragen unter Plattform 3, Kodierung 1.
///     Deckt ausschliesslich die Grundebene (0x0000–0xFFFF) ab.</description></item>
///   <item><description><see cref="CmapEditFormat.Format6" /> — ein zusammenhaengender Codepunktblock
///     (<c>cmap</c> Format 6) vom kleinsten bis zum groessten Codepunkt, eingetragen unter
///     Plattform 3, Kodierung 1.  Luecken werden auf Glyph 0 abgebildet.</description></item>
///   <item><description><see cref="CmapEditFormat.Format12" /> — segmentierte, 32-Bit-taugliche Zuordnung
///     (<c>cmap</c> Format 12), eingetragen unter Plattform 3, Kodierung 10.</description></item>
/// </list>
/// </remarks>
public static class FontCmapEditor
{
    /// <summary>
    /// Schreibt eine Schrift mit neu aufgebauter <c>cmap</c>-Tabelle.
    /// </summary>
    /// <param name="font">Die Schrift, deren <c>cmap</c>-Tabelle ersetzt wird.</param>
    /// <param name="mapping">Zuordnung aus Codepunkt zu Glyphenindex.  Fuer <see cref="CmapEditFormat.Format4" /> und <see cref="CmapEditFormat.Format6" /> muessen alle Schluessel im BMP-Bereich liegen.</param>
    /// <param name="format">Ziel-Format.</param>
    /// <returns>Die neu geschriebene Schrift (siehe <see cref="FontTableEditing.Rebuild" />).</returns>
    public static byte[] SetCmap(TrueTypeFont font, IReadOnlyDictionary<int, int> mapping, CmapEditFormat format)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(mapping);
        // An empty mapping is refused here; otherwise Min() in BuildFormat6 would throw, and
        // format 4 would hold only the terminating segment.
        if (mapping.Count == 0)
        {
            throw new ArgumentException("Mindestens eine Zuordnung ist erforderlich.", nameof(mapping));
        }

        // Zuerst entsteht die Untertabelle, danach die cmap-Tabelle mit einem einzigen Kodierungseintrag.
        var subtable = format switch
        {
            CmapEditFormat.Format4 => BuildFormat4(mapping),
            CmapEditFormat.Format6 => BuildFormat6(mapping),
            CmapEditFormat.Format12 => BuildFormat12(mapping),
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unbekanntes cmap-Format."),
        };

        var encodingRecordPayload = subtable;

        byte[] BuildCmapTable()
        {
            // version + numTables (1) + platformID/encodingID/offset = 12 Byte Kopf.
            var data = new byte[12 + encodingRecordPayload.Length];
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(0), 0);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), 1);
            // Plattform/Kodierung: Format 4 und 6 unter (3,1), Format 12 unter (3,10).
            var platform = format == CmapEditFormat.Format12 ? (ushort)3 : (ushort)3;
            var encoding = format == CmapEditFormat.Format12 ? (ushort)10 : (ushort)1;
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4), platform);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(6), encoding);
            // The subtable offset is measured from the start of the cmap table. It equals the
            // 12-byte header because there is exactly one encoding record.
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), 12);
            encodingRecordPayload.CopyTo(data.AsSpan(12));
            return data;
        }

        // Only cmap is replaced; every other table of the font is carried over by Rebuild.
        return FontTableEditing.Rebuild(font, new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["cmap"] = BuildCmapTable(),
        });
    }

    // ------------------------------------------------------------------------
    // cmap format 4 — segmented mapping, Basic Multilingual Plane only.
    // 14-byte header followed by the endCode array, a reserved pad word and
    // the startCode, idDelta and idRangeOffset arrays (segCount words each).
    // Every codepoint gets its own segment, closed by the 0xFFFF segment.
    // ------------------------------------------------------------------------

    // BuildFormat4 — cmap Format 4 fuer die uebergebene Zuordnung.
    internal static byte[] BuildFormat4(IReadOnlyDictionary<int, int> mapping)
    {
        foreach (var codepoint in mapping.Keys)
        {
            if (codepoint is < 0 or > ushort.MaxValue)
            {
                throw new ArgumentException($"Format 4 deckt nur die BMP ab (0..0xFFFF) — {codepoint} liegt ausserhalb.", nameof(mapping));
            }
        }

        var codepoints = mapping.Keys.OrderBy(c => c).ToArray();
        // The extra segment is the mandatory 0xFFFF terminator, so three codepoints give segCount
        // 4.
        var segCount = codepoints.Length + 1; // + 0xFFFF end segment
        var segCountX2 = segCount * 2;

        // searchRange = 2 * 2^floor(log2(segCount)), entrySelector = floor(log2(segCount)).
        var log2 = 0;
        var searchRange = 1;
        // Finds the largest power of two not above segCount. For segCount 5 this gives 4 with log2
        // 2; searchRange then becomes 8, and rangeShift is 10 - 8 = 2.
        while (searchRange * 2 <= segCount)
        {
            searchRange *= 2;
            log2++;
        }

        searchRange *= 2;
        var entrySelector = log2;
        var rangeShift = segCountX2 - searchRange;

        // This equals 16 + 8 * segCount bytes, so segCount 4 yields 48 bytes. The length field is
        // 16-bit, so subtables above 65535 bytes are refused.
        if (16 + 8 * segCount > ushort.MaxValue)
        {
            throw new ArgumentException("Format 4: zu viele Codepunkte fuer eine Untertabelle.", nameof(mapping));
        }

        var subtable = new byte[14 + segCountX2 + 2 + segCountX2 + segCountX2 + segCountX2];
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(0), 4);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(2), (ushort)subtable.Length);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(4), 0);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(6), (ushort)segCountX2);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(8), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(10), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(12), (ushort)rangeShift);

        var endCodeStart = 14;
        var startCodeStart = endCodeStart + segCountX2 + 2; // + reservedPad
        var idDeltaStart = startCodeStart + segCountX2;
        var idRangeOffsetStart = idDeltaStart + segCountX2;

        for (var i = 0; i < codepoints.Length; i++)
        {
            var code = codepoints[i];
            var glyph = mapping[code];
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(endCodeStart + i * 2), (ushort)code);
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(startCodeStart + i * 2), (ushort)code);
            // Glyph lookup is code + idDelta modulo 65536, so the wrap of the short cast is
            // intended. For code 0xF000 and glyph 5, the delta is 4101, and 0xF000 + 4101 wraps to
            // 5.
            BinaryPrimitives.WriteInt16BigEndian(subtable.AsSpan(idDeltaStart + i * 2), unchecked((short)(glyph - code)));
            // An idRangeOffset of 0 makes readers use idDelta alone, so no glyphIdArray follows.
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(idRangeOffsetStart + i * 2), 0);
        }

        var last = codepoints.Length;
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(endCodeStart + last * 2), 0xFFFF);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(startCodeStart + last * 2), 0xFFFF);
        // A delta of 1 maps 0xFFFF to (0xFFFF + 1) mod 65536 = 0, i.e. .notdef.
        BinaryPrimitives.WriteInt16BigEndian(subtable.AsSpan(idDeltaStart + last * 2), 1);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(idRangeOffsetStart + last * 2), 0);

        return subtable;
    }

    // ------------------------------------------------------------------------
    // cmap format 6 — trimmed table mapping (continuous code range).
    // Covers one block of consecutive BMP codepoints from the smallest to the
    // largest key; codepoints without a mapping get glyph 0.
    // ------------------------------------------------------------------------

    // BuildFormat6 — cmap Format 6 als ein Block zusammenhaengender Codepunkte.
    // Luecken in der Spanne werden auf Glyph 0 abgebildet.
    internal static byte[] BuildFormat6(IReadOnlyDictionary<int, int> mapping)
    {
        foreach (var codepoint in mapping.Keys)
        {
            if (codepoint is < 0 or > ushort.MaxValue)
            {
                throw new ArgumentException($"Format 6 deckt nur die BMP ab (0..0xFFFF) — {codepoint} liegt ausserhalb.", nameof(mapping));
            }
        }

        var first = mapping.Keys.Min();
        var last = mapping.Keys.Max();
        // The span includes both ends: 0x41..0x5A gives 26 entries and a subtable of 10 + 52 = 62
        // bytes.
        var count = last - first + 1;
        if (10 + count * 2 > ushort.MaxValue)
        {
            throw new ArgumentException("Format 6: die Codepunktspanne ist zu gross.", nameof(mapping));
        }

        var subtable = new byte[10 + count * 2];
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(0), 6);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(2), (ushort)subtable.Length);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(4), 0);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(6), (ushort)first);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(8), (ushort)count);
        for (var code = first; code <= last; code++)
        {
            // Codepoints inside the span but absent from the mapping are written as glyph 0.
            var glyph = mapping.TryGetValue(code, out var g) ? g : 0;
            BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(10 + (code - first) * 2), (ushort)glyph);
        }
        return subtable;
    }

    // ------------------------------------------------------------------------
    // cmap format 12 — segmented coverage (the 32-bit-capable mapping).
    // 16-byte header (format, reserved, length, language, numGroups) followed
    // by numGroups x 12 bytes: startCharCode, endCharCode, startGlyphID.
    // ------------------------------------------------------------------------

    // BuildFormat12 — cmap Format 12 mit einer Gruppe je Codepunkt.
    internal static byte[] BuildFormat12(IReadOnlyDictionary<int, int> mapping)
    {
        // Each codepoint becomes its own group with start equal to end, even when neighbouring
        // codepoints could share a group. Two codepoints give 16 + 24 = 40 bytes.
        var codepoints = mapping.Keys.OrderBy(c => c).ToArray();
        var count = codepoints.Length;
        var length = 16 + count * 12;
        var subtable = new byte[length];

        // Format 12 keeps a 16-bit format and reserved word, followed by 32-bit length, language
        // and numGroups fields.
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(0), 12);
        BinaryPrimitives.WriteUInt16BigEndian(subtable.AsSpan(2), 0);
        BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(4), (uint)length);
        BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(8), 0);
        BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(12), (uint)count);

        var offset = 16;
        foreach (var code in codepoints)
        {
            var glyph = mapping[code];
            BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(offset), (uint)code);
            BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(offset + 4), (uint)code);
            BinaryPrimitives.WriteUInt32BigEndian(subtable.AsSpan(offset + 8), (uint)glyph);
            offset += 12;
        }
        return subtable;
    }
}
