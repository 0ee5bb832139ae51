namespace AlnoTo.Office.Mail.Pst;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>Eine PST oder OST.</summary>
/// <remarks>
/// <para>Die Form hat zwei Gesichter: Unicode und ANSI; welches die Datei
/// hat, zeigt <see cref="Format"/>.</para>
/// </remarks>
public sealed class PstDatei : IDisposable
{
    // Die Knotennummern der immer vorhandenen Knoten.
    private const uint NidSpeicher = 0x21u;
    private const uint NidWurzel = 0x122u;
    private const uint NidNamen = 0x61u;

    /// <summary>
    /// The speicher and names are read once on first use and then cached.
    /// </summary>
    private readonly PstNdb _ndb;
    private IReadOnlyList<MapiProperty>? _speicher;
    private MsgNamen? _namen;

    /// <summary>Eine aufgeschlagene PST/OST. Zu öffnen mit
    /// <see cref="Oeffne(string)"/> oder <see cref="Oeffne(Stream, bool)"/>.</summary>
    private PstDatei(PstNdb ndb) => _ndb = ndb;

    /// <summary>Eine Datei über einer schon aufgeschlagenen Seitenverwaltung.</summary>
    internal static PstDatei Aus(PstNdb ndb) => new(ndb);

    /// <summary>Die Form der Datei.</summary>
    public PstFormat Format => _ndb.Format;

    /// <summary><c>true</c> für eine OST (Offline-Ordner des Exchange-Caches),
    /// <c>false</c> für eine PST (Outlook-Datendatei). Die Endung ist für
    /// Outlook unerheblich – die Form in der Datei entscheidet.</summary>
    public bool IstOst => _ndb.IstOst;

    /// <summary>Die Datei-Eigenschaften aus dem Speicher (Knoten 0x21). Darin
    /// stehen der Name und welcher Ordner das Postfach ist.</summary>
    public IReadOnlyList<MapiProperty> Speicher =>
        this._speicher ??= PstLtp.Eigenschaften(this.Knoten(NidSpeicher), roh: false);

    /// <summary>Der Name der Datei, wie ihn der Speicher führt.</summary>
    public string Name => PstWert.Text(this.Speicher, 0x3001) ?? "";

    /// <summary>Die Wurzel (Knoten 0x122).</summary>
    public PstOrdner Wurzel => new(this, NidWurzel);

    /// <summary>Der Postfachordner, wie der Speicher ihn nennt; fehlt er, die
    /// Wurzel.</summary>
    public PstOrdner Postfach
    {
        get
        {
            // The folder's node number sits in bytes 20–23 of the stored entry id. A missing or
            // short entry gives 0.
            var nid = PstWert.Eintrag(this.Speicher, 0x35E0);
            // If the entry is 0, or names a node the file lacks, the root is used instead.
            return nid == 0 || this._ndb.Knoten(nid) is null ? this.Wurzel : new PstOrdner(this, nid);
        }
    }

    /// <summary>Der Ordner der gelöschten Elemente, wo der Speicher ihn kennt.</summary>
    public PstOrdner? GeloeschteElemente
    {
        get
        {
            var nid = PstWert.Eintrag(this.Speicher, 0x35E3);
            // Unlike Postfach, a missing folder yields null here rather than the root.
            return nid == 0 || this._ndb.Knoten(nid) is null ? null : new PstOrdner(this, nid);
        }
    }

