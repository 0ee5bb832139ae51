/*
 * Builds a new PST in one pass. Each message is encoded and stored as a node as soon as Nachricht
 * is called, while folders only collect their rows and counters in PstZielordner objects.
 * Abschliessen then writes the store properties, the name mapping, the fixed template tables and
 * the spam search folder. It then writes, recursively from the root, each folder's property node
 * with its hierarchy, contents and associated tables, and hands the node counters to
 * PstNdbSchreiber to finish the file. All folders and messages must be added before finishing; the
 * stream is closed at the end only when this writer owns it.
 */
using System.Buffers.Binary;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Schreibt eine neue PST mit Ordnern und Nachrichten.</summary>
public sealed class PstSchreiber : IDisposable
{
    private const uint NidWurzel = 0x122;
    private const uint NidOberste = 0x8022;
    private const uint NidSuchwurzel = 0x8042;
    private const uint NidGeloescht = 0x8062;
    private const uint NidSpamSuche = 0x2223;

    /// <summary>
    /// The columns of every folder's hierarchy table; SchreibeOrdner fills them with the values
    /// from Ordnerwerte.
    /// </summary>
    private static readonly uint[] Hierarchie =
    [
        0x0E300102, 0x0E330014, 0x0E340102, 0x0E380003, 0x3001001F, 0x36020003, 0x36030003,
        0x360A000B, 0x3613001F, 0x66350003, 0x66360003,
    ];

    // Die Spalten der Inhaltstabellen.
    private static readonly uint[] Inhalt =
    [
        0x00170003, 0x001A001F, 0x00360003, 0x0037001F, 0x00390040, 0x0042001F, 0x0057000B, 0x0058000B,
        0x0070001F, 0x00710102, 0x0E03001F, 0x0E04001F, 0x0E060040, 0x0E070003, 0x0E080003, 0x0E170003,
        0x0E300102, 0x0E330014, 0x0E340102, 0x0E380003, 0x0E3C0102, 0x0E3D0102, 0x10970003,
        0x30080040, 0x30130102, 0x65C60003,
    ];

    private static readonly uint[] Zugeordnet = [0x001A001F, 0x0E070003, 0x0E170003, 0x3001001F, 0x6800001F, 0x6803000B, 0x68051003, 0x682F001F, 0x70030003, 0x70040102, 0x70050102, 0x7006001F, 0x70070003];

    // Die Spalten der Suchergebnis-Tabellen.
    private static readonly uint[] Suchinhalt = [0x00170003, 0x001A001F, 0x00360003, 0x0037001F, 0x0042001F, 0x0057000B, 0x0058000B, 0x0E03001F, 0x0E04001F, 0x0E05001F, 0x0E060040, 0x0E070003, 0x0E080003, 0x0E170003, 0x0E2A000B, 0x30080040, 0x67F10003];

    /// <summary>
    /// Folder contents tables use Inhalt plus these extra columns, while the 0x60E template keeps
    /// the plain Inhalt set.
    /// </summary>
    internal static readonly uint[] InhaltOrdner = [.. Inhalt, 0x00150040, 0x00300040, 0x0E2B0003, 0x1035001F, 0x10800003, 0x10900003, 0x10950003, 0x300B0102];

    /// <summary>
    /// Abschliessen writes each of these as a table node with the given nid. Only 0x62B gets a row;
    /// all the others stay empty.
    /// </summary>
    private static readonly (uint Nid, uint[] Spalten)[] Vorlagen =
    [
        (0x60D, Hierarchie),            // Unterordner
        (0x60E, Inhalt),                // Nachrichten
        (0x60F, Zugeordnet),            // Zugeordnete Nachrichten
        (0x610, Suchinhalt),            // Suchergebnisse
        (0x62B, [0x001A001F, 0x66050003]),
        (0x64C, [0x000F0040, 0x00390040, 0x0E070003, 0x0E100003, 0x0E140003, 0x0E29001F, 0x67F10003]),
        (0x671, PstNachrichtBau.Anhaenge),
        (0x692, PstNachrichtBau.Empfaenger),
        (0x6B6, [0x0E330014, 0x0E370102, 0x0E380003]),
        (0x6D7, [0x001A001F, 0x0E300102, 0x0E310102, 0x0E330014, 0x0E340102, 0x0E380003, 0x0E3E0102]),
        (0x6F8, [0x0E330014, 0x30070040]),
        (0x861, [0x3001001F, 0x30070040]),
    ];

    /// <summary>
    /// Serves both as the spam search folder's own properties and as its row in the root's
    /// hierarchy table, so the two always agree.
    /// </summary>
    private static readonly Dictionary<uint, object> Spamwerte = new()
    {
        [0x3001001F] = "SPAM Search Folder 2", [0x36020003] = 0, [0x36030003] = 0, [0x360A000B] = false,
    };

