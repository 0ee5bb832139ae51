/*
 * Builds a complete UDF disc image in memory from a flat list of paths and byte contents and
 * returns it as one array. Write first turns the paths into a Knoten tree, then numbers every file
 * entry and data extent with partition-relative blocks. That numbering pass also encodes each
 * folder's identifier descriptors, because they carry the children's entry blocks. With the image
 * size known, Write fills the recognition sectors, two volume descriptor sequences, the integrity
 * sequence, two anchors, the file set descriptor at partition block 0 and finally the tree. Each
 * descriptor is sealed by Tag once its body is filled. The Knoten objects carry block numbers from
 * the numbering pass to the writing pass, so the two must run in that order.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using AlnoTo.Kompression;

namespace Wellavik.PDFTools.Archives.Iso;

/// <summary>
/// Schreibt das Abbild eines UDF-Datenträgers (Revision 2.01) aus einer Liste von Pfaden und Inhalten.
///
/// <para>
/// Das Abbild enthält die Erkennungsfolge, eine Haupt- und eine Reservefolge der Datenträgerdeskriptoren,
/// den Integritätsdeskriptor, zwei Ankerdeskriptoren, den Dateisatzdeskriptor und den Verzeichnisbaum.
/// Jede Datei liegt in genau einem Extent und darf daher höchstens <see cref="MaxDateiGroesse"/> Bytes groß sein.
/// </para>
/// </summary>
public static class UdfWriter
{
    /// <summary>
    /// The limit is 2^30 - 1 = 1073741823 bytes because a short allocation descriptor keeps the
    /// extent type in the top two bits of its 32-bit length field, so one recorded extent holds at
    /// most 30 bits of length.
    /// </summary>
    public const long MaxDateiGroesse = (1 << 30) - 1;

    /// <summary>
    /// Image layout in 2048-byte sectors: main and reserve descriptor sequences at 32 and 48, the
    /// integrity sequence at 64, the first anchor at 256, and the partition from 257, so partition
    /// block n lies at image sector 257 + n.
    /// </summary>
    private const int BlockSize = 2048;
    private const int VdsHaupt = 32;
    private const int VdsReserve = 48;
    private const int Lvid = 64;
    private const int AnkerSektor = 256;
    private const int PartitionStart = 257;

    // ---------------------------------------------------------------------------------------------
    // Der Aufbau der Ablage
    // ---------------------------------------------------------------------------------------------

    public static byte[] Write(IReadOnlyList<(string Pfad, byte[] Inhalt)> dateien, UdfWriteOptions? optionen = null)
    {
        ArgumentNullException.ThrowIfNull(dateien);
        // Without options the label is WELLAVIK and no fixed time is set.
        var opt = optionen ?? new UdfWriteOptions("WELLAVIK", null);
        // One timestamp serves every date in the image; leaving Zeitpunkt null stamps the current
        // time, so two runs over the same input differ in those bytes.
        var zeit = opt.Zeitpunkt ?? DateTimeOffset.UtcNow;

        var wurzel = BaueBaum(dateien);

        // Partition block 0 is kept for the file set descriptor, so numbering starts at 1 and the
        // root, numbered first, lands on block 1, the address SchreibeDateiSatz writes for the
        // root directory.
        uint naechster = 1;
        VergebeBloecke(wurzel, ref naechster);
        // After numbering, naechster is one past the last used block, so it equals the number of
        // partition blocks in use.
        var partitionsLaenge = naechster;

        // The image holds the 257 sectors before the partition, the partition itself and one more
        // sector for the closing anchor. Example: a single 5000-byte file a.txt gives root entry
        // 1, file entry 2, data 3 to 5 and root directory data 6, so the length is 7 and the image
        // has 257 + 7 + 1 = 265 sectors, 542720 bytes.
        var gesamt = Math.Max(PartitionStart + partitionsLaenge + 1, PartitionStart + 1L);
        var abbild = new byte[gesamt * BlockSize];

        // The sections below occupy disjoint sectors; what they all need is the numbering already
        // done above.
        SchreibeErkennungsFolge(abbild);
        SchreibeVdsFolge(abbild, VdsHaupt, opt, zeit, partitionsLaenge);
        SchreibeVdsFolge(abbild, VdsReserve, opt, zeit, partitionsLaenge);
        SchreibeIntegritaet(abbild, opt, zeit, partitionsLaenge, wurzel);
        SchreibeAnker(abbild, AnkerSektor);
        // The second anchor sits in the last sector, just past the partition.
        SchreibeAnker(abbild, gesamt - 1);
        SchreibeDateiSatz(abbild, opt, zeit);
        SchreibeBaum(abbild, wurzel, zeit);

        return abbild;
    }

    /// <summary>Baut aus flachen Pfaden einen Baum; die Wurzel bleibt ohne Namen.</summary>
    private static Knoten BaueBaum(IReadOnlyList<(string Pfad, byte[] Inhalt)> dateien)
    {
        var wurzel = new Knoten { IstOrdner = true };
        // Paths are compared in their normalized, slash-joined form with ordinal comparison, so
        // 'a\b', '/a//b/' and 'a/b' count as one path and a repeat is rejected, while names
        // differing only in case stay distinct.
        var gesehen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (pfad, inhalt) in dateien)
        {
            ArgumentNullException.ThrowIfNull(inhalt);
            // Backslashes become slashes and empty segments drop out; a null path becomes empty
            // and so fails the next check.
            var teile = (pfad ?? string.Empty).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length == 0) throw new ArgumentException("Ein Pfad ist leer.", nameof(dateien));
            if (inhalt.Length > MaxDateiGroesse)
                throw new NotSupportedException(
                    $"'{pfad}' ist {inhalt.Length} Bytes gross; dieser Schreiber legt eine Datei in " +
                    $"genau einem Extent ab und schafft hoechstens {MaxDateiGroesse} Bytes.");
            if (!gesehen.Add(string.Join('/', teile)))
                throw new ArgumentException($"Der Pfad '{pfad}' kommt doppelt vor.", nameof(dateien));

            var ordner = wurzel;
            // Every segment but the last is a folder, created on first use and reused afterwards,
            // so children keep the order in which their first path appeared.
            for (var i = 0; i < teile.Length - 1; i++)
            {
                var name = teile[i];
                var vorhanden = ordner.Kinder.Find(k => k.Name == name);
                // Adding 'a/b' after a file 'a' fails here; the reverse order, file 'a' after
                // folder 'a', fails at the check on the last segment below.
                if (vorhanden is { IstOrdner: false })
                    throw new ArgumentException($"Der Name '{name}' in '{pfad}' ist schon eine Datei.", nameof(dateien));
                if (vorhanden is null)
                {
                    vorhanden = new Knoten { Name = name, IstOrdner = true, Eltern = ordner };
                    ordner.Kinder.Add(vorhanden);
                }
                ordner = vorhanden;
            }
            // Exact duplicates were already rejected, so a match here can only be a folder of that
            // name.
            if (ordner.Kinder.Exists(k => k.Name == teile[^1]))
                throw new ArgumentException($"Der Pfad '{pfad}' ist schon ein Ordner.", nameof(dateien));
            ordner.Kinder.Add(new Knoten { Name = teile[^1], Inhalt = inhalt, Eltern = ordner });
        }

        return wurzel;
    }

    /// <summary>
    /// Vergibt die Blöcke: zuerst den Eintrag, bei einer Datei direkt dahinter die Daten,
    /// bei einem Ordner erst die Kinder und zuletzt die Verzeichnisdaten.
    /// </summary>
    private static void VergebeBloecke(Knoten k, ref uint naechster)
    {
        // The entry block comes first, so a parent's entry number is known before its children are
        // numbered and can go into their parent pointers and into the directory's parent
        // descriptor.
        k.EintragsBlock = naechster++;
        if (!k.IstOrdner)
        {
            // Rounds up to whole blocks: 5000 bytes take (5000 + 2047) / 2048 = 3 blocks; an empty
            // file takes none, and its DatenBlock then names the next free block without claiming
            // it.
            k.DatenBloecke = (uint)((k.Inhalt.Length + BlockSize - 1L) / BlockSize);
            k.DatenBlock = naechster;
            naechster += k.DatenBloecke;
            return;
        }
        // Children are numbered before the directory is encoded because each identifier descriptor
        // carries the child's entry block.
        foreach (var kind in k.Kinder) VergebeBloecke(kind, ref naechster);
        k.Verzeichnis = BaueVerzeichnis(k);
        k.DatenBloecke = (uint)((k.Verzeichnis.Length + BlockSize - 1L) / BlockSize);
        k.DatenBlock = naechster;
        naechster += k.DatenBloecke;
    }

    /// <summary>
    /// Encodes a folder's identifier descriptors: first the parent entry, pointing at the parent's
    /// entry block or, for the root, at its own, then one entry per child in list order.
    /// </summary>
    private static byte[] BaueVerzeichnis(Knoten ordner)
    {
        using var ms = new MemoryStream();
        SchreibeFid(ms, "", (ordner.Eltern ?? ordner).EintragsBlock, parent: true, ordner: true);
        foreach (var kind in ordner.Kinder)
            SchreibeFid(ms, kind.Name, kind.EintragsBlock, parent: false, ordner: kind.IstOrdner);
        return ms.ToArray();
    }

    /// <summary>
    /// Each descriptor is 38 fixed bytes plus the encoded name, padded up to a multiple of four.
    /// Example: 'a.txt' encodes to 6 bytes, 44 in total and already aligned; 'ab' encodes to 3
    /// bytes, 41 rounded to 44; the nameless parent entry takes 40.
    /// </summary>
    private static void SchreibeFid(MemoryStream ms, string name, uint block, bool parent, bool ordner)
    {
        var zeichen = parent ? Array.Empty<byte>() : KodiereName(name);
        var roh = 38 + zeichen.Length;
        var groesse = (roh + 3) & ~3;
        var d = new byte[groesse];
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(16), 1); // Dateiversion
        // Characteristics: 0x08 marks the parent entry and 0x02 a directory, so every parent
        // entry, which names a folder, carries both.
        d[18] = (byte)((parent ? 0x08 : 0) | (ordner ? 0x02 : 0));
        d[19] = (byte)zeichen.Length;
        // The ICB address points at the child's file entry in partition 0, with a length of one
        // block.
        SchreibeLongAd(d.AsSpan(20), BlockSize, block);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(36), 0); // Länge der Implementierungsnutzung
        zeichen.CopyTo(d.AsSpan(38));
        // The location is 0 here because the directory's own data block is not yet assigned;
        // NummeriereFids later reseals each tag in the image with the real block.
        Tag(d, 257, 0, groesse - 16);                               // Dateikennungsdeskriptor
        ms.Write(d);
    }

    // ---------------------------------------------------------------------------------------------
    // Die Deskriptorfolgen
    // ---------------------------------------------------------------------------------------------

    private static void SchreibeErkennungsFolge(byte[] abbild)
    {
        Kennsatz(abbild, 16, "BEA01");
        Kennsatz(abbild, 17, "NSR03");
        Kennsatz(abbild, 18, "TEA01");
    }

    /// <summary>
    /// Each recognition descriptor has structure type 0, a five-character ASCII identifier in bytes
    /// 1 to 5 and structure version 1; with 2048-byte sectors, sector 16 starts at byte 32768.
    /// </summary>
    private static void Kennsatz(byte[] abbild, int sektor, string kennung)
    {
        var d = abbild.AsSpan(sektor * BlockSize, BlockSize);
        d[0] = 0x00;
        Encoding.ASCII.GetBytes(kennung).CopyTo(d[1..]);
        d[6] = 1;
    }

    /// <summary>
    /// Writes six consecutive descriptors from ersterSektor, with sequence numbers 1 to 5 and a
    /// closing terminator; called for sectors 32 and 48 it yields the two copies the anchors name,
    /// whose tags differ in their location.
    /// </summary>
    private static void SchreibeVdsFolge(byte[] abbild, int ersterSektor,
        UdfWriteOptions opt, DateTimeOffset zeit, uint partitionsLaenge)
    {
        SchreibePvd(abbild, ersterSektor + 0, opt, zeit);
        SchreibeIuvd(abbild, ersterSektor + 1, opt);
        SchreibePartition(abbild, ersterSektor + 2, partitionsLaenge);
        SchreibeLvd(abbild, ersterSektor + 3, opt);
        SchreibeUsd(abbild, ersterSektor + 4);
        SchreibeAbschluss(abbild, ersterSektor + 5);
    }

    /// <summary>
    /// The body is built in a 512-byte buffer whose CRC covers the 496 bytes after the tag, then
    /// copied to the start of its sector; the rest of the sector stays zero.
    /// </summary>
    private static void SchreibePvd(byte[] abbild, int sektor, UdfWriteOptions opt, DateTimeOffset zeit)
    {
        var d = new byte[512];
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(16), 1);              // Sequenz
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(20), 0);              // Deskriptoren
        DString(d.AsSpan(24, 32), opt.Label);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(56), 1);              // Niveau
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(58), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(60), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(62), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(64), 1);              // Datenträger-Nummer
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(68), 1);              // Datenträger-Menge
        // The volume set identifier begins with eight hex digits derived from the label; DString
        // cuts it to the 128-byte field.
        DString(d.AsSpan(72, 128), VolumenSatzKennung(opt.Label));              // Volumen-Menge
        CharSpec(d.AsSpan(200, 64));
        CharSpec(d.AsSpan(264, 64));
        RegId(d.AsSpan(392, 32), "*Wellavik.PDFTools");
        Zeitstempel(d.AsSpan(424, 12), zeit);
        RegId(d.AsSpan(436, 32), "*Wellavik.PDFTools");
        Tag(d, 1, sektor, 496);                                                 // Primärer Datenträgerdeskriptor
        d.CopyTo(abbild.AsSpan(sektor * BlockSize));
    }

    private static void SchreibeIuvd(byte[] abbild, int sektor, UdfWriteOptions opt)
    {
        var d = new byte[512];
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(16), 2);              // Sequenz
        RegId(d.AsSpan(20, 32), "*UDF LV Info", 513);                           // Revision 513 = UDF 2.01
        CharSpec(d.AsSpan(52, 64));
        DString(d.AsSpan(116, 128), opt.Label);
        RegId(d.AsSpan(360, 32), "*Wellavik.PDFTools");
        Tag(d, 4, sektor, 496);                                                 // Implementierungsdeskriptor
        d.CopyTo(abbild.AsSpan(sektor * BlockSize));
    }

    /// <summary>
    /// The partition starts at image sector 257 and spans laenge blocks, the count from the
    /// numbering pass, so every partition-relative block in the tree maps through Ort into this
    /// range.
    /// </summary>
    private static void SchreibePartition(byte[] abbild, int sektor, uint laenge)
    {
        var d = new byte[512];
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(16), 3);              // Sequenz
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(20), 1);              // Partitionsflag: zugewiesen
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(22), 0);              // Partitionsnummer
        RegId(d.AsSpan(24, 32), "+NSR03");
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(184), 1);             // Zugriffsart: nur lesen
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(188), PartitionStart);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(192), laenge);
        RegId(d.AsSpan(196, 32), "*Wellavik.PDFTools");
        Tag(d, 5, sektor, 496);                                                 // Partitionsdeskriptor
        d.CopyTo(abbild.AsSpan(sektor * BlockSize));
    }

    private static void SchreibeLvd(byte[] abbild, int sektor, UdfWriteOptions opt)
    {
        // The buffer is the 440-byte fixed part plus one six-byte type 1 partition map, which is
        // why the map table length is 6 and the count 1.
        var d = new byte[16 + 430];
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(16), 4);              // Sequenz
        CharSpec(d.AsSpan(20, 64));
        DString(d.AsSpan(84, 128), opt.Label);                                  // Bezeichnung
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(212), BlockSize);
        RegId(d.AsSpan(216, 32), "*OSTA UDF Compliant", 513);
        SchreibeLongAd(d.AsSpan(248), BlockSize, 0);                            // FSD, Partition 0, Block 0
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(264), 6);             // Abbildungstabellenlänge
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(268), 1);             // Anzahl
        RegId(d.AsSpan(272, 32), "*Wellavik.PDFTools");
        // The integrity sequence extent is 4096 bytes at sector 64, covering the integrity
        // descriptor and the terminator that SchreibeIntegritaet writes after it.
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(432), 4096);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(436), 64);
        d[440] = 1;                                                             // Partitionsabbildung Typ 1
        d[441] = 6;
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(442), 1);             // Datenträgernummer
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(444), 0);             // Partitionsnummer
        Tag(d, 6, sektor, d.Length - 16);                                       // Logischer Datenträgerdeskriptor
        d.CopyTo(abbild.AsSpan(sektor * BlockSize));
    }

    private static void SchreibeUsd(byte[] abbild, int sektor)
    {
        // A free-space descriptor with no allocation descriptors, 24 bytes long, so the CRC covers
        // only its 8 body bytes.
        var d = new byte[24];
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(16), 5);              // Sequenz
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(20), 0);              // Deskriptoren
        Tag(d, 7, sektor, d.Length - 16);                                       // Deskriptor für freien Platz
        d.CopyTo(abbild.AsSpan(sektor * BlockSize));
    }

    /// <summary>Abschlussdeskriptor einer Folge: nur das Tag.</summary>
    private static void SchreibeAbschluss(byte[] abbild, int sektor)
    {
        var d = new byte[512];
        Tag(d, 8, sektor, 496);
        d.CopyTo(abbild.AsSpan(sektor * BlockSize));
    }

    // ---------------------------------------------------------------------------------------------
    // Integrität, Anker, Dateisatz
    // ---------------------------------------------------------------------------------------------

    private static void SchreibeIntegritaet(byte[] abbild, UdfWriteOptions opt,
        DateTimeOffset zeit, uint partitionsLaenge, Knoten wurzel)
    {
        // 134 bytes: an 80-byte fixed part, one four-byte free-space entry and one four-byte size
        // entry for the single partition, and 46 bytes of implementation use.
        var d = new byte[134];
        Zeitstempel(d.AsSpan(16, 12), zeit);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(28), 1);              // Integritätstyp: geschlossen
        // The first eight bytes of the contents-use field hold the next unique ID. File entries
        // take their entry block as unique ID, all below the partition length, so this value
        // exceeds each of them and is never below 16.
        BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(40), Math.Max(16UL, partitionsLaenge));
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(72), 1);              // Anzahl Partitionen
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(76), 46);             // Länge der Implementierungsnutzung
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(80), 0);              // freie Blöcke
        // The whole partition is reported as used with no free blocks, in line with the read-only
        // access type of the partition descriptor.
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(84), partitionsLaenge);
        var nutzung = d.AsSpan(88);
        RegId(nutzung[..32], "*Wellavik.PDFTools");
        Zaehle(wurzel, out var dateien, out var ordner);
        BinaryPrimitives.WriteUInt32LittleEndian(nutzung[32..], dateien);       // Anzahl Dateien
        BinaryPrimitives.WriteUInt32LittleEndian(nutzung[36..], ordner);        // Anzahl Ordner
        BinaryPrimitives.WriteUInt16LittleEndian(nutzung[40..], 0x201);         // 513 = UDF 2.01
        BinaryPrimitives.WriteUInt16LittleEndian(nutzung[42..], 0x201);         // minimal lesbar
        BinaryPrimitives.WriteUInt16LittleEndian(nutzung[44..], 0x201);         // minimal schreibbar
        Tag(d, 9, Lvid, d.Length - 16);                                         // Integritätsdeskriptor
        d.CopyTo(abbild.AsSpan(Lvid * BlockSize));
        // A terminator in sector 65 closes the integrity sequence inside the 4096-byte extent
        // named by the logical volume descriptor.
        SchreibeAbschluss(abbild, Lvid + 1);
    }

    /// <summary>
    /// Counts descendants recursively, excluding the node itself: for 'a/b.pdf' and 'c.pdf' the
    /// root yields two files and one folder.
    /// </summary>
    private static void Zaehle(Knoten k, out uint dateien, out uint ordner)
    {
        dateien = 0;
        ordner = 0;
        foreach (var kind in k.Kinder)
        {
            if (kind.IstOrdner) { ordner++; Zaehle(kind, out var d2, out var o2); dateien += d2; ordner += o2; }
            else dateien++;
        }
    }

    private static void SchreibeAnker(byte[] abbild, long sektor)
    {
        // Both anchors name the same two 16-sector extents at sectors 32 and 48; only the tag
        // location differs, set to the sector the anchor is written to.
        var d = new byte[512];
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(16), 32768); // Hauptfolge: 32768 Bytes ab Sektor 32
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(20), VdsHaupt);
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(24), 32768); // Reservefolge: 32768 Bytes ab Sektor 48
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(28), VdsReserve);
        Tag(d, 2, sektor, 496);                                        // Ankerdeskriptor
        d.CopyTo(abbild.AsSpan((int)(sektor * BlockSize)));
    }

    private static void SchreibeDateiSatz(byte[] abbild, UdfWriteOptions opt, DateTimeOffset zeit)
    {
        // Lives at partition block 0, image sector 257, with the partition-relative location 0 in
        // its tag; the root pointer written below relies on VergebeBloecke giving the root entry
        // block 1.
        var satz = new byte[512];
        Zeitstempel(satz.AsSpan(16, 12), zeit);
        BinaryPrimitives.WriteUInt16LittleEndian(satz.AsSpan(28), 3);           // Niveau
        BinaryPrimitives.WriteUInt16LittleEndian(satz.AsSpan(30), 3);
        BinaryPrimitives.WriteUInt32LittleEndian(satz.AsSpan(32), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(satz.AsSpan(36), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(satz.AsSpan(40), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(satz.AsSpan(44), 0);
        CharSpec(satz.AsSpan(VdsReserve, 64));
        DString(satz.AsSpan(112, 128), opt.Label);
        CharSpec(satz.AsSpan(240, 64));
        DString(satz.AsSpan(304, 32), opt.Label);
        SchreibeLongAd(satz.AsSpan(400), BlockSize, 1);                         // Stammverzeichnis: Partition 0, Block 1
        RegId(satz.AsSpan(416, 32), "*OSTA UDF Compliant", 513);
        Tag(satz, 256, 0, 496);                                                 // Dateisatzdeskriptor
        satz.CopyTo(abbild.AsSpan(Ort(0)));
    }

    // ---------------------------------------------------------------------------------------------
    // Baum
    // ---------------------------------------------------------------------------------------------

    private static void SchreibeBaum(byte[] abbild, Knoten k, DateTimeOffset zeit)
    {
        // Pre-order walk: each node's file entry goes to its entry block, then its data, the
        // content or the encoded directory, to its data block; nothing is copied for empty data.
        SchreibeEintrag(abbild, k, zeit);
        var daten = k.IstOrdner ? k.Verzeichnis : k.Inhalt;
        if (daten.Length > 0) daten.CopyTo(abbild.AsSpan(Ort(k.DatenBlock)));
        if (!k.IstOrdner) return;
        // NummeriereFids reads the copied directory bytes back from the image, so it must follow
        // the copy.
        NummeriereFids(abbild, k);
        foreach (var kind in k.Kinder) SchreibeBaum(abbild, kind, zeit);
    }

    private static void NummeriereFids(byte[] abbild, Knoten ordner)
    {
        // Walks the directory bytes in the image one descriptor at a time, recomputing each size
        // from the name length at byte 19 as SchreibeFid did, and reseals the tag with the block
        // holding the descriptor's first byte. Example: at offset 2060 in a directory whose data
        // starts at block 6, the location becomes 6 + 2060 / 2048 = 7.
        var adr = Ort(ordner.DatenBlock);
        var voll = ordner.Verzeichnis;
        var o = 0;
        // The loop stops once fewer than 38 bytes remain, which after the last descriptor means o
        // equals the data length.
        while (o + 38 <= voll.Length)
        {
            var roh = 38 + abbild[adr + o + 19];
            var groesse = (roh + 3) & ~3;
            Tag(abbild.AsSpan(adr + o, groesse), 257,
                ordner.DatenBlock + (uint)(o / BlockSize), groesse - 16);
            o += groesse;
        }
    }

    private static void SchreibeEintrag(byte[] abbild, Knoten k, DateTimeOffset zeit)
    {
        // The entry is built in a whole-block buffer, but only the 176-byte fixed part plus any
        // allocation descriptor is copied, so the rest of the entry block keeps the zeros of the
        // fresh image.
        var d = new byte[BlockSize];
        var bytes = k.IstOrdner ? k.Verzeichnis.Length : k.Inhalt.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(16), 0);              // frühere Einträge
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(20), 4);              // ICB-Strategie
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(24), 1);              // höchste Zahl Einträge
        d[27] = (byte)(k.IstOrdner ? 4 : 5);                                    // Verzeichnis | Datei
        // The root has no parent and gets address 0 here.
        SchreibeLbAddr(d.AsSpan(28), k.Eltern is null ? 0 : k.Eltern.EintragsBlock);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(34), 0x400);          // ICB-Flags
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(36), 0);              // Benutzer
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(40), 0);              // Gruppe
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(44), 5285);           // Rechte: Lesen und Ausführen für alle
        // A directory's link count is its number of subfolders plus one; a file always has one.
        // Example: a folder with two subfolders and three files gets 3.
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(48), (ushort)(k.IstOrdner ? k.Kinder.Count(x => x.IstOrdner) + 1 : 1));
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(52), 0);
        BinaryPrimitives.WriteInt64LittleEndian(d.AsSpan(56), bytes);           // Länge in Bytes
        BinaryPrimitives.WriteInt64LittleEndian(d.AsSpan(64), k.DatenBloecke);  // belegte Blöcke
        Zeitstempel(d.AsSpan(72, 12), zeit);                                    // Zugriff
        Zeitstempel(d.AsSpan(84, 12), zeit);                                    // Änderung
        Zeitstempel(d.AsSpan(96, 12), zeit);                                    // Attribute
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(108), 1);             // Prüfpunkt
        RegId(d.AsSpan(128, 32), "*Wellavik.PDFTools");
        BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(160), k.EintragsBlock); // eindeutige Kennung
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(168), 0);             // erweiterte Attribute: keine
        // One 8-byte short allocation descriptor, length then partition block, describes the
        // single extent; only an empty file gets none, since a directory always holds at least its
        // parent entry. MaxDateiGroesse keeps the length within the 30-bit field.
        var tiefe = bytes > 0 ? 8 : 0;
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(172), (uint)tiefe);
        if (tiefe > 0)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(176), (uint)bytes);
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(180), k.DatenBlock);
        }
        // The record is 176 or 184 bytes long and the CRC covers it minus the 16-byte tag.
        var satzLaenge = 176 + tiefe;
        Tag(d.AsSpan(0, satzLaenge), 261, k.EintragsBlock, satzLaenge - 16);    // Dateieintrag
        d.AsSpan(0, satzLaenge).CopyTo(abbild.AsSpan(Ort(k.EintragsBlock)));
    }

    /// <summary>Blocknummer relativ zur Partition in einen Byteversatz im Abbild umsetzen.</summary>
    private static int Ort(uint block) => (int)(PartitionStart + block) * BlockSize;

    // ---------------------------------------------------------------------------------------------
    // Prüfsummen und Felder
    // ---------------------------------------------------------------------------------------------

    private static void Tag(Span<byte> d, int kennung, long blockNummer, int crcLaenge)
    {
        // Seals a descriptor with identifier, version 3, serial number 1, a CRC over the crcLaenge
        // bytes after the 16-byte tag, that length and the location; it must run after the body is
        // complete, since the CRC covers it.
        BinaryPrimitives.WriteUInt16LittleEndian(d, (ushort)kennung);
        BinaryPrimitives.WriteUInt16LittleEndian(d[2..], 3);
        d[4] = 0;
        d[5] = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(d[6..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(d[8..], Crc16Itu.Compute(d.Slice(16, crcLaenge)));
        BinaryPrimitives.WriteUInt16LittleEndian(d[10..], (ushort)crcLaenge);
        BinaryPrimitives.WriteUInt32LittleEndian(d[12..], (uint)blockNummer);
        // The checksum is the byte sum, modulo 256, of the 16 tag bytes except byte 4 itself, so
        // it is computed after every other tag field.
        byte pruefsumme = 0;
        for (var i = 0; i < 16; i++) if (i != 4) pruefsumme += d[i];
        d[4] = pruefsumme;
    }

    /// <summary>Der Zeichensatz Typ 0 mit „OSTA Compressed Unicode“.</summary>
    private static void CharSpec(Span<byte> ziel)
    {
        // Character set type 0, with the identifier text in the following bytes and the rest zero.
        ziel.Clear();
        ziel[0] = 0x00;
        "OSTA Compressed Unicode"u8.CopyTo(ziel[1..]);
    }

    /// <summary>Kennung in den Identifikationsabschnitt eintragen, den Rest mit Nullen auffüllen.</summary>
    private static void RegId(Span<byte> ziel, string kennung, int udfRevision = 0)
    {
        // Identifier layout: flags byte 0, up to 23 ASCII bytes from offset 1, and an 8-byte
        // suffix from offset 24 whose first two bytes take the UDF revision when one is given;
        // longer identifiers are cut at 23 bytes.
        ziel.Clear();
        var bytes = Encoding.ASCII.GetBytes(kennung);
        bytes.AsSpan(0, Math.Min(bytes.Length, 23)).CopyTo(ziel[1..]);
        if (udfRevision != 0)
            BinaryPrimitives.WriteUInt16LittleEndian(ziel[24..], (ushort)udfRevision);
    }

    /// <summary>
    /// Feste Zeichenkette: erstes Byte Kodierungsschalter, dann die Zeichen,
    /// letztes Byte die Länge der Nutzdaten einschließlich Kodierungsschalter.
    /// </summary>
    private static void DString(Span<byte> ziel, string wert)
    {
        // Example: label 'WELLAVIK' in a 32-byte field encodes to 9 bytes, ID 8 plus eight
        // characters, so the last byte becomes 9. Encoded text longer than the field minus its
        // length byte is cut to fit, and an empty value leaves the field all zero.
        ziel.Clear();
        var bytes = KodiereName(wert);
        if (bytes.Length > ziel.Length - 1) bytes = bytes.AsSpan(0, ziel.Length - 1).ToArray();
        bytes.CopyTo(ziel);
        ziel[^1] = (byte)bytes.Length;
    }

    private static byte[] KodiereName(string wert)
    {
        // Compression ID 8 with one byte per character when every char is at most 0xFF, otherwise
        // ID 16 with big-endian UTF-16 code units. Example: 'Ä' gives 8, 0xC4; '€' gives 16, 0x20,
        // 0xAC. An empty string yields no bytes, not even the ID.
        if (wert.Length == 0) return Array.Empty<byte>();
        var nurLatein = true;
        foreach (var c in wert)
            if (c > 0xFF) { nurLatein = false; break; }
        if (nurLatein)
        {
            var latin = new byte[wert.Length + 1];
            latin[0] = 8;                                       // 8 Bit je Zeichen
            for (var i = 0; i < wert.Length; i++) latin[i + 1] = (byte)wert[i];
            return latin;
        }
        var unicode = new byte[wert.Length * 2 + 1];
        unicode[0] = 16;                                        // 16 Bit je Zeichen
        for (var i = 0; i < wert.Length; i++)
            BinaryPrimitives.WriteUInt16BigEndian(unicode.AsSpan(1 + i * 2), wert[i]);
        return unicode;
    }

    /// <summary>Bezeichnung der Volumenmenge: ein Hashwert in acht Hexziffern, gefolgt von der Bezeichnung.</summary>
    private static string VolumenSatzKennung(string label)
    {
        // Multiplies by 131 and adds each UTF-16 code unit, wrapping at 32 bits. Example: label
        // 'A' gives 65, so the result is '00000041A'.
        uint h = 0;
        foreach (var c in label) h = unchecked(h * 131u + (uint)c);
        return h.ToString("X8", CultureInfo.InvariantCulture) + label;
    }

    /// <summary>Zeitstempel: Typ und Zeitzone, Jahr, Monat, Tag, Stunde, Minute, Sekunde, Hundertstelsekunde, Rest null.</summary>
    private static void Zeitstempel(Span<byte> ziel, DateTimeOffset zeit)
    {
        // The time is converted to UTC first, so the type-and-zone word 0x1000, type 1 with offset
        // 0, is right for any input offset.
        var u = zeit.ToUniversalTime();
        BinaryPrimitives.WriteUInt16LittleEndian(ziel, 0x1000 | 0);
        BinaryPrimitives.WriteInt16LittleEndian(ziel[2..], (short)u.Year);
        ziel[4] = (byte)u.Month;
        ziel[5] = (byte)u.Day;
        ziel[6] = (byte)u.Hour;
        ziel[7] = (byte)u.Minute;
        ziel[8] = (byte)u.Second;
        // Centiseconds come from milliseconds, so 789 ms becomes 78; the two microsecond bytes
        // stay zero.
        ziel[9] = (byte)(u.Millisecond / 10);
        ziel[10] = 0;
        ziel[11] = 0;
    }

    private static void SchreibeLongAd(Span<byte> ziel, uint laenge, uint block)
    {
        // Long allocation descriptor: 4-byte extent length, 6-byte logical block address, then 6
        // bytes of implementation use left zero.
        ziel[..16].Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(ziel, laenge);
        SchreibeLbAddr(ziel[4..], block);
    }

    private static void SchreibeLbAddr(Span<byte> ziel, uint block)
    {
        // Every address this writer produces uses partition reference 0, the only partition map.
        BinaryPrimitives.WriteUInt32LittleEndian(ziel, block);
        BinaryPrimitives.WriteUInt16LittleEndian(ziel[4..], 0); // Partition 0
    }

    /// <summary>
    /// Tree node shared by the building, numbering and writing passes. Eltern is null only for the
    /// root. EintragsBlock, DatenBlock and DatenBloecke are partition-relative and set by
    /// VergebeBloecke. Verzeichnis holds a folder's encoded identifier descriptors and stays empty
    /// for a file.
    /// </summary>
    private sealed class Knoten
    {
        public bool IstOrdner;
        public string Name = "";
        public byte[] Inhalt = Array.Empty<byte>();
        public List<Knoten> Kinder = [];
        public Knoten? Eltern;
        public uint EintragsBlock;
        public uint DatenBlock;
        public uint DatenBloecke;
        public byte[] Verzeichnis = Array.Empty<byte>();
    }
}
