/*
 * Rebuilds an sfnt-style byte image from a packed font. It checks the signature and 44-byte
 * header, then reads one 20-byte directory entry per table and validates each entry's bounds. One
 * output buffer is sized as a 12-byte header, plus 16 bytes per table, plus every table padded to
 * 4 bytes. A second pass writes the header search fields, then copies or inflates each table into
 * its slot and fills the matching directory record. Tables keep their input order, and each one's
 * offset is the sum of the padded lengths before it.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Cff2Charstrings;

internal static class BlockPacker
{
    private const uint Signature = 0x774F4646;
    private const int MaxTables = 4096;
    private const long MaxReconstructedSize = 128L * 1024 * 1024;

    /// <summary>
    /// Only the first four bytes are checked, so this accepts data too short for the header that
    /// Unpack requires.
    /// </summary>
    public static bool IsValidHeader(ReadOnlySpan<byte> data)
        => data.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(data) == Signature;

    public static byte[] Unpack(ReadOnlySpan<byte> data)
    {
        if (data.Length < 44 || BinaryPrimitives.ReadUInt32BigEndian(data) != Signature)
            throw new InvalidDataException("Invalid WOFF2 signature.");

        var flavor = BinaryPrimitives.ReadUInt32BigEndian(data[4..]);
        var numTables = ReadU16(data, 12);
        // The count is bounded before any array is sized from it.
        if (numTables == 0 || numTables > MaxTables)
            throw new InvalidDataException($"Invalid WOFF2 table count: {numTables}.");

        var offset = 44;
        // Directory entries follow the 44-byte header at 20 bytes each, and the long multiply
        // keeps this bound check from overflowing.
        if (offset + numTables * 20L > data.Length)
            throw new InvalidDataException("WOFF2 table directory is out of bounds.");

        var entries = new (uint Tag, int Offset, int CompressedLength, int OriginalLength, uint Transform)[numTables];
        long reconstructedData = 0;
        for (var i = 0; i < numTables; i++)
        {
            var entryOffset = offset + i * 20;
            var tag = BinaryPrimitives.ReadUInt32BigEndian(data[entryOffset..]);
            var tableOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(entryOffset + 4)..]);
            var compressedLength = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(entryOffset + 8)..]);
            var originalLength = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(entryOffset + 12)..]);
            var transform = BinaryPrimitives.ReadUInt32BigEndian(data[(entryOffset + 16)..]);
            // Each uint field is cast to int, so a value of 2^31 or more turns negative and fails
            // here; compressed data longer than its table is refused too.
            if (tableOffset < 0 || compressedLength < 0 || originalLength < 0 || (long)tableOffset + compressedLength > data.Length || compressedLength > originalLength)
                throw new InvalidDataException("Invalid WOFF2 table bounds.");
            // Tables are counted at their length rounded up to a multiple of 4, so 5 becomes 8,
            // which matches the Align4 step used when offsets are laid out.
            reconstructedData += ((long)originalLength + 3) & ~3L;
            entries[i] = (tag, tableOffset, compressedLength, originalLength, transform);
        }

        var directorySize = 12 + numTables * 16;
        var total = directorySize + reconstructedData;
        if (total > MaxReconstructedSize)
            throw new InvalidDataException("WOFF2 reconstructed font exceeds the maximum allowed size.");

        var output = new byte[total];
        BinaryPrimitives.WriteUInt32BigEndian(output, flavor);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(4), numTables);
        var searchInfo = BuildSearchInfo(numTables);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(6), searchInfo.SearchRange);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(8), searchInfo.EntrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(10), searchInfo.RangeShift);

        var destinationOffset = directorySize;
        for (var i = 0; i < numTables; i++)
        {
            var entry = entries[i];
            var destination = output.AsSpan(destinationOffset, entry.OriginalLength);
            var compressed = data.Slice(entry.Offset, entry.CompressedLength);
            // Equal lengths mean the table is stored raw; any other length is inflated and must
            // fill its slot exactly.
            if (entry.CompressedLength == entry.OriginalLength)
            {
                compressed.CopyTo(destination);
            }
            else
            {
                Decompress(compressed, destination);
            }

            var directoryOffset = 12 + i * 16;
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(directoryOffset), entry.Tag);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(directoryOffset + 4), entry.Transform);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(directoryOffset + 8), (uint)destinationOffset);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(directoryOffset + 12), (uint)entry.OriginalLength);
            // The gap bytes between tables stay zero because the array is freshly allocated.
            destinationOffset += Align4(entry.OriginalLength);
        }

        return output;
    }

    /// <summary>
    /// Reads into a temporary copy of the slot until it is full or the stream ends, and throws if
    /// fewer bytes arrive; data or IO errors come out as InvalidDataException with a fixed message.
    /// </summary>
    private static void Decompress(ReadOnlySpan<byte> compressed, Span<byte> destination)
    {
        try
        {
            using var stream = new MemoryStream(compressed.ToArray());
            using var zlib = new System.IO.Compression.ZLibStream(stream, System.IO.Compression.CompressionMode.Decompress);
            var total = 0;
            var buffer = destination.ToArray();
            int read;
            while (total < buffer.Length && (read = zlib.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;
            if (total != destination.Length)
                throw new InvalidDataException("WOFF2 table decompressed to an unexpected size.");
            var table = buffer.AsSpan(0, destination.Length);
            table.CopyTo(destination);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            throw new InvalidDataException("Invalid WOFF2 Brotli stream.");
        }
    }

    /// <summary>
    /// The largest power of two not above numTables drives the fields: 5 tables give power 4,
    /// entrySelector 2, searchRange 64 and rangeShift 80 − 64 = 16.
    /// </summary>
    private static (ushort SearchRange, ushort EntrySelector, ushort RangeShift) BuildSearchInfo(int numTables)
    {
        var power = 1;
        var entrySelector = 0;
        while (power * 2 <= numTables)
        {
            power *= 2;
            entrySelector++;
        }
        var searchRange = power * 16;
        var rangeShift = numTables * 16 - searchRange;
        return ((ushort)searchRange, (ushort)entrySelector, (ushort)rangeShift);
    }

    private static int Align4(int value) => (value + 3) & ~3;
    private static ushort ReadU16(ReadOnlySpan<byte> span, int offset) => BinaryPrimitives.ReadUInt16BigEndian(span[offset..]);
    private static uint ReadU32(ReadOnlySpan<byte> span, int offset) => BinaryPrimitives.ReadUInt32BigEndian(span[offset..]);
}
