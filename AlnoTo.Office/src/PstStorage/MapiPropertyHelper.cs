/*
 * Maintains small bookkeeping structures inside a block file: an id counter stored as two
 * properties on a node, an index table with 8-byte keys and 4-byte values under a node, and a flat
 * list of 32-bit ids under node 0x261. Each mutator reads the node's content through BlockTree and
 * changes it in memory. It then releases the old block, stores the new content through the
 * BlockHashTree hash methods and saves the record with the new offset. EncodeEntryId and
 * DecodeEntryId define the 8-byte counter format shared by EnsurePayload, CreateDefaultProperties
 * and ComputeRequiredSize.
 */
using AlnoTo.Office.Mail;
using Localization;
using Storage;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PstStorage;

internal static class MapiPropertyHelper
{
    public const ushort KeyPropertyId = 0x67F4;

    public const uint PrimaryNodeId = 0x821;

    public const uint SecondaryNodeId = 0x841;

    public const uint RootNodeId = 0x261;

    public const int BlockSize = 512;

    private const ushort CounterPropertyId = 0x661F;

    private const ushort CounterRangePropertyId = 0x6620;

    /// <summary>
    /// Returns the first KeyPropertyId value as 8 bytes, or null when it is absent or has another
    /// shape; a long goes through BitConverter, so its byte order follows the machine.
    /// </summary>
    public static byte[]? ExtractValueBytes(IEnumerable<MapiProperty> von)
    {
        object? rohwert = von
            .FirstOrDefault(e => e.PropertyId == KeyPropertyId)?.Value;
        if (rohwert is BinaryBlob)
        {
            var bytes = ((BinaryBlob)rohwert).Data;
            if (bytes != null && bytes.Length == 8)
                return bytes;
        }
        else if (rohwert is long i8)
            return BitConverter.GetBytes(i8);
        else if (rohwert is byte[] bytes && bytes.Length == 8)
            return bytes;

        return null;
    }

    /// <summary>
    /// The low five bits of tag are replaced by 0x14 before the record is looked up, e.g. 0x821
    /// becomes 0x834; ReplaceEntry then only removes rows whose key equals wert.
    /// </summary>
    public static void WriteEntry(BlockFile a, uint tag, byte[] wert)
        => ReplaceEntry(a, (tag & ~0x1Fu) | 20u, wert);

    public static void WriteEntryWithFlags(BlockFile a, uint tag, byte[] wert, uint e)
        => ReplaceEntryWithFlags(a, (tag & ~0x1Fu) | 20u, wert, e);

    public static void ReplaceEntry(BlockFile xblockTarget, uint tag, byte[] payload)
    {
        // The callback reports a change only when at least one row was removed, so an absent key
        // leaves the stored index untouched.
        UpdateIndex(xblockTarget, tag, rows =>
            rows.RemoveAll(r => r.Item1.AsSpan().SequenceEqual(payload)) > 0);
    }

    public static void ReplaceEntryWithFlags(BlockFile xblockTarget, uint tag, byte[] payload, uint encoding)
    {
        byte[] neuerWert = new byte[4];
        // The stored 4-byte value is encoding with its low five bits cleared, written
        // little-endian.
        BinaryPrimitives.WriteUInt32LittleEndian(neuerWert, encoding & ~0x1Fu);

        // Returning true always forces a rebuild, since a row is added even when none was removed.
        UpdateIndex(xblockTarget, tag, rows =>
        {
            rows.RemoveAll(r => r.Item1.AsSpan().SequenceEqual(payload));
            rows.Add((payload, neuerWert));
            return true;
        });
    }

    public static List<byte[]> BuildTableIndex(PageLayout store)
    {
        PageBuilder v = new PageBuilder(140, store);
        // Produces the pages of an empty index whose key and value widths, 8 and 4, match what
        // UpdateIndex checks before editing.
        return v.FinishPages(v.BuildRoot(8, 4, []));
    }