    /// <summary>Schlägt eine Datei auf dem Plattenspeicher auf. Der Strom bleibt
    /// dabei bei der Datei und wird mit ihr geschlossen.</summary>
    public static PstDatei Oeffne(string pfad)
    {
        // This is read-only access that still lets other processes write to the file. The
        // RandomAccess hint suits the scattered block reads.
        var strom = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.RandomAccess);
        // On success the stream belongs to the page manager. If opening fails, the stream is
        // closed here so the handle does not stay open.
        try { return new PstDatei(PstNdb.Oeffne(strom, true)); }
        catch { strom.Dispose(); throw; }
    }

    /// <summary>Schlägt eine PST oder OST aus einem Strom auf. Mit
    /// <paramref name="offenLassen"/> schließt die Datei den Strom beim
    /// Schließen nicht.</summary>
    /// <returns>Die Datei dazu.</returns>
    public static PstDatei Oeffne(Stream strom, bool offenLassen = false) => new(PstNdb.Oeffne(strom, !offenLassen));

    /// <summary>Sagt, ob die ersten Bytes einer Datendatei eine PST oder OST
    /// einführen.</summary>
    public static bool IstPst(ReadOnlySpan<byte> anfang) => anfang.StartsWith("!BDN"u8);

    /// <summary>Schlägt eine Nachricht in der PST auf.</summary>
    /// <param name="nid">Die Nummer des Nachricht-Knotens, wie <see cref="PstZeile.Kennung"/>
    /// sie angibt.</param>
    public PstNachricht Nachricht(uint nid) => new(this.Knoten(nid), this.Namen);

    /// <inheritdoc/>
    public void Dispose() => this._ndb.Dispose();

    /// <summary>Die Benennungen der Datei, aus dem Namen-Knoten (0x61).</summary>
    internal MsgNamen Namen => this._namen ??= this.LiesNamen();

    /// <summary>
    /// A missing or unreadable names node gives an empty name set instead of an error. Messages
    /// stay readable, with named properties left unnamed.
    /// </summary>
    private MsgNamen LiesNamen()
    {
        try
        {
            var knoten = KnotenOderNull(NidNamen);
            if (knoten is null) return MsgNamen.Aus([], [], []);
            var liste = PstLtp.Eigenschaften(knoten, false);
            // A missing stream counts as empty.
            byte[] Strom(ushort id) => liste.FirstOrDefault(x => x.PropertyId == id)?.Value as byte[] ?? [];
            return MsgNamen.Aus(Strom(0x0002), Strom(0x0003), Strom(0x0004));
        }
        catch (InvalidDataException) { return MsgNamen.Aus([], [], []); }
    }

    /// <summary>
    /// A missing node throws here, while KnotenOderNull returns null for callers that can do
    /// without it.
    /// </summary>
    internal PstKnoten Knoten(uint nid)
    {
        var eintrag = this._ndb.Knoten(nid)
            ?? throw new InvalidDataException($"Knoten {nid:X} fehlt in der Datei.");
        return new PstKnoten(this._ndb, eintrag);
    }

    /// <summary>
    /// null if the node itself is unknown.
    /// </summary>
    internal uint? Eltern(uint nid) => this._ndb.Knoten(nid)?.NidEltern;

    // Nachricht und Ordner brauchen den Knoten zum Lesen.
    internal PstKnoten? KnotenOderNull(uint nid) => this._ndb.Knoten(nid) is { } e ? new PstKnoten(this._ndb, e) : null;
}

/// <summary>Ein Ordner in einer PST – Name, Inhalt, Unterordner.</summary>
/// <remarks>Der Inhalt ist die Tabelle des Knotens mit der Endung 14;
/// seine Zeilenkennung (<see cref="PstZeile.Kennung"/>) ist der Knoten der
/// Nachricht. Die Unterordner stehen in der Tabelle mit der Endung 13.</remarks>
public sealed class PstOrdner
{
    private readonly PstDatei _datei;

    internal PstOrdner(PstDatei datei, uint nid)
    {
        this._datei = datei;
        this.Nid = nid;
    }

    /// <summary>Die Knotennummer des Ordners.</summary>
    public uint Nid { get; }

    /// <summary>Die Datei-Eigenschaften des Ordners.</summary>
    public IReadOnlyList<MapiProperty> Eigenschaften =>
        this._eigenschaften ??= PstLtp.Eigenschaften(this._datei.Knoten(this.Nid), roh: false);

    private IReadOnlyList<MapiProperty>? _eigenschaften;

    /// <summary>Der Name des Ordners (leer an der Wurzel).</summary>
    public string Name => PstWert.Text(this.Eigenschaften, 0x3001) ?? "";

    /// <summary>Gesamtzahl der Nachrichten im Ordner (PR_CONTENT_COUNT, 0x3602).</summary>
    public int Anzahl => PstWert.Zahl(this.Eigenschaften, 0x3602);

    /// <summary>Anzahl ungelesener Nachrichten (PR_CONTENT_UNREAD, 0x3603).</summary>
    public int Ungelesen => PstWert.Zahl(this.Eigenschaften, 0x3603);

    /// <summary>Klasse des Ordners (PR_CONTAINER_CLASS, 0x3613), etwa
    /// <c>"IPF.Note"</c> für E-Mail.</summary>
    public string Klasse => PstWert.Text(this.Eigenschaften, 0x3613) ?? "";

