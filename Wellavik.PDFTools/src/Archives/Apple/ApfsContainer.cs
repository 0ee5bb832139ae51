/*
 * Reads an APFS container held in memory, lists the files of its volumes and extracts their
 * contents. Oeffne either takes the bytes as a container directly or finds one through the
 * partition scan. Behaelter picks the newest valid superblock and resolves object ids through the
 * container's object map. Each Volume then walks its own file-system tree through its own object
 * map and fills dictionaries of inodes, directory records, extents and selected attributes, and
 * BaueListe turns these into path-named entries. Each public call parses the whole container
 * again, since nothing is kept between calls.
 */
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.PDFTools.Archives.Apple;

/// <summary>
/// Oeffnet einen APFS-Container und liest die Dateisystem-Baeume seiner Volumes.
///
/// <para><b>Der Aufbau des Containers.</b></para>
/// <para>Ein APFS-Container ist eine Welt voller Zeiger: Die Baeume verweisen
/// mit <i>virtuellen Objektkennungen</i> ueber die Objektkarte. Gueltig ist
/// jeweils die Version mit dem hoechsten Transaktionszaehler (xid), der
/// hoechstens so gross ist wie der des gewaehlten Superblocks. Der
/// Container-Superblock traegt:</para>
/// <list type="bullet">
/// <item>Kennung an Versatz 32 (<c>NXSB</c>), Blockgroesse an Versatz 36,
///   die Fletcher-64-Pruefsumme an Versatz 0;</item>
/// <item>Blocknummer der Objektkarte des Behaelters an Versatz 160;</item>
/// <item>bis zu hundert Volume-Kennungen ab Versatz 184.</item>
/// </list>
/// <para>Die Auswahl des aktuellen Superblocks: liegt eine
/// Pruefpunkt-Beschreibungsflaeche vor (Blockzahl an Versatz 104, Anfang an
/// Versatz 112), wird auch in ihr gesucht, und gewonnen hat der gueltige
/// Kandidat mit der hoechsten xid.</para>
/// <para>Im Volume-Superblock traegt Versatz 128 den Verweis auf die
/// Objektkarte DIESES Volumes, Versatz 136 die KENNUNG (nicht den Block) seines
/// Dateisystem-Baums. Versiegelte und verschluesselte Volumes sowie
/// Fusion-Behaelter werden zurueckgewiesen.</para>
/// <para><b>Maessigung.</b></para>
/// <para>Mehrere Volumes werden als <c>VolumeName/Pfad</c> gefuehrt — sie
/// duerfen nicht unterschiedslos zusammengelegt werden, weil Dateinamen nur
/// <i>pro Volume</i> eindeutig sind. Harte Grenzen (Tiefe 16 der Baeume,
/// Ordnertiefe 256, Blockgroesse aus dem Behaelter) stehen an den
/// Stellen, an denen fremde Zeiger in fremde Daten greifen.</para>
/// </summary>
internal static class ApfsContainer
{
    /// <summary>
    /// Size of the fixed header at the start of every B-tree node; the table of contents is located
    /// relative to its end.
    /// </summary>
    private const int KnotenKopf = 56;
    /// <summary>
    /// Bytes reserved at the end of a root node; in root nodes, value offsets are counted back from
    /// this boundary instead of the block end.
    /// </summary>
    private const int BaumInfo = 40;
    /// <summary>
    /// Caps object-map descent at 16 levels and file-system tree recursion at depth 16, so cyclic
    /// or endless pointer chains end in an exception.
    /// </summary>
    private const int HoechsteTiefe = 16;
    /// <summary>Groesste als Datei zurueckgegebene Groesse.</summary>
    private const long HoechsteDateigroesse = int.MaxValue - 64L;
    /// <summary>
    /// Object id of the directory whose children become the top-level entries of a volume.
    /// </summary>
    private const ulong WurzelOrdner = 2;

    /// <summary>Alle Eintraege aller Volumes.</summary>
    public static IReadOnlyList<ArchiveEntry> Liste(ReadOnlyMemory<byte> behaelter)
    {
        var ergebnis = new List<ArchiveEntry>();
        // Names here already carry the "Volume/" prefix whenever the container holds more than one
        // volume, because they come from the renamed list built in Oeffne.
        ergebnis.AddRange(Oeffne(behaelter).Eintraege.Select(e => e.Eintrag));
        return ergebnis.AsReadOnly();
    }

    /// <summary>Die Volumes als Baende.</summary>
    public static IReadOnlyList<ApfsBand> Baende(ReadOnlyMemory<byte> behaelter)
    {
        var ergebnis = new List<ApfsBand>();
        // Uses each volume's own unrenamed entries, so names inside a band never carry the volume
        // prefix.
        ergebnis.AddRange(Oeffne(behaelter).Volumes.Select(
            v => new ApfsBand(v.Name, v.Eintraege.Select(e => e.Eintrag).ToList().AsReadOnly())));
        return ergebnis.AsReadOnly();
    }

    /// <summary>Holt einen Eintrag anhand der angezeigten Benennung.</summary>
    public static byte[] Hole(ReadOnlyMemory<byte> behaelter, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var container = Oeffne(behaelter);
        // Linear search with an ordinal comparison, so case matters and the first match wins; with
        // several volumes the name must include the volume prefix.
        foreach (var eintrag in container.Eintraege)
        {
            if (string.Equals(eintrag.Eintrag.Name, name, StringComparison.Ordinal))
            {
                // The Fund carries its owning Volume, so the bytes are assembled from that
                // volume's dictionaries and extents.
                return eintrag.Volume.Inhalt(eintrag);
            }
        }
        throw new InvalidDataException(
            $"Der APFS-Behaelter kennt den Eintrag '{name}' nicht.");
    }