    /// <summary>
    /// Returns the current counter and stores it plus one, with one less left in its range; a
    /// missing counter or a range at or below zero starts a fresh run of 512 at
    /// ComputeRequiredSize. Example: counter 1000 with range 3 returns the bytes for 1000 and saves
    /// 1001 and 2.
    /// </summary>
    public static byte[] EnsurePayload(BlockFile stream, uint nid)
    {
        if (stream.FindRecord(nid) is not { } nd)
            throw new InvalidDataException($"{StringTable.GetString515()}{nid.ToString(StringTable.GetString506())}{StringTable.GetString519()}");

        var daten = MapiPropertyParser.ReadProperties(new BlockTree(stream.BlockSize, nd), true);
        var codepageBytes = FindValueBytes(daten, CounterPropertyId);
        int fallbackCodepage = FindInt32(daten, CounterRangePropertyId);

        if (codepageBytes == null || fallbackCodepage <= 0)
        {
            codepageBytes = EncodeEntryId(ComputeRequiredSize(stream));
            fallbackCodepage = 512;
        }

        // Both properties are removed before re-adding so the node never holds two copies of
        // either.
        daten.RemoveAll(e => e.PropertyId == CounterPropertyId || e.PropertyId == CounterRangePropertyId);
        daten.Add(new MapiProperty(CounterPropertyId, 0x0014,
            new BinaryBlob(EncodeEntryId(DecodeEntryId(codepageBytes) + 1)), null));
        daten.Add(new MapiProperty(CounterRangePropertyId, 0x0003,
            (int)fallbackCodepage - 1, null));

        stream.SaveRecord(MessageWriter.WriteProperties(stream, nd, daten));
        return codepageBytes;
    }

    public static MapiProperty[] CreateDefaultProperties(BlockFile stream)
        => [new MapiProperty(CounterPropertyId, 0x0014, new BinaryBlob(EncodeEntryId(ComputeRequiredSize(stream))), null),
            new MapiProperty(CounterRangePropertyId, 0x0003, 512, null)];

    /// <summary>
    /// Takes the highest counter plus remaining range over records with id 0x21 or whose low five
    /// bits equal 2, then rounds up to a multiple of BlockSize: 1000 becomes 1024, and no match
    /// gives 0.
    /// </summary>
    public static ulong ComputeRequiredSize(BlockFile stream)
    {
        ulong markerMax = 0;
        foreach (var nd in stream.GetRecords().Where(e => e.Id == 0x21 || (e.Id & 0x1F) == 0x2))
        {
            var daten = MapiPropertyParser.ReadProperties(new BlockTree(stream.BlockSize, nd), true);
            // Skips counters whose first two bytes, read little-endian, are not 1, which is the
            // 0x01, 0x00 prefix EncodeEntryId writes.
            if (FindValueBytes(daten, CounterPropertyId) is not { } bytes ||
                BinaryPrimitives.ReadUInt16LittleEndian(bytes) != 1)
                continue;

            // A negative remaining range counts as zero.
            markerMax = Math.Max(markerMax,
                DecodeEntryId(bytes) + (ulong)Math.Max(0, FindInt32(daten, CounterRangePropertyId)));
        }

        return (markerMax + BlockSize - 1) / BlockSize * BlockSize;
    }

    /// <summary>
    /// Byte 0 is 0x01, byte 1 stays zero and bytes 2 to 7 hold the low 48 bits big-endian, so
    /// 0x0102 gives 01 00 00 00 00 00 01 02; higher bits are dropped.
    /// </summary>
    public static byte[] EncodeEntryId(ulong pattern)
    {
        byte[] daten = new byte[8];
        daten [0] = 0x01;
        for (int i = 0; i < 6; i++)
            daten [7 - i] = (byte)(pattern >> (8 * i));
        return daten;
    }

    /// <summary>
    /// Reads bytes 2 to 7 as a big-endian 48-bit number and ignores the prefix; needs at least 8
    /// bytes.
    /// </summary>
    public static ulong DecodeEntryId(ReadOnlySpan<byte> bytes)
    {
        ulong ergebnis = 0;
        for (int i = 2; i < 8; i++)
            ergebnis = (ergebnis << 8) | bytes [i];
        return ergebnis;
    }

    /// <summary>
    /// Appends nid with bit 0 set; an equal entry already present is kept, so repeated calls store
    /// it again.
    /// </summary>
    public static void SetEntryFlag(BlockFile stream, uint nid) => UpdateNodeList(stream, x => x.Add(nid | 0x1));

