/*
 * Writes a new Unicode PST file from the start, keeping all bookkeeping in memory until the end.
 * The constructor empties the stream and opens the first allocation region. Base-class calls then
 * allocate blocks through Belege, which places each block behind the previous one and marks it in
 * that region's in-memory map. Gebaut records each block for the block tree, and Knoten records
 * each node for the node tree. Abschliessen must be called once, last: it writes both trees as
 * pages, then every region map, then the header at offset 0.
 */
using System.Buffers.Binary;
using System.IO;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Schreibt eine Unicode-PST von Anfang bis Ende.</summary>
internal sealed class PstNdbSchreiber : PstBlockSchreiber
{
    private static readonly PstGeometrie G = PstGeometrie.Unicode;
    private static readonly long Bereich = G.Bereich;
    private static readonly long ErsterBereich = G.ErsterBereich;
    private static readonly int Seite = G.Seite;

    private readonly Stream _ziel;
    /// <summary>
    /// Offset of the next free byte in the file; Belege rounds it up to the requested alignment.
    /// </summary>
    private long _ende;
    private bool _fertig;
    /// <summary>
    /// One allocation map per region; map k covers the Bereich bytes starting at ErsterBereich + k
    /// * Bereich.
    /// </summary>
    private readonly List<byte[]> _karten = [];
    private readonly List<(ulong Bid, ulong Ort, ushort Groesse)> _bbt = [];
    private readonly List<NbtEintrag> _nbt = [];
    /// <summary>
    /// For each value of a nid's low 5 bits, the highest index (nid &gt;&gt; 5) seen so far.
    /// </summary>
    private readonly uint[] _hoechste = new uint[32];
    /// <summary>
    /// Block ids step by 4 from 4, which leaves bit 1 free for the internal flag set in
    /// NaechsterBlock; page ids count up from 1.
    /// </summary>
    private ulong _naechsterBlock = 4, _naechsteSeite = 1;

    public PstNdbSchreiber(Stream ziel)
    {
        if (!ziel.CanSeek || !ziel.CanWrite)
            throw new ArgumentException("Das Ziel muss beschreibbar und suchbar sein.", nameof(ziel));
        _ziel = ziel;
        // Drops any earlier content so the new file is built from nothing.
        _ziel.SetLength(0);
        // NeuerBereich reads _ende only indirectly, through G.Anfang(0); it then moves _ende past
        // the first region's map pages.
        _ende = ErsterBereich;
        NeuerBereich();
    }

    public long Laenge => _ende;

    /// <summary>Nimmt einen fertigen Knoten in den Knotenbaum auf.</summary>
    public void Knoten(NbtEintrag eintrag)
    {
        Vergeben(eintrag.Nid);
        _nbt.Add(eintrag);
    }

    /// <summary>
    /// Example: nid 0x821 goes to slot 1 and raises that slot's index to at least 0x41.
    /// </summary>
    protected override void Vergeben(uint nid) => _hoechste[nid & 31] = Math.Max(_hoechste[nid & 31], nid >> 5);

