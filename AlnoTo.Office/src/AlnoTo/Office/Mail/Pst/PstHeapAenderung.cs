/*
 * Edits a heap in place. Each page is parsed from its source block only when it is first touched;
 * after that, reads, replacements, additions and frees work on the in-memory copy. Untouched pages
 * are read straight from the source through the PstHeap helpers. Bloecke rebuilds every changed or
 * new page and leaves null for the rest, so only those need writing back. A change is accepted
 * only if the rebuilt page still fits the geometry's block payload.
 */
using System.Buffers.Binary;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Ändert einen vorhandenen Heap-on-Node (MS-PST 2.3.1) Zuteilung für Zuteilung; nur berührte
/// Seiten werden neu zusammengesetzt, <see cref="Bloecke"/> meldet sie.</summary>
internal sealed class PstHeapAenderung
{
    private readonly IReadOnlyList<byte[]> _quelle;
    private readonly PstGeometrie _g;
    /// <summary>
    /// There is one slot per page, null until Lies parses it; new pages are appended here, so the
    /// list can grow past the source count.
    /// </summary>
    private readonly List<Seite?> _seiten;

    public PstHeapAenderung(IReadOnlyList<byte[]> bloecke, PstGeometrie g)
    {
        _quelle = bloecke;
        _g = g;
        _seiten = [.. Enumerable.Repeat<Seite?>(null, bloecke.Count)];
        if (bloecke.Count == 0 || bloecke[0].Length < 12 || bloecke[0][2] != 0xEC)
            throw new InvalidDataException("Kein Heap (bSig 0xEC fehlt).");
        Art = bloecke[0][3];
        Wurzel = BinaryPrimitives.ReadUInt32LittleEndian(bloecke[0].AsSpan(4));
    }

    /// <summary>bClientSig.</summary>
    public byte Art { get; }

    /// <summary>hidUserRoot.</summary>
    public uint Wurzel { get; }

    /// <summary>Die Zuteilung zur HID.</summary>
    public byte[] Hole(uint hid)
    {
        if (hid == 0) return [];
        var (s, i) = PstHeap.Teile(hid);
        // A parsed page answers from memory, so replaced, added or freed allocations are seen at
        // once; freed ones come back empty.
        if (s < _seiten.Count && _seiten[s] is { } seite)
            return i >= 1 && i <= seite.Zuteilungen.Count ? seite.Zuteilungen[i - 1] : throw new InvalidDataException($"HID {hid:X} fehlt im Heap.");
        return PstHeap.Zuteilung(_quelle, hid);
    }

    /// <summary>Ersetzt eine Zuteilung an ihrer Stelle; <c>false</c>, wenn die Seite sie so nicht fasst.</summary>
    public bool Ersetze(uint hid, byte[] neu)
    {
        var (s, i) = PstHeap.Teile(hid);
        var seite = Lies(s);
        if (i < 1 || i > seite.Zuteilungen.Count)
            throw new InvalidDataException($"HID {hid:X} fehlt im Heap.");
        // Groesse already counts the old allocation, so swapping its length for the new one gives
        // the rebuilt page size, which must fit one block.
        if (seite.Groesse - seite.Zuteilungen[i - 1].Length + neu.Length > _g.BlockNutzlast)
            return false;
        seite.Zuteilungen[i - 1] = neu;
        seite.Geaendert = true;
        return true;
    }

    /// <summary>Legt eine neue Zuteilung an, auf der ersten Seite, die sie fasst, sonst auf einer neuen.</summary>
    public uint Neu(ReadOnlySpan<byte> daten)
    {
        if (daten.Length > PstHeapBau.GroessteZuteilung)
            throw new ArgumentException("Eine Heap-Zuteilung hat höchstens 3580 Bytes.", nameof(daten));
        // Pages are tried from the last one back. A page fits while it has fewer than 2047
        // allocations and its size plus the data plus 2 bytes for the new map offset stays within
        // the block payload. Each probe parses the page it looks at.
        for (var s = _seiten.Count - 1; s >= 0; s--)
        {
            var seite = Lies(s);
            if (seite.Zuteilungen.Count < _g.MeisteZuteilungen && seite.Groesse + daten.Length + 2 <= _g.BlockNutzlast)
                return Haenge(s, seite, daten);
        }
        var neu = _seiten.Count;
        // Page 8 and every 128th page after it (136, 264, …) get a 66-byte zeroed header, the
        // others 2 bytes; the first two bytes are the map offset, which Baue fills in.
        var kopf = new byte[neu % 128 == 8 ? 66 : 2];
        var frisch = new Seite(kopf) { Geaendert = true };
        _seiten.Add(frisch);
        return Haenge(neu, frisch, daten);
    }

