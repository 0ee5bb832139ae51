namespace AlnoTo.Office.Mail.Pst;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

/// <summary>Legt die Blöcke in der Datei an: Datenblöcke, die verschlüsselt
/// werden, Verweis-Blöcke über längeren Daten und die Blöcke der
/// Unterknoten.</summary>
internal abstract class PstBlockSchreiber
{
    /// <summary>Die Geometrie der Datei.</summary>
    public virtual PstGeometrie Geometrie => PstGeometrie.Unicode;

    /// <summary>Bytes je Block, wie die Geometrie sie vorgibt.</summary>
    public int BlockNutzlast => Geometrie.BlockNutzlast;

    /// <summary>Die Summe der Nutzdaten, die in Datenblöcken abgelegt wurden.</summary>
    public long Nutzdaten { get; private set; }

    /// <summary>Die Verschlüsselung der Datei.</summary>
    protected abstract byte Verschluesselung { get; }

    /// <summary>Die Kennung für den nächsten Block; interne Blöcke getrennt
    /// von den Datenblöcken.</summary>
    protected abstract ulong NaechsterBlock(bool intern);

    /// <summary>Die Stelle, wo ein Block der angegebenen Größe hinkommt.</summary>
    protected abstract long Belege(int groesse, int ausrichtung);

    protected abstract void Schreibe(long ort, byte[] daten);

    /// <summary>Meldet einen geschriebenen Block.</summary>
    protected abstract void Gebaut(ulong bid, long ort, ushort groesse);

    /// <summary>
    /// Each subnode entry in an SL block takes 24 bytes (nid, data block, subnode block) after an
    /// 8-byte header. For example, a payload of 8176 bytes gives (8176 - 8) / 24 = 340 entries per
    /// block.
    /// </summary>
    private int SlProBlock => (BlockNutzlast - 8) / 24;
    /// <summary>
    /// SI entries take 16 bytes (nid, block) after the same 8-byte header. A payload of 8176 bytes
    /// gives 510 per block.
    /// </summary>
    private int SiProBlock => (BlockNutzlast - 8) / 16;
    /// <summary>
    /// Each entry of a reference block is an 8-byte block id after the 8-byte header. A payload of
    /// 8176 bytes gives 1021 ids.
    /// </summary>
    private int BidsProXBlock => (BlockNutzlast - 8) / 8;

    /// <summary>Legt Daten als Kette aus Blöcken ab; sie werden dabei
    /// verschlüsselt.</summary>
    public ulong Daten(ReadOnlySpan<byte> daten)
    {
        // Empty data writes no block at all, and 0 stands for "no data".
        if (daten.IsEmpty) return 0;
        // Data that fits one block is stored as a single data block, with no reference block above
        // it.
        if (daten.Length <= this.BlockNutzlast) return this.Block(daten, false);
        var bloecke = new List<ulong>();
        // Every block is full except the last, which takes the remainder. For example, 20000 bytes
        // with a payload of 8176 give 8176, 8176 and 3648.
        for (var v = 0; v < daten.Length; v += this.BlockNutzlast)
            bloecke.Add(this.Block(daten.Slice(v, Math.Min(this.BlockNutzlast, daten.Length - v)), false));
        return this.XBaum(bloecke, daten.Length);
    }

    /// <summary>Wie <see cref="Daten(ReadOnlySpan{byte})"/>, für das, was schon
    /// blockweise liegt.</summary>
    public ulong Daten(IReadOnlyList<byte[]> bloecke)
    {
        // A single piece goes through the span overload, so it is still split if it is longer than
        // one block.
        if (bloecke.Count == 0) return 0;
        if (bloecke.Count == 1) return this.Daten(bloecke[0]);
        // Every piece here becomes its own data block, so each must fit BlockNutzlast or Block
        // throws.
        return this.XBaum(bloecke.Select(this.DatenBlock).ToList(), bloecke.Sum(b => (long)b.Length), bloecke);
    }