    private readonly Stream _ziel;
    private readonly bool _besitzt;
    private readonly PstNdbSchreiber _ndb;
    private readonly MsgNamen _namen = new();
    private readonly PstNachrichtBau _bau;
    private readonly byte[] _speicherkennung = Guid.NewGuid().ToByteArray();
    private readonly string _name;
    private readonly PstZielordner _wurzel;
    /// <summary>
    /// Counters for new node ids. Each id is the counter shifted left by five bits with a type in
    /// the low bits, e.g. the first folder gets 0x404 &lt;&lt; 5 | 2 = 0x8082. Abschliessen reports
    /// the final counter values.
    /// </summary>
    private uint _naechsterOrdner = 0x404, _naechsteNachricht = 0x10000;
    private bool _fertig;

    /// <summary>
    /// _ndb must exist before _bau, which writes through it. _wurzel must be built before the fixed
    /// folders, because each folder adds itself to its parent's Unterordner on construction.
    /// </summary>
    private PstSchreiber(Stream ziel, bool besitzt, string name)
    {
        _ziel = ziel;
        _besitzt = besitzt;
        _name = name;
        _ndb = new PstNdbSchreiber(ziel);
        _bau = new PstNachrichtBau(_ndb, _namen);
        _wurzel = new PstZielordner(NidWurzel, "", "", null);
        Postfach = new PstZielordner(NidOberste, "Oberste Ebene der Outlook-Datendatei", "", _wurzel);
        Suchwurzel = new PstZielordner(NidSuchwurzel, "Suchpfad", "", _wurzel);
        GeloeschteElemente = new PstZielordner(NidGeloescht, "Gelöschte Elemente", "IPF.Note", Postfach);
    }

    /// <summary>Die oberste Ebene der Datendatei, unter der die Ordner liegen.</summary>
    public PstZielordner Postfach { get; }

    /// <summary>Der Ordner der gelöschten Elemente.</summary>
    public PstZielordner GeloeschteElemente { get; }

    /// <summary>Die bisher geschriebene Länge.</summary>
    public long Laenge => _ndb.Laenge;

    private PstZielordner Suchwurzel { get; }

    /// <summary>Die Datei am Pfad wird neu angelegt.</summary>
    public static PstSchreiber Erzeuge(string pfad, string name) =>
        new(new FileStream(pfad, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536), true, name);

