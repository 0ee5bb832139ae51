/*
 * Serializes a tree of VerbundKnoten nodes into a version 3 compound file with 512-byte sectors.
 * Sammle flattens the tree into a list of directory entries, and Baue links the siblings of each
 * storage into a balanced red-black tree. Schreibe places streams shorter than 4096 bytes into
 * 64-byte mini sectors and larger ones into regular sectors through Fuege. It then appends the
 * ministream, mini FAT and directory, solves the FAT and DIFAT sizes, and writes the header, data
 * sectors, FAT and DIFAT in that order.
 */
namespace AlnoTo.Office;

using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;

/// <summary>Schreibt Compound-File-Dokumente aus einem <see cref="VerbundKnoten"/>-Baum.</summary>
public static class VerbundSchreiber
{
    private const int Sektor = 512;
    private const int MiniSektor = 64;
    /// <summary>
    /// Streams shorter than this many bytes go into the ministream, and the same value is written
    /// to the header as the mini stream cutoff.
    /// </summary>
    private const int MiniGrenze = 4096;
    /// <summary>
    /// Chain and sector markers of the compound file format: end of chain, free slot, sector
    /// holding FAT, sector holding DIFAT; Frei also means no sibling or child in directory entries.
    /// </summary>
    private const uint Ende = 0xFFFFFFFE;
    private const uint Frei = 0xFFFFFFFF;
    private const uint FatSektor = 0xFFFFFFFD;
    private const uint DifatSektor = 0xFFFFFFFC;
    private const uint KeinEintrag = 0xFFFFFFFF;
    public static void Schreibe(VerbundKnoten wurzel, Stream ziel)
    {
        ArgumentNullException.ThrowIfNull(wurzel);
        ArgumentNullException.ThrowIfNull(ziel);
        // The root entry has type 5 and sits at index 0; each list index becomes that entry's
        // directory ID, which the sibling and child links refer to.
        List<Eintrag> eintraege = [new Eintrag(wurzel, 5)];
        Sammle(eintraege, 0);
        MemoryStream mini = new();
        List<uint> miniFat = [];
        List<byte[]> sektoren = [];
        List<(int Start, int Anzahl)> kettenVorlage = [];
        // Only streams (type 2) carry data; storages keep start 0 and size 0 in the directory.
        foreach (Eintrag eintrag in eintraege.Where(e => e.Typ == 2))
        {
            eintrag.Groesse = eintrag.Daten.Length;
            if (eintrag.Daten.Length == 0)
            {
                eintrag.Start = Ende; continue;
            }
            if (eintrag.Daten.Length < MiniGrenze)
            {
                // The mini FAT index stays equal to the mini sector index because every append
                // adds exactly anzahl sectors and anzahl entries. Example: a 100-byte stream added
                // when mini holds 128 bytes gets start 2 and anzahl 2, is padded with 28 zero
                // bytes, and adds the entries 3 and Ende.
                int start = (int)(mini.Length / MiniSektor);
                int anzahl = (eintrag.Daten.Length + MiniSektor - 1) / MiniSektor;
                mini.Write(eintrag.Daten);
                mini.Write(new byte[anzahl * MiniSektor - eintrag.Daten.Length]);
                for (int i = 0; i < anzahl; i++)
                {
                    miniFat.Add(i == anzahl - 1 ? Ende : (uint)(start + i + 1));
                }
                eintrag.Start = (uint)start;
            }
            else
            {
                // A large stream occupies consecutive regular sectors; its chain is only recorded
                // here and is filled into the FAT once the FAT size is known.
                eintrag.Start = (uint)sektoren.Count;
                kettenVorlage.Add((sektoren.Count, Fuege(sektoren, eintrag.Daten)));
            }
        }
        byte[] ministream = mini.ToArray();
        int miniErsterSektor = sektoren.Count;
        int miniAnzahl = ministream.Length == 0 ? 0 : Fuege(sektoren, ministream);
        if (miniAnzahl > 0)
        {
            kettenVorlage.Add((miniErsterSektor, miniAnzahl));
        }
        // The root entry's start and size describe the ministream, which is itself stored as an
        // ordinary sector chain.
        eintraege[0].Start = miniAnzahl > 0 ? (uint)miniErsterSektor : Ende;
        eintraege[0].Groesse = ministream.Length;
        int miniFatErsterSektor = sektoren.Count;
        int miniFatAnzahl = miniFat.Count == 0 ? 0 : Fuege(sektoren, Bytes(miniFat));
        if (miniFatAnzahl > 0)
        {
            kettenVorlage.Add((miniFatErsterSektor, miniFatAnzahl));
        }
        int verzeichnisErsterSektor = sektoren.Count;
        int verzeichnisAnzahl = Fuege(sektoren, Verzeichnis(eintraege));
        kettenVorlage.Add((verzeichnisErsterSektor, verzeichnisAnzahl));
        // Data sectors are numbered 0 to basis-1, excluding the header; FAT sectors follow at
        // basis, then DIFAT sectors.
        int basis = sektoren.Count;
        int fatAnzahl = 0, difatAnzahl = 0;
        // The FAT must also map its own sectors and the DIFAT sectors. One FAT sector holds 128
        // entries, the header lists 109 FAT sectors, and each DIFAT sector lists 127 more. The
        // loop repeats until the counts stop changing. Example: basis 300 gives 3 FAT sectors, and
        // then 303 sectors still need 3, so the loop stops.
        while (true)
        {
            int belegt = basis + fatAnzahl + difatAnzahl;
            int benoetigt = (belegt + 128 - 1) / 128;
            int neueFat = benoetigt <= 109 ? 0 : (benoetigt - 109 + 127 - 1) / 127;
            if (benoetigt == fatAnzahl && neueFat == difatAnzahl)
            {
                break;
            }
            fatAnzahl = benoetigt;
            difatAnzahl = neueFat;
        }
        // The FAT fills whole sectors; slots past the used sectors stay Frei.
        uint[] fat = Enumerable.Repeat(Frei, fatAnzahl * 128).ToArray();
        foreach ((int start, int anzahl) in kettenVorlage)
        {
            for (int i = 0; i < anzahl; i++)
            {
                // Each chain links every sector to the next one and ends with Ende, which is valid
                // because Fuege always appends sectors contiguously.
                fat[start + i] = i == anzahl - 1 ? Ende : (uint)(start + i + 1);
            }
        }
        for (int i = 0; i < fatAnzahl; i++)
        {
            fat[basis + i] = FatSektor;
        }
        for (int i = 0; i < difatAnzahl; i++)
        {
            fat[basis + fatAnzahl + i] = DifatSektor;
        }
        // Header fields at fixed offsets: minor version 0x3E, major version 3, byte order mark
        // 0xFFFE, sector shift 9 (512 bytes), mini sector shift 6 (64 bytes), then the FAT,
        // directory, mini FAT and DIFAT locations and counts.
        byte[] kopf = new byte[Sektor];
        Span<byte> w = kopf.AsSpan();
        byte[] signatur = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];
        signatur.CopyTo(w);
        BinaryPrimitives.WriteUInt16LittleEndian(w[24..], 0x3E);
        BinaryPrimitives.WriteUInt16LittleEndian(w[26..], 3);
        BinaryPrimitives.WriteUInt16LittleEndian(w[28..], 0xFFFE);
        BinaryPrimitives.WriteUInt16LittleEndian(w[30..], 9);
        BinaryPrimitives.WriteUInt16LittleEndian(w[32..], 6);
        BinaryPrimitives.WriteUInt32LittleEndian(w[44..], (uint)fatAnzahl);
        BinaryPrimitives.WriteUInt32LittleEndian(w[48..], (uint)verzeichnisErsterSektor);
        BinaryPrimitives.WriteUInt32LittleEndian(w[56..], (uint)MiniGrenze);
        BinaryPrimitives.WriteUInt32LittleEndian(w[60..], miniFatAnzahl > 0 ? (uint)miniFatErsterSektor : Ende);
        BinaryPrimitives.WriteUInt32LittleEndian(w[64..], (uint)miniFatAnzahl);
        BinaryPrimitives.WriteUInt32LittleEndian(w[68..], difatAnzahl > 0 ? (uint)(basis + fatAnzahl) : Ende);
        BinaryPrimitives.WriteUInt32LittleEndian(w[72..], (uint)difatAnzahl);
        // The first 109 FAT sector numbers go into the header; unused slots are Frei.
        for (int i = 0; i < 109; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(w[(76 + i * 4)..], i < fatAnzahl ? (uint)(basis + i) : Frei);
        }
        ziel.Write(kopf);
        foreach (byte[] sektor in sektoren)
        {
            ziel.Write(sektor);
        }
        // The FAT is written directly after the data sectors, so its sectors land at index basis,
        // matching the FatSektor marks above.
        ziel.Write(Bytes(fat));
        // DIFAT sectors continue listing FAT sectors from number 109 onward; the last slot of each
        // block links to the next DIFAT sector, or holds Ende in the final one.
        int naechsteFat = 109;
        for (int d = 0; d < difatAnzahl; d++)
        {
            uint[] block = new uint[128];
            for (int i = 0; i < 127; i++)
            {
                block[i] = naechsteFat < fatAnzahl ? (uint)(basis + naechsteFat++) : Frei;
            }
            block[127] = d == difatAnzahl - 1 ? Ende : (uint)(basis + fatAnzahl + d + 1);
            ziel.Write(Bytes(block));
        }
    }
    /// <summary>
    /// Runs Schreibe into a memory stream and returns the whole file as an array.
    /// </summary>
    public static byte[] Bytes(VerbundKnoten wurzel)
    {
        using MemoryStream ziel = new();
        Schreibe(wurzel, ziel);
        return ziel.ToArray();
    }
    /// <summary>
    /// Orders names shorter-first and compares equal-length names by their invariant upper-case
    /// characters, so "Zz" sorts before "aaa". Sammle uses it both to sort siblings and to detect
    /// names that differ only in case.
    /// </summary>
    public static int Vergleiche(string a, string b)
    {
        if (a.Length != b.Length)
        {
            return a.Length.CompareTo(b.Length);
        }
        for (int i = 0; i < a.Length; i++)
        {
            int c = char.ToUpper(a[i], System.Globalization.CultureInfo.InvariantCulture).CompareTo(char.ToUpper(b[i], System.Globalization.CultureInfo.InvariantCulture));
            if (c != 0)
            {
                return c;
            }
        }
        return 0;
    }
    /// <summary>
    /// Appends all children of one storage as consecutive entries and only then recurses into the
    /// child storages, so siblings always receive adjacent IDs.
    /// </summary>
    private static void Sammle(List<Eintrag> eintraege, int index)
    {
        List<VerbundKnoten> kinder = [.. eintraege[index].Knoten.Kinder.OrderBy(k => k.Name, Comparer<string>.Create(Vergleiche))];
        for (int i = 0; i < kinder.Count; i++)
        {
            string name = kinder[i].Name;
            // Names must be 1 to 31 characters long, which leaves room for the terminating null in
            // the 64-byte UTF-16 name field.
            if (name.Length > 31 || name.Length == 0 || name.IndexOfAny(['/', '\\', ':', '!']) >= 0)
            {
                throw new ArgumentException($"Ungültiger Name im Verbunddokument: '{name}'.");
            }
            // After sorting, names that compare equal are adjacent, so checking neighbours finds
            // every duplicate.
            if (i > 0 && Vergleiche(kinder[i - 1].Name, name) == 0)
            {
                throw new ArgumentException($"Der Name '{name}' steht zweimal im selben Speicher.");
            }
        }
        List<uint> nummern = [];
        foreach (VerbundKnoten kind in kinder)
        {
            nummern.Add((uint)eintraege.Count);
            eintraege.Add(new Eintrag(kind, kind.IstSpeicher ? 1 : 2) { Daten = kind.IstSpeicher ? [] : kind.Daten });
        }
        // Counts the complete levels of the sibling tree, the largest k with 2^k-1 no greater than
        // the child count. Example: 5 children give k = 2, so depths 0 and 1 are black and depth 2
        // is red.
        int ebenen = 0;
        while ((1 << (ebenen + 1)) - 1 <= nummern.Count)
        {
            ebenen++;
        }
        // With no children, Baue gets the range 0 to -1 and returns Frei.
        eintraege[index].Kind = Baue(eintraege, nummern, 0, nummern.Count - 1, 0, ebenen);
        for (int i = 0; i < nummern.Count; i++)
        {
            if (eintraege[(int)nummern[i]].Typ == 1)
            {
                Sammle(eintraege, (int)nummern[i]);
            }
        }
    }
    private static uint Baue(List<Eintrag> eintraege, List<uint> nummern, int von, int bis, int tiefe, int volleEbenen)
    {
        if (von > bis)
        {
            return Frei;
        }
        // Takes the upper middle: von 0 and bis 3 give mitte 2, so the left subtree receives the
        // extra node.
        int mitte = (von + bis + 1) / 2;
        Eintrag eintrag = eintraege[(int)nummern[mitte]];
        eintrag.Schwarz = tiefe < volleEbenen;
        eintrag.Links = Baue(eintraege, nummern, von, mitte - 1, tiefe + 1, volleEbenen);
        eintrag.Rechts = Baue(eintraege, nummern, mitte + 1, bis, tiefe + 1, volleEbenen);
        return nummern[mitte];
    }
    private static byte[] Verzeichnis(List<Eintrag> eintraege)
    {
        // Rounds the entry count up to a multiple of four 128-byte entries, filling whole 512-byte
        // sectors; padding entries are zero apart from Frei links.
        byte[] daten = new byte[((eintraege.Count + 3) / 4) * 4 * 128];
        for (int i = 0; i < daten.Length / 128; i++)
        {
            Span<byte> eintrag = daten.AsSpan(i * 128, 128);
            BinaryPrimitives.WriteUInt32LittleEndian(eintrag[68..], Frei);
            BinaryPrimitives.WriteUInt32LittleEndian(eintrag[72..], Frei);
            BinaryPrimitives.WriteUInt32LittleEndian(eintrag[76..], Frei);
            if (i >= eintraege.Count)
            {
                continue;
            }
            Eintrag e = eintraege[i];
            string name = e.Typ == 5 ? "Root Entry" : e.Knoten.Name;
            Encoding.Unicode.GetBytes(name).CopyTo(eintrag);
            // The length is in bytes and includes the null terminator left by the zeroed buffer:
            // "Root Entry" gives 22.
            BinaryPrimitives.WriteUInt16LittleEndian(eintrag[64..], (ushort)((name.Length + 1) * 2));
            eintrag[66] = (byte)e.Typ;
            eintrag[67] = (byte)(e.Schwarz ? 1 : 0);
            BinaryPrimitives.WriteUInt32LittleEndian(eintrag[68..], e.Links);
            BinaryPrimitives.WriteUInt32LittleEndian(eintrag[72..], e.Rechts);
            BinaryPrimitives.WriteUInt32LittleEndian(eintrag[76..], e.Kind);
            BinaryPrimitives.WriteUInt32LittleEndian(eintrag[116..], e.Typ == 1 ? 0 : e.Start);
            BinaryPrimitives.WriteUInt64LittleEndian(eintrag[120..], (ulong)(e.Typ == 1 ? 0 : e.Groesse));
        }
        return daten;
    }
    /// <summary>
    /// Splits data into 512-byte sectors, zero-padding the last one: 1000 bytes give 2 sectors, the
    /// second holding 488 data bytes. Empty data adds no sectors and returns 0.
    /// </summary>
    private static int Fuege(List<byte[]> sektoren, byte[] daten)
    {
        int anzahl = (daten.Length + Sektor - 1) / Sektor;
        for (int i = 0; i < anzahl; i++)
        {
            byte[] sektor = new byte[Sektor];
            daten.AsSpan(i * Sektor, Math.Min(Sektor, daten.Length - i * Sektor)).CopyTo(sektor);
            sektoren.Add(sektor);
        }
        return anzahl;
    }
    /// <summary>
    /// Encodes the values as little-endian uint32 and pads to a whole sector with 0xFF bytes, so
    /// unused slots read as Frei.
    /// </summary>
    private static byte[] Bytes(IReadOnlyList<uint> werte)
    {
        byte[] daten = new byte[((werte.Count * 4 + Sektor - 1) / Sektor) * Sektor];
        if (daten.Length > werte.Count * 4)
        {
            daten.AsSpan(werte.Count * 4).Fill(0xFF);
        }
        for (int i = 0; i < werte.Count; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(daten.AsSpan(i * 4), werte[i]);
        }
        return daten;
    }
    /// <summary>
    /// A directory entry under construction with type 1 (storage), 2 (stream) or 5 (root); it
    /// starts black, has no siblings or child, and begins with an empty chain.
    /// </summary>
    private sealed class Eintrag(VerbundKnoten knoten, int typ)
    {
        public VerbundKnoten Knoten { get; } = knoten;
        public int Typ { get; } = typ;
        public byte[] Daten { get; set; } = [];
        public uint Links { get; set; } = Frei;
        public uint Rechts { get; set; } = Frei;
        public uint Kind { get; set; } = Frei;
        public bool Schwarz { get; set; } = true;
        public uint Start { get; set; } = Ende;
        public long Groesse { get; set; }
    }
}