    /// <summary>
    /// Oeffnet ein APFS-Abbild <b>oder</b> einen losgelösten APFS-Behaelter:
    /// beginnt der Bereich mit der Superblock-Kennung, wird er unmittelbar
    /// gelesen, sonst wird der Behaelter in der Partitionstabelle gesucht.
    /// </summary>
    private static Geoeffnet Oeffne(ReadOnlyMemory<byte> daten)
    {
        var container = daten;
        // Bytes that do not carry NXSB at offset 32 are treated as a disk image and scanned for a
        // partition.
        if (!IstBehaelter(daten.Span))
        {
            var dateisystem = ApplePartitionen.Finde(daten.Span)
                .FirstOrDefault(f => f.Art == AppleDateisystemArt.Apfs);
            // A zero length stands for "no APFS partition found", because the default value
            // returned by FirstOrDefault has length 0.
            if (dateisystem.Laenge == 0)
            {
                throw new InvalidDataException(
                    "Im Abbild wurde kein APFS-Behaelter gefunden (Kennung 'NXSB' fehlt).");
            }
            container = daten.Slice((int)dateisystem.Versatz, (int)dateisystem.Laenge);
        }
        // Constructing Behaelter validates the block size and selects the superblock; Volumes()
        // then parses every volume tree in full.
        var behaelter = new Behaelter(container);
        var volumes = behaelter.Volumes();
        var ergebnis = new List<Fund>();
        foreach (var volume in volumes)
        {
            foreach (var fund in volume.Eintraege)
            {
                // The prefix is added only with more than one volume. For example, with volumes
                // "Data" and "Preboot", the file "Users/a.txt" becomes "Data/Users/a.txt"; with a
                // single volume it stays "Users/a.txt".
                string name = volumes.Count > 1
                    ? $"{volume.Name}/{fund.Eintrag.Name}"
                    : fund.Eintrag.Name;
                // The with-expressions create renamed copies, so each Volume's own Eintraege keep
                // their unprefixed names for Baende.
                ergebnis.Add(fund with { Eintrag = fund.Eintrag with { Name = name } });
            }
        }
        return new Geoeffnet(volumes, ergebnis);
    }

    /// <summary>
    /// At least 36 bytes are needed so the four magic bytes at offset 32 can be read.
    /// </summary>
    private static bool IstBehaelter(ReadOnlySpan<byte> d) =>
        d.Length >= 36 && d.Slice(32, 4).SequenceEqual("NXSB"u8);

    /// <summary>
    /// Die Pruefsumme von Container und Volumes: Fletcher-64 ueber das Objekt
    /// ohne seine ersten acht Bytes, modulo 0xffffffff.
    /// </summary>
    internal static ulong Fletcher64(ReadOnlySpan<byte> block)
    {
        // Sums 32-bit little-endian words from offset 8, skipping the stored checksum, and ignores
        // a trailing remainder shorter than four bytes.
        ulong a = 0, b = 0;
        for (int i = 8; i + 4 <= block.Length; i += 4)
        {
            a = (a + BinaryPrimitives.ReadUInt32LittleEndian(block[i..])) % 0xffffffffUL;
            b = (b + a) % 0xffffffffUL;
        }
        // Worked example: a 12-byte block whose only word after offset 8 is 1 gives a=1 and b=1,
        // so c=0xfffffffd and pruef=0xffffffff-0xfffffffe=1, and the result is 0x00000001fffffffd.
        ulong c = 0xffffffffUL - ((a + b) % 0xffffffffUL);
        ulong pruef = 0xffffffffUL - ((a + c) % 0xffffffffUL);
        return (pruef << 32) | c;
    }

    /// <summary>
    /// One listed entry, plus the volume that owns it and the inode id that Inhalt uses to find its
    /// metadata and data.
    /// </summary>
    private sealed record Fund(ArchiveEntry Eintrag, Volume Volume, ulong Inode);

    /// <summary>
    /// The result of one open: the volumes, and the entries of all of them under their displayed,
    /// possibly prefixed, names.
    /// </summary>
    private sealed record Geoeffnet(
        IReadOnlyList<Volume> Volumes, IReadOnlyList<Fund> Eintraege);

    /// <summary>Der Container: Superblock-Auswahl und Objektzugriff mit Pruefsummenzwang.</summary>
    private sealed class Behaelter
    {
        private readonly ReadOnlyMemory<byte> _daten;
        /// <summary>
        /// Block number of the root of the container object map's tree, read from offset 48 of the
        /// object-map object.
        /// </summary>
        private readonly ulong _omapBaum;
        /// <summary>
        /// Transaction id of the chosen superblock; every object-map lookup returns the newest
        /// version that does not exceed it.
        /// </summary>
        private readonly ulong _xid;
        private readonly ReadOnlyMemory<byte> _superblock;

        public Behaelter(ReadOnlyMemory<byte> daten)
        {
            _daten = daten;
            var d = daten.Span;
            // A region shorter than 4096 bytes cannot hold even one block of the smallest accepted
            // size.
            if (d.Length < 4096 || !IstBehaelter(d))
            {
                throw new InvalidDataException(
                    "Der Bereich traegt keinen APFS-Behaelter-Superblock (Kennung 'NXSB').");
            }
            // The value is capped before the cast so that huge values stay positive and then fail
            // the range check below instead of wrapping.
            Blockgroesse = (int)Math.Min(
                BinaryPrimitives.ReadUInt32LittleEndian(d[36..]), int.MaxValue);
            // The block size must be a power of two from 4096 to 65536. For example, 4096 & 4095
            // is 0 and is accepted, while 6144 & 6143 is nonzero and is rejected.
            if (Blockgroesse < 4096 || Blockgroesse > 65536
                || (Blockgroesse & (Blockgroesse - 1)) != 0)
            {
                throw new InvalidDataException(
                    $"Der APFS-Behaelter nennt eine unmoegliche Blockgroesse ({Blockgroesse}).");
            }
            // This must come after Blockgroesse is set, because Block and the candidate check both
            // depend on it.
            _superblock = WaehleSuperblock();
            var sb = _superblock.Span;
            _xid = BinaryPrimitives.ReadUInt64LittleEndian(sb[16..]);
            // Bit 0x100 of the word at offset 64 marks a Fusion container, which is rejected
            // before any object map is read.
            if ((BinaryPrimitives.ReadUInt64LittleEndian(sb[64..]) & 0x100UL) != 0)
            {
                throw new NotSupportedException(
                    "Der APFS-Behaelter ist ein Fusion-Behaelter; das ist nicht umgesetzt.");
            }
            ulong omapIndex = BinaryPrimitives.ReadUInt64LittleEndian(sb[160..]);
            // The object map is addressed physically here, and its checksum is enforced before the
            // tree root is taken from its offset 48.
            var omapBlock = Objekt(omapIndex, "Objektkarte des Behaelters");
            _omapBaum = BinaryPrimitives.ReadUInt64LittleEndian(omapBlock.Span[48..]);
        }

        public int Blockgroesse { get; }

