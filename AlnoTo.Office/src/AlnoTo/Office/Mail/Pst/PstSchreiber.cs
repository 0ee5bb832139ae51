/*
 * Builds a PST file in two phases: Ordner and Nachricht hand out node ids from two counters and
 * record folders and message rows in memory, and Nachricht encodes each message straight away
 * through MapiMessageEncoder into the PstFileWriter. Abschliessen then writes the store
 * properties, the named-property streams, fixed template tables and index entries. It walks the
 * folder tree from the root to emit each folder's property block and three tables, then writes the
 * header with the final counters. The counters, the random record key and the NamedPropertyTable
 * shared with the encoder live in the instance. After Abschliessen or Dispose, further Ordner or
 * Nachricht calls throw ObjectDisposedException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PstStorage;
using PstWriter;

namespace AlnoTo.Office.Mail.Pst;

// schreibt eine PST-Datei mit Ordnern, Nachrichten, benannten Eigenschaften und Standardtabellen
public sealed class PstSchreiber : IDisposable
{
    /// <summary>
    /// Fixed node ids of the root, mailbox, drafts, deleted items and extra folder; the first four
    /// have 2 in their low five bits, like ids built by Ordner.
    /// </summary>
    private const uint WurzelId = 290u;
    private const uint PostfachId = 32802u;
    private const uint EntwuerfeId = 32834u;
    private const uint GeloeschteId = 32866u;
    private const uint ZusatzordnerId = 8739u;

    /// <summary>
    /// Columns of every folder's hierarchy table and of template node 1549; every key OrdnerZeile
    /// fills is among them.
    /// </summary>
    private static readonly uint[] HierarchieSpalten = [238027010u, 238223380u, 238289154u, 238551043u, 805371935u,
        906100739u, 906166275u, 906625035u, 907214879u, 1714749443u, 1714814979u];

    private static readonly uint[] InhaltSpalten = [1507331u, 1703967u, 3538947u, 3604511u, 3735616u,
        4325407u, 5701643u, 5767179u, 7340063u, 7405826u, 235077663u, 235143199u, 235274304u, 235339779u,
        235405315u, 236388355u, 238027010u, 238223380u, 238289154u, 238551043u, 238813442u, 238878978u,
        278331395u, 805830720u, 806551810u, 1707474947u];

    private static readonly uint[] ZugeordneteSpalten = [1703967u, 235339779u, 236388355u, 805371935u, 1744830495u,
        1745027083u, 1745162243u, 1747910687u, 1879244803u, 1879310594u, 1879376130u, 1879441439u,
        1879506947u];

    private static readonly uint[] SuchSpalten = [1507331u, 1703967u, 3538947u, 3604511u,
        4325407u, 5701643u, 5767179u, 235077663u, 235143199u, 235208735u, 235274304u, 235339779u, 235405315u,
        236388355u, 237633547u, 805830720u, 1743847427u];

    /// <summary>
    /// Columns of every folder's content table: the content columns plus eight further tags.
    /// </summary>
    internal static readonly uint[] SchemaTags =
    [
        .. InhaltSpalten,
        1376320u,
        3145792u,
        237699075u,
        271908895u,
        276824067u,
        277872643u,
        278200323u,
        806027522u
    ];

    /// <summary>
    /// Template tables written once by Abschliessen; only node 1579 gets a row, all others are
    /// written empty, and two take their columns from MapiMessageEncoder.
    /// </summary>
    private static readonly (uint Knoten, uint[] Spalten)[] Vorlagentabellen =
    [
        (1549u, HierarchieSpalten),
        (1550u, InhaltSpalten),
        (1551u, ZugeordneteSpalten),
        (1552u, SuchSpalten),
        (1579u, [1703967u, 1711603715u]),
        (1612u, [983104u, 3735616u, 235339779u, 235929603u, 236191747u, 237568031u, 1743847427u]),
        (1649u, MapiMessageEncoder.AttachmentColumns),
        (1682u, MapiMessageEncoder.RecipientColumns),
        (1718u, [238223380u, 238485762u, 238551043u]),
        (1751u, [1703967u, 238027010u, 238092546u, 238223380u, 238289154u, 238551043u, 238944514u]),
        (1784u, [238223380u, 805765184u]),
        (2145u, [805371935u, 805765184u])
    ];

    /// <summary>
    /// Shared static row of the extra folder, used both as its own property block and as the extra
    /// row in the root's hierarchy table; each key holds the id in its high 16 bits and the type in
    /// its low 16, so 805371935 becomes id 12289 with type 31.
    /// </summary>
    private static readonly Dictionary<uint, object> Zusatzordner = new()
    {
        [805371935u] = Localization.StringTable.GetString596(),
        [906100739u] = 0,
        [906166275u] = 0,
        [906625035u] = false
    };

    private readonly Stream ziel;
    private readonly bool schliessen;
    private readonly PstFileWriter schreiber;
    private readonly MapiMessageEncoder kodierer;
    private readonly string name;
    private readonly PstZielordner wurzel;
    private bool abgeschlossen;
    private readonly PstZielordner postfach;
    private readonly PstZielordner geloeschteElemente;
    private readonly PstZielordner entwuerfe;
    private readonly NamedPropertyTable namen = new();
    /// <summary>
    /// Random 16-byte key per writer, stored as a store property and embedded in each entry id
    /// built by Eintragskennung.
    /// </summary>
    private readonly byte[] datensatzSchluessel = Guid.NewGuid().ToByteArray();
    /// <summary>
    /// Ordner builds ids as counter &lt;&lt; 5 | 2, so the first custom folder gets 1028 &lt;&lt; 5
    /// | 2 = 32898; the final value goes into the header.
    /// </summary>
    private uint naechsterOrdner = 1028u;
    /// <summary>
    /// Message nodes are counter &lt;&lt; 5 | 4, so the first message is 65536 &lt;&lt; 5 | 4 =
    /// 2097156.
    /// </summary>
    private uint naechsteNachricht = 65536u;

    /// <summary>
    /// Deleted items hangs under Postfach, the mailbox and drafts under the root, and the root has
    /// no parent.
    /// </summary>
    private PstSchreiber(Stream ziel, bool schliessen, string name)
    {
        this.ziel = ziel;
        this.schliessen = schliessen;
        this.name = name;
        schreiber = new PstFileWriter(ziel);
        kodierer = new MapiMessageEncoder(schreiber, namen);
        wurzel = new PstZielordner(WurzelId, Localization.StringTable.GetString59(), Localization.StringTable.GetString59(), null);
        postfach = new PstZielordner(PostfachId, Localization.StringTable.GetString589(), Localization.StringTable.GetString59(), wurzel);
        entwuerfe = new PstZielordner(EntwuerfeId, Localization.StringTable.GetString590(), Localization.StringTable.GetString59(), wurzel);
        geloeschteElemente = new PstZielordner(GeloeschteId, Localization.StringTable.GetString591(), Localization.StringTable.GetString491(), Postfach);
    }

    public PstZielordner Postfach => postfach;

    public PstZielordner GeloeschteElemente => geloeschteElemente;

    public long Laenge => schreiber.BlockSize;

    private PstZielordner Entwürfe => entwuerfe;

    /// <summary>
    /// Creates or truncates the file with a 64 KiB buffer and no sharing; the writer owns the
    /// stream and closes it in Abschliessen.
    /// </summary>
    public static PstSchreiber Erzeuge(string pfad, string name)
        => new(new FileStream(pfad, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536), true, name);

    /// <summary>
    /// The given stream is closed by Abschliessen unless offenLassen is true.
    /// </summary>
    public static PstSchreiber Erzeuge(Stream ziel, string name, bool offenLassen = false)
    {
        ArgumentNullException.ThrowIfNull(ziel, Localization.StringTable.GetString17());
        return new PstSchreiber(ziel, !offenLassen, name);
    }

    /// <summary>
    /// Only assigns an id and builds the in-memory folder; nothing is written until Abschliessen
    /// reaches it while walking down from the root, whose hierarchy lists only Postfach and the
    /// drafts folder.
    /// </summary>
    public PstZielordner Ordner(
        PstZielordner eltern,
        string name,
        string klasse = "IPF.Note")
    {
        ArgumentNullException.ThrowIfNull(eltern, Localization.StringTable.GetString592());
        PruefeOffen();
        return new PstZielordner(naechsterOrdner++ << 5 | 2u, name, klasse, eltern);
    }

    /// <summary>
    /// Encodes the message at once and indexes it under the folder's id, then keeps its property
    /// values as a row for the folder's content table written later; a repeated tag keeps its last
    /// value. Returns the message node id.
    /// </summary>
    public uint Nachricht(
        PstZielordner ordner,
        IMapiMessage mail)
    {
        ArgumentNullException.ThrowIfNull(ordner, Localization.StringTable.GetString485());
        ArgumentNullException.ThrowIfNull(mail, Localization.StringTable.GetString593());
        PruefeOffen();
        uint knoten = naechsteNachricht++ << 5 | 4u;
        (ulong daten, ulong unterknoten, List<MapiProperty> eigenschaften) = kodierer.Encode(mail);
        schreiber.AddEntry(new IndexEntry(knoten, daten, unterknoten, ordner.GetFolderId()));
        Dictionary<uint, object> zeile = [];
        foreach (MapiProperty eigenschaft in eigenschaften)
            zeile[eigenschaft.Tag] = eigenschaft.Value;
        ordner.Tables.Add((knoten, zeile));
        // The folder's depth counter rises only when bit 0 of the value read for id 3591 is clear;
        // messages with that bit set still get a content row.
        if ((PstWert.Zahl(eigenschaften, 3591) & 1) == 0) ordner.SetDepth(ordner.GetDepth() + 1);
        return knoten;
    }

    /// <summary>
    /// The flag is set before any writing, so a second call or Dispose returns at once even if the
    /// first call threw; the finally block closes an owned stream after success and failure alike.
    /// </summary>
    public void Abschliessen()
    {
        if (abgeschlossen)
            return;
        abgeschlossen = true;
        try
        {

        // Store properties on node 33: the record key, the name given to Erzeuge, entry ids of the
        // mailbox, deleted items and drafts folders, and fixed values.
        SchreibeEigenschaften(
            33u,
            0u,
            Eigenschaft(4089, 258, datensatzSchluessel),
            Eigenschaft(12289, 31, name),
            Eigenschaft(13791, 3, 137),
            Eigenschaft(13792, 258, Eintragskennung(PostfachId)),
            Eigenschaft(13795, 258, Eintragskennung(GeloeschteId)),
            Eigenschaft(13799, 258, Eintragskennung(EntwuerfeId)),
            Eigenschaft(26163, 11, true),
            Eigenschaft(26623, 3, 0));

        (byte[] guids, byte[] eintraege, byte[] zeichenketten, SortedDictionary<int, byte[]> kuebel) = namen.BuildStreams(251);
        // Node 97 holds the count 251 passed to BuildStreams and the three streams under ids 1 to
        // 4, and each bucket key k under id 4096 + k, so bucket 5 is stored as id 4101.
        List<MapiProperty> namensEigenschaften =
        [
            Eigenschaft(1, 3, 251),
            Eigenschaft(2, 258, guids),
            Eigenschaft(3, 258, eintraege),
            Eigenschaft(4, 258, zeichenketten)
        ];
        namensEigenschaften.AddRange(kuebel.Select(eintrag => Eigenschaft((ushort)(4096 + eintrag.Key), 258, eintrag.Value)));
        SchreibeEigenschaften(97u, 0u, [.. namensEigenschaften]);

        schreiber.AddEntry(new IndexEntry(481u, 0ul, 0ul, 0u));
        schreiber.AddEntry(new IndexEntry(513u, schreiber.ComputeHash(BitConverter.GetBytes(ZusatzordnerId)), 0ul, 0u));
        // Ids of Postfach and all its descendants in preorder, low five bits cleared, 4 bytes each
        // in BitConverter order; their hash becomes entry 609.
        byte[] ordnerKennungen = Alle(Postfach)
            .Select(ordner => BitConverter.GetBytes(ordner.GetFolderId() & 4294967264u))
            .SelectMany(bytes => bytes)
            .ToArray();
        schreiber.AddEntry(new IndexEntry(609u, schreiber.ComputeHash(ordnerKennungen), 0ul, 0u));

        // Writes every template table; node 1579 is the only one given a row.
        foreach ((uint knoten, uint[] spalten) in Vorlagentabellen)
        {
            IReadOnlyList<(uint, IReadOnlyDictionary<uint, object>)> zeilen;
            if (knoten != 1579u)
            {
                zeilen = [];
            } else
            {
                zeilen = new ConstantList<(uint, IReadOnlyDictionary<uint, object>)>(
                    (1u, new Dictionary<uint, object>
                    {
                        [1703967u] = Localization.StringTable.GetString59(),
                        [1711603715u] = 290
                    }));
            }

            SchreibeTabelle(knoten, spalten, zeilen);
        }

        // Placeholder entries with no data, subnode or parent.
        foreach (uint knoten in new uint[] { 1281u, 3649u, 3777u, 3809u, 3873u })
            schreiber.AddEntry(new IndexEntry(knoten, 0ul, 0ul, 0u));

        // Data for these two entries are bytes parsed from hex resource strings; a malformed
        // string makes FromHexString throw here.
        schreiber.AddEntry(new IndexEntry(3073u, schreiber.ComputeHash(Convert.FromHexString(Localization.StringTable.GetString594())), 0ul, 0u));
        schreiber.AddEntry(new IndexEntry(3585u, schreiber.ComputeHash(Convert.FromHexString(Localization.StringTable.GetString595())), 0ul, 0u));
        // Property block of the extra folder with the root as parent, followed by empty node 8742,
        // single-property node 8743 and an empty search table 8752.
        SchreibeEigenschaften(
            ZusatzordnerId,
            WurzelId,
            Zusatzordner.Select(eintrag => Eigenschaft((ushort)(eintrag.Key >> 16), (ushort)eintrag.Key, eintrag.Value)).ToArray());
        schreiber.AddEntry(new IndexEntry(8742u, 0ul, 0ul, 0u));
        SchreibeEigenschaften(8743u, 0u, Eigenschaft(26123, 3, 0));
        SchreibeTabelle(8752u, SuchSpalten, []);
        // Writes the whole folder tree last, recursing from the root.
        SchreibeOrdner(wurzel);

        // The 32 header counters default to 1024; slots 2 and 4 take the final counters, and the
        // second argument adds the message count to the folder counter: two messages and one
        // custom folder give 2 + 1029 = 1031.
        uint[] zaehler = new uint[32];
        Array.Fill(zaehler, 1024u);
        zaehler[2] = naechsterOrdner;
        zaehler[3] = 16384u;
        zaehler[4] = naechsteNachricht;
        zaehler[8] = 32768u;
        schreiber.WriteHeader(zaehler, naechsteNachricht - 65536u + naechsterOrdner);
        }
        finally
        {
            if (schliessen)
                ziel.Dispose();
        }
    }

    public void Dispose() => Abschliessen();

    /// <summary>
    /// Throws as soon as Abschliessen has started.
    /// </summary>
    private void PruefeOffen() => ObjectDisposedException.ThrowIf(abgeschlossen, this);

    /// <summary>
    /// Hierarchy row: name, number of rows recorded in Tables, the depth counter, and a child flag
    /// forced true for the root because its children come from a fixed list; the class column is
    /// left out when empty.
    /// </summary>
    private static Dictionary<uint, object> OrdnerZeile(PstZielordner ordner)
    {
        Dictionary<uint, object> zeile = new()
        {
            [805371935u] = ordner.Name,
            [906100739u] = ordner.Tables.Count,
            [906166275u] = ordner.GetDepth(),
            [906625035u] = ordner.GetChildren().Count > 0 || ordner.GetFolderId() == WurzelId
        };
        if (ordner.Klasse.Length > 0)
            zeile[907214879u] = ordner.Klasse;
        return zeile;
    }

    /// <summary>
    /// Writes the folder's property block with its parent id, or the root id when it has none, then
    /// three tables on the id with its low five bits cleared: hierarchy at | 13, content at | 14,
    /// associated at | 15, then recurses into the children. For the root, 290 gives base 288 and
    /// tables 301, 302 and 303.
    /// </summary>
    private void SchreibeOrdner(PstZielordner ordner)
    {
        SchreibeEigenschaften(
            ordner.GetFolderId(),
            ordner.Parent?.GetFolderId() ?? WurzelId,
            OrdnerZeile(ordner).Select(eintrag => Eigenschaft((ushort)(eintrag.Key >> 16), (ushort)eintrag.Key, eintrag.Value)).ToArray());
        uint basis = ordner.GetFolderId() & 4294967264u;
        List<PstZielordner> kinder = ordner.GetFolderId() != WurzelId
            ? ordner.GetChildren()
            : [Postfach, Entwürfe];
        List<(uint, IReadOnlyDictionary<uint, object>)> hierarchie =
            [.. kinder.Select(kind => (kind.GetFolderId(), OrdnerZeile(kind)))];
        // Only the root's hierarchy gets the extra folder as an additional row.
        if (ordner.GetFolderId() == WurzelId)
            hierarchie.Add((ZusatzordnerId, Zusatzordner));
        SchreibeTabelle(basis | 13u, HierarchieSpalten, hierarchie);

        List<(uint, IReadOnlyDictionary<uint, object>)> inhalt = [.. ordner.Tables];
        // Message rows go out in insertion order under the SchemaTags columns.
        SchreibeTabelle(basis | 14u, SchemaTags, new ReadOnlyListWrapper<(uint, IReadOnlyDictionary<uint, object>)>(inhalt));
        SchreibeTabelle(basis | 15u, ZugeordneteSpalten, []);
        foreach (PstZielordner kind in kinder)
            SchreibeOrdner(kind);
    }

    /// <summary>
    /// TableWriter builds the block, the writer stores it under its hash and the index entry links
    /// node, block and parent; the recorder's size fills the subnode field.
    /// </summary>
    private void SchreibeEigenschaften(uint knoten, uint eltern, params MapiProperty[] eigenschaften)
    {
        PropertyRecorder aufzeichnung = new(schreiber);
        ulong block = schreiber.ComputeHashOfBuffers(TableWriter.BuildPropertyBlock(eigenschaften, aufzeichnung));
        schreiber.AddEntry(new IndexEntry(knoten, block, aufzeichnung.ComputeSize(), eltern));
    }

    /// <summary>
    /// Same as SchreibeEigenschaften for a row table, always with parent 0.
    /// </summary>
    private void SchreibeTabelle(uint knoten, uint[] spalten, IReadOnlyList<(uint, IReadOnlyDictionary<uint, object>)> zeilen)
    {
        PropertyRecorder aufzeichnung = new(schreiber);
        ulong block = schreiber.ComputeHashOfBuffers(TableWriter.BuildRowTable(spalten, zeilen, aufzeichnung, null));
        schreiber.AddEntry(new IndexEntry(knoten, block, aufzeichnung.ComputeSize(), 0u));
    }

    /// <summary>
    /// 24-byte entry id: bytes 0–3 stay zero, 4–19 hold the record key, 20–23 the node id in
    /// little-endian order.
    /// </summary>
    private byte[] Eintragskennung(uint knoten)
    {
        byte[] kennung = new byte[24];
        datensatzSchluessel.CopyTo(kennung, 4);
        BinaryPrimitives.WriteUInt32LittleEndian(kennung.AsSpan(20), knoten);
        return kennung;
    }

    /// <summary>
    /// Preorder: the folder itself, then each child's subtree in child order.
    /// </summary>
    private static IEnumerable<PstZielordner> Alle(PstZielordner ordner)
        => ordner.GetChildren().SelectMany(Alle).Prepend(ordner);

    private static MapiProperty Eigenschaft(ushort kennung, ushort typ, object wert)
        => new(kennung, typ, wert, null);
}
