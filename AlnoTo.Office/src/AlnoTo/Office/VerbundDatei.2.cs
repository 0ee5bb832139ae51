/*
 * Reads an OLE compound file (CFB) that is held fully in memory. The constructor checks the header
 * and builds the FAT from the header and the DIFAT sectors. It then reads the directory chain into
 * two parallel lists and loads the MiniFAT and the mini stream. A stream is read from full sectors
 * through the FAT or from 64-byte minisectors through the MiniFAT; the size cutoff stored in the
 * header picks which. The directory tree is built lazily on first access to Wurzel, and every
 * chain or tree walk has a counter or visited set, so looping data ends in InvalidDataException
 * instead of running forever.
 */
using System.Buffers.Binary;

// Verbunddokument des OLE-Verbunds (CFB): Kopf, FAT, MiniFAT, Verzeichnis und Stroeme.

namespace AlnoTo.Office;

/// <summary>
/// Verbunddokument des OLE-Verbunds (CFB): Kopf mit Kennung, FAT- und MiniFAT-Ketten,
/// Verzeichnisbaum und Stroeme. Nur Leser.
/// </summary>
public sealed class VerbundDatei
{
    private static System.ReadOnlySpan<byte> Kennung => new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
    /// <summary>
    /// Chain markers from the FAT: following a chain stops at either one.
    /// </summary>
    private const uint EndeDerKette = 0xFFFFFFFE;
    private const uint Frei = 0xFFFFFFFF;

    private readonly byte[] _daten;
    private readonly int _sektorGroesse;
    private readonly uint[] _fat;
    private readonly uint[] _miniFat;
    private readonly byte[] _miniStrom;
    /// <summary>
    /// Stream size cutoff read from the header: smaller streams live in the mini stream, equal or
    /// larger ones in normal sectors.
    /// </summary>
    private readonly uint _miniGrenze;
    /// <summary>
    /// Directory entries in file order; index n here and in _baum describe the same entry, so both
    /// lists must always be filled together.
    /// </summary>
    private readonly List<(string Name, int Art, uint Start, long Groesse)> _eintraege = new();
    /// <summary>
    /// Left sibling, right sibling and child index for each directory entry; values not below the
    /// entry count mean "none".
    /// </summary>
    private readonly List<(uint Links, uint Rechts, uint Kind)> _baum = new();
    private VerbundKnoten? _wurzel;

