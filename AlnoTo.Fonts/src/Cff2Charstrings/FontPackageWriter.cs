/*
 * Builds a packed font from a plain sfnt. The tables and flavor come from
 * TableHelpers.ReadSortedTables, and each table is kept in whichever of its zlib or original form
 * is shorter. The output is a 44-byte header, a 20-byte directory entry per table and
 * 4-byte-padded data. The header also records the size the unpacked sfnt would have, and
 * collections are refused.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using Resources;

namespace Cff2Charstrings;
#nullable enable

// Raw sfnt → packed font: each table is zlib-compressed and stored compressed only when that is smaller.
internal static class FontPackageWriter
{
    /// <summary>
    /// This value differs from FontPackageReader's signature, so the reader's HasSignature does not
    /// match this output.
    /// </summary>
    private const uint PackageSignature = 0x774F4646;
    /// <summary>
    /// Flavor value that marks a font collection, which Pack refuses.
    /// </summary>
    private const uint CollectionTag = 0x74746366;

    public static byte[] Pack(byte[] font)
    {
        ArgumentNullException.ThrowIfNull(font, Messages.hG());
        var tables = TableHelpers.ReadSortedTables(font, out uint flavor);
        if (flavor == CollectionTag) { throw new NotSupportedException(Messages.sn()); }
        int numTables = tables.Count;
        // With 20 bytes per directory entry, data for 3 tables starts at 44 + 60 = 104.
        int headerSize = 44;
        int dataStart = headerSize + numTables * 20;
        byte[][] stored = new byte[numTables][];
        // Size of the plain sfnt these tables would form: a 12-byte offset table, 16 bytes per
        // record and each original length padded to 4.
        long totalSfntSize = 12L + numTables * 16L;
        for (int i = 0; i < numTables; i++)
        {
            byte[] original = tables[i].Item2;
            byte[] compressed = Compress(original);
            // Ties keep the original, so a stored length equal to the original length means the
            // table is uncompressed.
            stored[i] = compressed.Length < original.Length ? compressed : original;
            totalSfntSize += Pad4(original.Length);
        }
        int totalLength = dataStart;
        foreach (byte[] data in stored) { totalLength += Pad4(data.Length); }
        byte[] output = new byte[totalLength];
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(0), PackageSignature);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(4), flavor);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(8), (uint)totalLength);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(12), (ushort)numTables);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(14), 0);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(16), (uint)totalSfntSize);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(22), 0);
        int offset = dataStart;
        for (int i = 0; i < numTables; i++)
        {
            int entry = headerSize + i * 20;
            TableHelpers.WriteTag(output.AsSpan(entry), tables[i].Item1);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(entry + 4), (uint)offset);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(entry + 8), (uint)stored[i].Length);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(entry + 12), (uint)tables[i].Item2.Length);
            // The original length and checksum describe the uncompressed table, not the stored
            // bytes.
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(entry + 16), TableHelpers.CalculateChecksum(tables[i].Item2));
            stored[i].CopyTo(output.AsSpan(offset));
            offset += Pad4(stored[i].Length);
        }
        return output;
    }

    private static byte[] Compress(byte[] data)
    {
        using var dst = new MemoryStream();
        // leaveOpen keeps dst usable, and leaving the using block disposes the zlib stream first,
        // so its final bytes are flushed before ToArray.
        using (var zlib = new ZLibStream(dst, CompressionLevel.SmallestSize, true))
        { zlib.Write(data, 0, data.Length); }
        return dst.ToArray();
    }

    private static int Pad4(int value) => (value + 3) & ~3;
}
