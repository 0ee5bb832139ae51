using System.Buffers.Binary;
using System.IO.Compression;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Ändert eine Outlook-PST (Unicode-Fassung) in vorhandenen und neuen Bereichen.</summary>
/// <remarks>
/// Neue Blockbäume und neue Bereiche werden zuerst in freiem Raum gebaut. Der Kopf zeigt erst danach
/// auf die neuen Wurzeln; damit ist vor dem Kopfwechsel immer das alte, gültige Dateibild gespeichert.
/// </remarks>
internal sealed class PstAenderung : PstBlockSchreiber, IDisposable
{
    private const int KopfLaenge = 564;

    private readonly PstGeometrie _g;
    private readonly Stream _datei;
    private readonly byte[] _kopf;
    private readonly PstPlatz _platz;
    private readonly PstBaum _nbt, _bbt;
    private ulong _naechsterBlock, _naechsteSeite;
    private bool _angefangen;
    private PstNdb? _lesen;
    private readonly uint[] _naechsteNid = new uint[32];

    private PstAenderung(Stream datei, byte[] kopf, bool kartenSicher)
    {
        // Format 36 selects the 4K layout; otherwise 23 is the only accepted value.
        _g = BinaryPrimitives.ReadUInt16LittleEndian(kopf.AsSpan(10)) == 36
            ? PstGeometrie.VierK : PstGeometrie.Unicode;
        _datei = datei;
        _kopf = kopf;
        _naechsteSeite = Zahl(32);
        _naechsterBlock = Zahl(516);
        for (var i = 0; i < 32; i++)
            _naechsteNid[i] = BinaryPrimitives.ReadUInt32LittleEndian(kopf.AsSpan(44 + 4 * i));
        var kartenort = (long)Zahl(184);
        _platz = kartenSicher ? PstPlatz.Lies(_g, datei, kartenort)
            : PstPlatz.AusBaeumen(_g, kartenort, []);
        _nbt = new PstBaum(_g, datei, _platz, false, Zahl(224), () => _naechsteSeite++);
        _bbt = new PstBaum(_g, datei, _platz, true, Zahl(240), () => _naechsteSeite++);
        // Ohne gültige Karten wird der Platz erst aus den Seiten und Blöcken der Bäume neu ermittelt.
        if (!kartenSicher)
        {
            _platz = PstPlatz.AusBaeumen(_g, kartenort, Belegung());
            _nbt = new PstBaum(_g, datei, _platz, false, Zahl(224), () => _naechsteSeite++);
            _bbt = new PstBaum(_g, datei, _platz, true, Zahl(240), () => _naechsteSeite++);
            _angefangen = true;
        }
        // Registering every existing node keeps NeueNid from handing out an identifier already in
        // use.
        foreach (var s in _nbt.Alle())
            Vergeben((uint)BinaryPrimitives.ReadUInt64LittleEndian(s));
    }

    /// <summary>Der lesbare Stand der geöffneten Datei.</summary>
    public PstNdb Lesen => _lesen ??= Zwischenstand();
    /// <summary>Geometrie des geöffneten PLATZ-Formats.</summary>
    public override PstGeometrie Geometrie => _g;
    protected override byte Verschluesselung => _kopf[513];

    /// <summary>Öffnet eine PST aus einem lesbaren, beschreibbaren und suchbaren Strom.</summary>
    public static PstAenderung Oeffne(Stream datei)
    {
        if (!datei.CanRead || !datei.CanWrite || !datei.CanSeek)
            throw new ArgumentException("Die PST muss lesbar, beschreibbar und suchbar geöffnet sein.", nameof(datei));
        var kopf = new byte[KopfLaenge];
        datei.Position = 0;
        datei.ReadExactly(kopf);
        if (!kopf.AsSpan(0, 4).SequenceEqual("!BDN"u8))
            throw new InvalidDataException("Keine PST-Datei (Kennung !BDN fehlt).");
        var format = BinaryPrimitives.ReadUInt16LittleEndian(kopf.AsSpan(10));
        if (format is not (23 or 36))
            throw new NotSupportedException(format is 14 or 15
                ? "Eine ANSI-PST (Outlook 97–2002) kann nur gelesen werden."
                : $"PST-Fassung {format} kann noch nicht geändert werden.");
        // Only values 1 and 2 in byte 248 let the stored maps be trusted.
        return new(datei, kopf, kopf[248] is 1 or 2);
    }

