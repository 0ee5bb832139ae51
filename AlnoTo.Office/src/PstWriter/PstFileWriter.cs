/*
 * Writes a new file onto a seekable stream from scratch. Blocks and pages are placed by moving a
 * position forward through a sequence of allocation maps, each covering MapCoverage bytes, and
 * every allocation is marked in its map. While data is written, AddEntry collects index entries
 * and WriteTrailer collects block records. WriteHeader must come last: it builds the two page
 * trees from those lists, writes the maps and a fixed page at 0x4200, and finally writes the
 * checksummed header at offset 0; later calls to it do nothing.
 */
using Localization;
using PstStorage;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PstWriter;

internal sealed class PstFileWriter : BlockHashTree
{
    private static readonly PageLayout FileLayout = PageLayout.AnsiLayout;

    private static readonly long MapCoverage = FileLayout.MaxFileSize;

    private static readonly long FirstMapOffset = FileLayout.MapAreaStart;

    private static readonly int PageSize = FileLayout.PageSize;

    private readonly Stream output;

    /// <summary>
    /// One allocation map per covered region, in file order; ComputeOffset always fills the last
    /// one.
    /// </summary>
    private readonly List<byte[]> maps = [];

    /// <summary>
    /// Records passed to WriteTrailer, turned into 24-byte tree rows by WriteHeader.
    /// </summary>
    private readonly List<(ulong bid, ulong size, ushort refCount)> blocks = [];

    private readonly List<IndexEntry> entries = [];

    /// <summary>
    /// Highest index seen per 5-bit slot, so the header counters can stay above every id added.
    /// </summary>
    private readonly uint[] maxIndices = new uint[32];

    /// <summary>
    /// Next free byte; only ComputeOffset and AddAllocationMap move it.
    /// </summary>
    private long position = 0;

    /// <summary>
    /// Block ids step by 4, leaving bit 1 free for the internal marker set by GenerateSeed.
    /// </summary>
    private ulong nextBlockId = 4;

    private ulong nextPageId = 1;

    private bool finished;

    public PstFileWriter(Stream stream)
    {
        if (!stream.CanSeek || !stream.CanWrite)
            throw new ArgumentException(StringTable.GetString797(), StringTable.GetString17());

        output = stream;
        // Existing content is discarded, then the first map is created, which moves position past
        // that map's special pages.
        output.SetLength(0);

        position = FirstMapOffset;
        AddAllocationMap();
    }

    /// <summary>
    /// Reports the current write position, the end of the last allocation, not a fixed size.
    /// </summary>
    public long BlockSize => position;

    public void AddEntry(IndexEntry entry)
    {
        OnBlockAdded(entry.Id);
        entries.Add(entry);
    }

    protected override void OnBlockAdded(uint absatz)
    {
        // The low five bits pick the slot and the rest is the index; e.g. 0x821 updates slot 1
        // with 0x41.
        maxIndices [absatz & 31] = Math.Max(maxIndices [absatz & 31], absatz >> 5);
    }