    /// <summary>Die Unterordner. Sie stehen in der Tabelle mit der
    /// Knoten-Endung 13: jede Zeile, deren Kennung ein Ordner ist, ist einer.</summary>
    public IReadOnlyList<PstOrdner> Unterordner
    {
        get
        {
            var liste = new List<PstOrdner>();
            // Only rows whose low 5 bits of the id are 0x02 become folders. Other rows in the
            // table are skipped.
            liste.AddRange(this.Tabelle(0x0Du)
                .Where(z => (z.Kennung & 0x1Fu) == 0x02u)
                .Select(z => new PstOrdner(this._datei, z.Kennung)));
            return new Geteilt<PstOrdner>(liste);
        }
    }

    /// <summary>Die Zeilen der Inhaltstabelle (Knoten-Endung 14).</summary>
    public IReadOnlyList<PstZeile> Inhalt => this.Tabelle(0x0Eu);

    private List<PstZeile> Tabelle(uint art)
    {
        // The low 5 bits are replaced by the table kind. For example, 0x122 & ~0x1F = 0x120, which
        // gives 0x12D or 0x12E.
        var nid = this.Nid & ~0x1Fu | art;
        var tabelle = this._datei.KnotenOderNull(nid);
        // A missing table gives an empty list, so a folder without one has no rows and no
        // subfolders.
        return tabelle is null ? [] : PstLtp.Tabelle(tabelle, false);
    }
}

/// <summary>Eine Nachricht aus einer PST, mit demselben Bestand wie der aus
/// einer MSG-Datei.</summary>
/// <remarks>
/// <para>Die Empfänger stehen in einer Tabelle im Unterknoten 0x692, mit einer
/// Zeile je Empfänger. Die Anhänge verzeichnet der Unterknoten 0x671; jeder
/// hat einen eigenen Unterknoten mit seinen Eigenschaften. Ist ein Anhang eine
/// eingebettete Nachricht, wird sie wieder als <see cref="PstNachricht"/>
/// gelesen, sonst werden seine Daten am Stück geholt.</para>
/// <para>Die Benennungen stehen in der Datei: der Namen-Knoten (<c>0x61</c>)
/// führt die GUIDs im <c>[0002]</c>-Strom, die Zeichenketten daran im
/// <c>[0004]</c>-Strom. Ohne das käme eine benannte Eigenschaft als
/// <c>Id_…</c> statt als ihr Name heraus.</para>
/// </remarks>
public sealed class PstNachricht : IMapiMessage
{
    // Die Knotennummern der Empfängertabelle und des Anhängeverzeichnisses.
    private const uint NidEmpfaenger = 0x692;
    private const uint NidAnhaenge = 0x671;

    private readonly PstKnoten _knoten;
    private readonly MsgNamen _namen;
    private IReadOnlyList<MapiProperty>? _eigenschaften;
    private IReadOnlyList<IReadOnlyList<MapiProperty>>? _empfaenger;
    private IReadOnlyList<IMapiAttachment>? _anhaenge;

    /// <summary>Die Nachricht unter einem Knoten – vom Aufrufer hergestellt.
    /// Der Benennungssatz wird von der Datei mitgegeben (<see cref="PstDatei.Nachricht"/>);
    /// ohne ihn blieben benannte Eigenschaften namenlos.</summary>
    internal PstNachricht(PstKnoten knoten, MsgNamen namen)
    {
        this._knoten = knoten;
        this._namen = namen;
    }

    /// <summary>Die Knotennummer der Nachricht in der Datei.</summary>
    public uint Nid => this._knoten.Nid;

    /// <inheritdoc/>
    public IReadOnlyList<MapiProperty> Properties =>
        this._eigenschaften ??= this.Benenne(PstLtp.Eigenschaften(this._knoten, roh: false));

    /// <inheritdoc/>
    public IReadOnlyList<IReadOnlyList<MapiProperty>> Recipients => this._empfaenger ??=
        this._knoten.Unterknoten(NidEmpfaenger) is { } t
            ? new Geteilt<IReadOnlyList<MapiProperty>>([.. PstLtp.Tabelle(t, false).Select(z => this.Benenne(z.Zellen))])
            : Array.Empty<IReadOnlyList<MapiProperty>>();

    /// <inheritdoc/>
    public IReadOnlyList<IMapiAttachment> Attachments => this._anhaenge ??= this.LiesAnhaenge();

    /// <summary>Der Betreff der Nachricht (Eigenschaft 0x37).</summary>
    public string Betreff => PstWert.Text(this.Properties, 0x0037) ?? "";

