/*
 * Maintains OST lookup tables and hands out 8-byte identifiers, always through a PstAenderung. A
 * folder's table is a heap of type 140 holding a sorted tree with 8-byte keys and 4-byte node
 * values. Its node comes from the folder nid by replacing the low 5 bits with 0x14; for example,
 * 0x122 becomes 0x134. The search-folder list is a flat array of 32-bit nids. Identifiers come in
 * blocks of 512 counters, whose next value and free count are kept as two node properties. Every
 * change reads the node, rebuilds its data, frees the old block with Gib and stores the node
 * again.
 */
using System.Buffers.Binary;
using System.IO;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Pflegt die Zuordnungstabellen einer OST-Datei und vergibt neue Kennungen.</summary>
internal static class PstOstZuordnung
{
    /// <summary>Der Eigenschaftsschlüssel der Kennung einer Nachricht.</summary>
    public const ushort Schluessel = 0x67F4;

    /// <summary>Der Knoten der Ordnerzuordnung.</summary>
    public const uint Ordnerzuordnung = 0x821;
    /// <summary>Der Knoten der Ordnertabelle.</summary>
    public const uint Ordnertabelle = 0x841;
    /// <summary>Der Knoten der Liste der Suchordner.</summary>
    public const uint Suchbereich = 0x261;

    /// <summary>Die Anzahl Kennungen in einem Block.</summary>
    public const int Block = 512;
    /// <summary>Die nächste Kennung und die restlichen Kennungen des Blocks.</summary>
    private const ushort Naechste = 0x661F, Frei = 0x6620;

    /// <summary>Die Kennung aus den Eigenschaften einer Nachricht.</summary>
    public static byte[]? SchluesselVon(IEnumerable<MapiProperty> werte)
        => werte.FirstOrDefault(p => p.PropertyId == Schluessel)?.Value switch
        {
            PstRohWert { Daten.Length: 8 } r => r.Daten,
            long l => BitConverter.GetBytes(l),
            byte[] { Length: 8 } a => a,
            _ => null,
        };

    /// <summary>Entfernt die Zuordnung eines Schlüssels aus der Zuordnung eines Ordners.</summary>
    public static void Entferne(PstAenderung a, uint ordner, byte[] schluessel)
        => EntferneAus(a, (ordner & ~0x1Fu) | 0x14, schluessel);

    /// <summary>Trägt einen Schlüssel mit seiner Nachricht in die Zuordnung eines Ordners ein.</summary>
    public static void Fuege(PstAenderung a, uint ordner, byte[] schluessel, uint nachricht)
        => FuegeIn(a, (ordner & ~0x1Fu) | 0x14, schluessel, nachricht);

    /// <summary>
    /// RemoveAll returns the number removed, so a table that lacks the key is not rewritten.
    /// </summary>
    public static void EntferneAus(PstAenderung a, uint zuordnung, byte[] schluessel)
        => Aendere(a, zuordnung, saetze => saetze.RemoveAll(s => s.Item1.AsSpan().SequenceEqual(schluessel)) > 0);

    public static void FuegeIn(PstAenderung a, uint zuordnung, byte[] schluessel, uint knoten)
    {
        var wert = new byte[4];
        // The value stores the message node with its low 5 bits cleared.
        BinaryPrimitives.WriteUInt32LittleEndian(wert, knoten & ~0x1Fu);
        Aendere(a, zuordnung, saetze =>
        {
            // Drops any earlier record for this key first, so each key appears at most once.
            saetze.RemoveAll(s => s.Item1.AsSpan().SequenceEqual(schluessel));
            saetze.Add((schluessel, wert));
            return true;
        });
    }

    /// <summary>Die Seiten einer leeren Zuordnung.</summary>
    public static List<byte[]> Leer(PstGeometrie g)
    {
        var bau = new PstHeapBau(140, g);
        return bau.Seiten(bau.Baum(8, 4, []));
    }

    /// <summary>Vergibt die nächste Kennung aus dem Block eines Knotens.</summary>
    public static byte[]? NeueKennung(PstAenderung a, uint knoten)
    {
        // Unlike the table updates, which quietly skip a missing node, this throws.
        if (a.Knoten(knoten) is not { } eintrag)
            throw new InvalidDataException($"Knoten {knoten:X} fehlt.");
        var props = PstLtp.Eigenschaften(new PstKnoten(a.Lesen, eintrag), true);
        var vorhanden = Acht(props, Naechste);
        var rest = Rest(props, Frei);
        // Without a current counter, or once the free count reaches 0, a fresh block of 512 starts
        // at NaechsterBlock.
        if (vorhanden is null || rest <= 0)
        {
            vorhanden = Kennung(NaechsterBlock(a));
            rest = Block;
        }
        props.RemoveAll(p => p.PropertyId is Naechste or Frei);
        // Returns the current identifier and stores its successor. Example: counter 1024 with 512
        // free returns 1024 and stores 1025 with 511 free.
        props.Add(new(Naechste, 0x14, new PstRohWert(Kennung(Zaehler(vorhanden) + 1)), null));
        props.Add(new(Frei, 3, rest - 1, null));
        a.SetzeKnoten(PstLtpAenderung.SchreibeEigenschaften(a, eintrag, props));
        return vorhanden;
    }

