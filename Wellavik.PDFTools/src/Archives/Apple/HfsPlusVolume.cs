/*
 * Reads an HFS+ or HFSX volume located by ApplePartitionen in a disk image and exposes its files
 * as ArchiveEntry values or as byte content. Oeffne picks the first HFS+ partition and builds a
 * Katalog. The Katalog constructor parses the volume header, loads the extents overflow B-tree,
 * collects inline decmpfs headers from the attributes B-tree, and then walks the catalog B-tree
 * into a flat entry list with slash-separated paths. LiesZweig assembles fork contents from the
 * eight inline extents plus overflow records, which it finds through BTree.Suche with
 * VergleicheUeberlauf. Each public call parses the whole volume again; nothing is kept between
 * calls.
 */
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.PDFTools.Archives.Apple;

/// <summary>Liest ein HFS+-Band aus einem Abbild.</summary>
internal static partial class HfsPlusVolume
{
    /// <summary>
    /// The volume header sits 1024 bytes into the volume, and the constructor slices a 512-byte
    /// window there, so a volume shorter than 1536 bytes fails on that slice.
    /// </summary>
    private const int KopfVersatz = 1024;
    /// <summary>
    /// Serves two roles: the depth limit for BTree.Suche and BTree.Steige, and the 16-byte offset
    /// of the first extent in a fork descriptor and of the value in an inline attribute record.
    /// </summary>
    private const int HoechsteTiefe = 16;
    /// <summary>
    /// Catalog timestamps count seconds from this UTC instant; Datum adds them to it.
    /// </summary>
    private static readonly DateTimeOffset Epoche1904 =
        new(1904, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Parent ID seen in the root folder's own key; the root folder has ID WurzelElter + 1, which
    /// is where paths start and where the volume name comes from.
    /// </summary>
    private const uint WurzelElter = 1;
    /// <summary>
    /// File IDs of the catalog and attributes files, used as the file part of the overflow key when
    /// their forks continue beyond eight extents.
    /// </summary>
    private const uint KatalogDateiKennung = 4;
    private const uint AttributDateiKennung = 8;
    /// <summary>
    /// Attribute name whose inline value LiesAttribute stores per file ID in Katalog._decmpfs.
    /// </summary>
    private const string DecmpfsName = "com.apple.decmpfs";
    /// <summary>
    /// Upper bound on a fork length that LiesZweig accepts before it allocates the result array.
    /// </summary>
    private const int HoechsteDateigroesse = 2147483583;

    /// <summary>Listet die Einträge eines HFS+-Bandes.</summary>
    public static IReadOnlyList<ArchiveEntry> Liste(ReadOnlyMemory<byte> abbild) => Lies(abbild).Eintraege;

    /// <summary>Liest ein HFS+-Band.</summary>
    public static HfsPlusBand Lies(ReadOnlyMemory<byte> abbild)
    {
        // Parses the volume once and copies each catalog entry's ArchiveEntry, in catalog order,
        // into a new list; the fork data kept by Katalog is not carried over.
        var band = Oeffne(abbild);
        var eintraege = new List<ArchiveEntry>();
        eintraege.AddRange(band.Eintraege.Select(e => e.Eintrag));
        return new(band.Name, band.Blockgroesse, eintraege);
    }

    /// <summary>Holt den Datenzweig einer Datei des HFS+-Bandes.</summary>
    public static byte[] Hole(ReadOnlyMemory<byte> abbild, string name)
    {
        // The name must match an entry's full slash-separated path ordinally. The first match in
        // catalog order wins, and a matching directory returns an empty array through LiesInhalt.
        ArgumentNullException.ThrowIfNull(name);
        var band = Oeffne(abbild);
        foreach (var e in band.Eintraege)
        {
            if (string.Equals(e.Eintrag.Name, name, StringComparison.Ordinal))
            {
                return band.LiesInhalt(e);
            }
        }
        throw new InvalidDataException($"Das HFS+-Band kennt den Eintrag '{name}' nicht.");
    }

    /// <summary>Findet das HFS+-Band: die erste Partition mit der Kennung H+/HX.</summary>
    private static Katalog Oeffne(ReadOnlyMemory<byte> abbild)
    {
        // Partitions are tried in the order Finde returns them, and Versatz and Laenge are cast to
        // int so the slice covers only that partition. With no HFS+ partition, an APFS one yields
        // NotSupportedException and any other result yields InvalidDataException.
        var funde = ApplePartitionen.Finde(abbild.Span);
        foreach (var f in funde)
        {
            if (f.Art == AppleDateisystemArt.HfsPlus)
            {
                return new(abbild.Slice((int)f.Versatz, (int)f.Laenge));
            }
        }
        if (funde.Any(f => f.Art == AppleDateisystemArt.Apfs))
        {
            throw new NotSupportedException(
                "Das Abbild traegt APFS, nicht HFS+; APFS wird ueber einen eigenen Leser gelesen.");
        }
        throw new InvalidDataException("Im Abbild wurde kein HFS+-Band gefunden (Kennung 'H+'/'HX' fehlt).");
    }

    /// <summary>Ein Katalogeintrag mit dem, was zum Lesen seines Inhaltes gehört.</summary>
    private sealed record KatalogEintrag(
        ArchiveEntry Eintrag,
        uint DateiKennung,
        byte[]? Datenzweig,
        bool Komprimiert,
        byte[]? Ressourcenzweig = null);

    /// <summary>Der Katalog eines HFS+-Bandes.</summary>
    private sealed partial class Katalog
    {
        /// <summary>
        /// The volume as sliced from the image; every block offset computed from the block size is
        /// relative to its start.
        /// </summary>
        private readonly ReadOnlyMemory<byte> _band;
        /// <summary>
        /// Extents overflow tree, null when the header gives the overflow file length 0. In that
        /// case any fork needing more than its eight inline extents fails in LiesZweig.
        /// </summary>
        private readonly BTree? _ueberlauf;
        /// <summary>
        /// Inline decmpfs attribute values keyed by catalog file ID, filled by LiesAttribute before
        /// the catalog is walked.
        /// </summary>
        private readonly Dictionary<uint, byte[]> _decmpfs = new();

        public Katalog(ReadOnlyMemory<byte> band)
        {
            _band = band;
            var kopf = band.Span.Slice(KopfVersatz, 512);
            var signatur = BinaryPrimitives.ReadUInt16BigEndian(kopf.Slice(2));
            // The 16-bit field at offset 2 of the header is the format version, 4 for HFS+ and 5
            // for HFSX; both are read with the same layout here.
            if (signatur is not (4 or 5))
            {
                throw new InvalidDataException($"Das HFS+-Band nennt die unbekannte Fassung {signatur}.");
            }
            // The block size at offset 40 must be a power of two from 512 bytes to 1 MiB. (b & (b
            // - 1)) is zero only for powers of two: for example, 4096 & 4095 = 0, but 6144 & 6143
            // = 4096.
            Blockgroesse = (int)BinaryPrimitives.ReadUInt32BigEndian(kopf.Slice(40));
            if (Blockgroesse < 512 || Blockgroesse > 1024 * 1024 || (Blockgroesse & (Blockgroesse - 1)) != 0)
            {
                throw new InvalidDataException($"Das HFS+-Band nennt eine unmoegliche Blockgroesse ({Blockgroesse}).");
            }
            // Each fork descriptor is 80 bytes: an 8-byte logical length, then, from offset 16,
            // eight extents of start block and block count, as LiesZweig reads them.
            var ausdehnungsUeberlauf = kopf.Slice(192, 80).ToArray();
            var katalogZweig = kopf.Slice(272, 80).ToArray();
            // The order matters: the overflow tree must exist before the attributes and catalog
            // forks are read, because those may continue in it. The overflow file's own fork is
            // read without it, keyed with file ID 3.
            if (ZweigLaenge(ausdehnungsUeberlauf) > 0)
            {
                _ueberlauf = new(LiesZweig(ausdehnungsUeberlauf, 3, zweigArt: 0, ohneUeberlauf: true));
            }
            // Der Attribut-B-Baum nennt die decmpfs-Koepfe der komprimierten Dateien.
            var attributZweig = kopf.Slice(352, 80).ToArray();
            // Attributes are read before the catalog because BaueListe sizes compressed files from
            // _decmpfs.
            if (ZweigLaenge(attributZweig) > 0)
            {
                var attribute = new BTree(LiesZweig(attributZweig, AttributDateiKennung,
                    zweigArt: 0, ohneUeberlauf: false));
                LiesAttribute(attribute);
            }
            var katalog = new BTree(LiesZweig(katalogZweig, KatalogDateiKennung,
                zweigArt: 0, ohneUeberlauf: false));
            (Name, Eintraege) = BaueListe(katalog);
        }

        /// <summary>Der Name des Bandes.</summary>
        public string Name { get; }

        /// <summary>Die Blockgroesse des Bandes in Bytes.</summary>
        public int Blockgroesse { get; }

        /// <summary>Die Katalogeinträge in der Reihenfolge des Kataloges.</summary>
        public IReadOnlyList<KatalogEintrag> Eintraege { get; }

        /// <summary>Liest den Inhalt einer Datei; bei einer komprimierten Datei entpackt er ihn.</summary>
        public byte[] LiesInhalt(KatalogEintrag e)
        {
            // Directories and entries built without a data fork, such as unresolved folder links,
            // yield an empty array.
            if (e.Eintrag.IsDirectory || e.Datenzweig is null)
            {
                return [];
            }
            if (e.Komprimiert)
            {
                // A compressed file passes its inline decmpfs header (null if none was stored) and
                // a deferred resource-fork reader to Decmpfs.Entpacke. The reader is null when the
                // resource fork length is zero, and it uses fork type 0xff so that overflow
                // lookups hit resource-fork records.
                return Decmpfs.Entpacke(
                    e.Eintrag.Name,
                    _decmpfs.GetValueOrDefault(e.DateiKennung),
                    e.Ressourcenzweig is { } r && ZweigLaenge(r) != 0 ? () => LiesZweig(r, e.DateiKennung, zweigArt: 0xff, ohneUeberlauf: false) : null);
            }
            // An uncompressed file returns exactly its data fork's logical length in bytes.
            return LiesZweig(e.Datenzweig, e.DateiKennung, zweigArt: 0, ohneUeberlauf: false);
        }

        /// <summary>
        /// The logical length is the descriptor's first 8 bytes read big-endian and cast to long,
        /// so a value above long.MaxValue becomes negative and is rejected by LiesZweig.
        /// </summary>
        private static long ZweigLaenge(ReadOnlySpan<byte> zweig) => (long)BinaryPrimitives.ReadUInt64BigEndian(zweig);

        /// <summary>Liest den Attribut-B-Baum und merkt sich die decmpfs-Köpfe aus seinen Sätzen mit Inhalt.</summary>
        private void LiesAttribute(BTree attribute)
        {
            // Records are visited in key order and only com.apple.decmpfs ones are kept; a later
            // record for the same file ID replaces an earlier one.
            foreach (var s in attribute.Alle())
            {
                var schluessel = s.Schluessel.Span;
                if (schluessel.Length < 14)
                {
                    throw new InvalidDataException("Ein Schluessel im Attribut-B-Baum ist zu kurz.");
                }
                // Der Schluessel traegt die Dateikennung, den Startblock und den Namen des Attributs.
                var namensLaenge = BinaryPrimitives.ReadUInt16BigEndian(schluessel.Slice(12));
                // The key holds the file ID at offset 4, the name length in UTF-16 units at 12,
                // and the big-endian name from 14. Names of any other length are skipped before
                // decoding; com.apple.decmpfs has 17 units, so its key needs 14 + 34 = 48 bytes.
                if (14 + namensLaenge * 2 > schluessel.Length || namensLaenge != DecmpfsName.Length)
                {
                    continue;
                }
                var namen = new StringBuilder(namensLaenge);
                for (var i = 0; i < namensLaenge; i++)
                {
                    namen.Append((char)BinaryPrimitives.ReadUInt16BigEndian(schluessel.Slice(14 + i * 2)));
                }
                if (namen.ToString() != DecmpfsName)
                {
                    continue;
                }
                var daten = s.Daten.Span;
                // An inline record has a 16-byte header, with the record type at 0 and the value
                // size at 12; the value follows at offset 16.
                if (daten.Length < HoechsteTiefe)
                {
                    throw new InvalidDataException("Ein Satz im Attribut-B-Baum ist zu kurz.");
                }
                var art = BinaryPrimitives.ReadUInt32BigEndian(daten);
                if (art != 0x10)
                {
                    // Nur ein decmpfs-Kopf, der im Satz selbst steht (0x10), wird gelesen.
                    throw new NotSupportedException(
                        "Ein decmpfs-Kopf liegt als Zweig im Attribut-B-Baum (Satzart 0x20); das ist nicht umgesetzt.");
                }
                var laenge = BinaryPrimitives.ReadUInt32BigEndian(daten.Slice(12));
                // The size is checked against the bytes after the header, so a value filling them
                // exactly is accepted. For example, 40 record bytes allow a value of at most 24.
                if (laenge > (uint)(daten.Length - HoechsteTiefe))
                {
                    throw new InvalidDataException("Ein Attributwert reicht ueber seinen Satz hinaus.");
                }
                var dateiKennung = BinaryPrimitives.ReadUInt32BigEndian(schluessel.Slice(4));
                _decmpfs[dateiKennung] = daten.Slice(HoechsteTiefe, (int)laenge).ToArray();
            }
        }

        /// <summary>
        /// Liest einen Zweig: die Ausdehnungen in ihm, dann die zur Datei gehörenden im Ueberlauf —
        /// immer in der Reihenfolge der Blöcke, die die Datei trägt.
        /// Der Zweig der Ausdehnungsdatei selbst (<paramref name="ohneUeberlauf"/>) hat keinen
        /// Ueberlauf.
        /// </summary>
        /// <remarks>
        /// <paramref name="zweigArt"/> ist der Schluesselteil, der die Zeilen dieser Datei
        /// im Ausdehnungs-B-Baum nennt (0 Daten, 0xff Ressource), und <paramref name="dateiKennung"/>
        /// die Datei, auf die sich eine Zeile bezieht.
        /// </remarks>
        private byte[] LiesZweig(ReadOnlySpan<byte> zweig, uint dateiKennung, byte zweigArt, bool ohneUeberlauf)
        {
            var laenge = ZweigLaenge(zweig);
            // The length must be non-negative, within HoechsteDateigroesse and no larger than the
            // volume, since every byte has to come from some block in it.
            if (laenge < 0 || laenge > HoechsteDateigroesse || laenge > _band.Length)
            {
                throw new InvalidDataException($"Ein Zweig nennt eine unmoegliche Laenge ({laenge}).");
            }
            // Bytes are filled in file order. geschrieben counts bytes filled so far, and
            // dateiBlock counts allocation blocks consumed, which is the start block of the next
            // overflow record to look up.
            var ergebnis = new byte[laenge];
            long geschrieben = 0;
            var dateiBlock = 0u;
            // Die ersten 8 Ausdehnungen stehen im Zweig selbst.
            for (var i = 0; i < 8; i++)
            {
                // Extent i has its start block at 16 + 8i and its block count at 20 + 8i; a zero
                // count is skipped.
                SammleAusdehnung(
                    BinaryPrimitives.ReadUInt32BigEndian(zweig.Slice(HoechsteTiefe + i * 8)),
                    BinaryPrimitives.ReadUInt32BigEndian(zweig.Slice(20 + i * 8)));
            }
            var sprung = 0;
            while (geschrieben < laenge)
            {
                // The loop runs only while the inline extents left bytes unfilled. It throws for
                // the overflow file itself, when there is no overflow tree, or after 100000
                // lookups, which bounds the loop.
                if (ohneUeberlauf || _ueberlauf is null || ++sprung > 100000)
                {
                    throw new InvalidDataException(
                        $"Der Zweig der Datei {dateiKennung} ist kuerzer als seine Laenge, und der Ueberlauf traegt nichts.");
                }
                // Gesucht wird die Zeile, die am bisher gelesenen Block der Datei beginnt.
                var blockNummer = dateiBlock;
                // The lookup key is fork type, file ID and the first file block not yet read. For
                // example, after inline extents totalling 24 blocks, the record starting at file
                // block 24 is wanted.
                var vergleich = new SchluesselVergleich(k => VergleicheUeberlauf(k, zweigArt, dateiKennung, blockNummer));
                // Suche returns only an exact key match, so an overflow record must start
                // precisely at that block.
                var satz = _ueberlauf.Suche(vergleich);
                if (satz is null)
                {
                    throw new InvalidDataException($"Der Ausdehnungs-Ueberlauf kennt die Datei {dateiKennung} ab Block {dateiBlock} nicht.");
                }
                var vorher = geschrieben;
                var daten = satz.Value.Daten.Span;
                // An overflow record's data holds eight more extents in 8-byte steps with no
                // header, each a start block followed by a count.
                for (var i = 0; i < 8; i++)
                {
                    SammleAusdehnung(
                        BinaryPrimitives.ReadUInt32BigEndian(daten.Slice(i * 8)),
                        BinaryPrimitives.ReadUInt32BigEndian(daten.Slice(4 + i * 8)));
                }
                // Ein Satz, der keine Ausdehnung bringt, haengt das Lesen auf.
                if (geschrieben == vorher)
                {
                    throw new InvalidDataException("Ein Ueberlauf-Satz traegt keine Ausdehnung.");
                }
            }
            return ergebnis;

            void SammleAusdehnung(uint start, uint anzahl)
            {
                // Copies one extent; it does nothing when the count is zero or the fork is already
                // full.
                if (anzahl == 0 || geschrieben >= laenge)
                {
                    return;
                }
                // Offsets are computed as long so that start times block size cannot overflow
                // before the bounds check.
                var versatz = (long)start * Blockgroesse;
                var noetig = (long)anzahl * Blockgroesse;
                // Only the part up to the logical length is taken. For example, with block size
                // 4096, length 10000, start 100 and count 3: offset 409600, 12288 bytes available,
                // 10000 copied.
                var nutzen = Math.Min(noetig, laenge - geschrieben);
                if (versatz < 0 || versatz + nutzen > _band.Length)
                {
                    throw new InvalidDataException($"Eine Ausdehnung liegt ausserhalb des Bandes (Block {start}, {anzahl} Bloecke).");
                }
                _band.Span.Slice((int)versatz, (int)nutzen).CopyTo(ergebnis.AsSpan((int)geschrieben));
                geschrieben += nutzen;
                // Counts every block of the extent, even when only part was used, so the next
                // overflow key starts after it.
                dateiBlock += anzahl;
            }
        }

        /// <summary>Geht den Katalog und stellt die Einträge mit ihren Ordnernamen zusammen.</summary>
        private (string Name, IReadOnlyList<KatalogEintrag> Eintraege) BaueListe(BTree katalog)
        {
            // Ordner und Dateien in der Katalogreihenfolge; die Ordnernamen werden beim Lesen gesammelt.
            var ordnerName = new Dictionary<uint, (uint Elter, string Name)>();
            // The first pass collects folder and file records with their parent ID and name, and
            // maps each folder ID to its parent and name for path building. Thread records and any
            // other kinds fall through the switch and are ignored.
            var roh = new List<(uint Elter, string Name, ReadOnlyMemory<byte> Satz)>();
            foreach (var s in katalog.Alle())
            {
                var schluessel = s.Schluessel.Span;
                if (schluessel.Length < 8)
                {
                    throw new InvalidDataException("Ein Katalogschluessel ist zu kurz.");
                }
                // A catalog key holds the key length, the parent ID at offset 2, and then the name
                // as length-prefixed UTF-16 from offset 6.
                var elter = BinaryPrimitives.ReadUInt32BigEndian(schluessel.Slice(2));
                var name = LiesName(schluessel.Slice(6));
                var daten = s.Daten.Span;
                if (daten.Length < 2)
                {
                    throw new InvalidDataException("Ein Katalogsatz ist zu kurz.");
                }
                var satzart = BinaryPrimitives.ReadInt16BigEndian(daten);
                // Type 1 is a folder record of at least 88 bytes with its folder ID at offset 8;
                // type 2 is a file record of at least 248 bytes. These minimums cover every offset
                // read in the second pass.
                switch (satzart)
                {
                    case 1:
                    {
                        Pruefe(daten, 88);
                        var kennung = BinaryPrimitives.ReadUInt32BigEndian(daten.Slice(8));
                        ordnerName[kennung] = (elter, name);
                        roh.Add((elter, name, s.Daten));
                        break;
                    }
                    case 2:
                        Pruefe(daten, 248);
                        roh.Add((elter, name, s.Daten));
                        break;
                }
            }
            // The volume name is the name of the root folder, ID 2, or empty if no such folder
            // record exists.
            var bandName = ordnerName.TryGetValue(WurzelElter + 1, out var wurzel) ? wurzel.Name : string.Empty;
            var privat = 0u; // Ordner der harten Verknuepfungen
            foreach (var (kennung, (elter, name)) in ordnerName)
            {
                // The hard-link folder is a child of the root whose name begins with four NUL
                // characters; if several match, the last one enumerated wins.
                if (elter == WurzelElter + 1 && name == "\0\0\0\0HFS+ Private Data")
                {
                    privat = kennung;
                }
            }
            // Die harten Verknuepfungen liegen als normale Dateien im "HFS+ Private Data"-Ordner,
            // als iNode<Knoten>; ein Eintrag aus dem Katalog zeigt auf ihren Knoten.
            var inodes = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
            // Records directly inside that folder are indexed by name, for example iNode1234, so
            // that hard links can find their target record.
            if (privat != 0)
            {
                foreach (var (elter, name, daten) in roh)
                {
                    if (elter == privat)
                    {
                        inodes[name] = daten;
                    }
                }
            }
            // Memoized results of Pfad per folder ID, including null for folders outside the
            // visible tree.
            var pfadCache = new Dictionary<uint, string?>();
            var eintraege = new List<KatalogEintrag>();
            foreach (var (elter, name, daten) in roh)
            {
                if (elter == WurzelElter)
                {
                    continue; // die Wurzel selbst
                }
                // Only records whose parent has a path are listed, so anything under the hard-link
                // folder or under a parent missing from the catalog is dropped.
                var pfad = Pfad(elter, 0);
                if (pfad is null)
                {
                    continue; // im Private-Data-Ordner oder sonst nicht im Baum
                }
                // Each name has '/' replaced by ':' so it cannot split the path. For example, a
                // file named a/b in top-level folder Docs becomes Docs/a:b.
                var voll = pfad.Length == 0 ? Posix(name) : pfad + "/" + Posix(name);
                var d = daten.Span;
                var satzart = BinaryPrimitives.ReadInt16BigEndian(d);
                // Folder and file records share these offsets: ID at 8, date at 16, owner and
                // group at 32 and 36, flags byte at 41, mode at 42.
                var erste = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(8));
                var datum = Datum(BinaryPrimitives.ReadUInt32BigEndian(d.Slice(16)));
                var besitzer = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(32));
                var gruppe = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(36));
                var art = d[41];
                var modus = (UnixFileMode)BinaryPrimitives.ReadUInt16BigEndian(d.Slice(42));
                // A mode of 0 reports no permissions; otherwise only the low 12 bits (permission,
                // setuid, setgid and sticky) are kept.
                var rechte = modus == 0 ? null : (UnixFileMode?)(modus & (UnixFileMode)0xfff);
                if (satzart == 1)
                {
                    // The hard-link folder itself is omitted; its parent is the root, so it would
                    // otherwise appear as a top-level directory.
                    if (BinaryPrimitives.ReadUInt32BigEndian(d.Slice(8)) == privat && privat != 0)
                    {
                        continue; // der Ordner der harten Verknuepfungen
                    }
                    // Folders are listed with size 0, file ID 0 and no fork, which LiesInhalt
                    // treats as empty.
                    eintraege.Add(new(new(
                        voll, 0, datum, IsDirectory: true, UnixMode: rechte, Uid: (int)besitzer, Gid: (int)gruppe),
                        0, null, false));
                    continue;
                }
                // Datei
                ReadOnlySpan<byte> typ = d.Slice(48, 4);
                ReadOnlySpan<byte> creator = d.Slice(52, 4);
                // Eine harte Verknuepfung (hlnk/hfs+) nennt in ihren Rechten die Nummer ihres Knotens
                // iNode<Nummer> im "HFS+ Private Data"-Ordner.
                var datenzweig = daten.Slice(88, 80);
                // In a file record, the data fork descriptor sits at 88 and the resource fork
                // descriptor at 168.
                var ressourcenzweig = daten.Slice(168, 80);
                if (typ.SequenceEqual("hlnk"u8) && creator.SequenceEqual("hfs+"u8))
                {
                    // The link's mode word at 44 holds the inode number, so 1234 looks up
                    // iNode1234. The target's file ID, both forks, flags byte and mode replace the
                    // link's, while path, date, owner and group remain the link's.
                    var knoten = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(44));
                    // A missing target, or one shorter than a full file record, throws instead of
                    // being listed.
                    if (inodes.TryGetValue("iNode" + knoten.ToString(System.Globalization.CultureInfo.InvariantCulture), out var inode)
                        && inode.Length >= 248)
                    {
                        var i = inode.Span;
                        erste = BinaryPrimitives.ReadUInt32BigEndian(i.Slice(8));
                        // Der Knoten nennt die Dateikennung, die Zweige, die Art und die Rechte des Inhalts.
                        var pos = inode.Span;
                        datenzweig = inode.Slice(88, 80);
                        ressourcenzweig = inode.Slice(168, 80);
                        pos = inode.Span;
                        art = pos[41];
                        modus = (UnixFileMode)BinaryPrimitives.ReadUInt16BigEndian(inode.Span.Slice(42));
                        rechte = modus == 0 ? null : (modus & (UnixFileMode)0xfff);
                    }
                    else
                    {
                        throw new InvalidDataException(
                            $"Die harte Verknuepfung '{voll}' zeigt auf einen Knoten, den es nicht gibt.");
                    }
                }
                else if (typ.SequenceEqual("fdrp"u8) && creator.SequenceEqual("MACS"u8))
                {
                    // Eine harte Verknuepfung auf einen Ordner (fdrp/MACS) wird nicht aufgeloest.
                    eintraege.Add(new(new(voll, 0, datum, true, -1, SymlinkTarget: "harte Verknuepfung auf einen Ordner (nicht aufgeloest)"),
                        0, null, false));
                    continue;
                }
                // Bit 0x20 of the flags byte marks a decmpfs-compressed file. Its listed size
                // comes from the decmpfs header when Decmpfs.Groesse returns a value, otherwise
                // from the data fork length.
                var komprimiert = (art & 0x20) != 0;
                var laenge = komprimiert
                    ? (Decmpfs.Groesse(_decmpfs.GetValueOrDefault(erste)) ?? ZweigLaenge(datenzweig.Span))
                    : ZweigLaenge(datenzweig.Span);
                // File-type bits (mask 0xf000) equal to 0xa000 mark a symbolic link. Its target is
                // read eagerly during listing, so a fork that cannot be read stops the whole
                // listing, and it is decoded as UTF-8.
                if ((modus & (UnixFileMode)0xf000) == (UnixFileMode)0xa000)
                {
                    // Ein Symlink liegt als Datei mit seinem Ziel im Datenzweig.
                    var ziel = LiesZweig(datenzweig.ToArray(), erste, zweigArt: 0, ohneUeberlauf: false);
                    var zieltext = Encoding.UTF8.GetString(ziel);
                    // The symlink entry keeps its data fork and is flagged uncompressed, so Hole
                    // returns the raw target bytes.
                    eintraege.Add(new(new(voll, laenge, datum, false, -1, null, false, null, null, null,
                        rechte, null, null, (int)besitzer, (int)gruppe, zieltext, true), erste, datenzweig.ToArray(), false));
                    continue;
                }
                // Regular files carry the data fork, the resource fork and the compression flag
                // that LiesInhalt needs.
                eintraege.Add(new(new(voll, laenge, datum, IsDirectory: false,
                    UnixMode: rechte, CompressionMethod: komprimiert ? "decmpfs" : null, Uid: (int)besitzer, Gid: (int)gruppe), erste,
                    datenzweig.ToArray(), komprimiert, ressourcenzweig.ToArray()));
            }
            return (bandName, eintraege);

            string? Pfad(uint ordner, int tiefe)
            {
                // Returns the slash-joined path of a folder: empty for the root, and null when the
                // folder is unknown, is the hard-link folder, has the root's parent as its parent,
                // or lies beyond 256 levels. For example, folder B (parent A, whose parent is ID
                // 2) gives A/B; results are cached per folder.
                if (ordner == WurzelElter + 1)
                {
                    return string.Empty;
                }
                if (pfadCache.TryGetValue(ordner, out var gefunden))
                {
                    return gefunden;
                }
                string? ergebnis = null;
                if (tiefe < 256 && ordnerName.TryGetValue(ordner, out var eltern) && eltern.Elter != WurzelElter && ordner != privat)
                {
                    var oben = Pfad(eltern.Elter, tiefe + 1);
                    if (oben is not null)
                    {
                        ergebnis = oben.Length == 0 ? Posix(eltern.Name) : oben + "/" + Posix(eltern.Name);
                    }
                }
                pfadCache[ordner] = ergebnis;
                return ergebnis;
            }
        }

        private static void Pruefe(ReadOnlySpan<byte> d, int mindestens)
        {
            if (d.Length < mindestens)
            {
                throw new InvalidDataException($"Ein Katalogsatz ist zu kurz ({d.Length} statt {mindestens} Bytes).");
            }
        }

        private static string LiesName(ReadOnlySpan<byte> d)
        {
            // Reads a length-prefixed name of big-endian UTF-16 units, at most 255 of them, taken
            // as chars unchanged. For example, length 3 needs 2 + 6 = 8 bytes.
            if (d.Length < 2)
            {
                throw new InvalidDataException("Ein Katalogname ist zu kurz.");
            }
            var laenge = BinaryPrimitives.ReadUInt16BigEndian(d);
            if (laenge > 255 || 2 + laenge * 2 > d.Length)
            {
                throw new InvalidDataException("Ein Katalogname ist laenger als sein Schluessel.");
            }
            var namen = new StringBuilder(laenge);
            for (var i = 0; i < laenge; i++)
            {
                namen.Append((char)BinaryPrimitives.ReadUInt16BigEndian(d.Slice(2 + i * 2)));
            }
            return namen.ToString();
        }

        private static string Posix(string name) => name.Replace('/', ':');

        /// <summary>
        /// A zero timestamp maps to default(DateTimeOffset), not to the 1904 epoch.
        /// </summary>
        private static DateTimeOffset Datum(uint sekunden) =>
            sekunden == 0 ? default : Epoche1904.AddSeconds(sekunden);
    }

    /// <summary>Ein Satz eines B-Baum-Knotens: Schlüssel und Daten.</summary>
    private readonly record struct Satz(
        ReadOnlyMemory<byte> Schluessel,
        ReadOnlyMemory<byte> Daten);

    /// <summary>Ein B-Baum im Band.</summary>
    private sealed class BTree
    {
        /// <summary>
        /// The whole B-tree file as one buffer; node n starts at n times the node size.
        /// </summary>
        private readonly ReadOnlyMemory<byte> _datei;
        private readonly int _knotenGroesse;
        private readonly uint _wurzel;
        private readonly uint _knotenZahl;
        private readonly bool _grosseSchluessel;
        private readonly bool _variableIndexSchluessel;
        private readonly byte _maxSchluessel;

        public BTree(byte[] datei)
        {
            if (datei.Length < 512)
            {
                throw new InvalidDataException("Eine B-Baum-Datei ist zu kurz fuer ihren Kopfknoten.");
            }
            _datei = datei;
            // Der Kopfsatz liegt an Versatz 14 des Kopfknotens.
            var kopf = datei.AsSpan(14);
            // Header record fields: root node at 2, node size at 18, maximum key length at 20
            // (clamped to 255), and attributes at 38.
            _wurzel = BinaryPrimitives.ReadUInt32BigEndian(kopf.Slice(2));
            _knotenGroesse = BinaryPrimitives.ReadUInt16BigEndian(kopf.Slice(18));
            _maxSchluessel = (byte)Math.Min((int)BinaryPrimitives.ReadUInt16BigEndian(kopf.Slice(20)), 255);
            var attribute = BinaryPrimitives.ReadUInt32BigEndian(kopf.Slice(38));
            _grosseSchluessel = (attribute & 0x2) != 0; // kBTBigKeysMask
            _variableIndexSchluessel = (attribute & 0x4) != 0; // kBTVariableIndexKeysMask
            // The node size must be a power of two from 512 to 32768.
            if (_knotenGroesse < 512 || _knotenGroesse > 32768 || (_knotenGroesse & (_knotenGroesse - 1)) != 0)
            {
                throw new InvalidDataException($"Ein B-Baum nennt eine unmoegliche Knotengroesse ({_knotenGroesse}).");
            }
            // A partial node at the end of the buffer is not counted.
            _knotenZahl = (uint)(datei.Length / _knotenGroesse);
        }

        /// <summary>Alle Sätze von links nach rechts.</summary>
        public List<Satz> Alle()
        {
            var ergebnis = new List<Satz>();
            // An empty tree has root 0 and yields no records.
            if (_wurzel == 0)
            {
                return ergebnis;
            }
            // The visited set turns a node reached twice into an error, which also stops cycles.
            var besucht = new HashSet<uint>();
            Steige(_wurzel, 0, besucht, ergebnis);
            return ergebnis;
        }

        /// <summary>Sucht den Satz, dessen Schlüssel der Vergleich als Null meldet.</summary>
        public Satz? Suche(SchluesselVergleich vergleich)
        {
            if (_wurzel == 0)
            {
                return null;
            }
            var knoten = _wurzel;
            // Descends at most HoechsteTiefe levels. In an index node, it follows the last record
            // whose key does not lie after the target; for example, keys for blocks 0, 50 and 120
            // with target 60 follow 50. If every key lies after the target, nothing is found; a
            // leaf is scanned for an exact match.
            for (var tiefe = 0; tiefe < HoechsteTiefe; tiefe++)
            {
                var (typ, saetze) = Knoten(knoten);
                if (typ == -1)
                {
                    foreach (var s in saetze)
                    {
                        if (vergleich(s.Schluessel.Span) == 0)
                        {
                            return s;
                        }
                    }
                    return null;
                }
                if (typ != 0)
                {
                    throw new InvalidDataException($"Der B-Baum-Knoten {knoten} ist weder Index noch Blatt.");
                }
                uint? naechster = null;
                foreach (var s in saetze)
                {
                    if (vergleich(s.Schluessel.Span) > 0)
                    {
                        break;
                    }
                    naechster = Zeiger(s);
                }
                if (naechster is null)
                {
                    return null;
                }
                knoten = naechster.Value;
            }
            throw new InvalidDataException("Der B-Baum ist tiefer als erlaubt.");
        }

        private void Steige(uint knoten, int tiefe, HashSet<uint> besucht, List<Satz> ergebnis)
        {
            // Walks depth-first in record order, so leaves are appended left to right; tiefe
            // counts levels from the root.
            if (tiefe > HoechsteTiefe)
            {
                throw new InvalidDataException("Der B-Baum ist tiefer als erlaubt.");
            }
            if (!besucht.Add(knoten))
            {
                throw new InvalidDataException($"Der B-Baum verweist zweimal auf den Knoten {knoten}.");
            }
            var (typ, saetze) = Knoten(knoten);
            if (typ == -1)
            {
                ergebnis.AddRange(saetze);
                return;
            }
            if (typ != 0)
            {
                throw new InvalidDataException($"Der B-Baum-Knoten {knoten} ist weder Index noch Blatt.");
            }
            foreach (var s in saetze)
            {
                Steige(Zeiger(s), tiefe + 1, besucht, ergebnis);
            }
        }

        private static uint Zeiger(Satz s)
        {
            // An index record's data starts with the child node number.
            if (s.Daten.Length < 4)
            {
                throw new InvalidDataException("Ein Indexsatz traegt keinen Knotenverweis.");
            }
            return BinaryPrimitives.ReadUInt32BigEndian(s.Daten.Span);
        }

        private (int Typ, List<Satz> Saetze) Knoten(uint nummer)
        {
            // Node 0 is the header node and is never a valid target; numbers at or past the node
            // count throw.
            if (nummer == 0 || nummer >= _knotenZahl)
            {
                throw new InvalidDataException($"Ein B-Baum verweist auf den Knoten {nummer}, den es nicht gibt.");
            }
            var knoten = _datei.Slice((int)((long)nummer * _knotenGroesse), _knotenGroesse);
            var d = knoten.Span;
            var typ = (sbyte)d[8]; // 0 Index, 1 Kopf, 2 Map, -1 Blatt
            var satzZahl = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(10));
            // Each record needs a 2-byte offset beyond the 14-byte descriptor, which bounds the
            // count. For example, 4096-byte nodes allow at most 2041 records.
            if (satzZahl > (_knotenGroesse - 14) / 2)
            {
                throw new InvalidDataException($"Der B-Baum-Knoten {nummer} nennt zu viele Saetze.");
            }
            var saetze = new List<Satz>(satzZahl);
            for (var i = 0; i < satzZahl; i++)
            {
                // Die Versaetze liegen am Ende des Knotens.
                var anfang = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(_knotenGroesse - 2 * (i + 1)));
                // Record i ends where record i+1 begins; for the last record, that is the
                // free-space offset. Every record must lie between the descriptor and the start of
                // the offset table.
                var ende = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(_knotenGroesse - 2 * (i + 2)));
                var freierRaum = _knotenGroesse - 2 * (satzZahl + 1);
                if (anfang < 14 || ende < anfang || ende > freierRaum)
                {
                    throw new InvalidDataException($"Der B-Baum-Knoten {nummer} traegt einen Satz ausserhalb des Knotens.");
                }
                var satz = knoten.Slice(anfang, ende - anfang);
                int schluesselLaenge;
                int schluesselVersatz;
                if (_grosseSchluessel)
                {
                    if (satz.Length < 2)
                    {
                        throw new InvalidDataException($"Ein Satz im B-Baum-Knoten {nummer} ist zu kurz.");
                    }
                    // kBTBigKeys: die Schlüssellänge ist 16 Bit lang.
                    schluesselLaenge = BinaryPrimitives.ReadUInt16BigEndian(satz.Span);
                    schluesselVersatz = 2;
                }
                else
                {
                    // Without big keys, the key length is one byte, and an empty record gets
                    // length 0.
                    schluesselLaenge = satz.Span.Length > 0 ? satz.Span[0] : 0;
                    schluesselVersatz = 1;
                }
                // Index nodes without variable-length index keys use the header's maximum key
                // length instead of the stored one.
                if (typ == 0 && !_variableIndexSchluessel)
                {
                    schluesselLaenge = _maxSchluessel;
                }
                // Data starts after the length field and key, rounded up to an even offset. For
                // example, a 2-byte length with a 7-byte key gives 9, so data starts at 10.
                var daten = schluesselVersatz + schluesselLaenge;
                if ((daten & 1) != 0)
                {
                    daten++; // die Daten fangen an einer geraden Stelle an
                }
                if (daten > satz.Length)
                {
                    throw new InvalidDataException($"Ein Schluessel im B-Baum-Knoten {nummer} ist laenger als sein Satz.");
                }
                // The key slice includes its length field, which is why VergleicheUeberlauf,
                // LiesAttribute and BaueListe count key offsets from the length.
                saetze.Add(new(satz.Slice(0, schluesselVersatz + schluesselLaenge), satz.Slice(daten)));
            }
            return (typ, saetze);
        }
    }

    /// <summary>Ein vorbereiteter Vergleich gegen den Teil des Schlüssels, der zählt.</summary>
    /// <summary>
    /// Vergleicht einen Schluessel des Ausdehnungs-Ueberlaufs (Laenge, Zweigart, Fuellbyte,
    /// Dateikennung, Startblock) mit dem gesuchten: erst nach Dateikennung, dann Zweigart, dann
    /// Startblock. Positiv, wenn der Schluessel hinter dem gesuchten liegt.
    /// </summary>
    private static int VergleicheUeberlauf(ReadOnlySpan<byte> schluessel, byte zweigArt, uint dateiKennung, uint startBlock)
    {
        // Key layout counted from the 2-byte length: fork type at 2, file ID at 4, start block at
        // 8. For example, searching file 30, fork 0, block 24 against key (30, 0, 50) returns a
        // positive value.
        if (schluessel.Length < 12)
        {
            throw new InvalidDataException("Ein Schluessel im Ausdehnungs-Ueberlauf ist zu kurz.");
        }
        var kennung = BinaryPrimitives.ReadUInt32BigEndian(schluessel.Slice(4));
        if (kennung != dateiKennung)
        {
            return kennung.CompareTo(dateiKennung);
        }
        if (schluessel[2] != zweigArt)
        {
            return schluessel[2].CompareTo(zweigArt);
        }
        return BinaryPrimitives.ReadUInt32BigEndian(schluessel.Slice(8)).CompareTo(startBlock);
    }

    /// <summary>
    /// Returns negative, zero or positive as the given key lies before, at or after the target;
    /// BTree.Suche descends and matches by this sign.
    /// </summary>
    private delegate int SchluesselVergleich(ReadOnlySpan<byte> schluessel);
}
