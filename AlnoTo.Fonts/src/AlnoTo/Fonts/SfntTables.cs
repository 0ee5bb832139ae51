/*
 * Reads and writes the sfnt container. ReadTables walks the table directory into (tag, bytes)
 * pairs, and Read turns an empty result into an exception and sorts the pairs by tag. Write lays
 * tables out again in ordinal tag order at 4-byte aligned offsets, takes each table's checksum
 * over its zero-padded bytes and fills the directory. Its last step patches head's
 * checkSumAdjustment from the whole-file sum, so that step has to run after every other byte is
 * final.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlnoTo.Fonts;

// Lesen und Schreiben von sfnt-Schriftdateien (OpenType/TrueType): Tabellenverzeichnis
// mit Prüfsummen, 4-Byte-Ausrichtung.
internal static class SfntTables
{
    // liest ein (eingebettetes) Schriftprogramm als sfnt
    public static List<(string Tag, byte[] Data)> Read(ReadOnlySpan<byte> sfnt, out uint sfntVersion)
    {
        // Input that is too short, or whose directory yields no in-bounds table, becomes an
        // exception here rather than an empty list.
        var tables = SfntWriter.ReadTables(sfnt, out sfntVersion);
        if (tables.Count == 0)
        {
            throw new InvalidDataException("Keine lesbare sfnt-Schriftdatei (Tabellenverzeichnis fehlt).");
        }
        tables.Sort((a, b) => string.CompareOrdinal(a.Tag, b.Tag));
        return tables;
    }

    // true-Type-Prüfsumme: Summe der Wörter (letztes unvollständiges mit Nullen paddeln)
    public static uint Checksum(ReadOnlySpan<byte> data)
    {
        // Words are read big-endian and summed in wrapping uint arithmetic; bytes 01 02 03 04 05
        // give 0x01020304 + 0x05000000 = 0x06020304.
        uint sum = 0;
        for (int i = 0; i < data.Length; i += 4)
        {
            uint w = 0;
            for (int k = 0; k < 4; k++)
            {
                w = (w << 8) | (i + k < data.Length ? data[i + k] : 0u);
            }
            sum += w;
        }
        return sum;
    }

    public static void WriteTag(Span<byte> dest, string tag)
    {
        for (int i = 0; i < 4; i++)
        {
            // Short tags are padded with spaces and characters past the fourth are dropped; each
            // char is cast straight to a byte.
            dest[i] = i < tag.Length ? (byte)tag[i] : (byte)' ';
        }
    }
}

// gemeinsames sfnt-Format: Header + Tabellenverzeichnis + abgerundete Tabellen
public static class SfntWriter
{
    public const uint OpenTypeCff = 0x4F54544F; // "OTTO" – CFF-outlines
    public const uint TrueType = 0x00010000;    // glyf-outlines

    /// <summary>
    /// Rounds up to a multiple of 4: 5 becomes 8, and 8 stays 8.
    /// </summary>
    private static int Align4(int n) => (n + 3) & ~3;

    // baut eine sfnt-Datei; Tabellen werden nach Tag aufsteigend sortiert
    // (empfohlene Reihenfolge; viele Leser verlangen sie)
    public static byte[] Write(uint sfntVersion, IReadOnlyList<(string Tag, byte[] Data)> tables)
    {
        var sorted = tables.OrderBy(t => t.Tag, StringComparer.Ordinal).ToList();
        int n = sorted.Count;

        // searchRange/entrySelector/rangeShift (nur informativ, aber korrekt angeben)
        int searchRange = 1, entrySelector = 0;
        // For 11 tables, searchRange goes 8 → 128, entrySelector is 3, and rangeShift is 176 − 128
        // = 48.
        while (searchRange * 2 <= n) { searchRange *= 2; entrySelector++; }
        searchRange *= 16;
        int rangeShift = n * 16 - searchRange;

        // Offsets: Header (12) + Verzeichnis (16×n), danach Tabellen je auf 4 Byte gerundet
        var offsets = new int[n];
        // With two tables of 5 and 8 bytes, they start at 44 and 52 and the file is 60 bytes long;
        // the padding bytes stay zero from allocation, which the checksums depend on.
        int pos = 12 + n * 16;
        for (int i = 0; i < n; i++)
        {
            offsets[i] = pos;
            pos += Align4(sorted[i].Data.Length);
        }

        var f = new byte[pos];
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(0), sfntVersion);
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(4), (ushort)n);
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(6), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(10), (ushort)rangeShift);

        int rec = 12;
        for (int i = 0; i < n; i++)
        {
            string tag = (sorted[i].Tag + "    ")[..4];
            f[rec] = (byte)tag[0]; f[rec + 1] = (byte)tag[1]; f[rec + 2] = (byte)tag[2]; f[rec + 3] = (byte)tag[3];
            sorted[i].Data.CopyTo(f, offsets[i]);
            if (sorted[i].Tag == "head" && sorted[i].Data.Length >= 12)
            {
                // Zeroing checkSumAdjustment in the copy before the table checksum is taken keeps
                // any value the input carried there out of head's directory checksum.
                BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(offsets[i] + 8), 0);
            }
            BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(rec + 4), Checksum(f, offsets[i], sorted[i].Data.Length));
            BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(rec + 8), (uint)offsets[i]);
            // The directory records the unpadded length, while the offsets above advance by the
            // padded length.
            BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(rec + 12), (uint)sorted[i].Data.Length);
            rec += 16;
        }

        // head.checkSumAdjustment: 0xB1B0AFBA minus Prüfsumme der gesamten Datei (Feld auf 0)
        int headIdx = sorted.FindIndex(t => t.Tag == "head");
        if (headIdx >= 0)
        {
            int adj = offsets[headIdx] + 8;
            if (adj + 4 <= f.Length)
            {
                BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(adj), 0);
                uint wholeSum = Checksum(f, 0, f.Length);
                // The field was 0 when wholeSum S was taken, so writing C − S makes the 32-bit sum
                // of the finished file equal C = 0xB1B0AFBA.
                BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(adj), 0xB1B0AFBA - wholeSum);
            }
        }
        return f;
    }

    // Prüfsumme einer 4-Byte-ausgerichteten Tabelle (null-gepaddet bis zur nächsten 4er-Grenze)
    private static uint Checksum(byte[] buf, int start, int length)
    {
        uint sum = 0;
        // The loop runs to the padded end, but bytes past start + length count as zero even if the
        // buffer holds other data there.
        int end = start + Align4(length);
        for (int i = start; i < end; i += 4)
        {
            uint w = 0;
            for (int k = 0; k < 4; k++)
            {
                w = (w << 8) | (i + k < start + length ? buf[i + k] : 0u);
            }
            sum += w;
        }
        return sum;
    }

    public static List<(string Tag, byte[] Data)> ReadTables(ReadOnlySpan<byte> sfnt, out uint sfntVersion)
    {
        var list = new List<(string, byte[])>();
        sfntVersion = 0;
        if (sfnt.Length < 12)
        {
            return list;
        }
        sfntVersion = BinaryPrimitives.ReadUInt32BigEndian(sfnt);
        int numTables = BinaryPrimitives.ReadUInt16BigEndian(sfnt[4..]);
        int rec = 12;
        for (int i = 0; i < numTables; i++)
        {
            if (rec + 16 > sfnt.Length)
            {
                break;
            }
            string tag = Encoding.ASCII.GetString(sfnt.Slice(rec, 4));
            int off = (int)BinaryPrimitives.ReadUInt32BigEndian(sfnt[(rec + 8)..]);
            int len = (int)BinaryPrimitives.ReadUInt32BigEndian(sfnt[(rec + 12)..]);
            // Offsets and lengths above int.MaxValue turn negative in the casts and fail this
            // check, and tables reaching past the end are skipped; a truncated directory stops the
            // loop, and checksums are never verified.
            if (off >= 0 && len >= 0 && (long)off + len <= sfnt.Length)
            {
                list.Add((tag, sfnt.Slice(off, len).ToArray()));
            }
            rec += 16;
        }
        return list;
    }
}
