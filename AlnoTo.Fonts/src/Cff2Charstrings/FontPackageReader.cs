/*
 * Turns a packed font back into a plain sfnt file. UnpackCore reads a 48-byte header and a table
 * directory, inflates the single Brotli stream that follows, and cuts it into per-table data in
 * directory order. Transformed glyf and loca data is rebuilt next, because a transformed hmtx can
 * only be rebuilt afterwards: it reads the rebuilt loca and glyf and the loca format written into
 * head. BuildSfnt then lays out the offset table, one 16-byte record per table and the
 * 4-byte-padded table data. Unpack turns the low-level exceptions thrown along the way into
 * InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using Resources;

namespace Cff2Charstrings;
#nullable enable

// Packed font → raw sfnt: reads the table directory, inflates the Brotli stream,
// restores transformed glyph and metrics data and writes a plain sfnt file.
internal static class FontPackageReader
{
    /// <summary>
    /// Both HasSignature and UnpackCore compare this value against the first four bytes, read
    /// big-endian.
    /// </summary>
    private const uint PackageSignature = 0x774F4632;
    /// <summary>
    /// Upper bound on the 16-bit table count; a count of 0 is rejected as well.
    /// </summary>
    private const int MaxTables = 4096;
    /// <summary>
    /// Caps the inflated stream in Decompress and the rebuilt file in BuildSfnt, so neither
    /// allocation grows past 128 MiB.
    /// </summary>
    private const long MaxOutputSize = 128L * 1024 * 1024;

    /// <summary>
    /// Inputs shorter than four bytes return false instead of throwing.
    /// </summary>
    public static bool HasSignature(ReadOnlySpan<byte> data) => data.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(data) == PackageSignature;

    /// <summary>
    /// Out-of-range slices, indexing past the end and stream errors are rethrown with one generic
    /// message. The InvalidDataException raised by UnpackCore's own checks is not in the filter, so
    /// it keeps its specific message, and the NotSupportedException from Decompress also passes
    /// through.
    /// </summary>
    public static byte[] Unpack(ReadOnlySpan<byte> data)
    {
        try { return UnpackCore(data); }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException or IOException or InvalidOperationException)
        { throw new InvalidDataException(Messages.si()); }
    }

    private static byte[] UnpackCore(ReadOnlySpan<byte> data)
    {
        if (data.Length < 48 || BinaryPrimitives.ReadUInt32BigEndian(data) != PackageSignature)
        { throw new InvalidDataException(Messages.sJ()); }
        // Header fields used: flavor at offset 4, table count at 12 and compressed stream length
        // at 20. The directory starts at 48.
        uint flavor = ReadU32(data, 4);
        int numTables = ReadU16(data, 12);
        if (numTables == 0 || numTables > MaxTables)
        { throw new InvalidDataException($"{Messages.sj()}{numTables}{Messages.bg()}"); }
        // A length that runs past the input makes the later slice throw, and Unpack rewraps that
        // exception.
        int totalCompressedSize = (int)ReadU32(data, 20);
        int offset = 48;
        TableEntry[] tables = new TableEntry[numTables];
        bool hasGlyf = false;
        for (int i = 0; i < numTables; i++)
        {
            // The flags byte holds a KnownTags index in its low 6 bits and the transform version
            // in its top 2 bits. For example, 0x4A gives index 10 and version 1.
            TableEntry entry = new() { Flags = data[offset++] };
            int tagIndex = entry.Flags & 63;
            int transformVersion = (entry.Flags >> 6) & 3;
            // Index 63 is the escape: the tag itself follows as four ASCII bytes.
            if (tagIndex == 63)
            {
                entry.Tag = Encoding.ASCII.GetString(data.Slice(offset, 4));
                offset += 4;
            }
            else
            { entry.Tag = KnownTags[tagIndex]; }
            // Lengths are base-128 numbers. A transformed length is present only for transformed
            // tables; otherwise the entry occupies its original length in the stream.
            entry.SourceLength = (int)ReadBase128(data, ref offset);
            // For glyf and loca, version 0 means transformed; for the other tables any non-zero version does.
            bool zeroMeansTransformed = entry.Tag == Messages.hW() || entry.Tag == Messages.hw();
            entry.IsTransformed = zeroMeansTransformed ? transformVersion == 0 : transformVersion != 0;
            entry.TransformLength = entry.IsTransformed ? (int)ReadBase128(data, ref offset) : entry.SourceLength;
            // Only notes that a glyf entry exists. ReconstructGlyf still returns early when that
            // entry is untransformed.
            if (entry.Tag == Messages.hW()) { hasGlyf = true; }
            tables[i] = entry;
        }
        // All tables share this one compressed stream, which starts right after the directory.
        byte[] stream = Decompress(data.Slice(offset, totalCompressedSize).ToArray());
        int position = 0;
        // Tables sit back to back in directory order with no padding, each taking TransformLength
        // bytes.
        foreach (TableEntry entry in tables)
        {
            if (position + entry.TransformLength > stream.Length)
            { throw new InvalidDataException(Messages.sK()); }
            entry.Data = stream[position..(position + entry.TransformLength)];
            position += entry.TransformLength;
        }
        // This must run before the hmtx rebuild below, which reads the rebuilt loca and glyf and
        // the format just stored in head.
        if (hasGlyf) { ReconstructGlyf(tables); }
        foreach (TableEntry entry in tables) { if (entry.Tag == Messages.Bz() && entry.IsTransformed) { ReconstructHmtx(tables, entry); } }
        return BuildSfnt(flavor, tables);
    }

    /// <summary>
    /// Each data offset advances by the table length rounded up to 4, while the record keeps the
    /// unpadded length; the zero padding comes from the fresh array. Example: tables of 5 and 8
    /// bytes behind a 44-byte header start at 44 and 52, for a 60-byte file.
    /// </summary>
    private static byte[] BuildSfnt(uint flavor, TableEntry[] tables)
    {
        int numTables = tables.Length;
        int headerSize = 12 + numTables * 16;
        long totalSize = headerSize;
        foreach (TableEntry table in tables) { totalSize += Pad4(table.Data.Length); }
        if (totalSize > MaxOutputSize) { throw new InvalidDataException(Messages.sk()); }
        byte[] output = new byte[totalSize];
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(0), flavor);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(4), (ushort)numTables);
        (ushort searchRange, ushort entrySelector, ushort rangeShift) = ComputeSearchParams(numTables);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(6), searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(8), entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(10), rangeShift);
        int dataOffset = headerSize;
        for (int i = 0; i < numTables; i++)
        {
            TableEntry table = tables[i];
            table.Data.CopyTo(output.AsSpan(dataOffset));
            int record = 12 + i * 16;
            WriteTag(output.AsSpan(record), table.Tag);
            // The checksum covers only this table's bytes, with the last word zero-padded.
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(record + 4), CalculateChecksum(table.Data));
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(record + 8), (uint)dataOffset);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(record + 12), (uint)table.Data.Length);
            dataOffset += Pad4(table.Data.Length);
        }
        return output;
    }

    // Rebuilds glyf and loca from the transformed glyf stream and stores the loca format in head.
    private static void ReconstructGlyf(TableEntry[] tables)
    {
        TableEntry? glyf = null;
        TableEntry? loca = null;
        foreach (TableEntry table in tables)
        {
            if (table.Tag == Messages.hW()) { glyf = table; }
            else if (table.Tag == Messages.hw()) { loca = table; }
        }
        // An untransformed glyf needs nothing rebuilt, and loca is then kept as stored.
        if (glyf == null || !glyf.IsTransformed) { return; }
        (byte[] glyfData, byte[] locaData, int indexFormat) = TableTransformDecoder.SplitStreams(glyf.Data);
        glyf.Data = glyfData;
        // Without a loca entry in the directory, the rebuilt loca bytes are dropped.
        if (loca != null) { loca.Data = locaData; }
        foreach (TableEntry table in tables)
        {
            // Offset 50 of the table matched here, which ReconstructHmtx treats as head, receives
            // the loca format. Tables shorter than 52 bytes are left untouched.
            if (table.Tag == Messages.BY() && table.Data.Length >= 52)
            { BinaryPrimitives.WriteInt16BigEndian(table.Data.AsSpan(50), (short)indexFormat); }
        }
    }

    // Rebuilds a transformed hmtx: a flags byte and the advance widths, then the side bearings
    // that flag bit 0 (long metrics) or bit 1 (the rest) does not say to take from glyf's xMin.
    private static void ReconstructHmtx(TableEntry[] tables, TableEntry hmtx)
    {
        byte[] hhea = [], maxp = [], head = [], glyf = [], loca = [];
        foreach (TableEntry table in tables)
        {
            if (table.Tag == Messages.By()) { hhea = table.Data; }
            else if (table.Tag == Messages.BZ()) { maxp = table.Data; }
            else if (table.Tag == Messages.BY()) { head = table.Data; }
            else if (table.Tag == Messages.hW()) { glyf = table.Data; }
            else if (table.Tag == Messages.hw()) { loca = table.Data; }
        }
        // numberOfHMetrics comes from offset 34 of hhea and the glyph count from offset 4 of maxp.
        // If either table is absent it stays an empty array, the read throws, and Unpack rewraps
        // the error.
        int numberOfHMetrics = ReadU16(hhea, 34), numGlyphs = ReadU16(maxp, 4), flags = hmtx.Data[0], position = 1;
        // Reads the format that ReconstructGlyf may have just written.
        bool longLoca = ReadU16(head, 50) != 0;
        // Layout: one 4-byte advance-and-bearing pair per long metric, then a 2-byte bearing for
        // each remaining glyph. With 3 long metrics and 5 glyphs this is 3*2+5*2 = 16 bytes, the
        // same as 12 + 2*2.
        byte[] output = new byte[numberOfHMetrics * 2 + numGlyphs * 2];
        // Advances fill the first two bytes of each 4-byte pair.
        for (int i = 0; i < numberOfHMetrics; i++, position += 2) { hmtx.Data.AsSpan(position, 2).CopyTo(output.AsSpan(i * 4)); }
        for (int i = 0; i < numGlyphs; i++)
        {
            // With 3 long metrics, glyph 1 goes to byte 6, and glyph 4 goes to 3*2+4*2 = 14, which
            // equals 12 + (4-3)*2.
            int target = i < numberOfHMetrics ? i * 4 + 2 : numberOfHMetrics * 2 + i * 2;
            // A clear flag bit means the bearing is stored explicitly as the next two bytes.
            if ((flags & (i < numberOfHMetrics ? 1 : 2)) == 0) { hmtx.Data.AsSpan(position, 2).CopyTo(output.AsSpan(target)); position += 2; continue; }
            // Short loca stores halved offsets, so they are doubled here.
            int start = longLoca ? (int)ReadU32(loca, i * 4) : ReadU16(loca, i * 2) * 2;
            int end = longLoca ? (int)ReadU32(loca, i * 4 + 4) : ReadU16(loca, i * 2 + 2) * 2;
            // An empty glyph has no box, so its bearing stays 0.
            if (end > start) { glyf.AsSpan(start + 2, 2).CopyTo(output.AsSpan(target)); }
        }
        hmtx.Data = output;
    }

    private static byte[] Decompress(byte[] compressed)
    {
        // On browser runtimes this path throws NotSupportedException instead of inflating.
        if (OperatingSystem.IsBrowser()) { throw new NotSupportedException(Messages.SV()); }
        using var src = new MemoryStream(compressed);
        using var brotli = new BrotliStream(src, CompressionMode.Decompress);
        using var dst = new MemoryStream();
        // Inflates in 64 KiB chunks and keeps a running total, so an oversized stream fails as
        // soon as it passes MaxOutputSize rather than after fully inflating.
        byte[] buffer = new byte[65536];
        long total = 0;
        int read;
        while ((read = brotli.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            if (total > MaxOutputSize) { throw new InvalidDataException(Messages.sL()); }
            dst.Write(buffer, 0, read);
        }
        return dst.ToArray();
    }

    /// <summary>
    /// Big-endian base-128: each byte adds 7 bits, a set high bit means another byte follows, and
    /// at most five bytes are read. A leading 0x80 and any value past 32 bits are rejected.
    /// Example: 0x81 0x00 gives 128.
    /// </summary>
    private static uint ReadBase128(ReadOnlySpan<byte> data, ref int offset)
    {
        uint value = 0;
        for (int i = 0; i < 5; i++)
        {
            byte b = data[offset++];
            if (i == 0 && b == 0x80) { throw new InvalidDataException(Messages.sl()); }
            if ((value & 0xFE000000) != 0) { throw new InvalidDataException(Messages.sM()); }
            value = (value << 7) | (b & 0x7Fu);
            if ((b & 0x80) == 0) { return value; }
        }
        throw new InvalidDataException(Messages.sm());
    }

    /// <summary>
    /// searchRange is 16 times the largest power of two not above numTables, entrySelector is its
    /// log2, and rangeShift is the rest. Example: 10 tables give 128, 3 and 160-128 = 32.
    /// </summary>
    private static (ushort searchRange, ushort entrySelector, ushort rangeShift) ComputeSearchParams(int numTables)
    {
        int entrySelector = 0;
        int power = 1;
        while (power * 2 <= numTables)
        {
            power *= 2;
            entrySelector++;
        }
        int searchRange = power * 16;
        return ((ushort)searchRange, (ushort)entrySelector, (ushort)(numTables * 16 - searchRange));
    }

    /// <summary>
    /// Sums big-endian 32-bit words with wrap-around. A trailing partial word is zero-filled, so
    /// the bytes AA BB CC count as AABBCC00.
    /// </summary>
    private static uint CalculateChecksum(byte[] data)
    {
        uint sum = 0;
        for (int i = 0; i < data.Length; i += 4)
        {
            uint word = 0;
            for (int j = 0; j < 4; j++)
            { word = (word << 8) | (uint)(i + j >= data.Length ? 0 : data[i + j]); }
            sum += word;
        }
        return sum;
    }

    private static void WriteTag(Span<byte> destination, string tag)
    {
        // Shorter tags are padded with spaces, and each char is cast straight to a byte.
        for (int i = 0; i < 4; i++) { destination[i] = i < tag.Length ? (byte)tag[i] : (byte)' '; }
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 5 becomes 8, and 8 stays 8.
    /// </summary>
    private static int Pad4(int value) => (value + 3) & ~3;

    private static ushort ReadU16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset));

    private static uint ReadU32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset));

    /// <summary>
    /// Sixty-four entries indexed by the flag's low six bits. Index 63 is never looked up, because
    /// that index marks an explicit tag.
    /// </summary>
    private static readonly string[] KnownTags =
    [
        Messages.bA(), Messages.BY(), Messages.By(), Messages.Bz(), Messages.BZ(), Messages.ba(), Messages.bB(), Messages.bb(),
        Messages.lC(), Messages.lc(), Messages.hW(), Messages.hw(), Messages.lD(), Messages.BX(), Messages.Sv(), Messages.SW(),
        Messages.Sw(), Messages.ld(), Messages.lF(), Messages.Kj(), Messages.le(), Messages.SX(), Messages.lE(), Messages.KI(),
        Messages.Ki(), Messages.ox(), Messages.oX(), Messages.LN(), Messages.MB(), Messages.Sx(), Messages.oY(), Messages.MV(),
        Messages.Gm(), Messages.GM(), Messages.gF(), Messages.gf(), Messages.gO(), Messages.GN(), Messages.SY(), Messages.Bs(),
        Messages.Sy(), Messages.SZ(), Messages.Sz(), Messages.SB(), Messages.sA(), Messages.sa(), Messages.sB(), Messages.RY(),
        Messages.RZ(), Messages.sb(), Messages.sC(), Messages.sc(), Messages.sD(), Messages.sd(), Messages.sE(), Messages.se(),
        Messages.sF(), Messages.sf(), Messages.sG(), Messages.sg(), Messages.sH(), Messages.sh(), Messages.sI(), Messages.sN(),
    ];

    /// <summary>One table directory entry together with its (transformed) data.</summary>
    private sealed class TableEntry
    {
        public byte Flags;
        /// <summary>
        /// SourceLength is the untransformed length from the directory; TransformLength is the
        /// number of bytes the entry takes in the inflated stream.
        /// </summary>
        public int SourceLength;
        public int TransformLength;
        public bool IsTransformed;
        public string Tag = Messages.Ow();
        /// <summary>
        /// Starts as this entry's slice of the stream and is replaced by rebuilt bytes when glyf,
        /// loca or hmtx is rebuilt.
        /// </summary>
        public byte[] Data = Array.Empty<byte>();
    }
}
