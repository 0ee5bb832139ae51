/*
 * Converts an sfnt font held in a byte array into a WOFF2 byte array. ConvertToWoff2 reads the
 * tables in sorted order through TableHelpers and writes one directory entry per table. It then
 * joins every table's bytes into a single payload, which Compress packs with Brotli. Last, it
 * places the 48-byte header, the directory and the compressed stream in one buffer padded to a
 * multiple of four. Font collections and browser runtimes are rejected with NotSupportedException.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using Resources;

namespace Cff2Charstrings;

/// <summary>
/// Packs an sfnt font into a WOFF2 file: a table directory using the known-tag indices,
/// glyf/loca stored untransformed, and all table data in a single Brotli stream.
/// </summary>
internal static class Woff2Writer
{
    private const uint Signature = 0x774F_4632;     // 'wOF2'
    private const uint CollectionFlavor = 0x7474_6366; // 'ttcf'

    public static byte[] ConvertToWoff2(byte[] font)
    {
        ArgumentNullException.ThrowIfNull(font, Messages.hG());
        var tables = TableHelpers.ReadSortedTables(font, out uint flavor);
        if (flavor == CollectionFlavor)
            throw new NotSupportedException(Messages.Su());

        int tableCount = tables.Count;
        using var directory = new MemoryStream();
        // Starts from the 12-byte sfnt header plus 16 bytes per table record, then adds each table
        // padded to four; e.g. tables of 5 and 8 bytes give 12 + 32 + 8 + 8 = 60.
        long totalSfntSize = 12L + tableCount * 16L;
        var tagBytes = new byte[4];
        foreach (var (tag, data) in tables)
        {
            // The table's position in KnownTags goes into the low six bits of the flag byte; when
            // the tag is not found, 63 is stored instead and the four tag bytes follow the flag.
            int knownIndex = Array.IndexOf(KnownTags, tag);
            // glyf and loca: transform version 3 is the null transform.
            bool nullTransform = tag == Messages.hW() || tag == Messages.hw();
            // The transform version sits in the top two bits, so 3 << 6 gives 0xC0; e.g. a
            // null-transform table at index 10 gets 0xCA.
            byte flags = (byte)((nullTransform ? 3 : 0) << 6 | (knownIndex >= 0 ? knownIndex : 63));
            directory.WriteByte(flags);
            if (knownIndex < 0)
            {
                TableHelpers.WriteTag(tagBytes, tag);
                directory.Write(tagBytes, 0, 4);
            }
            WriteUIntBase128(directory, (uint)data.Length);
            totalSfntSize += Pad4(data.Length);
        }
        byte[] directoryBytes = directory.ToArray();

        using var payload = new MemoryStream();
        // Tables are appended unpadded, in the same order as the directory entries written above.
        foreach (var (_, data) in tables)
            payload.Write(data, 0, data.Length);
        byte[] compressed = Compress(payload.ToArray());

        // Header bytes 28 to 47 are not written and stay zero, because the new array starts
        // zeroed.
        int dataOffset = 48 + directoryBytes.Length;
        int totalLength = Pad4(dataOffset + compressed.Length);
        var output = new byte[totalLength];
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(0), Signature);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(4), flavor);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(8), (uint)totalLength);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(12), (ushort)tableCount);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(14), 0);  // reserved
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(16), (uint)totalSfntSize);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(20), (uint)compressed.Length);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(24), 1);   // major version
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(26), 0);   // minor version
        directoryBytes.CopyTo(output.AsSpan(48));
        compressed.CopyTo(output.AsSpan(dataOffset));
        return output;
    }

    private static byte[] Compress(byte[] data)
    {
        if (OperatingSystem.IsBrowser())
            throw new NotSupportedException(Messages.SV());

        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the Brotli stream is disposed, and disposing flushes
        // the final block; ToArray must run after this using statement ends.
        using (var brotli = new BrotliStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
            brotli.Write(data, 0, data.Length);
        return output.ToArray();
    }

    /// <summary>Writes a UIntBase128 value: 7 bits per byte, most significant first.</summary>
    private static void WriteUIntBase128(Stream stream, uint value)
    {
        // Five groups are enough, since a 32-bit value needs at most five 7-bit groups.
        Span<byte> groups = stackalloc byte[5];
        int count = 0;
        do
        {
            groups[count++] = (byte)(value & 0x7F);
            value >>= 7;
        } while (value != 0);

        // Groups are emitted from the most significant one down, and every byte except the last
        // carries the 0x80 continuation bit; e.g. 300 is written as 0x82 0x2C.
        for (int i = count - 1; i >= 0; i--)
            stream.WriteByte(i > 0 ? (byte)(groups[i] | 0x80) : groups[i]);
    }

    /// <summary>
    /// Rounds up to a multiple of four, e.g. 5 becomes 8 and 8 stays 8.
    /// </summary>
    private static int Pad4(int value) => (value + 3) & ~3;

    private static readonly string[] KnownTags =
    {
        Messages.bA(), Messages.BY(), Messages.By(), Messages.Bz(), Messages.BZ(), Messages.ba(),
        Messages.bB(), Messages.bb(), Messages.lC(), Messages.lc(), Messages.hW(), Messages.hw(),
        Messages.lD(), Messages.BX(), Messages.Sv(), Messages.SW(), Messages.Sw(), Messages.ld(),
        Messages.lF(), Messages.Kj(), Messages.le(), Messages.SX(), Messages.lE(), Messages.KI(),
        Messages.Ki(), Messages.ox(), Messages.oX(), Messages.LN(), Messages.MB(), Messages.Sx(),
        Messages.oY(), Messages.MV(), Messages.Gm(), Messages.GM(), Messages.gF(), Messages.gf(),
        Messages.gO(), Messages.GN(), Messages.SY(), Messages.Bs(), Messages.Sy(), Messages.SZ(),
        Messages.Sz(), Messages.SB(), Messages.sA(), Messages.sa(), Messages.sB(), Messages.RY(),
        Messages.RZ(), Messages.sb(), Messages.sC(), Messages.sc(), Messages.sD(), Messages.sd(),
        Messages.sE(), Messages.se(), Messages.sF(), Messages.sf(), Messages.sG(), Messages.sg(),
        Messages.sH(), Messages.sh(), Messages.sI(),
    };
}