    private VerbundDatei(byte[] daten)
    {
        _daten = daten;
        // The 512 bytes cover the header fields read below, up to the header DIFAT table at offset
        // 76 + 109 * 4 = 512.
        if (daten.Length < 512 || !daten.AsSpan(0, 8).SequenceEqual(Kennung))
        {
            throw new InvalidDataException("Kein OLE-Verbunddokument (Kennung fehlt).");
        }

        // The header stores the sector size as a power of two: 9 gives 512-byte sectors, 12 gives
        // 4096-byte sectors.
        ushort zweier = BinaryPrimitives.ReadUInt16LittleEndian(daten.AsSpan(30));
        if (zweier != 9 && zweier != 12)
        {
            throw new InvalidDataException("Das Verbunddokument nennt eine ungueltige Sektorgroesse.");
        }

        _sektorGroesse = 1 << zweier;
        _miniGrenze = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(56));
        // Order matters: LiesKette needs _fat and _sektorGroesse, and _miniStrom below needs
        // _eintraege from LiesVerzeichnis.
        _fat = LiesFat();
        // The directory chain has no stored length, so it is read to its end marker with no byte
        // limit.
        byte[] verzeichnis = LiesKette(BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(48)), long.MaxValue);
        LiesVerzeichnis(verzeichnis);
        byte[] miniFatBytes = LiesKette(BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(60)), long.MaxValue);
        _miniFat = new uint[miniFatBytes.Length / 4];
        for (int n = 0; n < _miniFat.Length; n++)
        {
            _miniFat[n] = BinaryPrimitives.ReadUInt32LittleEndian(miniFatBytes.AsSpan(n * 4));
        }

        // The mini stream is the sector chain of the first directory entry, used only when that
        // entry has type 5; otherwise any mini read fails as out of range.
        _miniStrom = _eintraege.Count > 0 && _eintraege[0].Art == 5
            ? LiesKette(_eintraege[0].Start, _eintraege[0].Groesse) : Array.Empty<byte>();
    }

    /// <summary>Ob die Daten mit der Verbund-Kennung beginnen.</summary>
    public static bool IstVerbunddatei(ReadOnlySpan<byte> daten) => daten.StartsWith(Kennung);

    /// <summary>Oeffnet ein Verbunddokument aus einem Bytefeld.</summary>
    public static VerbundDatei Oeffne(byte[] daten) => new(daten);

    /// <summary>Namen aller Stromknoten, in Verzeichnisreihenfolge.</summary>
    public IEnumerable<string> Stroeme => _eintraege.Where(e => e.Art == 2).Select(e => e.Name);

    /// <summary>Inhalt eines Stroms, gesucht ohne Beachtung der Gross- und Kleinschreibung;
    /// <c>null</c>, wenn er fehlt.</summary>
    public byte[]? LiesStrom(string name)
    {
        foreach (var eintrag in _eintraege)
        {
            if (eintrag.Art == 2 && string.Equals(eintrag.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                // Example with a cutoff of 4096: a 100-byte stream takes two 64-byte minisectors,
                // 128 bytes, trimmed to 100.
                return eintrag.Groesse < _miniGrenze ? LiesMiniKette(eintrag.Start, eintrag.Groesse)
                    : LiesKette(eintrag.Start, eintrag.Groesse);
            }
        }

        return null;
    }

    /// <summary>Wurzel des gesamten Verzeichnisbaums.</summary>
    public VerbundKnoten Wurzel => _wurzel ??= Knoten(0, 0);

    private VerbundKnoten Knoten(uint nummer, int tiefe)
    {
        // Bounds recursion, since each storage child calls Knoten one level deeper.
        if (tiefe > 64)
        {
            throw new InvalidDataException("Der Verzeichnisbaum ist zu tief verschachtelt.");
        }

        var (name, art, start, groesse) = _eintraege[(int)nummer];
        if (art == 2)
        {
            // Stream data is not read here; the delegate rereads the chain on each access to
            // Daten.
            return new VerbundKnoten(name, false, Array.Empty<VerbundKnoten>(),
                () => groesse < _miniGrenze ? LiesMiniKette(start, groesse) : LiesKette(start, groesse));
        }

        var kinder = new List<VerbundKnoten>();
        var gesehen = new HashSet<uint>();
        var stapel = new Stack<uint>();
        // Siblings form a binary tree hanging off the child index; the loop walks it in order
        // (left, node, right) with an explicit stack, so children come out in tree order.
        uint wurzel = _baum[(int)nummer].Kind;
        bool Gueltig(uint n) => n < _eintraege.Count;
        while (true)
        {
            while (Gueltig(wurzel))
            {
                // A repeated index means a cycle among the sibling links of this storage.
                if (!gesehen.Add(wurzel))
                {
                    throw new InvalidDataException("Der Verzeichnisbaum läuft im Kreis.");
                }

                stapel.Push(wurzel);
                wurzel = _baum[(int)wurzel].Links;
            }

            if (stapel.Count == 0)
            {
                break;
            }

            uint eintrag = stapel.Pop();
            int stelle = _eintraege[(int)eintrag].Art;
            // Only storages (1) and streams (2) become children; any other type is skipped, but
            // its right subtree is still walked.
            if (stelle == 1 || stelle == 2)
            {
                kinder.Add(Knoten(eintrag, tiefe + 1));
            }

            wurzel = _baum[(int)eintrag].Rechts;
        }

        return new VerbundKnoten(name, true, kinder, () => Array.Empty<byte>());
    }

    // --- Kopf und FAT ------------------------------------------------------

    private int SektorZahl => Math.Max(0, _daten.Length / _sektorGroesse - 1);

    private uint[] LiesFat()
    {
        uint fatAnzahl = BinaryPrimitives.ReadUInt32LittleEndian(_daten.AsSpan(44));
        if (fatAnzahl > SektorZahl + 1)
        {
            throw new InvalidDataException("Das Verbunddokument nennt mehr FAT-Sektoren, als es Sektoren gibt.");
        }

        var fatSektoren = new List<uint>();
        // The header holds up to 109 FAT sector numbers; free entries are skipped instead of
        // counted.
        for (int n = 0; n < 109 && fatSektoren.Count < fatAnzahl; n++)
        {
            uint eintrag = BinaryPrimitives.ReadUInt32LittleEndian(_daten.AsSpan(76 + n * 4));
            if (eintrag != Frei)
            {
                fatSektoren.Add(eintrag);
            }
        }

        uint difat = BinaryPrimitives.ReadUInt32LittleEndian(_daten.AsSpan(68));
        int difatFuenf = 0;
        while (fatSektoren.Count < fatAnzahl && difat != EndeDerKette && difat != Frei)
        {
            // The DIFAT sector count is bounded by the file's sector count to stop a looping
            // chain.
            if (++difatFuenf > SektorZahl + 1)
            {
                throw new InvalidDataException("Die DIFAT-Kette laeuft im Kreis.");
            }

            ReadOnlySpan<byte> s = Sektor(difat);
            // Each DIFAT sector holds sector numbers in all but its last four bytes, which hold
            // the next DIFAT sector; with 512-byte sectors that is 127 entries and the link at
            // offset 508.
            int eintraege = _sektorGroesse / 4 - 1;
            for (int n = 0; n < eintraege && fatSektoren.Count < fatAnzahl; n++)
            {
                uint eintrag = BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(n * 4));
                if (eintrag != Frei)
                {
                    fatSektoren.Add(eintrag);
                }
            }

            difat = BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(eintraege * 4));
        }

        // The FAT is the concatenation of its sectors, 128 entries per 512-byte sector, indexed by
        // sector number.
        var fat = new uint[fatSektoren.Count * (_sektorGroesse / 4)];
        for (int n = 0; n < fatSektoren.Count; n++)
        {
            ReadOnlySpan<byte> s = Sektor(fatSektoren[n]);
            for (int i = 0; i < _sektorGroesse / 4; i++)
            {
                fat[n * (_sektorGroesse / 4) + i] = BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(i * 4));
            }
        }

        return fat;
    }

    private ReadOnlySpan<byte> Sektor(uint nummer)
    {
        // The +1 skips the header slot, so sector 0 starts at byte 512 with 512-byte sectors or at
        // byte 4096 with 4096-byte sectors.
        long versatz = (nummer + 1L) * _sektorGroesse;
        // Numbers from 0xFFFFFFFA upward are refused, so the marker values can never be read as
        // sector offsets.
        if (nummer >= 0xFFFFFFFA || versatz + _sektorGroesse > _daten.Length)
        {
            throw new InvalidDataException($"Der Sektor {nummer} liegt ausserhalb der Datei.");
        }

        return _daten.AsSpan((int)versatz, _sektorGroesse);
    }

    private byte[] LiesKette(uint start, long hoechstens)
    {
        using var strom = new MemoryStream();
        uint kette = start;
        int zaehler = 0;
        // Whole sectors are collected until the limit is reached, then trimmed: a 1000-byte stream
        // reads two 512-byte sectors and returns 1000 bytes.
        while (kette != EndeDerKette && kette != Frei && strom.Length < hoechstens)
        {
            // A chain cannot be longer than the FAT has entries, so one more step means a cycle.
            if (++zaehler > _fat.Length + 1)
            {
                throw new InvalidDataException("Eine Sektorkette laeuft im Kreis.");
            }

            strom.Write(Sektor(kette));
            if (kette >= _fat.Length)
            {
                throw new InvalidDataException($"Der Sektor {kette} steht nicht in der FAT.");
            }

            kette = _fat[kette];
        }

        byte[] daten = strom.ToArray();
        return hoechstens < daten.Length ? daten[..(int)hoechstens] : daten;
    }

    private byte[] LiesMiniKette(uint start, long groesse)
    {
        using var strom = new MemoryStream();
        uint kette = start;
        int zaehler = 0;
        while (kette != EndeDerKette && kette != Frei && strom.Length < groesse)
        {
            if (++zaehler > _miniFat.Length + 1)
            {
                throw new InvalidDataException("Eine Minisektor-Kette laeuft im Kreis.");
            }

            // Minisectors are fixed 64-byte slices of the mini stream, addressed by index.
            long versatz = (long)kette * 64;
            if (kette >= _miniFat.Length || versatz + 64 > _miniStrom.Length)
            {
                throw new InvalidDataException($"Der Minisektor {kette} liegt ausserhalb des Ministroms.");
            }

            strom.Write(_miniStrom, (int)versatz, 64);
            kette = _miniFat[kette];
        }

        byte[] daten = strom.ToArray();
        return groesse < daten.Length ? daten[..(int)groesse] : daten;
    }

    private void LiesVerzeichnis(byte[] verzeichnis)
    {
        // Each directory entry is 128 bytes; a trailing partial entry is ignored.
        for (int versatz = 0; versatz + 128 <= verzeichnis.Length; versatz += 128)
        {
            Span<byte> eintrag = verzeichnis.AsSpan(versatz, 128);
            byte art = eintrag[66];
            // The name length is in bytes and includes the two-byte terminator, which is why 2 is
            // subtracted; lengths outside 2 to 64 give an empty name.
            ushort namelaenge = BinaryPrimitives.ReadUInt16LittleEndian(eintrag[64..]);
            string name = namelaenge is >= 2 and <= 64
                ? System.Text.Encoding.Unicode.GetString(eintrag[..(namelaenge - 2)]) : string.Empty;
            uint start = BinaryPrimitives.ReadUInt32LittleEndian(eintrag[116..]);
            // With 512-byte sectors only the low 32 bits of the size are used; with 4096-byte
            // sectors the 64-bit size is capped at int.MaxValue so it fits the array slices.
            long groesse = _sektorGroesse == 512
                ? BinaryPrimitives.ReadUInt32LittleEndian(eintrag[120..])
                : (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(eintrag[120..]), int.MaxValue);
            _eintraege.Add((name, art, start, groesse));
            _baum.Add((
                BinaryPrimitives.ReadUInt32LittleEndian(eintrag[68..]),
                BinaryPrimitives.ReadUInt32LittleEndian(eintrag[72..]),
                BinaryPrimitives.ReadUInt32LittleEndian(eintrag[76..])));
        }
    }
}

