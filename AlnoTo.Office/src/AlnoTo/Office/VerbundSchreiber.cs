/*
 * Writes a tree of VerbundKnoten as a compound file (OLE structured storage) with 512-byte sectors
 * and 64-byte mini-sectors. AddChildren flattens the tree into a directory list, root first, and
 * links each storage's children as a balanced red-black tree. Schreibe then lays out the sectors
 * in a fixed order: large streams, mini stream, mini FAT, directory, FAT and DIFAT. It records
 * each contiguous run in a chain list so the FAT can be filled at the end, then writes the header
 * before all other sectors.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Office;

public static class VerbundSchreiber
{
    /// <summary>
    /// Streams shorter than MiniStreamCutoff (4096 bytes) go into the mini stream in 64-byte units;
    /// longer ones get whole 512-byte sectors.
    /// </summary>
    private const int SectorSize = 512;
    private const int MiniSectorSize = SectorSize / 8;
    private const int MiniStreamCutoff = SectorSize * 8;
    private const uint EndOfChain = 0xfffffffeU;
    private const uint FreeSector = 0xffffffffU;
    private const uint FatSector = 0xfffffffdU;
    private const uint DifatSector = FatSector - 1;
    private const uint NoStream = 0xffffffffU;

    public static void Schreibe(VerbundKnoten wurzel, Stream ziel)
    {
        ArgumentNullException.ThrowIfNull(wurzel);
        ArgumentNullException.ThrowIfNull(ziel);

        // The root entry (kind 5) always sits at directory index 0, and storages (1) and streams
        // (2) follow in the order AddChildren appends them.
        var knoten = new List<DirectoryEntry> { new(wurzel, 5) };
        AddChildren(knoten, 0);

        var miniStrom = new MemoryStream();
        var miniSektoren = new List<uint>();
        var sektoren = new List<byte[]>();
        // Every run placed in sektoren is contiguous, so a (start, length) pair is enough to
        // rebuild its FAT chain later.
        var kette = new List<(int Start, int Länge)>();
        // Streams are placed in directory order; an empty stream gets no sectors and starts at
        // EndOfChain.
        foreach (var item in knoten.Where(q => q.Kind() == 2))
        {
            item.SetStreamSize(item.Data().Length);
            if (item.Data().Length is 0)
            {
                item.SetStartSector(EndOfChain);
            }
            else if (item.Data().Length < MiniStreamCutoff)
            {
                // wurzelt is the next free mini-sector index; for example, a 100-byte stream takes
                // 2 mini-sectors, 28 zero bytes of padding, and the chain entries wurzelt+1 then
                // EndOfChain.
                var wurzelt = (int)(miniStrom.Length / MiniSectorSize);
                var minisektoren = (item.Data().Length + MiniSectorSize - 1) / MiniSectorSize;
                miniStrom.Write(item.Data());
                miniStrom.Write(new byte[minisektoren * MiniSectorSize - item.Data().Length]);
                for (var i = 0; i < minisektoren; i++)
                {
                    miniSektoren.Add(i == minisektoren - 1 ? EndOfChain : (uint)(wurzelt + i + 1));
                }
                item.SetStartSector((uint)wurzelt);
            }
            else
            {
                item.SetStartSector((uint)sektoren.Count);
                kette.Add((sektoren.Count, AppendSectors(sektoren, item.Data())));
            }
        }

        var mini = miniStrom.ToArray();
        var miniStart = sektoren.Count;
        var miniKette = mini.Length is 0 ? 0 : AppendSectors(sektoren, mini);
        if (miniKette > 0)
        {
            kette.Add((miniStart, miniKette));
        }
        // The root entry carries the mini stream's location and length, because the mini sectors
        // live inside that stream.
        knoten[0].SetStartSector(miniKette > 0 ? (uint)miniStart : EndOfChain);
        knoten[0].SetStreamSize(mini.Length);

        var miniFatStart = sektoren.Count;
        var miniFatKette = miniSektoren.Count is 0 ? 0 : AppendSectors(sektoren, SerializeTable(miniSektoren));
        if (miniFatKette > 0)
        {
            kette.Add((miniFatStart, miniFatKette));
        }

        var dirStart = sektoren.Count;
        var dirKette = AppendSectors(sektoren, SerializeDirectory(knoten));
        kette.Add((dirStart, dirKette));

        // The FAT must also cover its own sectors and the DIFAT sectors, so the loop repeats until
        // the counts stop changing. For example, with 200 data sectors, 200 needs 2 FAT sectors
        // (128 entries each); 202 still needs 2, so the loop stops. Above 109 FAT sectors, each
        // DIFAT sector holds 127 more FAT locations.
        var fatStart0 = sektoren.Count;
        var fat = 0;
        var difat = 0;
        while (true)
        {
            var ben = fatStart0 + fat + difat;
            var fatNeu = (ben + SectorSize / 4 - 1) / (SectorSize / 4);
            var difatNeu = fatNeu <= 109 ? 0 : (fatNeu - 109 + 126) / 127;
            if (fatNeu == fat && difatNeu == difat)
            {
                break;
            }
            fat = fatNeu;
            difat = difatNeu;
        }

        // NoStream has the same value as FreeSector, so every entry that no chain claims stays
        // marked free.
        var fatInhalt = Enumerable.Repeat(NoStream, fat * (SectorSize / 4)).ToArray();
        foreach (var (start, länge) in kette)
        {
            for (var i = 0; i < länge; i++)
            {
                fatInhalt[start + i] = i == länge - 1 ? EndOfChain : (uint)(start + i + 1);
            }
        }
        for (var i = 0; i < fat; i++)
        {
            fatInhalt[fatStart0 + i] = FatSector;
        }
        for (var i = 0; i < difat; i++)
        {
            fatInhalt[fatStart0 + fat + i] = DifatSector;
        }

        // The header holds the version 3 fields: byte order mark, sector shift 9 (512 bytes), mini
        // sector shift 6 (64 bytes), FAT count, and the directory, mini FAT and DIFAT starts.
        var kopf = new byte[SectorSize];
        var span = kopf.AsSpan();
        // These bytes are the fixed compound file signature.
        new byte[] { 0xD0, 0xCF, 17, 224, 161, 177, 26, 225 }.CopyTo(span);
        BinaryPrimitives.WriteUInt16LittleEndian(span[24..], 62);
        BinaryPrimitives.WriteUInt16LittleEndian(span[26..], 3);
        BinaryPrimitives.WriteUInt16LittleEndian(span[28..], 0xFFFE);
        BinaryPrimitives.WriteUInt16LittleEndian(span[30..], 9);
        BinaryPrimitives.WriteUInt16LittleEndian(span[32..], 6);
        BinaryPrimitives.WriteUInt32LittleEndian(span[44..], (uint)fat);
        BinaryPrimitives.WriteUInt32LittleEndian(span[48..], (uint)dirStart);
        BinaryPrimitives.WriteUInt32LittleEndian(span[56..], MiniStreamCutoff);
        BinaryPrimitives.WriteUInt32LittleEndian(span[60..], miniFatKette > 0 ? (uint)miniFatStart : EndOfChain);
        BinaryPrimitives.WriteUInt32LittleEndian(span[64..], (uint)miniFatKette);
        BinaryPrimitives.WriteUInt32LittleEndian(span[68..], difat > 0 ? (uint)(fatStart0 + fat) : EndOfChain);
        BinaryPrimitives.WriteUInt32LittleEndian(span[72..], (uint)difat);
        // The header stores the first 109 FAT sector locations; the unused slots are set to
        // FreeSector.
        for (var i = 0; i < 109; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(span[(76 + i * 4)..], i < fat ? (uint)(fatStart0 + i) : FreeSector);
        }

        ziel.Write(kopf);
        foreach (var sektor in sektoren)
        {
            ziel.Write(sektor);
        }
        // FAT sectors follow the data sectors directly, which matches fatStart0 and the FatSector
        // marks above.
        ziel.Write(SerializeTable(fatInhalt));
        // DIFAT sectors continue the list of FAT locations from index 109, where the header
        // stopped.
        var dinX = 109;
        for (var i = 0; i < difat; i++)
        {
            var fatsektor = new uint[SectorSize / 4];
            for (var j = 0; j < SectorSize / 4 - 1; j++)
            {
                fatsektor[j] = dinX < fat ? (uint)(fatStart0 + dinX++) : FreeSector;
            }
            // The last slot of each DIFAT sector points to the next DIFAT sector, or to EndOfChain
            // in the final one.
            fatsektor[SectorSize / 4 - 1] = i == difat - 1 ? EndOfChain : (uint)(fatStart0 + fat + i + 1);
            ziel.Write(SerializeTable(fatsektor));
        }
    }

    /// <summary>
    /// Writes into a memory buffer and returns the complete file image.
    /// </summary>
    public static byte[] Bytes(VerbundKnoten wurzel)
    {
        using var strom = new MemoryStream();
        Schreibe(wurzel, strom);
        return strom.ToArray();
    }

    /// <summary>
    /// Orders names first by length and only then by their upper-cased characters, so "B" comes
    /// before "AA". This is the sibling order the directory tree needs.
    /// </summary>
    public static int Vergleiche(string a, string b)
    {
        if (a.Length != b.Length)
        {
            return a.Length.CompareTo(b.Length);
        }
        for (var i = 0; i < a.Length; i++)
        {
            var c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[i]));
            if (c != 0)
            {
                return c;
            }
        }
        return 0;
    }

    private static void AddChildren(List<DirectoryEntry> knoten, int index)
    {
        Comparison<string> cmp = Vergleiche;
        // Sorting first lets duplicates, names that differ only in case, be caught by comparing
        // neighbours.
        List<VerbundKnoten> kinder = knoten[index].Node().Kinder
            .OrderBy(q => q.Name, Comparer<string>.Create(cmp)).ToList();
        for (var i = 0; i < kinder.Count; i++)
        {
            var name = kinder[i].Name;
            // Names must be 1 to 31 characters long, so that with the terminator they fit the
            // 64-byte name field.
            if (name.Length is 0 or > 31 || name.IndexOfAny(new[] { '/', '\\', ':', '!' }) >= 0)
            {
                throw new ArgumentException($"Verbundkind {name} ist ungültig.");
            }
            if (i > 0 && Vergleiche(kinder[i - 1].Name, name) is 0)
            {
                throw new ArgumentException($"Verbundkind {name} kommt doppelt vor.");
            }
        }

        // All siblings are appended before any recursion, so one storage's children take
        // contiguous directory indices in sorted order.
        var kindsIndizes = new List<uint>();
        foreach (VerbundKnoten kind in kinder)
        {
            kindsIndizes.Add((uint)knoten.Count);
            var eintrag = new DirectoryEntry(kind, kind.IstSpeicher ? 1 : 2);
            eintrag.SetData(kind.IstSpeicher ? Array.Empty<byte>() : kind.Daten);
            knoten.Add(eintrag);
        }

        // tiefe is one more than the deepest level that is completely filled. For 5 children, 1 <=
        // 5 and 3 <= 5 hold but 7 <= 5 does not, so tiefe is 2. Levels 0 and 1 become black and
        // the partial level 2 becomes red. With no children, the child link stays NoStream.
        var tiefe = 0;
        while ((1 << (tiefe + 1)) - 1 <= kindsIndizes.Count)
        {
            tiefe++;
        }
        knoten[index].SetChild(BuildTree(knoten, kindsIndizes, 0, kindsIndizes.Count - 1, 0, tiefe));

        for (var i = 0; i < kindsIndizes.Count; i++)
        {
            if (knoten[(int)kindsIndizes[i]].Kind() == 1)
            {
                AddChildren(knoten, (int)kindsIndizes[i]);
            }
        }
    }

    /// <summary>
    /// Builds a balanced search tree over the sorted range by taking the upper middle as the
    /// subtree root (l=0, r=3 gives m=2) and returns its directory index. Nodes above level tiefe
    /// are black, so every path has the same number of black nodes.
    /// </summary>
    private static uint BuildTree(List<DirectoryEntry> knoten, List<uint> kindsIndizes, int l, int r, int ebene, int tiefe)
    {
        if (l > r)
        {
            return NoStream;
        }
        var m = (l + r + 1) / 2;
        var wurzel = knoten[(int)kindsIndizes[m]];
        wurzel.SetBlack(ebene < tiefe);
        wurzel.SetLeftSibling(BuildTree(knoten, kindsIndizes, l, m - 1, ebene + 1, tiefe));
        wurzel.SetRightSibling(BuildTree(knoten, kindsIndizes, m + 1, r, ebene + 1, tiefe));
        return kindsIndizes[m];
    }

    /// <summary>
    /// Each entry takes 128 bytes, four per sector. The list is padded to a multiple of four, and
    /// the padding entries get only NoStream links.
    /// </summary>
    private static byte[] SerializeDirectory(List<DirectoryEntry> knoten)
    {
        var bytes = new byte[(knoten.Count + 3) / 4 * 4 * 128];
        for (var i = 0; i < bytes.Length / 128; i++)
        {
            var span = bytes.AsSpan(i * 128, 128);
            BinaryPrimitives.WriteUInt32LittleEndian(span[68..], NoStream);
            BinaryPrimitives.WriteUInt32LittleEndian(span[72..], NoStream);
            BinaryPrimitives.WriteUInt32LittleEndian(span[76..], NoStream);
            if (i >= knoten.Count)
            {
                continue;
            }
            DirectoryEntry item = knoten[i];
            var name = item.Kind() is 5 ? "Root Entry" : item.Node().Name;
            Encoding.Unicode.GetBytes(name).CopyTo(span);
            // The length is in bytes and includes the UTF-16 terminator, for example 22 for "Root
            // Entry".
            BinaryPrimitives.WriteUInt16LittleEndian(span[64..], (ushort)((name.Length + 1) * 2));
            span[66] = (byte)item.Kind();
            span[67] = (byte)(item.IsBlack() ? 1 : 0);
            BinaryPrimitives.WriteUInt32LittleEndian(span[68..], item.LeftSibling());
            BinaryPrimitives.WriteUInt32LittleEndian(span[72..], item.RightSibling());
            BinaryPrimitives.WriteUInt32LittleEndian(span[76..], item.Child());
            // Storages are written with start sector 0 and size 0, because they have no stream
            // data.
            BinaryPrimitives.WriteUInt32LittleEndian(span[116..], item.Kind() is 1 ? 0 : item.StartSector());
            BinaryPrimitives.WriteUInt64LittleEndian(span[120..], (ulong)(item.Kind() is 1 ? 0 : item.StreamSize()));
        }
        return bytes;
    }

    /// <summary>
    /// Copies the bytes into new 512-byte blocks, zero-padding the last one, and returns the block
    /// count; empty input adds nothing and returns 0.
    /// </summary>
    private static int AppendSectors(List<byte[]> sektoren, byte[] bytes)
    {
        var sektorenzahl = (bytes.Length + SectorSize - 1) / SectorSize;
        for (var i = 0; i < sektorenzahl; i++)
        {
            var block = new byte[SectorSize];
            bytes.AsSpan(i * SectorSize, Math.Min(SectorSize, bytes.Length - i * SectorSize)).CopyTo(block);
            sektoren.Add(block);
        }
        return sektorenzahl;
    }

    /// <summary>
    /// Serializes the values as little-endian uint32 and pads to whole sectors with 0xff bytes. For
    /// example, 3 values take 12 bytes and are padded to 512.
    /// </summary>
    private static byte[] SerializeTable(IReadOnlyList<uint> werte)
    {
        var bytes = new byte[(werte.Count * 4 + SectorSize - 1) / SectorSize * SectorSize];
        if (bytes.Length > werte.Count * 4)
        {
            bytes.AsSpan(werte.Count * 4).Fill(0xff);
        }
        for (var i = 0; i < werte.Count; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), werte[i]);
        }
        return bytes;
    }

    /// <summary>
    /// Holds the mutable directory fields for one node while the layout is computed. A new entry is
    /// black with no links, starts at EndOfChain, and has empty data until SetData is called, which
    /// happens for streams only.
    /// </summary>
    private sealed class DirectoryEntry(VerbundKnoten knoten, int TKnotenanzeige)
    {
        private readonly VerbundKnoten node = knoten;
        private readonly int kind = TKnotenanzeige;

        private byte[] data = Array.Empty<byte>();
        private uint leftSibling = NoStream;
        private uint rightSibling = NoStream;
        private uint child = NoStream;
        private bool isBlack = true;
        private uint startSector = EndOfChain;
        private long streamSize;

        public VerbundKnoten Node()
        {
            return node;
        }

        public int Kind()
        {
            return kind;
        }

        public byte[] Data()
        {
            return data;
        }

        public void SetData(byte[] e)
        {
            data = e;
        }

        public uint LeftSibling()
        {
            return leftSibling;
        }

        public void SetLeftSibling(uint e)
        {
            leftSibling = e;
        }

        public uint RightSibling()
        {
            return rightSibling;
        }

        public void SetRightSibling(uint e)
        {
            rightSibling = e;
        }

        public uint Child()
        {
            return child;
        }

        public void SetChild(uint e)
        {
            child = e;
        }

        public bool IsBlack()
        {
            return isBlack;
        }

        public void SetBlack(bool e)
        {
            isBlack = e;
        }

        public uint StartSector()
        {
            return startSector;
        }

        public void SetStartSector(uint e)
        {
            startSector = e;
        }

        public long StreamSize()
        {
            return streamSize;
        }

        public void SetStreamSize(long e)
        {
            streamSize = e;
        }
    }
}