    /// <summary>Der Text der Nachricht (0x1000).</summary>
    public string Text => PstWert.Text(this.Properties, 0x1000) ?? "";

    /// <summary>Der HTML-Teil der Nachricht (0x1013): UTF-8, wenn er mit der
    /// Byte-Ordnungsmarke beginnt, sonst an der Kodierung, die der Kopf angibt
    /// (<c>charset=…</c>), sonst UTF-8, wo die Bytes über ASCII hinausgehen und
    /// gültiges UTF-8 sind, sonst an der Internet-Codeseite oder der Codeseite
    /// der Nachricht. Fehlt der Teil, <c>null</c>.</summary>
    public string? Html => PstWert.Text(this.Properties, 0x1013);

    /// <summary>
    /// Only ids from 0x8000 up are looked up. A name whose set is the empty GUID leaves the
    /// property unchanged.
    /// </summary>
    private List<MapiProperty> Benenne(IEnumerable<MapiProperty> liste) =>
        [.. liste.Select(p =>
            p.PropertyId < 0x8000 || this._namen.Name(p.PropertyId) is not { } n || n.PropertySet == Guid.Empty
                ? p : p with { Name = n })];

    private List<IMapiAttachment> LiesAnhaenge()
    {
        var liste = new List<IMapiAttachment>();
        // Without an attachment directory the message has no attachments.
        if (this._knoten.Unterknoten(NidAnhaenge) is not { } verzeichnis) return liste;
        foreach (var zeile in PstLtp.Tabelle(verzeichnis, false))
        {
            // A row whose subnode is missing is skipped and does not become an empty attachment.
            if (this._knoten.Unterknoten(zeile.Kennung) is not { } anhang) continue;
            var anlagen = this.Benenne(PstLtp.Eigenschaften(anhang, false));
            IMapiMessage? verschachtelt = null;
            byte[]? auszug = null;
            // Die Daten des Anhangs als Objekt: die ersten vier Bytes nennen seinen Unterknoten.
            if (anlagen.FirstOrDefault(p => p.PropertyId == 0x3701 && p.PropertyType == 0x000D)?.Value is byte[] v
                && v.Length >= 4
                && anhang.Unterknoten(BinaryPrimitives.ReadUInt32LittleEndian(v)) is { } anhangKnoten)
            {
                // An attachment is read as a nested message only if method 5 is set and its first
                // block has 0xEC, 0xBC at bytes 2 and 3. Anything else is read as raw bytes.
                if (PstWert.Zahl(anlagen, 0x3705) == 5
                    && anhangKnoten.Bloecke is { Count: >= 1 } bl && bl[0] is [_, _, 0xEC, 0xBC, ..])
                    verschachtelt = new PstNachricht(anhangKnoten, this._namen);
                else
                    auszug = anhangKnoten.AmStueck();
            }
            // Object-typed cells are dropped. Where raw data was read, it comes back as a binary
            // 0x3701.
            var eigens = anlagen.Where(p => p.PropertyType != 0x000D).ToList();
            if (auszug is not null) eigens.Add(new MapiProperty(0x3701, 0x0102, auszug, null));
            liste.Add(new MapiAttachment(eigens, verschachtelt));
        }
        return liste;
    }
}

/// <summary>Was eine der gelesenen Eigenschaftenlisten aus ihren Zellen macht:
/// den Text zu einer Eigenschaft, die Zahl, den Zeitpunkt, oder die
/// Knotennummer aus einer Eintragskennung.</summary>
public static class PstWert
{
    /// <summary>Der Text zu einer Eigenschaft der Liste, gleich in welcher
    /// Kodierung die Zelle steht.</summary>
    public static string? Text(IReadOnlyList<MapiProperty> liste, ushort id)
    {
        foreach (var p in liste)
        {
            if (p.PropertyId != id) continue;
            // The first cell with the id and a usable type wins. A cell of any other type lets the
            // search go on to later cells with the same id.
            switch (p.Value)
            {
                case string t: return t;
                case byte[] b when p.PropertyType == 0x001E:
                    // ANSI text is decoded with the message code page 0x3FFD.
                    return Ansi(b, Zahl(liste, 0x3FFD));
                case byte[] b when p.PropertyType == 0x0102:
                    // Der HTML-Teil kommt als bloßes Bündel. Die Kodierung steht
                    // nicht in den Zellen, sondern im Kopf des Teils.
                    return Html(b, liste);
            }
        }
        return null;
    }