/// <summary>
/// Knoten des Verzeichnisbaums einer Verbunddatei: Speicher oder Strom.
/// </summary>
public sealed class VerbundKnoten
{
    /// <summary>
    /// Called on every access to Daten, so a file-backed node rereads its chain each time.
    /// </summary>
    private readonly Func<byte[]> _daten;

    /// <summary>Neuer Knoten der angegebenen Gestalt.</summary>
    /// <param name="name">Name des Knotens.</param>
    /// <param name="istSpeicher">Ob der Knoten ein Verzeichnis ist.</param>
    /// <param name="kinder">Unterknoten in Verzeichnisreihenfolge.</param>
    /// <param name="daten">Fabrik fuer den Strominhalt.</param>
    public VerbundKnoten(string name, bool istSpeicher, IReadOnlyList<VerbundKnoten> kinder,
        Func<byte[]> daten)
    {
        Name = name;
        IstSpeicher = istSpeicher;
        Kinder = kinder;
        _daten = daten;
    }

    /// <summary>Neuer Verzeichnisknoten mit den angegebenen Kindern.</summary>
    public static VerbundKnoten Speicher(string name, IEnumerable<VerbundKnoten> kinder)
    {
        // The spread copies the sequence into a new list once, so later changes to the source do
        // not affect Kinder.
        return new VerbundKnoten(name, true, [.. kinder], () => Array.Empty<byte>());
    }

    /// <summary>Neuer Stromknoten mit dem angegebenen Inhalt.</summary>
    public static VerbundKnoten Strom(string name, byte[] daten) =>
        new(name, false, Array.Empty<VerbundKnoten>(), () => daten);

    /// <summary>Name des Knotens.</summary>
    public string Name { get; }

    /// <summary>Ob der Knoten ein Verzeichnis ist.</summary>
    public bool IstSpeicher { get; }

    /// <summary>Unterknoten in Verzeichnisreihenfolge.</summary>
    public IReadOnlyList<VerbundKnoten> Kinder { get; }

    /// <summary>Inhalt des Stromknotens.</summary>
    public byte[] Daten => _daten();

    /// <summary>Unterknoten mit dem angegebenen Namen, ohne Beachtung der Gross- und
    /// Kleinschreibung; ist er nicht vorhanden, kommt <c>null</c> zurueck.</summary>
    public VerbundKnoten? Kind(string name) =>
        Kinder.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
}