        public List<Volume> Volumes()
        {
            var sb = _superblock.Span;
            // The slot count at offset 180 is capped at 100; a zero count falls back to scanning
            // all 100 slots.
            uint zahl = Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(sb[180..]), 100u);
            if (zahl == 0)
            {
                zahl = 100;
            }
            var ergebnis = new List<Volume>();
            for (int i = 0; i < zahl; i++)
            {
                ulong id = BinaryPrimitives.ReadUInt64LittleEndian(sb[(184 + i * 8)..]);
                // Empty slots hold id 0 and are skipped rather than looked up.
                if (id == 0)
                {
                    continue;
                }
                // Volume ids are virtual and are resolved at the chosen superblock's xid, so older
                // volume superblocks are not picked up.
                ulong adresse = Nachschlagen(_omapBaum, id, _xid)
                    ?? throw new InvalidDataException(
                        $"Die Objektkarte des Behaelters kennt das Volume {id} nicht.");
                // Each Volume parses its whole file-system tree in its constructor, so any damage
                // in any volume makes the whole open fail.
                ergebnis.Add(new Volume(this, Objekt(adresse, "Volume-Superblock"), _xid));
            }
            if (ergebnis.Count == 0)
            {
                throw new InvalidDataException("Der APFS-Behaelter traegt kein Volume.");
            }
            return ergebnis;
        }

        /// <summary>Liest ein physisches Objekt und verlangt seine Pruefsumme.</summary>
        public ReadOnlyMemory<byte> Objekt(ulong adresse, string was)
        {
            var block = Block(adresse, was);
            // The first eight bytes of every physical object hold its stored Fletcher-64 checksum.
            ulong gefordert = BinaryPrimitives.ReadUInt64LittleEndian(block.Span);
            if (gefordert != Fletcher64(block.Span))
            {
                throw new InvalidDataException(
                    $"Die Pruefsumme von {was} (Block {adresse}) stimmt nicht.");
            }
            return block;
        }

        public ReadOnlyMemory<byte> Block(ulong adresse, string was)
        {
            // Only whole blocks are addressable; a trailing partial block is out of range.
            ulong bloecke = (ulong)_daten.Length / (ulong)Blockgroesse;
            if (adresse >= bloecke)
            {
                throw new InvalidDataException(
                    $"{was} liegt ausserhalb des Behaelters (Block {adresse}).");
            }
            // Because adresse is below the block count, the product stays within the data length
            // and fits in an int.
            return _daten.Slice((int)((long)adresse * Blockgroesse), Blockgroesse);
        }

        public ulong Bloecke => (ulong)_daten.Length / (ulong)Blockgroesse;

        /// <summary>
        /// Schlaegt in einer Objektkarte (physischer Baum, Schluessel
        /// Objektkennung+xid, Wert Flags+Groesse+Blockanfang) den juengsten Stand der
        /// Objektkennung zum gewuenschten xid nach: der letzte Schluessel,
        /// der den gesuchten nicht uebersteigt.
        /// </summary>
        public ulong? Nachschlagen(ulong baumWurzel, ulong oid, ulong xid)
        {
            ulong adresse = baumWurzel;
            for (int tief = 0; tief < HoechsteTiefe; tief++)
            {
                // Object-map nodes always have fixed 16-byte keys (oid, xid) and 16-byte values,
                // so (16, 16) is passed and a node without fixed sizes is rejected.
                var knoten = new Knoten(Objekt(adresse, "Knoten einer Objektkarte"),
                    (16, 16));
                ReadOnlyMemory<byte>? wert = null;
                // Keys are scanned in order until the first key greater than (oid, xid). Index
                // nodes remember every earlier key, which leaves the child that may hold the
                // target; leaves only remember keys with the same oid. Example: leaf keys (5,10),
                // (5,20), (5,30), (7,1) searched for oid 5 at xid 25 stop at (5,30) and yield the
                // value of (5,20).
                for (int i = 0; i < knoten.Anzahl; i++)
                {
                    var s = knoten.Schluessel(i).Span;
                    ulong schluesselOid = BinaryPrimitives.ReadUInt64LittleEndian(s);
                    ulong schluesselXid = BinaryPrimitives.ReadUInt64LittleEndian(s[8..]);
                    if (schluesselOid > oid
                        || (schluesselOid == oid && schluesselXid > xid))
                    {
                        break;
                    }
                    if (!knoten.IstBlatt || schluesselOid == oid)
                    {
                        wert = knoten.Wert(i);
                    }
                }
                // No key at or below the target in this node means the object is unknown at this
                // xid.
                if (wert is null)
                {
                    return null;
                }
                if (knoten.IstBlatt)
                {
                    var w = wert.Value.Span;
                    // Bit 1 of the value's first 32-bit word is treated as a deleted mapping, so
                    // the lookup yields nothing instead of an address.
                    if ((BinaryPrimitives.ReadUInt32LittleEndian(w) & 0x1u) != 0)
                    {
                        return null; // geloescht
                    }
                    // The physical block address sits at offset 8 of the leaf value, after two
                    // 32-bit words.
                    return BinaryPrimitives.ReadUInt64LittleEndian(w[8..]);
                }
                // In index nodes, the value is the physical block of the child node that the next
                // iteration reads.
                adresse = BinaryPrimitives.ReadUInt64LittleEndian(wert.Value.Span);
            }
            // Reaching this point means 16 levels were descended without a leaf, for example
            // because of a pointer loop.
            throw new InvalidDataException("Eine Objektkarte ist tiefer als erlaubt.");
        }