    /// <summary>Schreibt die Baumteile und den Datenbankkopf — einmalig, am Schluss.</summary>
    public void Abschliessen(uint[] naechsteNid, uint aenderungen)
    {
        if (_fertig)
            return;
        _fertig = true;
        // Both trees are sorted by key because Baum takes each page's first key as its separator;
        // node leaves are 32 bytes and block leaves 24.
        var b = Baum([.. _nbt.OrderBy(n => n.Nid).Select(n => ((ulong)n.Nid, NbtBlatt(n)))], 32, false);
        var bb = Baum([.. _bbt.OrderBy(b => b.Bid).Select(b => (b.Bid, BbtBlatt(b)))], 24, true);
        // End of the last region; the file is extended to exactly this length.
        var schluss = ErsterBereich + _karten.Count * Bereich;
        _ziel.SetLength(schluss);
        //Der freie Platz aller Bereiche.
        var vorher = 0UL;
        for (int k = 0; k < _karten.Count; k++)
        {
            // Adds up the unused bytes of every region, using the map state after the tree pages
            // have also been allocated.
            vorher += (ulong)(Bereich - G.Belegt(_karten[k]));
            G.Schreibe(_ziel, k, _karten[k], true);
        }
        var nb = new byte[Seite];
        // This page gets only a trailer over zeroed content; it takes a page id before the header
        // stores the next one.
        Anhang(nb, 134, 16896, _naechsteSeite++);
        Schreibe(16896, nb);
        //Der Datenbankkopf (insbesondere der Zeiger des nächsten freien Datenbankblocks).
        var kopf = new byte[564];
        "!BDN"u8.CopyTo(kopf);
        BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(8), 0x4D53);
        BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(10), 23);
        BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(12), 19);
        kopf[14] = 1;
        kopf[15] = 1;
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(32), _naechsteSeite);
        BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(40), aenderungen);
        for (int n = 0; n < 32; n++)
            BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(44 + 4 * n), Math.Max(naechsteNid[n], _hoechste[n] + 1));
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(184), (ulong)schluss);
        // Start offset of the last region.
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(192), (ulong)ErsterBereich + (ulong)(_karten.Count - 1) * (ulong)Bereich);
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(200), vorher);
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(216), b.Bid);
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(224), b.Ort);
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(232), bb.Bid);
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(240), bb.Ort);
        kopf[248] = 2;
        kopf.AsSpan(256, 256).Fill(0xff);
        kopf[512] = 128;
        kopf[513] = 1;
        BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(516), _naechsterBlock);
        // Both checksums are computed after every field is set; neither range covers offset 4, so
        // their order does not matter.
        BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(4), MsgNamen.Crc(kopf.AsSpan(8, 471)));
        BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(524), MsgNamen.Crc(kopf.AsSpan(8, 516)));
        // The header goes last, so it only points at pages that already exist.
        Schreibe(0, kopf);
        _ziel.Flush();
    }

    protected override byte Verschluesselung => 1;

    protected override ulong NaechsterBlock(bool intern)
    {
        // Example: the first call returns 4, or 6 when intern is true, and moves the counter to 8.
        var bid = _naechsterBlock | (intern ? 2UL : 0);
        _naechsterBlock += 4;
        return bid;
    }

    protected override void Gebaut(ulong bid, long ort, ushort groesse) => _bbt.Add((bid, (ulong)ort, groesse));

    private static byte[] NbtBlatt(NbtEintrag n)
    {
        var d = new byte[32];
        BinaryPrimitives.WriteUInt64LittleEndian(d, n.Nid);
        BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(8), n.BidDaten);
        BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(16), n.BidUnter);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(24), n.NidEltern);
        return d;
    }

    private static byte[] BbtBlatt((ulong Bid, ulong Ort, ushort Groesse) b)
    {
        var d = new byte[24];
        BinaryPrimitives.WriteUInt64LittleEndian(d, b.Bid);
        BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(8), b.Ort);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(16), b.Groesse);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(18), 2);
        return d;
    }

    /// <summary>Schreibt einen Baum und gibt den Block und den Ort der Wurzel zurück.</summary>
    private (ulong Bid, ulong Ort) Baum(List<(ulong Schluessel, byte[] Wert)> blaetter, int groesse, bool bbt)
    {
        var art = bbt ? (byte)128 : (byte)129;
        // Entries per page: 488 / 32 = 15 for node leaves, 488 / 24 = 20 for block leaves and for
        // all upper levels.
        var max = 488 / groesse;
        var seiten = new List<(ulong Grenze, ulong Bid, ulong Ort)>();
        // An empty tree still gets one empty leaf page as its root.
        if (blaetter.Count == 0)
            return BaumSeite(art, 0, groesse, max, []);
        foreach (var lage in blaetter.Chunk(max))
        {
            var (bid, ort) = BaumSeite(art, 0, groesse, max, [.. lage.Select(t => t.Wert)]);
            seiten.Add((lage[0].Schluessel, bid, ort));
        }
        // Groups the pages of each level under parent pages, keyed by each child's first key,
        // until one root remains. Example: 45 nodes give 3 leaves and then one level-1 root.
        for (byte ebene = 1; seiten.Count > 1; ebene++)
        {
            var doppelt = new List<(ulong, ulong, ulong)>();
            foreach (var lage in seiten.Chunk(488 / 24))
            {
                var werte = lage.Select(t => { var d = new byte[24]; BinaryPrimitives.WriteUInt64LittleEndian(d, t.Grenze);
                    BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(8), t.Bid); BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(16), t.Ort); return d; });
                var (bid, ort) = BaumSeite(art, ebene, 24, 488 / 24, [.. werte]);
                doppelt.Add((lage[0].Grenze, bid, ort));
            }
            seiten = doppelt;
        }
        return (seiten[0].Bid, seiten[0].Ort);
    }

    private (ulong Bid, ulong Ort) BaumSeite(byte art, byte ebene, int groesse, int max, List<byte[]> eintraege)
    {
        // Every tree page takes a fresh page id and a page-aligned slot.
        var bid = _naechsteSeite++;
        var ort = Belege(Seite, Seite);
        Schreibe(ort, G.BaueSeite(art, ebene, groesse, max, eintraege, (ulong)ort, bid));
        return (bid, (ulong)ort);
    }

    private static void Anhang(byte[] s, byte art, ulong ort, ulong bid)
    {
        // The trailer holds the type twice, a signature from offset and id, a checksum over bytes
        // 0–495, and the id at 504.
        s[496] = s[497] = art;
        BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(498), Signatur(ort, bid));
        BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(500), MsgNamen.Crc(s.AsSpan(0, 496)));
        BinaryPrimitives.WriteUInt64LittleEndian(s.AsSpan(504), bid);
    }

    /// <summary>Legt einen Block hinter den vorigen.</summary>
    protected override long Belege(int groesse, int ausrichtung)
    {
        // Rounds up to the alignment. Example: _ende 1000 with alignment 512 gives 1024.
        var wo = (_ende + ausrichtung - 1L) / ausrichtung * ausrichtung;
        var k = _karten.Count - 1;
        var karteEnde = ErsterBereich + (k + 1) * Bereich;
        // A block that would cross the region's end starts the next region, leaving the rest of
        // the current one unused.
        if (wo + groesse > karteEnde)
        {
            // Der Block passt nicht mehr in den Bereich: der nächste beginnt.
            _ende = karteEnde;
            NeuerBereich();
            wo = (_ende + ausrichtung - 1L) / ausrichtung * ausrichtung;
            k++;
        }
        Markiere(k, wo, groesse);
        _ende = wo + groesse;
        return wo;
    }

    private void NeuerBereich()
    {
        var k = _karten.Count;
        // Throws once k exceeds G.MeisteBereiche.
        if (k > G.MeisteBereiche)
            throw new InvalidOperationException($"Die PST wird zu gross.");
        _karten.Add(G.NeueAMap(k));
        // Blocks of region k start after its map pages.
        _ende = G.Anfang(k) + G.Kartenseiten(k) * Seite;
    }

    /// <summary>
    /// Map offsets are relative to the region's start.
    /// </summary>
    private void Markiere(int k, long ort, int groesse) => G.Markiere(_karten[k], ort - G.Anfang(k), groesse, true);

    protected override void Schreibe(long ort, byte[] daten)
    {
        // Writes at an absolute offset, so a call can fill in any earlier part of the file.
        _ziel.Position = ort;
        _ziel.Write(daten);
    }
}
