/*
 * Reads allocations out of the heap pages that make up a node's data, and walks the B-tree stored
 * on such a heap. The constructor checks the first page's signature and takes the client signature
 * and the user root from it. Every lookup splits a HID into a page and an index, finds the page
 * map through the page's first two bytes, and cuts the allocation out of the map's offset array.
 * The static helpers are shared with the editing class, which reads its pages the same way.
 */
using System.Buffers.Binary;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Liest einen Heap-on-Node (MS-PST 2.3.1) und die B-Bäume darauf (BTH, 2.3.2).</summary>
internal sealed class PstHeap
{
    private readonly PstKnoten? _knoten;
    private readonly IReadOnlyList<byte[]> _bloecke;

    /// <summary>
    /// Built from a node, the heap can also resolve subnode HNIDs; built from a bare block list,
    /// HoleHnid throws for any subnode.
    /// </summary>
    public PstHeap(PstKnoten knoten) : this(knoten.Bloecke) => _knoten = knoten;

    public PstHeap(IReadOnlyList<byte[]> bloecke)
    {
        _bloecke = bloecke;
        if (bloecke.Count == 0 || bloecke[0].Length < 12 || bloecke[0][2] != 0xEC)
            throw new InvalidDataException("Kein Heap (bSig 0xEC fehlt).");
        Art = bloecke[0][3];
        Wurzel = BinaryPrimitives.ReadUInt32LittleEndian(bloecke[0].AsSpan(4));
    }

    /// <summary>bClientSig: 0xBC Eigenschaften, 0x7C Tabelle, 0xB5 B-Baum, …</summary>
    public byte Art { get; }

    /// <summary>hidUserRoot.</summary>
    public uint Wurzel { get; }

    /// <summary>Die Zuteilung zur HID; HID 0 ist leer.</summary>
    public byte[] Hole(uint hid) => Zuteilung(_bloecke, hid);

    /// <summary>Eine HNID: eine HID im Heap oder, mit gesetzten unteren fünf Bits, ein Unterknoten.</summary>
    public byte[] HoleHnid(uint hnid)
    {
        // Zero low five bits mark a heap ID; any other value is looked up as a subnode NID of the
        // node, and its data comes back as one contiguous array.
        if ((hnid & 0x1F) == 0) return Hole(hnid);
        if (_knoten?.Unterknoten(hnid) is not { } unter)
            throw new InvalidDataException($"Unterknoten {hnid:X} fehlt.");
        return unter.AmStueck();
    }

    /// <summary>Alle Sätze (Schlüssel, Daten) eines BTH, dessen Kopf unter <paramref name="kopf"/> liegt.</summary>
    public List<(byte[] Schluessel, byte[] Daten)> Baum(uint kopf)
    {
        var k = Hole(kopf);
        if (k.Length < 8 || k[0] != 0xB5)
            throw new InvalidDataException($"HID {kopf:X} ist kein B-Baum-Kopf.");
        // The header holds 0xB5, the key size, the data size and the index depth, with the root
        // HID at offset 4.
        int schluessel = k[1], daten = k[2], stufen = k[3];
        var wurzel = BinaryPrimitives.ReadUInt32LittleEndian(k.AsSpan(4));
        var saetze = new List<(byte[] Schluessel, byte[] Daten)>();
        // A key size of 0 or a root of 0 means an empty tree, which yields an empty list rather
        // than an error.
        if (schluessel == 0 || wurzel == 0) return saetze;
        Sammle(wurzel, stufen, schluessel, daten, saetze);
        return saetze;
    }

    private void Sammle(uint hid, int stufe, int schluessel, int daten, List<(byte[] Schluessel, byte[] Daten)> saetze)
    {
        var d = Hole(hid);
        if (stufe == 0)
        {
            // Leaf records are key and data back to back; a tail shorter than one whole record is
            // ignored.
            for (var o = 0; o + schluessel + daten <= d.Length; o += schluessel + daten)
                saetze.Add((d[o..(o + schluessel)], d[(o + schluessel)..(o + schluessel + daten)]));
            return;
        }
        // A level byte above 8 is refused, so a corrupt header cannot drive the recursion without
        // limit.
        if (stufe > 8)
            throw new InvalidDataException("Der B-Baum des Heaps ist zu tief.");
        // Index records hold a key followed by the 4-byte HID of a child one level lower; children
        // are visited in stored order.
        for (var o = 0; o + schluessel + 4 <= d.Length; o += schluessel + 4)
            Sammle(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + schluessel)), stufe - 1, schluessel, daten, saetze);
    }

    /// <summary>Die Zuteilung zur HID in den Heap-Seiten; eine ungültige HID ist ein Fehler der Datei.</summary>
    internal static byte[] Zuteilung(IReadOnlyList<byte[]> bloecke, uint hid)
    {
        if (hid == 0) return [];
        var (seite, index) = Teile(hid);
        if (seite >= bloecke.Count)
            throw new InvalidDataException($"HID {hid:X} zeigt hinter den Heap.");
        var b = bloecke[seite];
        var (von, bis) = Grenzen(b, index, hid);
        return b[von..bis];
    }

    internal static (int Seite, int Index) Teile(uint hid)
    {
        if ((hid & 0x1F) != 0)
            throw new InvalidDataException($"HID {hid:X} ist keine Heap-Kennung.");
        // The page index is the upper 16 bits and the allocation index is bits 5 to 15; for
        // example, 0x00010040 gives page 1, allocation 2.
        return ((int)(hid >> 16), (int)(hid >> 5 & 0x7FF));
    }

    internal static (int Von, int Bis) Grenzen(byte[] b, int index, uint hid)
    {
        if (b.Length < 2)
            throw new InvalidDataException("Heap-Seite ist zu kurz.");
        // The first two bytes of a page give the offset of its map, which holds the allocation
        // count, the free count, then count+1 offsets.
        int karte = BinaryPrimitives.ReadUInt16LittleEndian(b);
        if (karte + 4 > b.Length)
            throw new InvalidDataException("Die Karte der Heap-Seite liegt hinter ihrem Ende.");
        int anzahl = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(karte));
        if (index < 1 || index > anzahl || karte + 4 + 2 * (anzahl + 1) > b.Length)
            throw new InvalidDataException($"HID {hid:X} fehlt im Heap.");
        // Allocation i runs from offset entry i−1 to entry i; for index 1 these sit at karte+4 and
        // karte+6, and both must lie before the map itself.
        int von = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(karte + 2 + 2 * index));
        int bis = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(karte + 4 + 2 * index));
        if (von > bis || bis > karte)
            throw new InvalidDataException($"HID {hid:X} ist beschädigt.");
        return (von, bis);
    }
}