    /// <summary>Gibt eine Zuteilung frei; sie bleibt als leere stehen, ihre HID wird nicht wieder vergeben.</summary>
    public void Gib(uint hid)
    {
        var (s, i) = PstHeap.Teile(hid);
        var seite = Lies(s);
        if (i < 1 || i > seite.Zuteilungen.Count)
            throw new InvalidDataException($"HID {hid:X} fehlt im Heap.");
        // The slot stays, so later HIDs on the page keep their index; Baue counts such empty
        // entries as free.
        seite.Zuteilungen[i - 1] = [];
        seite.Geaendert = true;
    }

    /// <summary>Die Heap-Seiten als Blöcke: geänderte und neue zusammengesetzt, unveränderte <c>null</c>.</summary>
    public List<byte[]?> Bloecke() => [.. _seiten.Select((s, i) => s is { Geaendert: true } || i >= _quelle.Count ? s!.Baue() : null)];

    private uint Haenge(int s, Seite seite, ReadOnlySpan<byte> daten)
    {
        seite.Zuteilungen.Add(daten.ToArray());
        seite.Geaendert = true;
        // The index is the 1-based position just appended; for example, a third allocation on page
        // 2 gives 0x00020060.
        return _g.Hid(s, seite.Zuteilungen.Count);
    }

    private Seite Lies(int s)
    {
        if (s >= _seiten.Count)
            throw new InvalidDataException($"Heap-Seite {s} fehlt.");
        if (_seiten[s] is { } da) return da;
        var b = _quelle[s];
        int karte = BinaryPrimitives.ReadUInt16LittleEndian(b);
        int anzahl = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(karte));
        // The header is everything before the first allocation, whose start offset sits at
        // karte+4.
        var kopf = b[..BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(karte + 4))];
        var seite = new Seite(kopf);
        for (var i = 1; i <= anzahl; i++)
        {
            // The HID built from i only serves the error message; the page number plays no part
            // here.
            var (von, bis) = PstHeap.Grenzen(b, i, (uint)(i << 5));
            seite.Zuteilungen.Add(b[von..bis]);
        }
        return (_seiten[s] = seite)!;
    }

    /// <summary>Eine Heap-Seite im Speicher: ihr Kopf (HNHDR, HNPAGEHDR oder HNBITMAPHDR) und die Zuteilungen.</summary>
    private sealed class Seite(byte[] kopf)
    {
        public List<byte[]> Zuteilungen { get; } = [];
        public bool Geaendert { get; set; }

        /// <summary>Bytes der zusammengesetzten Seite: Kopf, Zuteilungen, Ausrichtung, Karte.</summary>
        public int Groesse
        {
            get
            {
                var n = kopf.Length + Zuteilungen.Sum(z => z.Length);
                // For example, a 2-byte header with allocations of 10 and 5 bytes gives 17, padded
                // to 18, plus 4 for the two counts and 6 for three offsets: 28 bytes.
                return n + n % 2 + 4 + 2 * (Zuteilungen.Count + 1);
            }
        }

        public byte[] Baue()
        {
            var puffer = new MemoryStream();
            puffer.Write(kopf);
            // The offsets start with the end of the header, and each allocation adds its own end,
            // giving count+1 entries as the reader expects.
            var karte = new List<ushort> { (ushort)kopf.Length };
            foreach (var z in Zuteilungen)
            {
                puffer.Write(z);
                karte.Add((ushort)puffer.Length);
            }
            // Padding puts the map on an even offset, matching the n % 2 in Groesse.
            if (puffer.Length % 2 == 1) puffer.WriteByte(0);
            var ende = (ushort)puffer.Length;
            puffer.Write(BitConverter.GetBytes((ushort)Zuteilungen.Count));
            // Empty allocations, as left by Gib, are reported as the free count.
            puffer.Write(BitConverter.GetBytes((ushort)Zuteilungen.Count(z => z.Length == 0)));
            foreach (var k in karte) puffer.Write(BitConverter.GetBytes(k));
            var seite = puffer.ToArray();
            // Only now is the map offset known; it overwrites the header's first two bytes, for
            // example with 18 in the 28-byte page above.
            BinaryPrimitives.WriteUInt16LittleEndian(seite, ende);
            return seite;
        }
    }
}
