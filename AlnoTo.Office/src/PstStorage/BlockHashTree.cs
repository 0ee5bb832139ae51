using System.Buffers.Binary;
using Localization;

namespace PstStorage;

/// <summary>
/// Schreibt Daten als Bloecke, bei Bedarf mit Zwischen- und Wurzelbloecken darueber, und liefert
/// die Blockkennungen.
/// </summary>
internal abstract class BlockHashTree
{
    /// <summary>
    /// Backing field of DataSize. It only grows, by the unpadded length of each data block.
    /// </summary>
    private long ado;

    protected abstract byte CipherKey { get; }

    /// <summary>
    /// Called with true for index and intermediate blocks and false for data blocks. The value
    /// returned becomes the block id.
    /// </summary>
    protected abstract ulong GenerateSeed(bool s);

    protected abstract long ComputeOffset(int s, int t);

    protected abstract void WriteBlock(long s, byte[] t);

    protected abstract void WriteTrailer(ulong s, long t, ushort u);

    /// <summary>Liefert das Seitenformat der Datei.</summary>
    public virtual PageLayout Layout => PageLayout.AnsiLayout;

    /// <summary>Liefert die hoechste Nutzlast eines Blocks.</summary>
    public int BlockSize => this.Layout.MaxPayloadSize;

    /// <summary>Liefert, wie viele Eintraege in einen Indexblock passen.</summary>
    private int IndexEntryCapacity => (this.BlockSize - 8) / 24;

    /// <summary>Liefert, wie viele Eintraege in einen Wurzelblock passen.</summary>
    private int RootEntryCapacity => (this.BlockSize - 8) / 16;

    /// <summary>Liefert, wie viele Blockzeiger in einen Zwischenblock passen.</summary>
    private int PointerCapacity => (this.BlockSize - 8) / 8;

    /// <summary>Liefert oder setzt die kumulierte Laenge der geschriebenen Daten.</summary>
    public long DataSize
    {
        get => ado;
        private set => ado = value;
    }

    /// <summary>Schreibt Daten in einen oder mehrere Datenbloecke und gibt die Blockkennung zurueck.</summary>
    /// <param name="s">Die Daten, welche geschrieben werden sollen.</param>
    /// <returns>Die Blockkennung, oder 0 bei leeren Daten.</returns>
    /// <exception cref="InvalidOperationException">
    /// Wenn fuer die Daten mehr als zwei Zwischenstufen noetig waeren.
    /// </exception>
    public ulong ComputeHash(System.ReadOnlySpan<byte> s)
    {
        // Empty input writes no block, and 0 stands for "no block".
        if (s.IsEmpty)
            return 0;
        // Data that fits in one block gets no intermediate block above it.
        if (s.Length <= this.BlockSize)
            return this.WriteSingleBlock(s, false);

        var blaetter = new List<ulong>();
        // Slices are BlockSize bytes long, except the last. With a BlockSize of 1000, 2500 bytes
        // give slices of 1000, 1000 and 500.
        for (var abstand = 0; abstand < s.Length; abstand += this.BlockSize)
            blaetter.Add(this.WriteSingleBlock(s.Slice(abstand, Math.Min(this.BlockSize, s.Length - abstand)), false));
        return this.WriteTree(blaetter, s.Length);
    }

    /// <summary>
    /// Each buffer becomes one data block as it is, so a buffer longer than BlockSize makes
    /// WriteSingleBlock throw. A single buffer goes through ComputeHash instead, which splits it if
    /// needed.
    /// </summary>
    public ulong ComputeHashOfBuffers(IReadOnlyList<byte[]> s)
    {
        if (s.Count == 0)
            return 0;

        return s.Count == 1
            ? this.ComputeHash(s[0])
            : this.WriteTree([.. s.Select(this.WriteBuffer)], s.Sum(static q => (long)q.Length), s);
    }