    /// <summary>
    /// anzahlen needs at least 32 values; each header counter is the larger of the caller's value
    /// and one past the highest index added for that slot.
    /// </summary>
    public void WriteHeader(uint[] anzahlen, uint uniqueRows)
    {
        if (finished)
            return;
        finished = true;

        (ulong nbt_b, ulong nbt_bref) bbtWurzel = BuildTree([
            .. entries
            .OrderBy(e => e.Id)
            .Select(e => (blaetter: (ulong)e.Id, daten: SerializeEntry(e)))
        ], 32);

        (ulong nbt_b, ulong nbt_bref) abtWurzel = BuildTree([
            .. blocks
            .OrderBy(e => e.Item1)
            .Select(e => (blaetter: e.Item1, daten: SerializeBlock(e)))
        ], 24, true);

        // The map count is read after both trees are built, because tree pages allocate through
        // ComputeOffset and can add a map.
        int n = maps.Count;
        // The file is extended to the full coverage of the last map; e.g. two maps give
        // FirstMapOffset plus twice MapCoverage.
        long gesamtSize = FirstMapOffset + (long)n * MapCoverage;
        output.SetLength(gesamtSize);

        ulong summeNullBereiche = 0;
        for (int i = 0; i < n; i++)
        {
            // Accumulates the unallocated bytes of every map for the header.
            summeNullBereiche += (ulong)(MapCoverage - FileLayout.CountAllocatedBytes(maps [i]));
            FileLayout.WriteAllocationMap(output, i, maps [i], true);
        }

        byte[] blockKopf = new byte[PageSize];
        // Consuming nextPageId here keeps the value stored in the header one past the last page id
        // used.
        StampPageTrailer(blockKopf, 0x86, 0x4200, nextPageId++);
        WriteBlock(0x4200, blockKopf);

        byte[] kopf = new byte[564];
        "!BDN"u8.CopyTo(kopf);
        BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(8), 0x4D53);
        BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(10), 23);
        BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(12), 19);
        kopf [14] = 0x01;
        kopf [15] = 0x01;
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(32), nextPageId);
        BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(40), uniqueRows);

        for (int i = 0; i < 32; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(44 + 4 * i), Math.Max(anzahlen [i], maxIndices [i] + 1));

        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(184), (ulong)gesamtSize);
        // Offset where the last map's region starts.
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(192), (ulong)FirstMapOffset + (ulong)(n - 1) * (ulong)MapCoverage);
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(200), summeNullBereiche);

        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(216), bbtWurzel.nbt_b);
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(224), bbtWurzel.nbt_bref);
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(232), abtWurzel.nbt_b);
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(240), abtWurzel.nbt_bref);
        kopf [248] = 0x02;
        kopf.AsSpan(256, 256).Fill(0xFF);

        kopf [512] = 0x80;
        kopf [513] = 0x01;
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(516), nextBlockId);

        // Both checksums come after every other field is set, and their ranges exclude their own
        // positions at 4 and 524.
        BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(4), NamedPropertyTable.ComputeCrc(kopf.AsSpan(8, 471)));
        BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(524), NamedPropertyTable.ComputeCrc(kopf.AsSpan(8, 516)));

        // The header is written last, so it only points at trees and maps already on the stream.
        WriteBlock(0, kopf);
        output.Flush();
    }

    protected override byte CipherKey => 0x01;

    protected override ulong GenerateSeed(bool istInternalBlock)
    {
        // Bit 1 marks internal blocks; the rest comes from the counter stepping by 4.
        long bidBits = (long)nextBlockId | (istInternalBlock ? 0x2L : 0);
        nextBlockId += 4;

        return (ulong)bidBits;
    }

    /// <summary>
    /// Only records the block; WriteHeader later places it in the tree built with 24-byte rows.
    /// </summary>
    protected override void WriteTrailer(ulong bid, long ib, ushort refCount)
        => blocks.Add((bid, (ulong)ib, refCount));

    private static byte[] SerializeEntry(IndexEntry entry)
    {
        byte[] daten = new byte[32];

        BinaryPrimitives.WriteUInt64LittleEndian(daten, (ulong)entry.Id);
        BinaryPrimitives.WriteUInt64LittleEndian(daten.AsSpan(8), entry.Offset);
        BinaryPrimitives.WriteUInt64LittleEndian(daten.AsSpan(16), entry.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(daten.AsSpan(24), entry.Flags);

        return daten;
    }

    private static byte[] SerializeBlock((ulong bid, ulong size, ushort refCount) eintrag)
    {
        byte[] daten = new byte[24];

        BinaryPrimitives.WriteUInt64LittleEndian(daten, eintrag.bid);
        BinaryPrimitives.WriteUInt64LittleEndian(daten.AsSpan(8), eintrag.size);
        BinaryPrimitives.WriteUInt16LittleEndian(daten.AsSpan(16), eintrag.refCount);
        BinaryPrimitives.WriteUInt16LittleEndian(daten.AsSpan(18), 2); // cRef

        return daten;
    }

    /// <summary>
    /// Input must be sorted ascending, because each page is represented one level up by its first
    /// key. Leaves hold 488 / eintragsLaenge rows (15 for 32, 20 for 24), upper pages up to 20 rows
    /// of key, page id and offset, until one page remains. Example: 40 rows of 32 bytes give leaves
    /// of 15, 15 and 10 under one level-1 root. An empty list yields one empty leaf.
    /// </summary>
    private (ulong bid, ulong ib) BuildTree(
        List<(ulong Key, byte[] Wert)> blaetter, // bereits aufsteigend sortiert
        int eintragsLaenge,                             // 32 (BBT) oder 24 (ABT)
        bool istBlockTree = false)                      // Die Blätter sind DataBlocks
    {
        byte eintragsTyp = istBlockTree ? (byte)0x80 : (byte)0x81;
        int maxEintraege = 488 / eintragsLaenge;

        List<(ulong ersterKey, ulong bid, ulong ib)> kette = [];

        if (blaetter.Count == 0)
        {
            var (bid, ib) = WritePage(eintragsTyp, 0, eintragsLaenge, maxEintraege, []);
            return (bid, ib);
        }

        foreach (var gruppe in blaetter.Chunk(maxEintraege))
        {
            var (bid, ib) = WritePage(eintragsTyp, 0, eintragsLaenge, maxEintraege,
                [.. gruppe.Select(b => b.Wert)]);
            kette.Add((gruppe [0].Key, bid, ib));
        }

        byte ebene = 1;
        while (kette.Count > 1)
        {
            List<(ulong ersterKey, ulong bid, ulong ib)> indexBloecke = [];
            foreach (var gruppe in kette.Chunk(20)) // 20 * 24 = 480 <= 488
            {
                var (bid, ib) = WritePage(eintragsTyp, ebene, 24, 20,
                    [.. gruppe.Select(eintrag =>
                    {
                        byte[] daten = new byte[24];
                        BinaryPrimitives.WriteUInt64LittleEndian(daten, eintrag.ersterKey);
                        BinaryPrimitives.WriteUInt64LittleEndian(daten.AsSpan(8), eintrag.bid);
                        BinaryPrimitives.WriteUInt64LittleEndian(daten.AsSpan(16), eintrag.ib);
                        return daten;
                    })]);
                indexBloecke.Add((gruppe [0].ersterKey, bid, ib));
            }

            kette = indexBloecke;
            ebene++;
        }

        return (kette [0].bid, kette [0].ib);
    }

    private (ulong bid, ulong ib) WritePage(byte typ, byte ebene, int eintragsLaenge, int maxEintraege, List<byte[]> eintraege)
    {
        ulong bid = nextPageId++;
        // Pages are page-aligned and allocated like blocks, so they are marked in the maps too.
        long ib = ComputeOffset(PageSize, PageSize);
        WriteBlock(ib, FileLayout.BuildPage(typ, ebene, eintragsLaenge, maxEintraege, eintraege, (ulong)ib, bid));
        return (bid, (ulong)ib);
    }

    /// <summary>
    /// Fills the last 16 bytes of a page of at least 512 bytes: type twice, a Fold16 value, a
    /// checksum over bytes 0 to 495 and the page id; the checksum only covers content already
    /// written.
    /// </summary>
    private static void StampPageTrailer(byte[] block, byte typ, ulong ib, ulong bid)
    {
        block [496] = typ;
        block [497] = typ;
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(498), Fold16(ib, bid));
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(500), NamedPropertyTable.ComputeCrc(block.AsSpan(0, 496)));
        BinaryPrimitives.WriteUInt64LittleEndian(block.AsSpan(504), bid);
    }

    /// <summary>
    /// Rounds position up to the alignment, e.g. 1000 with 512 gives 1024. If the range would pass
    /// the end of the current map's region, a new map is started and alignment is redone from its
    /// first usable byte; the range is then marked and position moves past it.
    /// </summary>
    protected override long ComputeOffset(int laenge, int ausrichtung)
    {
        long offset = (position + ausrichtung - 1) / ausrichtung * ausrichtung;

        int dp = maps.Count - 1;
        long dpEnde = FirstMapOffset + (dp + 1) * MapCoverage;
        if (offset + laenge > dpEnde)
        {
            position = dpEnde;
            AddAllocationMap();
            offset = (position + ausrichtung - 1) / ausrichtung * ausrichtung;
            dp++;
        }

        ReserveRange(dp, offset, laenge);
        position = offset + laenge;

        return offset;
    }

    private void AddAllocationMap()
    {
        int index = maps.Count;
        // Map indices up to AllocationSpan inclusive are allowed before throwing.
        if (index > FileLayout.AllocationSpan)
            throw new InvalidOperationException(StringTable.GetString587());

        maps.Add(FileLayout.CreateAllocationMap(index));
        position = FileLayout.ComputeOffset(index) + FileLayout.CountSpecialPages(index) * PageSize;
    }

    private void ReserveRange(int dp, long offset, int laenge)
    {
        // The map takes offsets relative to the start of its own region.
        FileLayout.MarkAllocated(maps [dp], offset - FileLayout.ComputeOffset(dp), laenge, true);
    }

    protected override void WriteBlock(long offset, byte[] bytes)
    {
        // Each write seeks to an absolute offset, so blocks can be written in any order.
        output.Position = offset;
        output.Write(bytes);
    }
}
