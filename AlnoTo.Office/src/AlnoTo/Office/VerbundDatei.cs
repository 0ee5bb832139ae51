/*
 * Reads a compound file held fully in memory. The constructor checks the header, builds the FAT
 * from header and DIFAT, reads the directory through the FAT, then loads the mini FAT and the mini
 * stream of entry 0. Streams are fetched by name with LiesStrom or through the tree from Wurzel,
 * whose stream nodes read data only when Daten is accessed. Chain walks are bounded by counters
 * and the tree walk by a visited set and a depth limit, so malformed input raises
 * InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Office;

/// <summary>
/// Lesender Zugriff auf OLE-Compound-Dateien (MS-CFB), der Container, die als solche
/// erkannt wurden. FAT- und Mini-FAT-Ketten werden gegen Zyklen abgesichert.
/// </summary>
public sealed class VerbundDatei
{
    private const uint ende = 0xFFFF_FFFE;
    private const uint frei = 0xFFFF_FFFF;

    private readonly byte[] daten;
    private readonly int sektorGroesse;
    private readonly uint[] fat;
    private readonly uint[] miniFat;
    private readonly byte[] miniStrom;
    /// <summary>
    /// Streams smaller than this header value are read from the mini stream in 64-byte units, and
    /// larger ones from regular sectors.
    /// </summary>
    private readonly uint miniGrenze;
    private VerbundKnoten? wurzel;

    /// <summary>
    /// These are parallel lists indexed by directory entry id. verzeichnis holds name, type, start
    /// sector and size, and baum holds the left-sibling, right-sibling and child ids.
    /// </summary>
    private readonly List<(string Name, int Typ, uint Start, long Groesse)> verzeichnis = [];
    private readonly List<(uint Links, uint Rechts, uint Unter)> baum = [];

    private VerbundDatei(byte[] daten)
    {
        this.daten = daten;
        // Order matters below: the FAT must exist before any Kette call, the directory before the
        // mini stream, and the mini FAT before MiniKette.
        if (daten.Length < 512 || !IstVerbunddatei(daten))
        {
            throw new InvalidDataException("Der Stream ist kein Compound-File.");
        }
        var zweierpotenz = BinaryPrimitives.ReadUInt16LittleEndian(daten.AsSpan(30));
        // Only exponents 9 and 12 are accepted, giving 512- or 4096-byte sectors.
        if (zweierpotenz is not (9 or 12))
        {
            throw new InvalidDataException("Die Sektorgröße ist in Compound-Files ungültig.");
        }
        sektorGroesse = 1 << zweierpotenz;
        miniGrenze = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(56));
        fat = LiesFat();
        // The directory chain is read with unlimited size, so it ends only at a terminator or the
        // cycle guard.
        LiesVerzeichnis(this.Kette(BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(48)), long.MaxValue));
        var miniFatIds = this.Kette(BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(60)), long.MaxValue);
        // Every four bytes form one mini-FAT entry; trailing bytes that fill no entry are ignored.
        miniFat = new uint[miniFatIds.Length / 4];
        for (var i = 0; i < miniFat.Length; i++)
        {
            miniFat[i] = BinaryPrimitives.ReadUInt32LittleEndian(miniFatIds.AsSpan(i * 4));
        }
        // Only a type-5 entry 0 supplies the mini stream, cut to its size. Otherwise it stays
        // empty and reading any nonempty small stream throws.
        miniStrom = verzeichnis.Count > 0 && verzeichnis[0].Typ == 5
            ? Kette(verzeichnis[0].Start, verzeichnis[0].Groesse) : [];
    }

    private static ReadOnlySpan<byte> Signatur => [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>Prüft die Compound-File-Signatur eines Rohstroms.</summary>
    public static bool IstVerbunddatei(ReadOnlySpan<byte> daten) => daten.StartsWith(Signatur);

    /// <summary>Öffnet einen in den Speicher gelesenen Verbund.</summary>
    public static VerbundDatei Oeffne(byte[] daten) => new(daten);

    /// <summary>Namen der Datenströme in Containerreihenfolge.</summary>
    public IEnumerable<string> Stroeme => verzeichnis.Where(v => v.Typ == 2).Select(v => v.Name);

    /// <summary>Liest den Dateninhalt eines Datenstroms exakt anhand seiner Länge.</summary>
    public byte[]? LiesStrom(string name)
    {
        // Type 2 marks a stream; the first case-insensitive name match wins, wherever it sits in
        // the tree.
        foreach (var (eintrag, typ, start, groesse) in verzeichnis)
        {
            if (typ == 2 && string.Equals(eintrag, name, StringComparison.OrdinalIgnoreCase))
            {
                return groesse < miniGrenze ? MiniKette(start, groesse) : Kette(start, groesse);
            }
        }
        return null;
    }

    /// <summary>Wurzel des Storage-Baumes mit tolerantem Einlesen normwidriger Knoten.</summary>
    public VerbundKnoten Wurzel => wurzel ??= Einlese(0);

    /// <summary>
    /// Storages collect children in order (left subtree, node, right subtree) from their child id,
    /// using an explicit stack. Recursion into child storages stops past depth 64. Wurzel caches
    /// only a successful result, so a failure is thrown again on each access.
    /// </summary>
    private VerbundKnoten Einlese(uint id, int tiefe = 0)
    {
        if (tiefe > 64)
        {
            throw new InvalidDataException("Der Containerbaum ist zu tief verschachtelt.");
        }
        var (name, typ, start, groesse) = verzeichnis[(int)id];
        if (typ == 2)
        {
            // Stream data is captured lazily, and each Daten access walks the chain again.
            return new VerbundKnoten(name, false, [], () => groesse < miniGrenze
                ? MiniKette(start, groesse) : Kette(start, groesse));
        }
        List<VerbundKnoten> kinder = [];
        var gesehen = new HashSet<uint>();
        var offen = new Stack<uint>();
        var knoten = baum[(int)id].Unter;
        // Ids at or above the directory count, sentinels included, end a branch. The visited set
        // rejects an id reached twice in one sibling tree.
        while (offen.Count > 0 || Gueltig(knoten))
        {
            while (Gueltig(knoten))
            {
                if (!gesehen.Add(knoten))
                {
                    throw new InvalidDataException("Im Containerbaum existiert ein Zyklus.");
                }
                offen.Push(knoten);
                knoten = baum[(int)knoten].Links;
            }
            var aktuell = offen.Pop();
            // Only types 1 and 2 become children; entries of other types are skipped, but their
            // right siblings are still visited.
            if (verzeichnis[(int)aktuell].Typ is 1 or 2)
            {
                kinder.Add(Einlese(aktuell, tiefe + 1));
            }
            knoten = baum[(int)aktuell].Rechts;
        }
        return new VerbundKnoten(name, true, kinder, () => []);
    }

    private bool Gueltig(uint id) => id < verzeichnis.Count;

    private byte[] MiniKette(uint start, long groesse)
    {
        using var ziel = new MemoryStream();
        var sektor = start;
        var wachhund = 0;
        while (sektor is not ende and not frei && ziel.Length < groesse)
        {
            // A valid chain has at most as many steps as the mini FAT has entries, so more steps
            // count as a cycle.
            if (++wachhund > miniFat.Length + 1)
            {
                throw new InvalidDataException("Eine Mini-FAT-Kette ist zyklisch.");
            }
            // Mini sectors are 64 bytes, so mini sector 3 starts at byte 192 of the mini stream.
            var position = (long)sektor * 64;
            if (sektor >= miniFat.Length || position + 64 > miniStrom.Length)
            {
                throw new InvalidDataException($"Der Mini-Sektor {sektor} ist außerhalb des Mini-Streams.");
            }
            ziel.Write(miniStrom, (int)position, 64);
            sektor = miniFat[sektor];
        }
        var bytes = ziel.ToArray();
        // Whole units are read and then cut: a 100-byte stream reads two mini sectors (128 bytes)
        // and returns the first 100.
        return groesse < bytes.Length ? bytes[..(int)groesse] : bytes;
    }

    private uint[] LiesFat()
    {
        var anzahl = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(44));
        // The header's FAT sector count may exceed the file's sector count by at most one.
        if (anzahl > (uint)(Sektorenzahl + 1))
        {
            throw new InvalidDataException("Der FAT-Header verweist auf zu viele FAT-Sektoren.");
        }
        var difat = new List<uint>();
        // The header holds up to 109 FAT sector ids from offset 76, and free slots are skipped.
        for (var i = 0; i < 109 && difat.Count < anzahl; i++)
        {
            var eintrag = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(76 + i * 4));
            if (eintrag != frei)
            {
                difat.Add(eintrag);
            }
        }
        var naechste = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(68));
        var wachhund = 0;
        while (difat.Count < anzahl && naechste is not ende and not frei)
        {
            if (++wachhund > Sektorenzahl + 1)
            {
                throw new InvalidDataException("Die DIFAT-Kette ist zyklisch.");
            }
            var sektor = Sektor(naechste);
            // Each DIFAT sector holds sektorGroesse / 4 - 1 ids (127 for 512-byte sectors), and
            // its last four bytes name the next DIFAT sector.
            var eintraegeJeSektor = sektorGroesse / 4 - 1;
            for (var i = 0; i < eintraegeJeSektor && difat.Count < anzahl; i++)
            {
                var eintrag = BinaryPrimitives.ReadUInt32LittleEndian(sektor.Slice(i * 4));
                if (eintrag != frei)
                {
                    difat.Add(eintrag);
                }
            }
            naechste = BinaryPrimitives.ReadUInt32LittleEndian(sektor.Slice(eintraegeJeSektor * 4));
        }
        // Each FAT sector contributes sektorGroesse / 4 entries, so two 512-byte FAT sectors give
        // 256 entries.
        var fat = new uint[difat.Count * (sektorGroesse / 4)];
        for (var i = 0; i < difat.Count; i++)
        {
            var sektor = Sektor(difat[i]);
            for (var j = 0; j < sektorGroesse / 4; j++)
            {
                fat[i * (sektorGroesse / 4) + j] = BinaryPrimitives.ReadUInt32LittleEndian(sektor.Slice(j * 4));
            }
        }
        return fat;
    }

    private ReadOnlySpan<byte> Sektor(uint id)
    {
        // The first sektorGroesse bytes are skipped, so with 512-byte sectors sector 0 starts at
        // byte 512; ids from 0xFFFFFFFA upward are rejected.
        var position = (id + 1) * sektorGroesse;
        if (id >= 0xFFFFFFFA || position + sektorGroesse > daten.Length)
        {
            throw new InvalidDataException($"Der Sektor {id} liegt außerhalb der Datei.");
        }
        return daten.AsSpan((int)position, sektorGroesse);
    }

    private byte[] Kette(uint start, long groesse)
    {
        using var ziel = new MemoryStream();
        var sektor = start;
        var wachhund = 0;
        // The loop stops at a terminator or once groesse bytes are collected, so long.MaxValue
        // reads the whole chain.
        while (sektor is not ende and not frei && ziel.Length < groesse)
        {
            if (++wachhund > fat.Length + 1)
            {
                throw new InvalidDataException("Eine FAT-Kette ist zyklisch.");
            }
            ziel.Write(Sektor(sektor));
            if (sektor >= fat.Length)
            {
                throw new InvalidDataException($"Der Sektor {sektor} ist außerhalb der FAT.");
            }
            sektor = fat[sektor];
        }
        var bytes = ziel.ToArray();
        // For example, a 700-byte stream with 512-byte sectors reads 1024 bytes and returns the
        // first 700.
        return groesse < bytes.Length ? bytes[..(int)groesse] : bytes;
    }

    /// <summary>
    /// A 4096-byte file with 512-byte sectors gives 7, since the first block is not counted.
    /// </summary>
    private int Sektorenzahl => Math.Max(0, daten.Length / sektorGroesse - 1);

    private void LiesVerzeichnis(byte[] strom)
    {
        // Directory entries are 128 bytes each; a partial entry at the end of the chain is
        // ignored.
        for (var offset = 0; offset + 128 <= strom.Length; offset += 128)
        {
            var eintrag = strom.AsSpan(offset, 128);
            var typ = eintrag[66];
            var namensBytes = BinaryPrimitives.ReadUInt16LittleEndian(eintrag[64..]);
            // The stored length counts bytes including a two-byte terminator, so 12 yields 10
            // bytes, or five UTF-16 characters. Lengths outside 2..64 give an empty name.
            var name = namensBytes is >= 2 and <= 64
                ? Encoding.Unicode.GetString(eintrag[..(namensBytes - 2)])
                : string.Empty;
            var start = BinaryPrimitives.ReadUInt32LittleEndian(eintrag[116..]);
            // With 512-byte sectors only the low 32 bits of the size are read; otherwise the
            // 64-bit size is clamped to int.MaxValue.
            var groesse = sektorGroesse == 512
                ? BinaryPrimitives.ReadUInt32LittleEndian(eintrag[120..])
                : (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(eintrag[120..]), int.MaxValue);
            verzeichnis.Add((name, typ, start, groesse));
            baum.Add((BinaryPrimitives.ReadUInt32LittleEndian(eintrag[68..]),
                BinaryPrimitives.ReadUInt32LittleEndian(eintrag[72..]),
                BinaryPrimitives.ReadUInt32LittleEndian(eintrag[76..])));
        }
    }
}

/// <summary>Knoten des Containerbaumes; Daten werden erst beim Zugriff geladen.</summary>
public sealed class VerbundKnoten(string name, bool istSpeicher, IReadOnlyList<VerbundKnoten> kinder,
    Func<byte[]> daten)
{
    public string Name { get; } = name;
    public bool IstSpeicher { get; } = istSpeicher;
    public IReadOnlyList<VerbundKnoten> Kinder { get; } = kinder;
    /// <summary>
    /// The delegate runs on every access, so a node read from the file rereads its chain each time,
    /// while a node from Strom returns the same captured array.
    /// </summary>
    public byte[] Daten => daten();

    /// <summary>Findet ein direktes Kind ohne Groß-/Kleinschreibung.</summary>
    public VerbundKnoten? Kind(string name) => Kinder.FirstOrDefault(
        k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Erzeugt einen virtuellen Storage für gemäß Dateiformat zusammengehörige Teile.</summary>
    public static VerbundKnoten Speicher(string name, IEnumerable<VerbundKnoten> kinder) =>
        new(name, true, [.. kinder], static () => []);

    /// <summary>Erzeugt einen virtuellen Datenstrom aus bereits gelesenen Bytes.</summary>
    public static VerbundKnoten Strom(string name, byte[] daten) =>
        new(name, false, [], () => daten);
}