    /// <summary>Legt die Unterknoten eines Knotens ab. Passen sie in einen
    /// Block, unmittelbar, sonst mit einer Ebene darüber.</summary>
    public ulong Unterknoten(IReadOnlyList<NbtEintrag> unter)
    {
        // No subnodes means no block, and 0 is returned.
        if (unter.Count == 0) return 0;
        // Every nid is reported before sorting, including duplicates, exactly as passed in.
        foreach (var u in unter) this.Vergeben(u.Nid);
        // Entries must be in ascending nid order, because an SI entry carries only the first nid
        // of its SL block as the key.
        var sortiert = unter.OrderBy(u => u.Nid).ToList();
        var unterBlocke = new List<(uint Nid, ulong Bid)>();
        foreach (var teil in sortiert.Chunk(this.SlProBlock))
        {
            var daten = new byte[8 + 24 * teil.Length];
            // Byte 1, the level, stays 0 for a leaf. The count goes at offset 2, and the entries
            // start at offset 8.
            daten[0] = 0x02; // SL-Block
            BinaryPrimitives.WriteUInt16LittleEndian(daten.AsSpan(2), (ushort)teil.Length);
            for (var v = 0; v < teil.Length; v++)
            {
                var noch = daten.AsSpan(8 + 24 * v);
                BinaryPrimitives.WriteUInt64LittleEndian(noch, teil[v].Nid);
                BinaryPrimitives.WriteUInt64LittleEndian(noch[8..], teil[v].BidDaten);
                BinaryPrimitives.WriteUInt64LittleEndian(noch[16..], teil[v].BidUnter);
            }
            // SL blocks are internal, so they are neither encrypted nor counted in Nutzdaten.
            unterBlocke.Add((teil[0].Nid, this.Block(daten, true)));
        }
        // A single SL block is returned directly, without an SI level above it.
        if (unterBlocke.Count == 1) return unterBlocke[0].Bid;
        // Only one SI level is built, so the limit is SiProBlock SL blocks.
        if (unterBlocke.Count > this.SiProBlock)
            throw new InvalidOperationException("Zu viele Unterknoten für einen Knoten.");
        var geber = new byte[8 + 16 * unterBlocke.Count];
        geber[0] = 0x02;
        geber[1] = 0x01; // SI-Block
        BinaryPrimitives.WriteUInt16LittleEndian(geber.AsSpan(2), (ushort)unterBlocke.Count);
        for (var v = 0; v < unterBlocke.Count; v++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(geber.AsSpan(8 + 16 * v), unterBlocke[v].Nid);
            BinaryPrimitives.WriteUInt64LittleEndian(geber.AsSpan(16 + 16 * v), unterBlocke[v].Bid);
        }
        return this.Block(geber, true);
    }

    /// <summary>Die Signatur im Block-Anhang.</summary>
    internal static ushort Signatur(ulong ort, ulong bid)
    {
        // The XOR of position and block id is folded to 16 bits from bits 16–31 and bits 0–15. For
        // example, position 0x10000 and id 0x24 give 0x10024, then 0x0001 ^ 0x0024 = 0x0025.
        var zwang = ort ^ bid;
        return (ushort)((ushort)(zwang >> 16) ^ (ushort)zwang);
    }

    /// <summary>Meldet einen von Hand vergebenen Knoten.</summary>
    protected virtual void Vergeben(uint nid)
    {
    }