    /// <summary>Die PST wird in den Strom geschrieben; mit <paramref name="offenLassen"/> bleibt er danach offen.</summary>
    public static PstSchreiber Erzeuge(Stream ziel, string name, bool offenLassen = false)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        // The writer owns, and finally disposes, the stream unless offenLassen is set.
        return new(ziel, !offenLassen, name);
    }

    /// <summary>Ein Unterordner unter dem gegebenen Elternteil.</summary>
    public PstZielordner Ordner(PstZielordner eltern, string name, string klasse = "IPF.Note")
    {
        ArgumentNullException.ThrowIfNull(eltern);
        Pruefe();
        // The new folder is appended to eltern.Unterordner, so creation order decides its place in
        // the parent's hierarchy table.
        return new(_naechsterOrdner++ << 5 | 2, name, klasse, eltern);
    }

    /// <summary>Nachricht in den angegebenen Ordner einhängen.</summary>
    public uint Nachricht(PstZielordner ordner, IMapiMessage mail)
    {
        ArgumentNullException.ThrowIfNull(ordner);
        ArgumentNullException.ThrowIfNull(mail);
        Pruefe();
        // The first message gets 0x10000 << 5 | 4 = 0x200004.
        uint nid = _naechsteNachricht++ << 5 | 4;
        (ulong teilbaum, ulong kopf, List<MapiProperty> werte) = _bau.Baue(mail);
        _ndb.Knoten(new(nid, teilbaum, kopf, ordner.Nid));
        Dictionary<uint, object> zeile = [];
        foreach (MapiProperty p in werte)
            zeile[p.Tag] = p.Value;
        ordner.Zeilen.Add((nid, zeile));
        // A message whose 0x0E07 value has bit 0 clear is counted in the folder's Ungelesen.
        if ((PstWert.Zahl(werte, 0x0E07) & 1) == 0)
            ordner.Ungelesen++;
        return nid;
    }

    /// <summary>Den Dateikopf und die Knotenliste schreiben.</summary>
    public void Abschliessen()
    {
        if (_fertig)
            return;
        // Set before the try, so a failed finish is never retried and later Ordner or Nachricht
        // calls throw.
        _fertig = true;
        try
        {

        Eigenschaften(0x21, 0, P(0x0FF9, 0x0102, _speicherkennung), P(0x3001, 0x1F, _name), P(0x35DF, 3, 0x89), P(0x35E0, 0x102, Eintrag(NidOberste)), P(0x35E3, 0x102, Eintrag(NidGeloescht)), P(0x35E7, 0x102, Eintrag(NidSuchwurzel)), P(0x6633, 0x000B, true), P(0x67FF, 3, 0));
        const int eimer = 0xFB;
        (byte[] guids, byte[] eigenschaften, byte[] werte, SortedDictionary<int, byte[]> namen) = _namen.Stroeme(eimer);
        const uint nidNamen = 0x61;
        Eigenschaften(nidNamen, 0, [P(1, 3, eimer), P(2, 0x102, guids), P(3, 0x102, eigenschaften), P(4, 0x102, werte), .. namen.Select(b => P((ushort)(0x1000 + b.Key), 0x102, b.Value))]);
        _ndb.Knoten(new(0x1E1, 0, 0, 0));
        _ndb.Knoten(new(0x201, _ndb.Daten(BitConverter.GetBytes(NidSpamSuche)), 0, 0));
        // Lists every folder id from Postfach downward in pre-order, with the five type bits
        // cleared, as BitConverter bytes.
        byte[] ordner = [.. Alle(Postfach).SelectMany(o => BitConverter.GetBytes(o.Nid & ~0x1FU))];
        _ndb.Knoten(new(0x261, _ndb.Daten(ordner), 0, 0));
        foreach ((uint nid, uint[] spalten) in Vorlagen)
            Tabelle(nid, spalten, nid == 0x62B ? [(1, new Dictionary<uint, object> { [0x001A001F] = "", [0x66050003] = 0x122 })] : []);
        foreach (uint leer in new uint[] { 0x501, 0xE41, 0xEC1, 0xEE1, 0xF21 })
            _ndb.Knoten(new(leer, 0, 0, 0));
        _ndb.Knoten(new(0xC01, _ndb.Daten(Convert.FromHexString("1800ec9c200000000000000040000000b510040000000000020000000c0010001800")), 0, 0));
        _ndb.Knoten(new(0xE01, _ndb.Daten(Convert.FromHexString("4C00ECCC20000000000000004000000001000000040020000000000003000000000000000A000000000000005D580000000000000000000000000000000000004E020000B504040000000000020000000C0044004C00")), 0, 0));

        Eigenschaften(NidSpamSuche, NidWurzel, [.. Spamwerte.Select(w => P((ushort)(w.Key >> 16), (ushort)w.Key, w.Value))]);
        _ndb.Knoten(new(0x2226, 0, 0, 0));
        Eigenschaften(0x2227, 0, P(0x660B, 3, 0));
        Tabelle(0x2230, Suchinhalt, []);

        // Folder writing is deferred to this point, so the item and unread counts in the folder
        // properties and rows cover all messages added.
        SchreibeOrdner(_wurzel);
        uint[] indizes = new uint[32];
        Array.Fill(indizes, 0x400u);
        indizes[2] = _naechsterOrdner;
        indizes[3] = 0x4000;
        indizes[4] = _naechsteNachricht;
        indizes[8] = 0x8000;
        // Unset slots keep 0x400, and the two counters are passed on as they now stand. The count
        // is the number of messages plus the next folder counter; with no messages and no folders
        // it is 0 + 0x404.
        _ndb.Abschliessen(indizes, _naechsteNachricht - 0x10000 + _naechsterOrdner);
        }
        finally
        {
            // Runs even when writing fails, so an owned stream is never left open.
            if (_besitzt)
                _ziel.Dispose();
        }
    }

    /// <inheritdoc/>
    public void Dispose() => Abschliessen();

    /// <summary>
    /// Makes Ordner and Nachricht unusable once Abschliessen has started.
    /// </summary>
    private void Pruefe() => ObjectDisposedException.ThrowIf(_fertig, this);

    private static Dictionary<uint, object> Ordnerwerte(PstZielordner o)
    {
        Dictionary<uint, object> werte = new()
        {
            [0x3001001F] = o.Name, [0x36020003] = o.Zeilen.Count, [0x36030003] = o.Ungelesen,
            [0x360A000B] = o.Unterordner.Count > 0 || o.Nid == NidWurzel,
        };
        // An empty class is left out altogether, as for the root, Postfach and Suchwurzel.
        if (o.Klasse.Length > 0)
            werte[0x3613001F] = o.Klasse;
        return werte;
    }

    private void SchreibeOrdner(PstZielordner o)
    {
        // The root has no parent and names itself as parent.
        Eigenschaften(o.Nid, o.Eltern?.Nid ?? NidWurzel, [.. Ordnerwerte(o).Select(w => P((ushort)(w.Key >> 16), (ushort)w.Key, w.Value))]);
        uint b = o.Nid & ~0x1FU;
        // For the root, Postfach and Suchwurzel are listed explicitly, and the spam search folder
        // is added as an extra row next to them.
        List<PstZielordner> kinder = o.Nid == NidWurzel ? [Postfach, Suchwurzel] : o.Unterordner;
        List<(uint, IReadOnlyDictionary<uint, object>)> zeilen = [.. kinder
            .Select(k => (k.Nid, (IReadOnlyDictionary<uint, object>)Ordnerwerte(k)))];
        if (o.Nid == NidWurzel)
            zeilen.Add((NidSpamSuche, Spamwerte));
        // The three tables share the folder's id with the type bits replaced, e.g. 0x8022 gives
        // 0x802D, 0x802E and 0x802F.
        Tabelle(b | 0xD, Hierarchie, zeilen);
        Tabelle(b | 0xE, InhaltOrdner, [.. o.Zeilen.Select(z => (z.Item1, (IReadOnlyDictionary<uint, object>)z.Item2))]);
        Tabelle(b | 0xF, Zugeordnet, []);
        // Depth-first: each child is written after its parent's tables.
        foreach (PstZielordner k in kinder)
            SchreibeOrdner(k);
    }

    private void Eigenschaften(uint nid, uint eltern, params MapiProperty[] p)
    {
        PstKnotenBau unter = new(_ndb);
        // The LTP encoder places oversized values into the node builder as it goes, so UnterBlock
        // is only read after encoding.
        ulong kopf = _ndb.Daten(PstLtpSchreiber.Eigenschaften(p, unter));
        _ndb.Knoten(new(nid, kopf, unter.UnterBlock(), eltern));
    }

    private void Tabelle(uint nid, uint[] spalten, IReadOnlyList<(uint Nid, IReadOnlyDictionary<uint, object> Werte)> zeilen)
    {
        PstKnotenBau unter = new(_ndb);
        ulong kopf = _ndb.Daten(PstLtpSchreiber.Tabelle(spalten, zeilen, unter));
        // Table nodes are written with parent 0.
        _ndb.Knoten(new(nid, kopf, unter.UnterBlock(), 0));
    }

    private byte[] Eintrag(uint nid)
    {
        // Bytes 0 to 3 stay zero, the store GUID fills bytes 4 to 19, and the nid occupies bytes
        // 20 to 23 in little-endian order.
        byte[] eintrag = new byte[24];
        _speicherkennung.CopyTo(eintrag, 4);
        BinaryPrimitives.WriteUInt32LittleEndian(eintrag.AsSpan(20), nid);
        return eintrag;
    }

    /// <summary>
    /// Pre-order: each folder comes before all of its descendants.
    /// </summary>
    private static IEnumerable<PstZielordner> Alle(PstZielordner o) => o.Unterordner.SelectMany(Alle).Prepend(o);

    private static MapiProperty P(ushort id, ushort typ, object wert) => new(id, typ, wert);
}

