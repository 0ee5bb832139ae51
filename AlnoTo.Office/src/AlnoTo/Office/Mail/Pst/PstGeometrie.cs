using System.Buffers.Binary;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Die Maße einer Unicode-PST (512-Byte-Seiten, 64-Byte-Blockeinheit) oder ihrer 4K-Fassung
/// (4096-Byte-Seiten, 512-Byte-Blockeinheit): Seiten, Blöcke, Belegungsbereiche und Heap-Kennungen.</summary>
internal sealed class PstGeometrie
{
    /// <summary>Unicode-PST, <c>wVer</c> 23.</summary>
    public static readonly PstGeometrie Unicode = new(false);

    /// <summary>Unicode-4K, <c>wVer</c> 36.</summary>
    public static readonly PstGeometrie VierK = new(true);

    private PstGeometrie(bool vierK)
    {
        IstVierK = vierK;
        Seite = vierK ? 4096 : 512;
        SeiteAnhang = vierK ? 4072 : 496;
        SeiteDaten = vierK ? 4056 : 488;
        BlockEinheit = vierK ? 512 : 64;
        BlockAnhang = vierK ? 24 : 16;
        BlockNutzlast = vierK ? 65536 - 24 : 8192 - 16;
        KarteBytes = SeiteAnhang;
        Bereich = (long)KarteBytes * 8 * BlockEinheit;
        // Die erste AMap folgt der Seite der Dichteliste (0x4200 bzw. 132 KiB).
        ErsterBereich = vierK ? 136L * 1024 : 0x4400;
        MeisteBereiche = (int)((50L << 30) / Bereich);
    }

    public bool IstVierK { get; }

    /// <summary>Wo der Referenzzähler (cRef) in einem Eintrag des Blockbaums steht; die 4K-Fassung führt davor noch die entpackte Größe.</summary>
    public int CRefOrt => IstVierK ? 20 : 18;

    /// <summary>Bytes je Seite (Baum- und Kartenseiten).</summary>
    public int Seite { get; }

    /// <summary>Wo der Seitenanhang beginnt (ptype, ptypeRepeat, wSig, dwCRC, bid).</summary>
    public int SeiteAnhang { get; }

    /// <summary>Platz für die Einträge einer Baumseite; danach stehen cEnt, cEntMax, cbEnt, cLevel.</summary>
    public int SeiteDaten { get; }

    /// <summary>Die Ausrichtung der Blöcke und die Einheit eines Bits der AMap.</summary>
    public int BlockEinheit { get; }

    /// <summary>Größe des Blockanhangs (cb, wSig, dwCRC, bid).</summary>
    public int BlockAnhang { get; }

    /// <summary>Die meisten Nutzbytes eines Blocks.</summary>
    public int BlockNutzlast { get; }

    /// <summary>Bytes der Belegungskarte einer AMap-Seite.</summary>
    public int KarteBytes { get; }

    /// <summary>Bytes, die eine AMap beschreibt.</summary>
    public long Bereich { get; }

    /// <summary>Lage der ersten AMap.</summary>
    public long ErsterBereich { get; }

    /// <summary>Höchstzahl der Bereiche (etwa 50 GB).</summary>
    public int MeisteBereiche { get; }

    /// <summary>Höchstzahl der Zuteilungen einer Heap-Seite (11 Bit der HID).</summary>
    public int MeisteZuteilungen => 2047;

    /// <summary>Die Position des <paramref name="k"/>. Bereichs, also seiner AMap.</summary>
    public long Anfang(int k) => ErsterBereich + k * Bereich;

    /// <summary>Die Kartenseiten am Anfang des Bereichs: die AMap, jede achte eine PMap, dazu FMap und FPMap.</summary>
    public int Kartenseiten(int k)
    {
        var n = 1;
        if (k % 8 == 0) n++;
        if (k >= 128 && (k - 128) % 496 == 0) n++;
        if (k >= 1024 && (k - 1024) % (496 * 8) == 0) n++;
        return n;
    }

    /// <summary>Platz eines Blocks mit <paramref name="groesse"/> Nutzbytes samt Anhang, auf die Blockeinheit gerundet.</summary>
    public int Platz(int groesse) => (groesse + BlockAnhang + BlockEinheit - 1) / BlockEinheit * BlockEinheit;

    /// <summary>Die HID der <paramref name="index"/>. Zuteilung (ab 1) auf Heap-Seite <paramref name="seite"/>.</summary>
    public uint Hid(int seite, int index) => (uint)seite << 16 | (uint)index << 5;

    /// <summary>Anzahl der Einträge, ihre Größe und die Stufe einer Baumseite.</summary>
    public (int Anzahl, int Eintrag, int Ebene) Aufbau(byte[] seite) => IstVierK
        ? (BinaryPrimitives.ReadUInt16LittleEndian(seite.AsSpan(SeiteDaten)), seite[SeiteDaten + 4], seite[SeiteDaten + 5])
        : (seite[SeiteDaten], seite[SeiteDaten + 2], seite[SeiteDaten + 3]);

    /// <summary>Baut eine Seite: Einträge, Zähler und den Seitenanhang mit Signatur und Prüfsumme.</summary>
    public byte[] BaueSeite(byte art, byte ebene, int groesse, int max, IReadOnlyList<byte[]> eintraege, ulong ort, ulong bid)
    {
        var s = new byte[Seite];
        for (var i = 0; i < eintraege.Count; i++)
            eintraege[i].CopyTo(s, i * groesse);
        if (IstVierK)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(SeiteDaten), (ushort)eintraege.Count);
            BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(SeiteDaten + 2), (ushort)max);
            s[SeiteDaten + 4] = (byte)groesse;
            s[SeiteDaten + 5] = ebene;
        }
        else
        {
            s[SeiteDaten] = (byte)eintraege.Count;
            s[SeiteDaten + 1] = (byte)max;
            s[SeiteDaten + 2] = (byte)groesse;
            s[SeiteDaten + 3] = ebene;
        }
        Anhang(s, art, PstBlockSchreiber.Signatur(ort, bid), bid);
        return s;
    }

    /// <summary>Schreibt den Seitenanhang; die Prüfsumme deckt alles vor ihm.</summary>
    public void Anhang(byte[] seite, byte art, ushort signatur, ulong bid)
    {
        seite[SeiteAnhang] = seite[SeiteAnhang + 1] = art;
        BinaryPrimitives.WriteUInt16LittleEndian(seite.AsSpan(SeiteAnhang + 2), signatur);
        BinaryPrimitives.WriteUInt32LittleEndian(seite.AsSpan(SeiteAnhang + 4), MsgNamen.Crc(seite.AsSpan(0, SeiteAnhang)));
        BinaryPrimitives.WriteUInt64LittleEndian(seite.AsSpan(SeiteAnhang + 8), bid);
    }
}