    /// <summary>
    /// Schreibt die Eintraege nach Kennung sortiert in Indexbloecke und, falls noetig, einen
    /// Wurzelblock darueber, und gibt dann die Blockkennung zurueck.
    /// </summary>
    /// <param name="s">Die zu schreibenden Eintraege.</param>
    /// <returns>Die Blockkennung, oder 0 ohne Eintraege.</returns>
    /// <exception cref="InvalidOperationException">
    /// Wenn mehr Indexbloecke entstehen, als ein Wurzelblock aufnehmen kann.
    /// </exception>
    public ulong ComputeHashOfBuffers(IReadOnlyList<IndexEntry> s)
    {
        if (s.Count == 0)
            return 0;
        // The hook runs for every entry in input order, duplicates included, before anything is
        // written.
        foreach (var o in s)
            this.OnBlockAdded(o.Id);
        // Sorting keeps each index block a contiguous id range, which the root relies on when it
        // stores each block's first id. OrderBy is stable, so duplicate ids keep their input
        // order.
        List<IndexEntry> sortiert = [.. s.OrderBy(static p => p.Id)];

        var blaetter = new List<(uint First, ulong Ref)>();
        foreach (var gruppe in sortiert.Chunk(this.IndexEntryCapacity))
        {
            var zwischen = new byte[8 + 24 * gruppe.Length];
            // Header: byte 0 = 2 marks an index block, byte 1 stays 0 on this level, and bytes 2-3
            // hold the count. Each entry is 24 bytes: id, offset and length, each 64-bit.
            zwischen[0] = 2;
            BinaryPrimitives.WriteUInt16LittleEndian(zwischen.AsSpan(2), (ushort)gruppe.Length);
            for (var platz = 0; platz < gruppe.Length; platz++)
            {
                var eintrag = zwischen.AsSpan(8 + 24 * platz);
                BinaryPrimitives.WriteUInt64LittleEndian(eintrag, gruppe[platz].Id);
                BinaryPrimitives.WriteUInt64LittleEndian(eintrag[8..], gruppe[platz].Offset);
                BinaryPrimitives.WriteUInt64LittleEndian(eintrag[16..], gruppe[platz].Length);
            }
            // The lowest id of the group becomes that block's key in the root.
            blaetter.Add((gruppe[0].Id, this.WriteSingleBlock(zwischen, true)));
        }

        // A single index block is returned without a root above it.
        if (blaetter.Count == 1)
            return blaetter[0].Ref;
        // There is only one root level, so overflow throws rather than adding a level.
        if (blaetter.Count > this.RootEntryCapacity)
            throw new InvalidOperationException(StringTable.GetString522());

        // Root entries are 16 bytes each: first id, then block id. Byte 1 = 1 marks the root
        // level.
        var wurzel = new byte[8 + 16 * blaetter.Count];
        wurzel[0] = 2;
        wurzel[1] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(wurzel.AsSpan(2), (ushort)blaetter.Count);
        for (var platz = 0; platz < blaetter.Count; platz++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(wurzel.AsSpan(8 + 16 * platz),
                blaetter[platz].First);
            BinaryPrimitives.WriteUInt64LittleEndian(wurzel.AsSpan(16 + 16 * platz),
                blaetter[platz].Ref);
        }
        return this.WriteSingleBlock(wurzel, true);
    }

    /// <summary>Faltet die Verknuepfung zweier Werte auf 16 Bit.</summary>
    /// <param name="s">Der erste Wert.</param>
    /// <param name="t">Der zweite Wert.</param>
    /// <returns>Die aus beiden Werten abgeleitete Pruefzahl.</returns>
    internal static ushort Fold16(ulong s, ulong t)
    {
        // Bits above 32 of the XOR are dropped. Example: 0x12345678 ^ 0 gives 0x1234 ^ 0x5678 =
        // 0x444C.
        var x = s ^ t;
        return (ushort)((ushort)(x >> 16) ^ (ushort)x);
    }

    /// <summary>Wird fuer jeden Eintrag aufgerufen, bevor die Eintraege geschrieben werden.</summary>
    /// <param name="s">Die Kennung des Eintrags.</param>
    protected virtual void OnBlockAdded(uint s)
    {
    }