/// <summary>Ein Ordner im Schreibauftrag; die Nummern vergibt <see cref="PstSchreiber"/>.</summary>
public sealed class PstZielordner
{
    internal PstZielordner(uint nid, string name, string klasse, PstZielordner? eltern)
    {
        Nid = nid;
        Name = name;
        Klasse = klasse;
        Eltern = eltern;
        // Registration in the parent happens here, so every constructed folder is reachable from
        // its root.
        eltern?.Unterordner.Add(this);
    }

    /// <summary>Der Anzeigename im Outlook-Ordnerbaum.</summary>
    public string Name { get; }

    /// <summary>Die interne Ordnerart wie beim Entpacken.</summary>
    public string Klasse { get; }

    /// <summary>Die bisher geschriebenen Nachrichten.</summary>
    public int Anzahl => Zeilen.Count;

    internal List<PstZielordner> Unterordner { get; } = [];
    /// <summary>
    /// One row per message, holding its nid and its property values keyed by tag; Nachricht adds
    /// them in call order.
    /// </summary>
    internal List<(uint Nid, Dictionary<uint, object> Zeile)> Zeilen { get; } = [];
    internal uint Nid { get; }
    internal PstZielordner? Eltern { get; }
    /// <summary>
    /// Raised by Nachricht and written as the unread count in the folder properties and rows.
    /// </summary>
    internal int Ungelesen { get; set; }
}