    /// <summary>
    /// Removes every entry equal to nid once bit 0 is ignored, so flagged and unflagged forms both
    /// go.
    /// </summary>
    public static void ClearEntryFlag(BlockFile stream, uint nid) => UpdateNodeList(stream, x => x.RemoveAll(y => (y & ~0x1u) == (nid & ~0x1u)));

    /// <summary>
    /// Does nothing when node 0x261 is missing. Content is read as consecutive little-endian uint32
    /// values, dropping trailing bytes short of four, and is rewritten whole after aktion.
    /// </summary>
    private static void UpdateNodeList(BlockFile stream, Action<List<uint>> aktion)
    {
        if (stream.FindRecord(0x261) is not { } knoten)
            return;

        var daten = new BlockTree(stream.BlockSize, knoten).Assemble();
        var ids = Enumerable.Range(0, daten.Length / 4)
            .Select(i => BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(4 * i)))
            .ToList();

        aktion(ids);
        var inhalt = new byte[4 * ids.Count];
        for (int i = 0; i < ids.Count; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(inhalt.AsSpan(4 * i), ids [i]);

        stream.ReleaseBlock(knoten.Offset);
        // An empty list stores offset 0 instead of hashing an empty buffer.
        knoten.Offset = inhalt.Length == 0 ? 0 : ((BlockHashTree)stream).ComputeHash(inhalt);
        stream.SaveRecord(knoten);
    }

    private static void UpdateIndex(BlockFile stream, uint nid, Func<List<(byte[], byte[])>, bool> aendern)
    {
        // Returns without change when the record is missing, the format is not 140, or the first
        // content bytes are not 0xB5 followed by the widths 8 and 4 used by BuildTableIndex.
        if (stream.FindRecord(nid) is not { } knoten)
            return;

        var xBlock = new BlockHeader(new BlockTree(stream.BlockSize, knoten));
        var inhalt = xBlock.GetSpan(xBlock.BlockId);
        if (xBlock.FormatVersion != 140 || inhalt.Length < 8 ||
            inhalt [0] != 0xB5 || inhalt [1] != 8 || inhalt [2] != 4)
            return;

        var blattEintraege = xBlock.ReadIndexEntries(xBlock.BlockId);
        // Nothing is written when the callback reports no change.
        if (!aendern(blattEintraege))
            return;

        // Rows are put in ascending byte order of their keys before rebuilding, since added rows
        // land at the end of the list.
        blattEintraege.Sort((x, y) => x.Item1.AsSpan().SequenceCompareTo(y.Item1));

        var xNode = new PageBuilder(140, stream.Layout);
        var blaetter = xNode.FinishPages(xNode.BuildRoot(8, 4, blattEintraege));

        stream.ReleaseBlock(knoten.Offset);
        knoten.Offset = ((BlockHashTree)stream).ComputeHashOfBuffers(blaetter);
        stream.SaveRecord(knoten);
    }

    /// <summary>
    /// Same lookup as ExtractValueBytes for any property id, except that a raw byte array is not
    /// accepted.
    /// </summary>
    private static byte[]? FindValueBytes(List<MapiProperty> von, ushort tag)
    {
        object? rohwert = von
            .FirstOrDefault(e => e.PropertyId == tag)?.Value;
        if (rohwert is BinaryBlob)
        {
            var bytes = ((BinaryBlob)rohwert).Data;
            if (bytes != null && bytes.Length == 8)
                return bytes;
        }
        else if (rohwert is long i8)
            return BitConverter.GetBytes(i8);

        return null;
    }

    /// <summary>
    /// Returns 0 when the property is missing or unreadable, which EnsurePayload treats like an
    /// exhausted range; a blob needs at least four bytes and is read little-endian.
    /// </summary>
    private static int FindInt32(List<MapiProperty> von, ushort tag)
    {
        object? rohwert = von
            .FirstOrDefault(e => e.PropertyId == tag)?.Value;
        if (rohwert is BinaryBlob)
        {
            var bytes = ((BinaryBlob)rohwert).Data;
            if (bytes != null && bytes.Length >= 4)
                return BinaryPrimitives.ReadInt32LittleEndian(bytes);
        }
        else if (rohwert is int i4)
            return i4;

        return 0;
    }
}