    /// <summary>Legt einen Block ab; Datenblöcke werden dabei verschlüsselt.</summary>
    private ulong Block(ReadOnlySpan<byte> daten, bool intern)
    {
        if (daten.Length > this.BlockNutzlast)
            throw new ArgumentException($"Ein Block hat höchstens {this.BlockNutzlast} Bytes.", nameof(daten));
        var geometrie = this.Geometrie;
        // The id must be known before encryption, because it keys the encryption, and before the
        // trailer, which needs it for the signature.
        var versiegelung = this.NaechsterBlock(intern);
        // Platz includes the trailer and any padding. The array starts zeroed, so the padding
        // bytes are zero.
        var platz = geometrie.Platz(daten.Length);
        var ort = this.Belege(platz, geometrie.BlockEinheit);
        var ganz = new byte[platz];
        daten.CopyTo(ganz);
        // Only data blocks are encrypted and counted. SL, SI and reference blocks stay plain.
        if (!intern)
        {
            PstKodierung.Verschluessle(ganz.AsSpan(0, daten.Length), this.Verschluesselung, versiegelung);
            this.Nutzdaten += daten.Length;
        }
        // The trailer sits at the very end of the padded block. The length written there is the
        // unpadded length.
        var anhang = ganz.AsSpan(platz - geometrie.BlockAnhang);
        BinaryPrimitives.WriteUInt16LittleEndian(anhang, (ushort)daten.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(anhang[2..], Signatur((ulong)ort, versiegelung));
        // The CRC is taken after the in-place encryption, so for data blocks it covers the
        // encrypted bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(anhang[4..], MsgNamen.Crc(ganz.AsSpan(0, daten.Length)));
        BinaryPrimitives.WriteUInt64LittleEndian(anhang[8..], versiegelung);
        // The 4K layout carries two more trailer fields: the value 0x0002 and the length again.
        if (geometrie.IstVierK)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(anhang[16..], 0x0002);
            BinaryPrimitives.WriteUInt16LittleEndian(anhang[18..], (ushort)daten.Length);
        }
        // The block is reported only after it is written, with its unpadded length.
        this.Schreibe(ort, ganz);
        this.Gebaut(versiegelung, ort, (ushort)daten.Length);
        return versiegelung;
    }

    /// <summary>Macht aus einer Liste von Blöcken einen Verweis-Block darauf.</summary>
    protected ulong XBlock(List<ulong> bloecke, long gesamt)
        => this.XBlock(0x01, bloecke, gesamt);

    private ulong XBaum(List<ulong> bloecke, long gesamt) => this.XBaum(bloecke, gesamt, null);

    private ulong XBaum(List<ulong> bloecke, long gesamt, IReadOnlyList<byte[]> stuecke)
    {
        // Up to BidsProXBlock data blocks are covered by one level-1 reference block.
        if (bloecke.Count <= this.BidsProXBlock) return this.XBlock(0x01, bloecke, gesamt);
        var bids = new List<ulong>();
        var verbleibend = gesamt;
        var erster = 0;
        foreach (var teil in bloecke.Chunk(this.BidsProXBlock))
        {
            // Without known pieces, each group's byte count assumes full data blocks, and the last
            // group takes what remains. For example, 1021 ids × 8176 bytes = 8,347,696 bytes per
            // group. With known pieces, their actual lengths are summed.
            var von = stuecke is null
                ? Math.Min(verbleibend, (long)teil.Length * this.BlockNutzlast)
                : stuecke.Skip(erster).Take(teil.Length).Sum(b => (long)b.Length);
            bids.Add(this.XBlock(0x01, teil.ToList(), von));
            verbleibend -= von;
            erster += teil.Length;
        }
        // Only two levels exist, so the limit is BidsProXBlock groups of BidsProXBlock blocks
        // each.
        if (bids.Count > this.BidsProXBlock)
            throw new InvalidOperationException("Ein Wert ist zu gross für eine PST (über 8 GB).");
        return this.XBlock(0x02, bids, gesamt);
    }

    private ulong XBlock(byte stufe, List<ulong> bids, long gesamt)
    {
        var daten = new byte[8 + 8 * bids.Count];
        daten[0] = 0x01;
        // Byte 0 is the block type and byte 1 is the level: 1 points to data blocks, 2 points to
        // level-1 blocks.
        daten[1] = stufe;
        BinaryPrimitives.WriteUInt16LittleEndian(daten.AsSpan(2), (ushort)bids.Count);
        // Bytes 4–7 hold the total byte count of all data under this block, not the size of this
        // block's own list.
        BinaryPrimitives.WriteUInt32LittleEndian(daten.AsSpan(4), (uint)gesamt);
        for (var v = 0; v < bids.Count; v++)
            BinaryPrimitives.WriteUInt64LittleEndian(daten.AsSpan(8 + 8 * v), bids[v]);
        return this.Block(daten, true);
    }

    /// <summary>
    /// This serves as a method group in Select. The blocks it writes are encrypted data blocks.
    /// </summary>
    private ulong DatenBlock(byte[] b) => this.Block(b, false);
}