    /// <summary>Der Knoteneintrag zu einer Knoten-ID; null, wenn es ihn nicht gibt.</summary>
    public NbtEintrag? Knoten(uint nid)
    {
        var s = _nbt.Hole(nid);
        return s is null ? null : Eintrag(s);
    }

    /// <summary>Alle Knoten im Knotenbaum.</summary>
    public IEnumerable<NbtEintrag> AlleKnoten() => _nbt.Alle().Select(Eintrag);

    /// <summary>Legt einen Knoten an oder ersetzt ihn.</summary>
    public void SetzeKnoten(NbtEintrag e)
    {
        Anfangen();
        Vergeben(e.Nid);
        // The 32-byte node entry holds the identifier as 8 bytes, then the data block, subnode
        // block and parent identifier.
        var s = new byte[32];
        BinaryPrimitives.WriteUInt64LittleEndian(s, e.Nid);
        BinaryPrimitives.WriteUInt64LittleEndian(s.AsSpan(8), e.BidDaten);
        BinaryPrimitives.WriteUInt64LittleEndian(s.AsSpan(16), e.BidUnter);
        BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(24), e.NidEltern);
        _nbt.Setze(e.Nid, s);
        _lesen = null;
    }

    /// <summary>Entfernt einen Knoten; der Blockbaum gehört zum Aufrufer.</summary>
    public void EntferneKnoten(uint nid)
    {
        Anfangen();
        _nbt.Entferne(nid);
        _lesen = null;
    }

    /// <summary>Gibt einen Knoteneintrag und seine Blöcke frei.</summary>
    public void GibKnoten(NbtEintrag e)
    {
        // The node entry itself stays in the node tree; EntferneKnoten removes it.
        Gib(e.BidDaten);
        Gib(e.BidUnter);
    }

    /// <summary>Gibt einen Block frei, bei einem internen Block samt seinen Kindblöcken.</summary>
    public void Gib(ulong bid) => Gib(bid, mitKindern: true);

    /// <summary>
    /// Ersetzt den Inhalt eines Datenblocks oder XBlocks durch neue Blöcke; ein null-Eintrag behält den
    /// bisherigen Block an seiner Stelle. Gibt die Kennung des Ersatzes zurück, 0, wenn
    /// <see cref="Ersetzbar"/> nein sagt.
    /// </summary>
    public ulong ErsetzeBloecke(ulong bidDaten, IReadOnlyList<byte[]?> bloecke)
    {
        bidDaten &= ~1UL;
        if (!Ersetzbar(bidDaten, bloecke.Count)) return 0;
        var xBlock = (bidDaten & 2) != 0;
        var roh = xBlock ? Roh(bidDaten) : [];
        var alt = xBlock
            ? Enumerable.Range(0, BinaryPrimitives.ReadUInt16LittleEndian(roh.AsSpan(2)))
                .Select(i => BinaryPrimitives.ReadUInt64LittleEndian(roh.AsSpan(8 + 8 * i))).ToList()
            : bidDaten == 0 ? [] : new List<ulong> { bidDaten };
        // A null entry may only keep a block that exists at the same index.
        if (bloecke.Select((b, i) => b is null && i >= alt.Count).Any(fehlt => fehlt))
            throw new ArgumentException("Nur bestehende Blöcke können bleiben.", nameof(bloecke));
        var neu = new List<ulong>();
        long inhalt = 0;
        for (var i = 0; i < bloecke.Count; i++)
        {
            if (bloecke[i] is { } block)
            {
                if (block.Length == 0 || block.Length > BlockNutzlast)
                    throw new ArgumentException("Ein Block hat 1 bis 8176 Bytes.", nameof(bloecke));
                // The old block at this index is freed before the new one is placed, so its space
                // can be reused right away.
                if (i < alt.Count) Gib(alt[i]);
                neu.Add(Daten(block));
                inhalt += block.Length;
            }
            else
            {
                neu.Add(alt[i]);
                inhalt += Inhalt(_bbt.Hole(alt[i] & ~1UL)!);
            }
        }
        // Wegfallende Blöcke werden erst nach dem Einbau schon belegter Stücke freigegeben; für gleich
        // groß bleibende ist der alte Block dort schon freigegeben.
        foreach (var weg in alt.Skip(bloecke.Count))
            Gib(weg);
        // The children of the old XBlock are already kept or freed, so only the XBlock itself
        // goes.
        if (xBlock) Gib(bidDaten, mitKindern: false);
        // A single block is returned directly, without a XBlock around it.
        return neu.Count == 1 ? neu[0] : XBlock(neu, inhalt);
    }

    /// <summary>
    /// Ob ein Block durch <paramref name="anzahl"/> Blöcke ersetzt werden kann: nicht geteilt, mindestens
    /// ein und höchstens so viele Blöcke, wie ein XBlock fasst, und als interner Block nur ein XBlock.
    /// </summary>
    public bool Ersetzbar(ulong bidDaten, int anzahl)
    {
        bidDaten &= ~1UL;
        // A XBlock stores an 8-byte head plus 8 bytes per child identifier. With 8176 bytes of
        // payload this allows (8176 - 8) / 8 = 1021 blocks.
        if (Geteilt(bidDaten) || anzahl == 0 || anzahl > (BlockNutzlast - 8) / 8) return false;
        if ((bidDaten & 2) == 0) return true;
        var xw = Roh(bidDaten);
        // Only a type-1, level-1 block qualifies; deeper levels and other internal types are
        // refused.
        return xw[0] == 1 && xw[1] == 1;
    }

    /// <summary>Ob ein Block von mehr als einem Leser referenziert wird.</summary>
    public bool Geteilt(ulong bid) =>
        bid != 0 && _bbt.Hole(bid & ~1UL) is { } e
        && BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(_g.CRefOrt)) > 2;

    private void Gib(ulong bid, bool mitKindern)
    {
        if (bid == 0) return;
        Anfangen();
        bid &= ~1UL;
        var eintrag = _bbt.Hole(bid) ?? throw new InvalidDataException($"Block {bid:X} fehlt im Blockbaum.");
        var cRef = BinaryPrimitives.ReadUInt16LittleEndian(eintrag.AsSpan(_g.CRefOrt));
        // A reference count of 2 means one reader, since Gebaut starts every block at 2. Only
        // values above 2 count as shared.
        if (cRef > 2)
        {
            // Geteilter Block: nur den Referenzzähler verringern, die anderen Leser behalten ihn.
            var neu = eintrag.ToArray();
            BinaryPrimitives.WriteUInt16LittleEndian(neu.AsSpan(_g.CRefOrt), (ushort)(cRef - 1));
            _bbt.Setze(bid, neu);
            return;
        }
        var ort = (long)BinaryPrimitives.ReadUInt64LittleEndian(eintrag.AsSpan(8));
        var groesse = BinaryPrimitives.ReadUInt16LittleEndian(eintrag.AsSpan(16));
        // Children must be read while the entry still exists, because Roh looks the block up in
        // the block tree.
        var kinder = mitKindern && (bid & 2) != 0 ? Kinder(Roh(bid)).ToList() : [];
        // Der Eintrag verschwindet vor den Kindblöcken; ein Verweis zurück auf ihn findet ihn nicht mehr.
        _bbt.Entferne(bid);
        foreach (var kind in kinder)
            Gib(kind);
        _platz.Gib(ort, _g.Platz(groesse));
        _lesen = null;
    }

    /// <summary>
    /// Gibt einen Unterknoten-Block samt den Blöcken seiner Einträge frei; Einträge, für die
    /// <paramref name="behalten"/> wahr liefert, behalten ihre Blöcke.
    /// </summary>
    public void GibUnterknoten(ulong bidUnter, Func<uint, bool> behalten)
    {
        if (bidUnter == 0) return;
        Anfangen();
        var eintrag = _bbt.Hole(bidUnter & ~1UL) ?? throw new InvalidDataException($"Block {bidUnter:X} fehlt im Blockbaum.");
        if (BinaryPrimitives.ReadUInt16LittleEndian(eintrag.AsSpan(_g.CRefOrt)) > 2)
        {
            // Geteilt: nur der Referenzzähler sinkt, die anderen Leser behalten die Blöcke.
            Gib(bidUnter);
            return;
        }
        var ort = (long)BinaryPrimitives.ReadUInt64LittleEndian(eintrag.AsSpan(8));
        var groesse = BinaryPrimitives.ReadUInt16LittleEndian(eintrag.AsSpan(16));
        var rohblock = new byte[groesse];
        _datei.Position = ort;
        _datei.ReadExactly(rohblock);
        var anzahl = BinaryPrimitives.ReadUInt16LittleEndian(rohblock.AsSpan(2));
        // The entry is removed before recursing, so a reference back to this block no longer finds
        // it.
        _bbt.Entferne(bidUnter & ~1UL);
        // Stufe 0: Einträge zu 24 Bytes mit Daten- und Unterknotenblock; sonst Verweise auf weitere Unterknoten-Blöcke.
        for (var i = 0; i < anzahl; i++)
            if (rohblock[1] == 0)
            {
                var teile = rohblock.AsSpan(8 + 24 * i);
                // The callback receives the low 32 bits of each entry's node identifier.
                if (!behalten((uint)BinaryPrimitives.ReadUInt64LittleEndian(teile)))
                {
                    Gib(BinaryPrimitives.ReadUInt64LittleEndian(teile.Slice(8)));
                    Gib(BinaryPrimitives.ReadUInt64LittleEndian(teile.Slice(16)));
                }
            }
            else GibUnterknoten(BinaryPrimitives.ReadUInt64LittleEndian(rohblock.AsSpan(8 + 16 * i + 8)), behalten);
        _platz.Gib(ort, _g.Platz(groesse));
        _lesen = null;
    }

    /// <summary>Nächste freie Knoten-ID; die Art übernimmt der Aufrufer.</summary>
    public uint NeueNid(byte art) => _naechsteNid[art]++ << 5 | art;

    /// <summary>Übernimmt die neue Lage atomar: neue Baumseiten, dann den Kopf über MsgNamens Prüfsumme.</summary>
    public void Uebernimm()
    {
        Anfangen();
        // Trees, the fixed page and the maps go to disk first. The header is written last, so
        // until then it still points to the old, complete roots.
        var (nbtBid, nbtWurzel) = _nbt.Schreibe();
        var (bbtBid, bbtWurzel) = _bbt.Schreibe();
        // Leere Seite vom Typ 134 an ihrer festen Stelle.
        var ort = _g.IstVierK ? 132L * 1024 : 33L * 512;
        var seite = _g.BaueSeite(134, 0, 0, 0, [], (ulong)ort, _naechsteSeite++);
        _datei.Position = ort;
        _datei.Write(seite);
        _platz.Uebernimm();
        _platz.SchreibeKarten(_datei, false);
        Setze(32, _naechsteSeite);
        // Änderungszähler des Kopfs erhöhen.
        BinaryPrimitives.WriteUInt32LittleEndian(_kopf.AsSpan(40),
            BinaryPrimitives.ReadUInt32LittleEndian(_kopf.AsSpan(40)) + 1);
        for (var i = 0; i < 32; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(_kopf.AsSpan(44 + 4 * i), _naechsteNid[i]);
        Setze(184, (ulong)_platz.Ende);
        Setze(192, (ulong)_g.Anfang(_platz.LetzterBereich));
        Setze(200, _platz.Frei);
        Setze(216, nbtBid);
        Setze(224, nbtWurzel);
        Setze(232, bbtBid);
        Setze(240, bbtWurzel);
        // Marks the maps as trusted again; the next Anfangen resets the byte to 0.
        _kopf[248] = 2;
        Setze(516, _naechsterBlock);
        SchreibeKopf();
        // Ganze Seiten einer früheren höheren Endlage gehören nach einer Kompaktierung nicht mehr zur Datei.
        if (_datei.Length > _platz.Ende) _datei.SetLength(_platz.Ende);
        _angefangen = false;
        _lesen = null;
    }

    /// <summary>Index des letzten Bereichs der Datei.</summary>
    public int LetzterBereich => _platz.LetzterBereich;

    /// <summary>
    /// Schiebt alle Blöcke und Baumseiten des letzten Bereichs an freie Stellen weiter vorne und entfernt
    /// danach den Bereich. Gibt <c>false</c>, wenn es nur einen Bereich gibt oder die Blöcke vorne nicht passen.
    /// </summary>
    public bool LeereLetztenBereich()
    {
        var bereich = _platz.LetzterBereich;
        var von = _g.Anfang(bereich);
        var bis = von + _g.Bereich;
        if (bereich == 0) return false;
        var bloecke = _bbt.Alle()
            .Select(e => (bid: BinaryPrimitives.ReadUInt64LittleEndian(e),
                ort: (long)BinaryPrimitives.ReadUInt64LittleEndian(e.AsSpan(8)),
                platz: _g.Platz(BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(16)))))
            .Where(b => b.ort >= von && b.ort < bis).ToList();
        // Vorne müssen die Blöcke des Bereichs und genug Seiten für die neu geschriebenen Baumseiten Platz finden.
        var belegung = new List<(int groesse, int ausrichtung)>();
        belegung.AddRange(bloecke.Select(b => (b.platz, _g.BlockEinheit)));
        // One page per moved block, the pages already occupied in the region, and 64 spare. For
        // example, 10 blocks with 3 pages in use need 77 pages.
        belegung.AddRange(Enumerable.Repeat((_g.Seite, _g.Seite),
            bloecke.Count + (int)(_platz.BelegtIn(bereich) / _g.Seite) + 64));
        if (!_platz.Passt(von, belegung)) return false;
        // Während des Verschiebens wird nichts im zu räumenden Bereich vergeben.
        _platz.Grenze = von;
        try
        {
            foreach (var (bid, _, _) in bloecke)
                VerschiebeBlock(bid);
            _nbt.MarkiereIn(von, bis);
            _bbt.MarkiereIn(von, bis);
            // The first commit writes the moved state while the region still exists. The check
            // below then proves nothing remains at or after its start before the second commit
            // shrinks the file.
            Uebernimm();
        }
        finally { _platz.Grenze = null; }
        if (_bbt.Alle().Any(e => BinaryPrimitives.ReadUInt64LittleEndian(e.AsSpan(8)) >= (ulong)von)
            || BinaryPrimitives.ReadUInt64LittleEndian(_kopf.AsSpan(224)) >= (ulong)von
            || BinaryPrimitives.ReadUInt64LittleEndian(_kopf.AsSpan(240)) >= (ulong)von)
            throw new InvalidOperationException($"Im Bereich {bereich} liegt nach dem Verschieben noch ein Block.");
        _platz.EntferneLetzten();
        Uebernimm();
        return true;
    }

    /// <summary>Verschiebt einen Block samt Signatur an einen freien Platz außerhalb des letzten Bereichs.</summary>
    private void VerschiebeBlock(ulong bid)
    {
        Anfangen();
        var e = _bbt.Hole(bid) ?? throw new InvalidDataException($"Block {bid:X} fehlt im Blockbaum.");
        var ort = (long)BinaryPrimitives.ReadUInt64LittleEndian(e.AsSpan(8));
        var groesse = BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(16));
        var gerundet = _g.Platz(groesse);
        var rohblock = new byte[gerundet];
        _datei.Position = ort;
        _datei.ReadExactly(rohblock);
        // Die Signatur hängt an Ort und Kennung; die Prüfsumme des Inhalts bleibt gültig.
        var neu = _platz.Belege(gerundet, _g.BlockEinheit);
        // The signature depends on the new place, so it must be rewritten. The content bytes and
        // their checksum stay unchanged.
        BinaryPrimitives.WriteUInt16LittleEndian(rohblock.AsSpan(gerundet - _g.BlockAnhang + 2),
            Signatur((ulong)neu, bid));
        _datei.Position = neu;
        _datei.Write(rohblock);
        var neuerEintrag = e.ToArray();
        BinaryPrimitives.WriteUInt64LittleEndian(neuerEintrag.AsSpan(8), (ulong)neu);
        _bbt.Setze(bid, neuerEintrag);
        // The old place is freed only after the entry points to the new one.
        _platz.Gib(ort, gerundet);
        _lesen = null;
    }

    /// <summary>Schließt die geöffnete Datei nicht; sie gehört dem Aufrufer.</summary>
    public void Dispose() => _lesen = null;

    /// <summary>Inhalt eines Blocks ohne Auflösung seiner Kindblöcke; gepackte Blöcke werden entpackt.</summary>
    private byte[] Roh(ulong bid)
    {
        var e = _bbt.Hole(bid) ?? throw new InvalidDataException($"Block {bid:X} fehlt im Blockbaum.");
        var gesamt = new byte[BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(16))];
        _datei.Position = (long)BinaryPrimitives.ReadUInt64LittleEndian(e.AsSpan(8));
        _datei.ReadExactly(gesamt);
        var inhalt = Inhalt(e);
        // A content length no larger than the stored size means an unpacked block. A larger one
        // means zlib data is inflated to that length. For the Unicode layout, Inhalt reads the
        // same field as the size, so a block is never inflated there.
        if (inhalt <= gesamt.Length) return gesamt;
        var rein = new byte[inhalt];
        using var s = new ZLibStream(new MemoryStream(gesamt), CompressionMode.Decompress);
        s.ReadExactly(rein);
        return rein;
    }

    /// <summary>Inhaltslänge eines Blockbaum-Eintrags.</summary>
    private int Inhalt(byte[] e) =>
        BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(_g.IstVierK ? 18 : 16));

    protected override void Vergeben(uint nid)
    {
        var art = (int)(nid & 0x1F);
        // Keeps the counter above every index seen: nid 226 (art 2, index 7) lifts the art-2
        // counter to at least 8.
        _naechsteNid[art] = uint.Max(_naechsteNid[art], (nid >> 5) + 1);
    }

    protected override ulong NaechsterBlock(bool intern)
    {
        Anfangen();
        // Eine Kennung wird nie ein zweites Mal benutzt.
        var bid = (long)_naechsterBlock | (intern ? 2 : 0);
        _naechsterBlock += 4;
        return (ulong)bid;
    }

    protected override long Belege(int groesse, int ausrichtung) => _platz.Belege(groesse, ausrichtung);

    protected override void Schreibe(long ort, byte[] daten)
    {
        // The file is grown to the allocated end, so writes that land before that end still leave
        // the whole area present.
        if (_datei.Length < _platz.Ende) _datei.SetLength(_platz.Ende);
        _datei.Position = ort;
        _datei.Write(daten);
    }

    protected override void Gebaut(ulong bid, long ort, ushort groesse)
    {
        var e = new byte[24];
        BinaryPrimitives.WriteUInt64LittleEndian(e, bid);
        BinaryPrimitives.WriteUInt64LittleEndian(e.AsSpan(8), (ulong)ort);
        BinaryPrimitives.WriteUInt16LittleEndian(e.AsSpan(16), groesse);
        // The 4K layout holds content length separately; for a block written unpacked it equals
        // the stored size.
        if (_g.IstVierK) BinaryPrimitives.WriteUInt16LittleEndian(e.AsSpan(18), groesse);  // cbInternals
        // A new block starts with one reader.
        BinaryPrimitives.WriteUInt16LittleEndian(e.AsSpan(_g.CRefOrt), 2);                 // cRef
        _bbt.Setze(bid, e);
        _lesen = null;
    }

    private static NbtEintrag Eintrag(byte[] e) => new(
        (uint)BinaryPrimitives.ReadUInt64LittleEndian(e),
        BinaryPrimitives.ReadUInt64LittleEndian(e.AsSpan(8)),
        BinaryPrimitives.ReadUInt64LittleEndian(e.AsSpan(16)),
        BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(24)));

    private static IEnumerable<ulong> Kinder(byte[] b)
    {
        var n = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(2));
        // Type 1 lists child identifiers. Type 2 at level 0 yields the data and subnode block of
        // each 24-byte entry, skipping its leading identifier. Other types yield nothing.
        if (b[0] == 1) for (var i = 0; i < n; i++) yield return BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(8 + 8 * i));
        else if (b[0] == 2 && b[1] == 0)
            // Unterknoten-Block Stufe 0: Daten- und Unterknotenblock je Eintrag.
            for (var i = 0; i < n; i++)
            {
                yield return BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(8 + 24 * i + 8));
                yield return BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(8 + 24 * i + 16));
            }
        else if (b[0] == 2) for (var i = 0; i < n; i++) yield return BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(8 + 16 * i + 8));
    }

    /// <summary>Belegte Stellen: die Seiten beider Bäume und alle Blöcke.</summary>
    private List<(long ort, int groesse)> Belegung()
    {
        var liste = new List<(long, int)>();
        foreach (var wz in new[] { Zahl(224), Zahl(240) })
            Seiten((long)wz, liste);
        foreach (var e in _bbt.Alle())
        {
            var groesse = BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(16));
            liste.Add(((long)BinaryPrimitives.ReadUInt64LittleEndian(e.AsSpan(8)), _g.Platz(groesse)));
        }
        return liste;
    }

    private void Seiten(long ort, ICollection<(long, int)> liste) => Seiten(ort, liste, null);

    private void Seiten(long ort, ICollection<(long, int)> liste, int? ebeneDarueber)
    {
        liste.Add((ort, _g.Seite));
        var seite = new byte[_g.Seite];
        _datei.Position = ort;
        _datei.ReadExactly(seite);
        var (anzahl, _, ebene) = _g.Aufbau(seite);
        // Jede Kindseite liegt eine Ebene tiefer als ihre Elternseite.
        if (ebeneDarueber is { } darueber && ebene >= darueber)
            throw new InvalidDataException($"Baumseite bei {ort:X} liegt nicht unter ihrer Elternseite.");
        for (var i = 0; ebene > 0 && i < anzahl; i++)
            Seiten(
                (long)BinaryPrimitives.ReadUInt64LittleEndian(seite.AsSpan(i * 24 + 16)), liste, ebene);
    }

    /// <summary>
    /// The first change clears header byte 248 and writes the header with a flush before any block
    /// or page is touched. An interrupted run therefore leaves a header that Oeffne treats as
    /// having untrusted maps, so the next open rebuilds free space from the trees.
    /// </summary>
    private void Anfangen()
    {
        if (_angefangen) return;
        _angefangen = true;
        _kopf[248] = 0;
        SchreibeKopf();
    }

    private PstNdb Zwischenstand()
    {
        // Builds roots for reading without touching the header, which still names the committed
        // roots.
        var (_, nbtWurzel) = _nbt.Schreibe();
        var (_, bbtWurzel) = _bbt.Schreibe();
        return PstNdb.Oeffne(_datei, nbtWurzel, bbtWurzel);
    }

    private void SchreibeKopf()
    {
        // Both checksums cover byte 248 and the changed fields, so every header write must
        // recompute them. The second one, stored at 524, starts at 8 and spans 516 bytes, so it
        // ends right before its own field.
        BinaryPrimitives.WriteUInt32LittleEndian(_kopf.AsSpan(4), MsgNamen.Crc(_kopf.AsSpan(8, 471)));
        BinaryPrimitives.WriteUInt32LittleEndian(_kopf.AsSpan(524), MsgNamen.Crc(_kopf.AsSpan(8, 516)));
        _datei.Position = 0;
        _datei.Write(_kopf);
        _datei.Flush();
    }

    private ulong Zahl(int o) => BinaryPrimitives.ReadUInt64LittleEndian(_kopf.AsSpan(o));
    private void Setze(int o, ulong wert) => BinaryPrimitives.WriteUInt64LittleEndian(_kopf.AsSpan(o), wert);
}