    private ulong WriteSingleBlock(ReadOnlySpan<byte> s, bool t)
    {
        if (s.Length > this.BlockSize)
            throw new ArgumentException(
                $"{StringTable.GetString523()}{this.BlockSize}{StringTable.GetString503()}",
                StringTable.GetString228());
        var g = this.Layout;
        var x = this.GenerateSeed(t);
        // The size is padded so the trailer fits at the end of the buffer. Bytes between the
        // payload and the trailer stay zero.
        var v = g.AlignSize(s.Length);
        var c = this.ComputeOffset(v, g.RowCapacity);
        var q = new byte[v];
        s.CopyTo(q);

        // Only data blocks are enciphered, and only their payload, not the padding. Only data
        // blocks count toward DataSize.
        if (!t)
        {
            PstCipher.a(q.AsSpan(0, s.Length), this.CipherKey, x);
            this.DataSize = this.DataSize + s.Length;
        }

        // Trailer layout: length (2 bytes), offset/id check (2), CRC (4), id (8). The Unicode
        // layout adds 2 and the length again at 16 and 18.
        var i = q.AsSpan(v - g.EntryHeaderSize);
        BinaryPrimitives.WriteUInt16LittleEndian(i, (ushort)s.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(i[2..], BlockHashTree.Fold16((ulong)c, x));
        // The CRC runs after enciphering, so it covers the stored bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(i[4..], NamedPropertyTable.ComputeCrc(q.AsSpan(0, s.Length)));
        BinaryPrimitives.WriteUInt64LittleEndian(i[8..], x);
        if (g.IsUnicode)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(i[16..], 2);
            BinaryPrimitives.WriteUInt16LittleEndian(i[18..], (ushort)s.Length);
        }

        // The block is written before its trailer record.
        this.WriteBlock(c, q);
        this.WriteTrailer(x, c, (ushort)s.Length);
        return x;
    }

    /// <summary>Schreibt eine Liste von Blockzeigern in einen einzelnen Zwischenblock.</summary>
    /// <param name="s">Die Referenzen der dem Block unterstehenden Bloecke.</param>
    /// <param name="t">Die kumulierte Datenmenge unterhalb des Blocks.</param>
    protected ulong WriteRoot(List<ulong> s, long t) => this.WriteIntermediate(1, s, t);

    /// <summary>
    /// Schreibt eine Liste von Blockzeigern in einen Zwischenblock oder, wenn sie nicht in einen
    /// passen, in mehrere Zwischenbloecke mit einem Zwischenblock der zweiten Stufe darueber.
    /// </summary>
    /// <param name="s">Die Referenzen der bestehenden Bloecke.</param>
    /// <param name="t">Die kumulierte Datenmenge.</param>
    /// <returns>Die erzeugte Blockkennung.</returns>
    /// <exception cref="InvalidOperationException">
    /// Wenn mehr als zwei Zwischenstufen noetig waeren.
    /// </exception>
    private ulong WriteTree(List<ulong> s, long t) => this.WriteTree(s, t, null);

    private ulong WriteTree(List<ulong> s, long t, IReadOnlyList<byte[]>? u)
    {
        if (s.Count <= this.PointerCapacity)
            return this.WriteIntermediate(1, s, t);

        List<ulong> blaetter = [];
        var rest = t;
        var anfang = 0;
        foreach (var gruppe in s.Chunk(this.PointerCapacity))
        {
            // Without buffer lengths, full groups cover their block count times BlockSize, and
            // the last group takes whatever remains. With 124 pointers per block and 1000-byte
            // blocks, a full group covers 124000 bytes. With buffers, a group covers their lengths.
            var umfang = u is null
                ? Math.Min(rest, (long)gruppe.Length * this.BlockSize)
                : u.Skip(anfang).Take(gruppe.Length).Sum(static q => (long)q.Length);
            anfang += gruppe.Length;
            blaetter.Add(this.WriteIntermediate(1, [.. gruppe], umfang));
            rest -= umfang;
        }
        // At most two intermediate levels exist; beyond that, writing fails.
        if (blaetter.Count > this.PointerCapacity)
            throw new InvalidOperationException(StringTable.GetString524());
        return this.WriteIntermediate(2, blaetter, t);
    }

    private ulong WriteIntermediate(byte s, List<ulong> t, long u)
    {
        // Byte 0 = 1 marks an intermediate block and byte 1 holds its level. The total size at
        // bytes 4-7 keeps only its low 32 bits.
        var anordnung = new byte[8 + 8 * t.Count];
        anordnung[0] = 1;
        anordnung[1] = s;
        BinaryPrimitives.WriteUInt16LittleEndian(anordnung.AsSpan(2), (ushort)t.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(anordnung.AsSpan(4), (uint)u);
        for (var platz = 0; platz < t.Count; platz++)
            BinaryPrimitives.WriteUInt64LittleEndian(anordnung.AsSpan(8 + 8 * platz), t[platz]);
        return this.WriteSingleBlock(anordnung, true);
    }

    private ulong WriteBuffer(byte[] s) => this.WriteSingleBlock(s, false);
}