    /// <summary>
    /// Only builds the properties of a fresh block with all 512 counters free; it does not store
    /// them.
    /// </summary>
    public static MapiProperty[] NeuerBlock(PstAenderung a) => [
        new(Naechste, 0x14, new PstRohWert(Kennung(NaechsterBlock(a))), null),
        new(Frei, 3, Block, null),
    ];

    /// <summary>Der Anfang des nächsten freien Kennungsblocks.</summary>
    public static ulong NaechsterBlock(PstAenderung a)
    {
        ulong j = 0;
        // Looks at node 33 and at every node whose low 5 bits are 2. Only identifiers whose first
        // two bytes read as 1 count, which is the form Kennung produces.
        foreach (var eintrag in a.AlleKnoten().Where(e => e.Nid == 33 || (e.Nid & 0x1F) == 2))
        {
            var props = PstLtp.Eigenschaften(new PstKnoten(a.Lesen, eintrag), true);
            if (Acht(props, Naechste) is { } k && BinaryPrimitives.ReadUInt16LittleEndian(k) == 1)
                j = Math.Max(j, Zaehler(k) + (ulong)Math.Max(0, Rest(props, Frei)));
        }
        // Rounds up to a whole block. Example: 1030 becomes 1536, and 0 stays 0.
        return (j + Block - 1) / Block * Block;
    }

    public static byte[] Kennung(ulong zaehler)
    {
        var d = new byte[8];
        // Layout: byte 0 is 1, byte 1 is 0, and bytes 2–7 hold the low 48 bits of the counter,
        // big-endian. Example: 0x1234 gives 01 00 00 00 00 00 12 34.
        d[0] = 1;
        for(int i=0;i<6;i++)
            d[7 - i] = (byte)(zaehler >>8*i);
        return d;
    }

    /// <summary>
    /// Reverses Kennung by reading bytes 2–7 big-endian; the span must hold at least 8 bytes.
    /// </summary>
    public static ulong Zaehler(ReadOnlySpan<byte> kennung)
    {
        ulong j = 0;
        for (int i = 2; i < 8; i++)
            j = (j << 8) | kennung[i];
        return j;
    }

    /// <summary>Nimmt einen Ordner in die Liste der Suchordner auf oder entfernt ihn daraus.</summary>
    public static void SucheFuege(PstAenderung a, uint ordner) => AendereSuche(a, liste => liste.Add(ordner | 1));
    /// <summary>
    /// Adding does not check for duplicates; removing ignores the lowest bit, so ordner and ordner
    /// | 1 both match.
    /// </summary>
    public static void SucheEntferne(PstAenderung a, uint ordner) => AendereSuche(a, liste => liste.RemoveAll(n => (n & ~1u) == (ordner & ~1u)));
    private static void AendereSuche(PstAenderung a, Action<List<uint>> aendern)
    {
        if (a.Knoten(Suchbereich) is not { } eintrag)
            return;
        var bytes = new PstKnoten(a.Lesen, eintrag).AmStueck();
        // Reads the data as 4-byte little-endian values; fewer than 4 trailing bytes are dropped.
        var liste = Enumerable.Range(0, bytes.Length / 4).Select(i => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4 * i))).ToList();
        aendern(liste);
        var neu = new byte[4 * liste.Count];
        for (int i = 0; i < liste.Count; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(neu.AsSpan(4 * i), liste[i]);
        a.Gib(eintrag.BidDaten);
        // An empty list leaves the node with data block 0.
        a.SetzeKnoten(eintrag with { BidDaten = neu.Length == 0 ? 0 : a.Daten(neu) });
    }

    private static void Aendere(PstAenderung a, uint zuordnung, Func<List<(byte[], byte[])>, bool> aendern)
    {
        if (a.Knoten(zuordnung) is not { } eintrag)
            return;
        var heap = new PstHeap(new PstKnoten(a.Lesen, eintrag));
        var kopf = heap.Hole(heap.Wurzel);
        // Anything other than a type-140 heap whose tree header carries 8-byte keys and 4-byte
        // values is left unchanged.
        if (heap.Art != 140 || kopf.Length < 8 || kopf[0] != 181 || kopf[1] != 8 || kopf[2] != 4)
            return;
        var saetze = heap.Baum(heap.Wurzel);
        if (!aendern(saetze))
            return;
        // Records are sorted by their key bytes before the tree is rebuilt.
        saetze.Sort((x, y) => x.Item1.AsSpan().SequenceCompareTo(y.Item1));
        var neu = new PstHeapBau(140, a.Geometrie);
        var seiten = neu.Seiten(neu.Baum(8, 4, saetze));
        a.Gib(eintrag.BidDaten);
        a.SetzeKnoten(eintrag with { BidDaten = a.Daten(seiten) });
    }

    // ----- Hilfen -----

    private static byte[]? Acht(List<MapiProperty> props, ushort id) =>
        props.FirstOrDefault(p => p.PropertyId == id)?.Value switch
        {
            PstRohWert { Daten.Length: 8 } r => r.Daten, long l => BitConverter.GetBytes(l), _ => null,
        };
    /// <summary>
    /// Reads a free count from a raw value of at least 4 bytes or from an int; a missing property
    /// gives 0, which NeueKennung treats as an exhausted block.
    /// </summary>
    private static int Rest(List<MapiProperty> props, ushort id) =>
        props.FirstOrDefault(p => p.PropertyId == id)?.Value switch { PstRohWert { Daten.Length: >= 4 } r =>
            BinaryPrimitives.ReadInt32LittleEndian(r.Daten), int i => i, _ => 0 };
}