        /// <summary>
        /// Waehlt den gueltigen Superblock mit der hoechsten xid; liegt eine
        /// Pruefpunkt-Beschreibungsflaeche vor, gehoert auch sie gelesen.
        /// </summary>
        private ReadOnlyMemory<byte> WaehleSuperblock()
        {
            ReadOnlyMemory<byte>? bester = null;
            ulong besteXid = 0;
            void Pruefe(ReadOnlyMemory<byte> kandidat)
            {
                // A candidate counts only if it carries NXSB, has object type 1 in the low 16 bits
                // at offset 24, has a matching checksum and names the same block size. Candidates
                // that fail any of these are silently ignored.
                var h = kandidat.Span;
                if (!h[32..36].SequenceEqual("NXSB"u8)
                    || (BinaryPrimitives.ReadUInt32LittleEndian(h[24..]) & 0xffffu) != 1
                    || BinaryPrimitives.ReadUInt64LittleEndian(h) != Fletcher64(h)
                    || (int)BinaryPrimitives.ReadUInt32LittleEndian(h[36..]) != Blockgroesse)
                {
                    return;
                }
                ulong kennung = BinaryPrimitives.ReadUInt64LittleEndian(h[16..]);
                // Only a strictly higher xid replaces the current best, so on equal xids the
                // earlier candidate wins, and block 0 is checked first.
                if (bester is null || kennung > besteXid)
                {
                    bester = kandidat;
                    besteXid = kennung;
                }
            }

            var erster = Block(0, "Behaelter-Superblock");
            Pruefe(erster);
            var h0 = erster.Span;
            // The descriptor area's block count and start are read from block 0 even when block 0
            // itself failed validation.
            uint descBloecke = BinaryPrimitives.ReadUInt32LittleEndian(h0[104..]);
            ulong descAnfang = BinaryPrimitives.ReadUInt64LittleEndian(h0[112..]);
            // Nur ohne das oberste Bit der Blockzahl wird die Flaeche
            // Block fuer Block nach Superbloecken durchsucht.
            if ((descBloecke & 0x80000000u) == 0 && descBloecke <= 4096)
            {
                for (ulong i = 0; i < descBloecke; i++)
                {
                    // The scan stops quietly at the end of the container instead of throwing, so a
                    // truncated area still yields the candidates it contains.
                    if (descAnfang + i >= Bloecke)
                    {
                        break;
                    }
                    Pruefe(Block(descAnfang + i, "Pruefpunktbereich"));
                }
            }
            // Without a single valid candidate, no object map can be found, so opening fails here.
            return bester ?? throw new InvalidDataException(
                "Der APFS-Behaelter traegt keinen gueltigen Superblock (Pruefsumme oder Kennung falsch).");
        }
    }

    /// <summary>
    /// Ein Knoten eines B-Baums: fester Kopf, dann das Inhaltsverzeichnis, die
    /// Schluessel und unten am Block die nach unten wachsenden Werte;
    /// Wurzelknoten tragen am Blockende zusaetzlich die Baum-Verwaltung.
    /// Feste Schluessel- und Wertgroessen werden vom umgebenden Baum uebergeben.
    /// </summary>
    private sealed class Knoten
    {
        private readonly ReadOnlyMemory<byte> _block;
        private readonly (int Schluessel, int Wert)? _feste;
        private readonly int _toc;
        private readonly int _schluesselAnfang;
        private readonly int _werteEnde;

        public Knoten(ReadOnlyMemory<byte> block, (int Schluessel, int Wert)? feste)
        {
            _block = block;
            var b = block.Span;
            // Only object types 2 and 3 (low 16 bits) are accepted as B-tree nodes.
            uint art = BinaryPrimitives.ReadUInt32LittleEndian(b[24..]) & 0xffffu;
            if (art != 0x02 && art != 0x03)
            {
                throw new InvalidDataException(
                    $"Ein erwarteter B-Baum-Knoten traegt die Objektart {art}.");
            }
            // Header layout: flags at 32, level at 34, entry count at 36, then two 16-bit words at
            // 40 and 42 that place the table of contents and the key area.
            ushort flag = BinaryPrimitives.ReadUInt16LittleEndian(b[32..]);
            Ebene = BinaryPrimitives.ReadUInt16LittleEndian(b[34..]);
            uint anzahl = BinaryPrimitives.ReadUInt32LittleEndian(b[36..]);
            ushort tocRaum = BinaryPrimitives.ReadUInt16LittleEndian(b[40..]);
            ushort schluesselRaum = BinaryPrimitives.ReadUInt16LittleEndian(b[42..]);
            IstWurzel = (flag & 1) != 0;
            IstBlatt = (flag & 2) != 0;
            // A node is a leaf exactly when its level is 0; any mismatch is rejected, so descent
            // cannot misread index values as records.
            if (IstBlatt != (Ebene == 0))
            {
                throw new InvalidDataException(
                    "Ein B-Baum-Knoten widerspricht sich in Ebene und Blatt-Kennzeichen.");
            }
            // The caller's knowledge must match the node's own fixed-size flag: object-map lookups
            // pass (16, 16), while file-system nodes pass null and must use variable sizes.
            bool fest = (flag & 4) != 0;
            if (fest && feste is null)
            {
                throw new InvalidDataException(
                    "Ein B-Baum-Knoten mit festen Groessen ohne bekannte Groessen.");
            }
            if (!fest && feste is not null)
            {
                throw new InvalidDataException(
                    "Ein Knoten einer Objektkarte traegt keine festen Groessen.");
            }
            _feste = feste;
            // The table of contents starts at 56 plus the word at 40, and keys are addressed from
            // 56 plus both words. Values are addressed backwards from the block end, or from 40
            // bytes before it in a root node.
            _toc = KnotenKopf + tocRaum;
            _schluesselAnfang = KnotenKopf + tocRaum + schluesselRaum;
            _werteEnde = b.Length - (IstWurzel ? BaumInfo : 0);
            // Fixed-size entries hold two 16-bit offsets (4 bytes), and variable entries add two
            // lengths (8 bytes). Example: a word of 64 at offset 42 with fixed sizes allows at
            // most 16 entries.
            int eintrag = fest ? 4 : 8;
            if (_schluesselAnfang > _werteEnde || anzahl > (uint)(schluesselRaum / eintrag))
            {
                throw new InvalidDataException(
                    "Ein B-Baum-Knoten nennt mehr Eintraege, als sein Inhaltsverzeichnis fasst.");
            }
            Anzahl = (int)anzahl;
        }

        public int Ebene { get; }
        public bool IstWurzel { get; }
        public bool IstBlatt { get; }
        public int Anzahl { get; }

        public ReadOnlyMemory<byte> Schluessel(int i)
        {
            var b = _block.Span;
            int versatz, laenge;
            if (_feste is { } f)
            {
                // In a fixed entry, the key offset is at +0 and the value offset at +2, and the
                // key length comes from the tree.
                versatz = BinaryPrimitives.ReadUInt16LittleEndian(b[(_toc + i * 4)..]);
                laenge = f.Schluessel;
            }
            else
            {
                versatz = BinaryPrimitives.ReadUInt16LittleEndian(b[(_toc + i * 8)..]);
                laenge = BinaryPrimitives.ReadUInt16LittleEndian(b[(_toc + i * 8 + 2)..]);
            }
            // Key offsets are relative to the start of the key area.
            int anfang = _schluesselAnfang + versatz;
            // The check keeps every key slice below the value boundary, so a bad offset raises
            // InvalidDataException instead of reading outside the node.
            if (anfang + laenge > _werteEnde)
            {
                throw new InvalidDataException(
                    "Ein Schluessel eines B-Baum-Knotens liegt ausserhalb des Knotens.");
            }
            return _block.Slice(anfang, laenge);
        }

        /// <summary>
        /// Der Wert zum i-ten Eintrag: unten am Block, von hinten gezaehlt; ein
        /// Versatz 0xffff bedeutet keinen Wert. In Indexknoten mit festen
        /// Groessen ist der Wert ein Kind-Verweis von acht Bytes.
        /// </summary>
        public ReadOnlyMemory<byte> Wert(int i)
        {
            var b = _block.Span;
            int versatz, laenge;
            if (_feste is { } f)
            {
                versatz = BinaryPrimitives.ReadUInt16LittleEndian(b[(_toc + i * 4 + 2)..]);
                // Leaves use the tree's fixed value size, while index nodes always hold an 8-byte
                // child reference.
                laenge = IstBlatt ? f.Wert : 8; // Kind-Verweis der Indexknoten
            }
            else
            {
                versatz = BinaryPrimitives.ReadUInt16LittleEndian(b[(_toc + i * 8 + 4)..]);
                laenge = BinaryPrimitives.ReadUInt16LittleEndian(b[(_toc + i * 8 + 6)..]);
            }
            // An offset of 0xffff yields an empty value; callers that need data then fail on their
            // own length checks.
            if (versatz == 0xffff)
            {
                return ReadOnlyMemory<byte>.Empty;
            }
            // Value offsets count back from _werteEnde. Example: in a 4096-byte root node,
            // _werteEnde is 4056, so offset 16 with length 16 covers bytes 4040 to 4055.
            int anfang = _werteEnde - versatz;
            // The value must lie between the start of the key area and the value boundary.
            if (anfang < _schluesselAnfang || anfang + laenge > _werteEnde)
            {
                throw new InvalidDataException(
                    "Ein Wert eines B-Baum-Knotens liegt ausserhalb des Knotens.");
            }
            return _block.Slice(anfang, laenge);
        }
    }

    /// <summary>
    /// Inode fields as kept here; Groesse is the data-stream size from the extended fields, or 0
    /// when that field is missing.
    /// </summary>
    private sealed record Inode(ulong Elter, ulong PrivateId, ulong Aenderung,
        ushort Modus, uint Besitzer, uint Gruppe, uint BsdFlags, long Groesse);

    /// <summary>
    /// One extent: logical byte offset in the stream, byte length, and the first physical block.
    /// </summary>
    private sealed record Ausdehnung(ulong Logisch, ulong Laenge, ulong Physisch);

    /// <summary>
    /// A directory record: parent id, displayed name, the target's object id and its type from the
    /// low four bits.
    /// </summary>
    private sealed record Verzeichniseintrag(ulong Elter, string Name, ulong Datei,
        int Art);

    /// <summary>Ein APFS-Volume: sein Dateisystem-Baum unter seiner eigenen Objektkarte.</summary>
    private sealed class Volume
    {
        private readonly Behaelter _behaelter;
        /// <summary>
        /// All dictionaries are keyed by object id and are filled only during Steige; later records
        /// for the same id overwrite earlier ones.
        /// </summary>
        private readonly Dictionary<ulong, Inode> _inodes = new();
        private readonly Dictionary<ulong, List<Ausdehnung>> _ausdehnungen = new();
        private readonly Dictionary<ulong, byte[]> _verweisZiele = new();
        private readonly Dictionary<ulong, byte[]> _decmpfs = new();
        private readonly Dictionary<ulong, (ulong Adresse, long Groesse)> _ressourcenStrom = new();
        private readonly List<Verzeichniseintrag> _verzeichnis = new();

        public Volume(Behaelter behaelter, ReadOnlyMemory<byte> superblock, ulong xid)
        {
            _behaelter = behaelter;
            var sb = superblock.Span;
            // Checks the volume magic before any other field of the volume superblock is trusted.
            if (!sb[32..36].SequenceEqual("APSB"u8))
            {
                throw new InvalidDataException("Ein Volume-Superblock traegt nicht die Kennung 'APSB'.");
            }
            // The volume name is up to 256 bytes at offset 704, cut at the first NUL byte.
            var rohName = sb.Slice(704, 256);
            int ende = rohName.IndexOf((byte)0);
            Name = Encoding.UTF8.GetString(ende < 0 ? rohName : rohName[..ende]);
            // Bit 0x1 of the word at offset 264 must be set; a volume without it is rejected as
            // encrypted.
            if ((BinaryPrimitives.ReadUInt64LittleEndian(sb[264..]) & 0x1UL) == 0)
            {
                throw new NotSupportedException(
                    $"Das APFS-Volume '{Name}' ist verschluesselt; verschluesselte Volumes werden nicht gelesen.");
            }
            // Bit 0x20 of the word at offset 56 marks a sealed volume, which is rejected.
            if ((BinaryPrimitives.ReadUInt64LittleEndian(sb[56..]) & 0x20UL) != 0)
            {
                throw new NotSupportedException(
                    $"Das APFS-Volume '{Name}' ist versiegelt (Systemvolume); das ist nicht umgesetzt.");
            }
            // The volume's object map is a physical object; its tree root sits at offset 48, just
            // as with the container's object map.
            ulong omapIndex = BinaryPrimitives.ReadUInt64LittleEndian(sb[128..]);
            var omapBlock = behaelter.Objekt(omapIndex, "Objektkarte des Volumes");
            ulong omapBaum = BinaryPrimitives.ReadUInt64LittleEndian(omapBlock.Span[48..]);
            // Offset 136 holds a virtual id, not a block, and it is resolved through the volume's
            // own object map.
            ulong virtuell = BinaryPrimitives.ReadUInt64LittleEndian(sb[136..]);
            // One set is shared across the whole recursion, so every node id is visited at most
            // once.
            var besucht = new HashSet<ulong>();
            // Steige must fill all dictionaries before BaueListe reads them.
            Steige(omapBaum, virtuell, xid, tiefe: 0, besucht);
            Eintraege = BaueListe();
        }

        public string Name { get; }
        public IReadOnlyList<Fund> Eintraege { get; }

        private void Steige(ulong omapBaum, ulong virtuell, ulong xid, int tiefe,
            HashSet<ulong> besucht)
        {
            // Depths 0 through 16 are allowed; anything deeper is rejected.
            if (tiefe > HoechsteTiefe)
            {
                throw new InvalidDataException(
                    "Der Dateisystem-Baum ist tiefer als erlaubt.");
            }
            // A node id that appears twice, whether through a cycle or a shared subtree, stops the
            // parse.
            if (!besucht.Add(virtuell))
            {
                throw new InvalidDataException(
                    $"Der Dateisystem-Baum verweist zweimal auf den Knoten {virtuell}.");
            }
            ulong adresse = _behaelter.Nachschlagen(omapBaum, virtuell, xid)
                ?? throw new InvalidDataException(
                    $"Die Objektkarte des Volumes kennt den Knoten {virtuell} nicht.");
            // Passing null requires variable key and value sizes in every file-system node.
            var knoten = new Knoten(_behaelter.Objekt(adresse,
                "Knoten des Dateisystem-Baums"), null);
            // Walks depth-first: leaf records go to Satz in key order, and each index value's
            // first eight bytes name a child node by virtual id.
            for (int i = 0; i < knoten.Anzahl; i++)
            {
                if (knoten.IstBlatt)
                {
                    Satz(knoten.Schluessel(i).Span, knoten.Wert(i).Span);
                    continue;
                }
                var kind = knoten.Wert(i).Span;
                if (kind.Length < 8)
                {
                    throw new InvalidDataException(
                        "Ein Indexsatz des Dateisystem-Baums traegt keinen Knotenverweis.");
                }
                Steige(omapBaum, BinaryPrimitives.ReadUInt64LittleEndian(kind),
                    xid, tiefe + 1, besucht);
            }
        }

        /// <summary>
        /// Ein flacher Satz: die obersten vier Bits des Schluesselkopfs sind
        /// die Satzart, die unteren 60 die Objektkennung. Satzarten, die den
        /// Leseweg nicht beruehren, gehen hier bewusst vorbei.
        /// </summary>
        private void Satz(ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> wert)
        {
            if (schluessel.Length < 8)
            {
                throw new InvalidDataException("Ein Schluessel des Dateisystem-Baums ist zu kurz.");
            }
            ulong schluesselKopf = BinaryPrimitives.ReadUInt64LittleEndian(schluessel);
            // Example: a key head of 0x3000000000000010 gives record type 3 and object id 0x10.
            ulong oid = schluesselKopf & 0x0fffffffffffffffUL;
            int art = (int)(schluesselKopf >> 60);
            switch (art)
            {
                case 3: // Dateisystemobjekt: der Inode
                    LiesInode(oid, wert);
                    break;
                case 9: // Verzeichniseintrag
                    LiesVerzeichnis(oid, schluessel, wert);
                    break;
                case 8: // Ausdehnung: logischer Versatz, Laenge und physischer Block
                    // The logical offset is at key offset 8. The value holds the length in the low
                    // 56 bits of its first word and the physical block at offset 8; for example, a
                    // first word of 0x0100000000002000 gives a length of 8192.
                    if (schluessel.Length < 16 || wert.Length < 16)
                    {
                        throw new InvalidDataException("Ein Ausdehnungssatz ist zu kurz.");
                    }
                    // One id may have many extents; they are kept in the order the tree delivers
                    // them.
                    if (!_ausdehnungen.TryGetValue(oid, out var liste))
                    {
                        _ausdehnungen[oid] = liste = new List<Ausdehnung>();
                    }
                    liste.Add(new Ausdehnung(
                        BinaryPrimitives.ReadUInt64LittleEndian(schluessel[8..]),
                        BinaryPrimitives.ReadUInt64LittleEndian(wert) & 0x00ffffffffffffff,
                        BinaryPrimitives.ReadUInt64LittleEndian(wert[8..])));
                    break;
                case 4: // erweitertes Attribut
                    LiesAttribut(oid, schluessel, wert);
                    break;
                // All other record types are dropped, since listing and reading need none of them.
                default:
                    break;
            }
        }

        private void LiesInode(ulong oid, ReadOnlySpan<byte> w)
        {
            // The fixed part of an inode takes 92 bytes; extended fields follow after it.
            if (w.Length < 92)
            {
                throw new InvalidDataException("Ein Inode-Satz ist zu kurz.");
            }
            long groesse = 0;
            // Only field type 8 is used, and its first eight bytes give the stream size; if
            // several are present, the last one wins.
            foreach (var (typ, daten) in Zusatzfelder(w[92..]))
            {
                if (typ == 8 && daten.Length >= 8) // INO_EXT_TYPE_DSTREAM
                {
                    groesse = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(daten),
                        long.MaxValue);
                }
            }
            // Offsets read: parent 0, private id 8, modification time 24, BSD flags 68, owner 72,
            // group 76, mode 80.
            _inodes[oid] = new Inode(
                BinaryPrimitives.ReadUInt64LittleEndian(w),
                BinaryPrimitives.ReadUInt64LittleEndian(w[8..]),
                BinaryPrimitives.ReadUInt64LittleEndian(w[24..]),
                BinaryPrimitives.ReadUInt16LittleEndian(w[80..]),
                BinaryPrimitives.ReadUInt32LittleEndian(w[72..]),
                BinaryPrimitives.ReadUInt32LittleEndian(w[76..]),
                BinaryPrimitives.ReadUInt32LittleEndian(w[68..]),
                groesse);
        }

        /// <summary>Die Zusatzfelder eines Satzes; jedes Feld belegt auf acht Bytes aufgerundeten Raum.</summary>
        private static List<(int Typ, byte[] Daten)> Zusatzfelder(ReadOnlySpan<byte> blob)
        {
            var ergebnis = new List<(int, byte[])>();
            // Fewer than four bytes means there are no extended fields at all, rather than an
            // error.
            if (blob.Length < 4)
            {
                return ergebnis;
            }
            ushort anzahl = BinaryPrimitives.ReadUInt16LittleEndian(blob);
            // A 16-bit count at offset 0 is followed by one 4-byte descriptor per field (type
            // byte, 16-bit length at +2), and the data comes after all descriptors. Example: two
            // fields of lengths 8 and 3 start at 12 and 20, and the next would start at 24.
            int kopf = 4 + anzahl * 4;
            if (kopf > blob.Length)
            {
                throw new InvalidDataException(
                    "Die Zusatzfelder eines Satzes reichen ueber sein Ende.");
            }
            int versatz = kopf;
            for (int i = 0; i < anzahl; i++)
            {
                byte typ = blob[4 + i * 4];
                ushort laenge = BinaryPrimitives.ReadUInt16LittleEndian(blob[(4 + i * 4 + 2)..]);
                // The bounds check uses the unpadded length, so the last field may end without
                // padding.
                if (versatz + laenge > blob.Length)
                {
                    throw new InvalidDataException(
                        "Ein Zusatzfeld reicht ueber das Ende seines Satzes.");
                }
                ergebnis.Add((typ, blob.Slice(versatz, laenge).ToArray()));
                versatz += (laenge + 7) & ~7; // auf acht Bytes aufgerundet
            }
            return ergebnis;
        }

        private void LiesVerzeichnis(ulong elter, ReadOnlySpan<byte> k,
            ReadOnlySpan<byte> w)
        {
            // The value needs at least 18 bytes: the target id at offset 0 and the type word at
            // offset 16.
            if (w.Length < 18)
            {
                throw new InvalidDataException("Ein Verzeichnissatz ist zu kurz.");
            }
            // Mit Hash: Laenge in den unteren 10 Bit des Worts ab Versatz 8, Name
            // ab Versatz 12; ohne Hash: 16-Bit-Laenge ab Versatz 8, Name ab
            // Versatz 10 — beide Formen werden an der Schluesselgroesse erkannt.
            ReadOnlySpan<byte> name;
            // The hashed form is tried first, so a key that fits both forms is read as hashed.
            // Example: a 17-byte key whose low 10 bits at offset 8 equal 5 yields a 5-byte name
            // from offset 12.
            if (k.Length >= 12
                && 12 + (BinaryPrimitives.ReadUInt32LittleEndian(k[8..]) & 0x3ff) == k.Length)
            {
                name = k[12..];
            }
            else if (k.Length >= 10
                && 10 + BinaryPrimitives.ReadUInt16LittleEndian(k[8..]) == k.Length)
            {
                name = k[10..];
            }
            else
            {
                throw new InvalidDataException(
                    "Ein Verzeichnisschluessel passt zu keiner der beiden Formen.");
            }
            int ende = name.IndexOf((byte)0); // auf die Bytes vor dem ersten Nullbyte gekuerzt
            string bezeichnung = Encoding.UTF8.GetString(
                ende < 0 ? name : name[..ende]).Replace('/', ':');
            ulong datei = BinaryPrimitives.ReadUInt64LittleEndian(w);
            // Only the low four bits are kept; BaueListe and Eintrag treat 4 as a directory and 10
            // as a symbolic link.
            int dt = BinaryPrimitives.ReadUInt16LittleEndian(w[16..]) & 0x0f;
            _verzeichnis.Add(new Verzeichniseintrag(elter, bezeichnung, datei, dt));
        }

        /// <summary>
        /// Ein Attribut: nur die fuer den Leseweg bedeutsamen werden behalten —
        /// das eingebettete Verweisziel der Symbolverweise, der eingebettete
        /// Kopf der gepackten Daten und der Datenstrom des Ressourcenzweigs;
        /// alle anderen Attribute gehen vorbei.
        /// </summary>
        private void LiesAttribut(ulong oid, ReadOnlySpan<byte> k, ReadOnlySpan<byte> w)
        {
            if (k.Length < 10 || w.Length < 4)
            {
                throw new InvalidDataException("Ein Attributsatz ist zu kurz.");
            }
            // The name length is at key offset 8 and the name follows from offset 10; it may
            // include a trailing NUL, which is cut below.
            ushort namensLaenge = BinaryPrimitives.ReadUInt16LittleEndian(k[8..]);
            if (10 + namensLaenge > k.Length)
            {
                throw new InvalidDataException(
                    "Ein Attributname reicht ueber seinen Schluessel.");
            }
            var rohName = k.Slice(10, namensLaenge);
            int ende = rohName.IndexOf((byte)0);
            string name = Encoding.UTF8.GetString(ende < 0 ? rohName : rohName[..ende]);
            // Value layout: a 16-bit flag word, a 16-bit data length, then the data from offset 4.
            ushort flag = BinaryPrimitives.ReadUInt16LittleEndian(w);
            ushort laenge = BinaryPrimitives.ReadUInt16LittleEndian(w[2..]);
            if (4 + laenge > w.Length)
            {
                throw new InvalidDataException("Ein Attributwert reicht ueber seinen Satz.");
            }
            var wert = w.Slice(4, laenge);
            // Flag bit 0x0002 marks data stored inside the record.
            bool eingebettet = (flag & 0x0002) != 0;
            switch (name)
            {
                case "com.apple.fs.symlink" when eingebettet:
                    _verweisZiele[oid] = wert.ToArray();
                    break;
                case "com.apple.decmpfs" when eingebettet:
                    _decmpfs[oid] = wert.ToArray();
                    break;
                // A resource fork stored outside the record is kept as a stream id (first eight
                // bytes) and a size (next eight, capped at long.MaxValue) for later reading.
                case "com.apple.ResourceFork" when !eingebettet && wert.Length >= 16:
                    _ressourcenStrom[oid] = (
                        BinaryPrimitives.ReadUInt64LittleEndian(wert),
                        (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(wert[8..]),
                            long.MaxValue));
                    break;
            }
        }

        // ---------------------------------------------------------------
        // Die Liste: vom Wurzelordner (Kennung 2) abwaerts, alle
        // Verzeichnissaetze je Elter in einer Pruefung.
        // ---------------------------------------------------------------

        private List<Fund> BaueListe()
        {
            // Groups all directory records by parent id once, so each directory's children are
            // found with a single lookup.
            var nachElter = _verzeichnis.GroupBy(v => v.Elter)
                .ToDictionary(g => g.Key, g => g.ToList());
            var ergebnis = new List<Fund>();
            var stapel = new Stack<(ulong Ordner, string Pfad, int Tiefe)>();
            // The root is marked as seen from the start, so a record pointing back at it is listed
            // but not entered again.
            var gesehen = new HashSet<ulong> { WurzelOrdner };
            stapel.Push((WurzelOrdner, string.Empty, 0));
            var hinzu = new List<(ulong, string, int)>();
            while (stapel.Count > 0)
            {
                var (ordner, praefix, tiefe) = stapel.Pop();
                if (!nachElter.TryGetValue(ordner, out var kinder))
                {
                    continue;
                }
                // Children are listed in ordinal name order, independent of the order of the tree
                // records.
                foreach (var e in kinder.OrderBy(e => e.Name, StringComparer.Ordinal))
                {
                    string pfad = praefix.Length == 0 ? e.Name : praefix + "/" + e.Name;
                    // A missing inode leaves null; the entry is still listed, just without time,
                    // mode or owner.
                    _inodes.TryGetValue(e.Datei, out var inode);
                    ergebnis.Add(new Fund(Eintrag(pfad, e, inode), this, e.Datei));
                    // Only directories are entered, and each only once and only while the depth is
                    // below 256, which stops loops and runaway nesting.
                    if (e.Art == 4 && tiefe < 256 && gesehen.Add(e.Datei))
                    {
                        hinzu.Add((e.Datei, pfad, tiefe + 1));
                    }
                }
                // Example: if the root holds directories "a" and "b", both are listed first. Then
                // "b" and "a" are pushed, so "a"'s subtree comes next and "b"'s after it.
                for (int i = hinzu.Count - 1; i >= 0; i--) // Reihenfolge nach dem Pop: nach Namen
                {
                    stapel.Push(hinzu[i]);
                }
                hinzu.Clear();
            }
            return ergebnis;
        }

        private ArchiveEntry Eintrag(string pfad, Verzeichniseintrag e, Inode? inode)
        {
            // Without an inode the time stays at the default value.
            var geaendert = inode is null ? default(DateTimeOffset)
                : Zeit(inode.Aenderung);
            // A mode of 0 is reported as unknown; otherwise only the low 12 permission bits are
            // passed on.
            UnixFileMode? modus = inode is null || inode.Modus == 0 ? null
                : (UnixFileMode)(inode.Modus & 0x0fff);
            int? besitzer = inode is null ? null : (int)inode.Besitzer;
            int? gruppe = inode is null ? null : (int)inode.Gruppe;
            if (e.Art == 4)
            {
                // Directories are reported with size 0 and carry no content.
                return new ArchiveEntry(pfad, 0, geaendert, true,
                    -1L, null,
                    false, null,
                    null, null, modus, null,
                    null, besitzer, gruppe,
                    null, false);
            }
            if (e.Art == 10)
            {
                // A symbolic link's target comes from the embedded attribute with trailing NULs
                // removed; the reported size is the target's length in characters, or 0 without a
                // target.
                string? ziel = _verweisZiele.TryGetValue(e.Datei, out var roh)
                    ? Encoding.UTF8.GetString(roh).TrimEnd('\0') : null;
                return new ArchiveEntry(pfad, ziel?.Length ?? 0, geaendert,
                    false, -1L, null,
                    false, null,
                    null, null, modus, null,
                    null, besitzer, gruppe,
                    ziel, true);
            }
            // BSD flag 0x20 marks compressed data; the size then comes from the decmpfs header, or
            // from the inode's stream size when Decmpfs.Groesse yields no value.
            bool komprimiert = inode is not null && (inode.BsdFlags & 0x20u) != 0;
            long groesse = inode?.Groesse ?? 0;
            if (komprimiert)
            {
                groesse = Decmpfs.Groesse(_decmpfs.GetValueOrDefault(e.Datei)) ?? inode!.Groesse;
            }
            return new ArchiveEntry(pfad, groesse, geaendert, false,
                -1L, null, false,
                null, komprimiert ? "decmpfs" : null,
                null, modus, null, null,
                besitzer, gruppe, null,
                false);
        }

        /// <summary>
        /// APFS schreibt Zeiten in Nanosekunden seit 1970; 0 bedeutet ungesetzt
        /// — kein Zeitpunkt.
        /// </summary>
        private static DateTimeOffset Zeit(ulong nanosekunden) =>
            nanosekunden == 0
                ? default
                : DateTimeOffset.UnixEpoch.AddTicks((long)(nanosekunden / 100));

        /// <summary>
        /// Der Inhalt eines Fundes: ein Verzeichnis oder Symbolverweis ist leer;
        /// gepackte Dateien werden ueber decmpfs entpackt, alle anderen aus
        /// ihrem Datenstrom gelesen.
        /// </summary>
        public byte[] Inhalt(Fund f)
        {
            // Directories and symbolic links yield an empty array without touching extents.
            if (f.Eintrag.IsDirectory || f.Eintrag.IsSymlink)
            {
                return Array.Empty<byte>();
            }
            if (!_inodes.TryGetValue(f.Inode, out var inode))
            {
                throw new InvalidDataException(
                    $"Zum Eintrag '{f.Eintrag.Name}' fehlt der Inode.");
            }
            // For compressed files, the header may be missing and is then passed as null. The
            // resource fork is only read if Decmpfs invokes the delegate.
            if ((inode.BsdFlags & 0x20u) != 0)
            {
                _decmpfs.TryGetValue(f.Inode, out var kopf);
                Func<byte[]>? strom = _ressourcenStrom.TryGetValue(f.Inode, out var r)
                    ? () => Strom(r.Adresse, r.Groesse) : null;
                return Decmpfs.Entpacke(f.Eintrag.Name, kopf, strom);
            }
            // Uncompressed data lives in the extents keyed by the inode's private id, not by the
            // inode id itself.
            return Strom(inode.PrivateId, inode.Groesse);
        }

        /// <summary>
        /// Baut einen Datenstrom [0, Groesse) aus seinen Ausdehnungssaetzen: je
        /// Ausdehnung wird an ihrem logischen Versatz kopiert, Loecher und der
        /// Rest bleiben null. Ausdehnungen mit physischem Block 0 sind Loecher.
        /// </summary>
        private byte[] Strom(ulong id, long? groesse)
        {
            var saetze = _ausdehnungen.TryGetValue(id, out var s) ? s : new List<Ausdehnung>();
            // When no size is passed, the stream ends at the furthest extent end; with no extents,
            // it is 0 bytes long.
            long laenge = groesse ?? (long)Math.Min(
                saetze.Select(a => a.Logisch + a.Laenge).DefaultIfEmpty(0UL).Max(),
                long.MaxValue);
            if (laenge < 0 || laenge > HoechsteDateigroesse)
            {
                throw new InvalidDataException(
                    $"Ein Datenstrom nennt eine unmoegliche Groesse ({laenge}).");
            }
            // The array starts zero-filled, so holes and any tail not covered by an extent read as
            // zeros.
            var ergebnis = new byte[laenge];
            ulong blockgroesse = (ulong)_behaelter.Blockgroesse;
            foreach (var a in saetze)
            {
                // Extents starting at or after the end, or with physical block 0 (holes),
                // contribute nothing.
                if (a.Logisch >= (ulong)laenge || a.Physisch == 0)
                {
                    continue;
                }
                // The copy length is cut at the stream end. Example: with a 10000-byte stream, an
                // extent at 8192 of length 4096 copies 1808 bytes.
                ulong weg = Math.Min(a.Laenge, (ulong)laenge - a.Logisch);
                // Rejects extents whose blocks would run past the container before anything is
                // copied.
                if (a.Physisch >= _behaelter.Bloecke
                    || weg > (_behaelter.Bloecke - a.Physisch) * blockgroesse)
                {
                    throw new InvalidDataException(
                        $"Eine Ausdehnung liegt ausserhalb des Behaelters (Block {a.Physisch}).");
                }
                ulong gelesen = 0;
                while (gelesen < weg)
                {
                    // Copies block by block from consecutive physical blocks; with a block size of
                    // 4096 and 1808 bytes left, one block is read and 1808 bytes land at the
                    // extent's logical offset.
                    var block = _behaelter.Block(
                        a.Physisch + gelesen / blockgroesse, "Datenblock").Span;
                    int n = (int)Math.Min(blockgroesse, weg - gelesen);
                    block[..n].CopyTo(ergebnis.AsSpan((int)(a.Logisch + gelesen)));
                    gelesen += (ulong)n;
                }
            }
            return ergebnis;
        }
    }
}