    /// <summary>Die Zahl zu einer Eigenschaft: die ganze Zelle; 0 bei anderem
    /// Datentyp oder ohne den Eintrag.</summary>
    public static int Zahl(IReadOnlyList<MapiProperty> liste, ushort id) =>
        liste.FirstOrDefault(p => p.PropertyId == id)?.Value switch
        {
            int i => i,
            short s => s,
            long l => (int)l,
            bool b => b ? 1 : 0,
            _ => 0,
        };

    /// <summary>Der Zeitpunkt zu einer Eigenschaft, <c>null</c> ohne Eintrag
    /// oder ohne Zeit.</summary>
    public static DateTime? Zeit(IReadOnlyList<MapiProperty> liste, ushort id) =>
        liste.FirstOrDefault(p => p.PropertyId == id)?.Value is DateTime z && z != DateTime.MinValue
            ? z : null;

    /// <summary>Die Knotennummer aus einer Eintragskennung: die vier Bytes ab
    /// Stelle 20; 0, wo die Kennung fehlt oder zu kurz ist.</summary>
    public static uint Eintrag(IReadOnlyList<MapiProperty> liste, ushort id) =>
        liste.FirstOrDefault(p => p.PropertyId == id)?.Value is byte[] b && b.Length >= 24
            ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(20))
            : 0;

    /// <summary>Der HTML-Teil, wie die Datei ihn führt: UTF-8, wenn er mit der
    /// Byte-Ordnungsmarke beginnt, sonst an der Kodierung, die der Kopf angibt,
    /// sonst UTF-8, wo die Bytes über ASCII hinausgehen und gültig sind, sonst an
    /// der Internet-Codeseite oder der Codeseite der Nachricht.</summary>
    private static string Html(byte[] bytes, IReadOnlyList<MapiProperty> liste)
    {
        // The byte-order mark is cut off, and trailing NULs are trimmed here and in every other
        // branch.
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).TrimEnd('\0');
        // Latin1 maps each byte to one char, so the search sees the bytes unchanged. Only the
        // first 4096 bytes are searched.
        var teil = Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, 4096));
        var i = teil.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            // Quotes and spaces after the sign are skipped. For example, charset="windows-1252"
            // gives windows-1252.
            var name = new string([.. teil[(i + 8)..].TrimStart('"', '\'', ' ').TakeWhile(z => char.IsLetterOrDigit(z) || z is '-' or '_')]);
            // An unknown name falls through to the next rule.
            if (KodierungAusName(name) is { } angegeben) return angegeben.GetString(bytes).TrimEnd('\0');
        }
        // Pure ASCII never takes this branch and goes to the code-page path instead.
        if (bytes.AsSpan().ContainsAnyExceptInRange((byte)0, (byte)127) && System.Text.Unicode.Utf8.IsValid(bytes))
            return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        // The internet code page 0x3FDE is tried first, then the message code page 0x3FFD.
        var seite = Zahl(liste, 0x3FDE);
        if (seite is 0) seite = Zahl(liste, 0x3FFD);
        return Ansi(bytes, seite);
    }

    /// <summary>Die Kodierung zum Namen einer Seite (<c>charset=…</c>) – auch wo
    /// die Laufzeit ihn nur über den Anbieter der Codeseiten kennt. <c>null</c>,
    /// wo der Name zu keiner gehört.</summary>
    internal static Encoding? KodierungAusName(string name)
    {
        // An empty name is answered without asking the runtime.
        if (name.Length is 0) return null;
        // The runtime throws for names it does not know. The provider returns null for those.
        try { return Encoding.GetEncoding(name); }
        catch (ArgumentException) { return CodePagesEncodingProvider.Instance.GetEncoding(name); }
    }

    /// <summary>Das ANSI-Byte-Feld an der Codeseite der Nachricht, auf Windows-1252
    /// ausgewertet, wo die Codeseite fehlt oder unbekannt ist.</summary>
    private static string Ansi(byte[] b, int codepage)
    {
        // Zero, negative and 1200 skip the provider and go to the fallback.
        var kodierung = codepage is > 0 and not 1200
            ? CodePagesEncodingProvider.Instance.GetEncoding(codepage)
                // The provider leaves out the pages the runtime has built in, such as 65001.
                ?? Encoding.GetEncodings().FirstOrDefault(e => e.CodePage == codepage)?.GetEncoding() : null;
        // The provider returns null for unknown pages. Latin1 is the last resort if even 1252 is
        // unavailable.
        kodierung ??= CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
        return kodierung.GetString(b).TrimEnd('\0');
    }
}
