/*
 * Packs an sfnt font into a WOFF 1.0 file. Encode reads the table list and flavor, compresses each
 * table, then sizes and fills one zero-initialized array: the 44-byte header, 20-byte directory
 * entries, and the table data at 4-byte-aligned offsets in table order. Padding bytes and the
 * unused metadata and private-data fields stay zero from the allocation.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace AlnoTo.Fonts;

/// <summary>
/// Schreibt eine WOFF-1.0-Datei (W3C WOFF File Format 1.0 Recommendation, §3): jede sfnt-Tabelle wird einzeln
/// mit zlib komprimiert; ist das Ergebnis nicht kleiner, bleibt die Tabelle unkomprimiert.
/// </summary>
internal static class WoffEncoder
{
    private const uint WoffSignature = 0x774F4646; // "wOFF"
    private const uint TtcSignature = 0x74746366; // "ttcf"

    /// <summary>Schreibt ein sfnt-Abbild als WOFF-1.0-Datei.</summary>
    public static byte[] Encode(byte[] sfnt)
    {
        ArgumentNullException.ThrowIfNull(sfnt);

        var tables = SfntTables.Read(sfnt, out uint flavor);
        if (flavor == TtcSignature)
        {
            throw new NotSupportedException("WOFF 1.0 kann keine Schrift-Sammlung (ttcf) aufnehmen.");
        }

        int numTables = tables.Count;
        const int headerLength = 44;
        int entriesEnd = headerLength + numTables * 20;

        var compressed = new byte[numTables][];
        // The decoded sfnt size: a 12-byte header, 16 bytes per table record and each original
        // length padded to 4, so a 10-byte table counts 12.
        long dataTotal = (long)12 + numTables * 16;
        for (int i = 0; i < numTables; i++)
        {
            byte[] raw = tables[i].Data;
            byte[] z = Deflate(raw);
            // Keeping the raw bytes when zlib does not strictly shrink them makes equal stored and
            // original lengths mean stored uncompressed, which is how WoffFont tells the two
            // apart.
            compressed[i] = z.Length < raw.Length ? z : raw;
            dataTotal += Align4(raw.Length);
        }

        int total = entriesEnd;
        foreach (byte[] z in compressed)
        {
            total += Align4(z.Length);
        }

        var woff = new byte[total];
        BinaryPrimitives.WriteUInt32BigEndian(woff.AsSpan(0), WoffSignature);
        BinaryPrimitives.WriteUInt32BigEndian(woff.AsSpan(4), flavor);
        BinaryPrimitives.WriteUInt32BigEndian(woff.AsSpan(8), (uint)total);
        BinaryPrimitives.WriteUInt16BigEndian(woff.AsSpan(12), (ushort)numTables);
        BinaryPrimitives.WriteUInt16BigEndian(woff.AsSpan(14), 0);
        BinaryPrimitives.WriteUInt32BigEndian(woff.AsSpan(16), (uint)dataTotal);
        BinaryPrimitives.WriteUInt16BigEndian(woff.AsSpan(20), 1); // Version 1.0
        BinaryPrimitives.WriteUInt16BigEndian(woff.AsSpan(22), 0);
        // Keine Metadaten und keine privaten Daten — die übrigen Headerfelder bleiben null.

        int dataOffset = entriesEnd;
        for (int i = 0; i < numTables; i++)
        {
            int e = headerLength + i * 20;
            SfntTables.WriteTag(woff.AsSpan(e), tables[i].Tag);
            BinaryPrimitives.WriteUInt32BigEndian(woff.AsSpan(e + 4), (uint)dataOffset);
            BinaryPrimitives.WriteUInt32BigEndian(woff.AsSpan(e + 8), (uint)compressed[i].Length);
            BinaryPrimitives.WriteUInt32BigEndian(woff.AsSpan(e + 12), (uint)tables[i].Data.Length);
            // The checksum is taken over the original table bytes, not the stored ones.
            BinaryPrimitives.WriteUInt32BigEndian(woff.AsSpan(e + 16), SfntTables.Checksum(tables[i].Data));
            compressed[i].CopyTo(woff.AsSpan(dataOffset));
            dataOffset += Align4(compressed[i].Length);
        }
        return woff;
    }

    private static byte[] Deflate(byte[] raw)
    {
        using var output = new MemoryStream();
        // ZLibStream writes the zlib header and trailer around the deflate data; disposing it
        // before ToArray flushes the last block, and leaveOpen keeps output readable.
        using (var deflate = new ZLibStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            deflate.Write(raw, 0, raw.Length);
        }
        return output.ToArray();
    }

    private static int Align4(int value) => (value + 3) & ~3;
}
