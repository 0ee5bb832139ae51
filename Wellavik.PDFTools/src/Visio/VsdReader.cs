/*
 * Turns a binary Visio drawing into an in-memory .vsdx package and reads that package with
 * VsdxReader, so both formats end in the same kind of VsdxReadResult. ZuPaket opens the compound
 * file, takes the "VisioDocument" stream, checks the version byte and hands the top pointer to a
 * Leser. The Leser walks the pointer tree recursively: Strom and StromInhalt dispatch each stream
 * by type, Unterzeiger expands pointer lists, Chunks and Verarbeite split chunk chains, and Zelle
 * turns each chunk into cells of the open Blatt. During the walk the Leser collects colors, fonts,
 * names, styles, masters and pages in its fields, and it keeps the current page or master and
 * shape stream in context fields that each step restores afterwards. Leser.Baue must run after the
 * walk, because it only turns this collected state into XML parts through VisioPaketBauer.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

using AlnoTo.Office;
using AlnoTo.Text.PlainText;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Liest die binaere Visio-Zeichnung <c>.vsd</c> und baut daraus ein .vsdx-Paket, das der
/// <see cref="VsdxReader"/> wie jede andere .vsdx liest.
/// </summary>
/// <remarks>
/// Gelesen werden Seiten, Master, Stile und Shapes mit Geometrie, Zeichen- und Absatzformat, Text,
/// Klebungen und Fremddaten (Bilder und OLE-Objekte).
///
/// Gelesen werden die Fassungen 5 und 6 (Visio 5, Visio 2000/2002) und 11 (Visio 2003 bis 2010).
/// Fassung 5 rechnet Zeiger und Chunkkoepfe in 16 Bit.
/// </remarks>
public static class VsdReader
{
    /// <summary>
    /// The object replacement character stands in the text for each text-field marker byte.
    /// TextMitMarken later removes every occurrence and reports it, so it never reaches the
    /// package.
    /// </summary>
    private const char Feldplatzhalter = '\uFFFC';
    /// <summary>
    /// Cap on the foreign data (image or OLE bytes) collected for one shape: 64 &lt;&lt; 20 is
    /// 67,108,864 bytes, which Anhaengen shows as 64 MB in its warning.
    /// </summary>
    private const int FremdDeckel = 64 << 20;
    /// <summary>
    /// Sentinel for "no shape id" and "no master context". It has the same value as uint.MaxValue,
    /// which the Blatt fields use for unset references, so a check against either name means the
    /// same.
    /// </summary>
    private const uint Keins = uint.MaxValue;
    /// <summary>
    /// Deepest pointer level that Strom still reads. The top stream is level 0 and a stream is
    /// skipped once its level exceeds 12, so at most 13 levels are walked.
    /// </summary>
    private const int ZeigerTiefe = 12;
    /// <summary>
    /// Budget for all decompressed bytes of one file, 268,435,456 bytes (256 MB). Lade passes the
    /// part still unused to Entpacke and adds each result to _entpackt.
    /// </summary>
    private const long EntpackBudget = 256L << 20;
    /// <summary>
    /// Limit on the chunks one file may yield. It is counted in _chunks across every chain,
    /// including the records unpacked from version 5 lists, and once it is passed Chunks stops
    /// without a finding.
    /// </summary>
    private const int ChunkDeckel = 2_000_000;

    /// <summary>
    /// Only the five listed exception types count as an unreadable file; they become the warning
    /// VSD_UNLESBAR and an empty document, and any other exception leaves this method. When ZuPaket
    /// returns null it has already written its own warning, and the result is likewise an empty
    /// document carrying the report.
    /// </summary>
    public static VsdxReadResult Read(ReadOnlyMemory<byte> vsd)
    {
        var bericht = new VsdxReadReport();
        byte[]? paket = null;
        try
        {
            // ZuPaket works on a byte array, so the memory is copied once here.
            paket = ZuPaket(vsd.ToArray(), bericht);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException
            or OverflowException or NotSupportedException)
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VSD_UNLESBAR",
                "Die Datei ist keine lesbare binaere Visio-Zeichnung (.vsd).");
        }
        // The same report object goes into LiesZip, so findings of the binary stage and of the
        // .vsdx stage end up in one result.
        return paket != null
            ? VsdxReader.LiesZip(paket, bericht)
            : new VsdxReadResult(new VsdxDocument([]), bericht);
    }

    /// <summary>
    /// Das .vsdx-Paket derselben Datei fuer die Pruefung; <c>null</c>, wenn die Datei nicht lesbar ist.
    /// </summary>
    internal static byte[]? PaketFuerPruefung(ReadOnlyMemory<byte> vsd)
    {
        // Same conversion as Read but with a throwaway report. Its findings are lost; the caller
        // gets only the package bytes, or null on the caught format errors or when ZuPaket returns
        // null.
        try { return ZuPaket(vsd.ToArray(), new VsdxReadReport()); }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException
            or OverflowException or NotSupportedException)
        {
            return null;
        }
    }

    private static byte[]? ZuPaket(byte[] datei, VsdxReadReport bericht)
    {
        // A null result is taken as the absence of the "VisioDocument" stream. Exceptions from
        // opening the compound file are not caught here but in the callers.
        var dokument = VerbundDatei.Oeffne(datei).LiesStrom("VisioDocument");
        if (dokument is null)
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VSD_KEIN_DOKUMENT",
                "Das Verbunddokument enthaelt keinen Strom 'VisioDocument'; es ist keine Visio-Zeichnung.");
            return null;
        }

        // 54 bytes cover the version byte at 26 and the 18-byte top pointer of versions 6 and 11
        // at 36 (36 + 18 = 54). The 16-byte pointer of version 5 ends at 52.
        if (dokument.Length < 54)
        {
            throw new InvalidDataException("Der Strom 'VisioDocument' ist zu kurz.");
        }

        // Der Strombeschreiber fuehrt die Fassung in Byte 26.
        var fassung = dokument[26];
        // An unknown version gives a warning and a null package, not an exception, so Read returns
        // an empty document without VSD_UNLESBAR.
        if (!IstBekannteFassung(fassung))
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VSD_FASSUNG",
                $"Die Datei hat die Visio-Dateifassung {fassung}; gelesen werden die Fassungen 5 und 6 " +
                "(Visio 5, Visio 2000/2002) und 11 (Visio 2003 bis 2010).");
            return null;
        }

        // One Leser per file: all its fields accumulate over the walk and are never reset.
        var leser = new Leser(dokument, bericht, fassung);
        // The top pointer is read at byte 36 in the width used by the file's version.
        var kopf = LiesZeiger(dokument.AsSpan(), 36, fassung);
        // Index 0 and depth 0 start the walk; the index becomes the id of whatever the top stream
        // opens.
        leser.Strom(kopf, 0, 0);
        // Baue comes after the walk because it only turns the state collected by Strom into parts.
        return leser.Baue();
    }

    /// <summary>
    /// Fassungen, deren Strombeschreiber und Ketten der Leser kennt: 5, 6 und 11.
    /// </summary>
    private static bool IstBekannteFassung(int fassung)
    {
        return fassung is 5 or 6 or 11;
    }

    /// <summary>
    /// Ein Stromzeiger. Fassung 5 fuehrt ihn in 16 Bytes: Typ und Format je im niederen Byte eines
    /// 16-Bit-Worts, dann Versatz und Laenge.
    /// </summary>
    private static Zeiger LiesZeiger(ReadOnlySpan<byte> daten, int at, int fassung)
    {
        // Versions 6 and 11 use the 18-byte layout read by the two-argument overload.
        if (fassung != 5)
        {
            return LiesZeiger(daten, at);
        }
        // An out-of-range pointer throws InvalidDataException, which Read and PaketFuerPruefung
        // turn into an unreadable-file result.
        if (at < 0 || at + 16 > daten.Length)
        {
            throw new InvalidDataException("Ein Zeiger reicht ueber das Ende des Stroms.");
        }
        // Layout of a version 5 pointer: the type comes from the low byte of the word at 0, the
        // offset from 8, the length from 12 and the format from the low byte of the word at 2;
        // bytes 4 to 7 are not read. Example: the word 0x0115 at offset 0 gives type 0x15 = 21, a
        // page.
        return new Zeiger(
            (uint)(BinaryPrimitives.ReadUInt16LittleEndian(daten[at..]) & 0xFF),
            BinaryPrimitives.ReadUInt32LittleEndian(daten[(at + 8)..]),
            BinaryPrimitives.ReadUInt32LittleEndian(daten[(at + 12)..]),
            (ushort)(BinaryPrimitives.ReadUInt16LittleEndian(daten[(at + 2)..]) & 0xFF));
    }

    /// <summary>
    /// Die Stelle in einem zusammengesetzten Strom der Fassung 5, an der die Unterzeigerzahl steht.
    /// </summary>
    private static int UnterzeigerStelle5(uint typ) => typ switch
    {
        20 => 130,
        21 => 66,
        24 => 46,
        26 => 18,
        30 => 54,
        29 or > 69 => 30,
        _ => 10,
    };

    /// <summary>
    /// Liest den Kopf eines Chunks: Typ, Id, Listenzaehler, Laenge, Ebene und die Laenge der Anhaengsel.
    /// </summary>
    private static bool LiesChunkKopf(ReadOnlySpan<byte> span, int at, int fassung, out ChunkKopf kopf)
    {
        kopf = default;
        // The version 5 header is 12 bytes. Type, id and list are 16-bit values at 0, 2 and 6, the
        // level is the byte at 4, and the length is 32 bits at 8. S16 sign-extends, so an id of
        // 0xFFFF becomes uint.MaxValue, which Verarbeite treats as Keins.
        if (fassung == 5)
        {
            // 16-Bit-Kopf: Typ, Id, Ebene, Liste, Laenge; Anhaengsel kennt Fassung 5 nicht.
            if (at + 12 > span.Length)
            {
                // Fewer than 12 bytes left means there is no further header; Chunks ends the chain
                // on false.
                return false;
            }
            // The constructor order is Typ, Id, Liste, Laenge, Ebene, so the list counter comes
            // from offset 6 and the level from byte 4.
            kopf = new ChunkKopf(
                S16(span, at),
                S16(span, at + 2),
                S16(span, at + 6),
                BinaryPrimitives.ReadUInt32LittleEndian(span[(at + 8)..]),
                span[at + 4],
                12,
                0);
            return true;
        }

        // Fassungen 6 und 11: Typ, Id, Liste, Laenge, Ebene und ein unbekanntes Byte; die Anhaengsel
        // werden aus Typ, Liste und Ebene erschlossen.
        if (at + 19 > span.Length)
        {
            // Fewer than 19 bytes left ends the chain.
            return false;
        }
        // The header of versions 6 and 11 holds the type at 0, the id at 4, the list counter at 8,
        // the length at 12, the level as 16 bits at 16 and one more byte at 18, 19 bytes in all.
        uint typ = BinaryPrimitives.ReadUInt32LittleEndian(span[at..]);
        uint liste = BinaryPrimitives.ReadUInt32LittleEndian(span[(at + 8)..]);
        ushort ebene = BinaryPrimitives.ReadUInt16LittleEndian(span[(at + 16)..]);
        byte unbekannt = span[at + 18];
        // The trailer length lets Chunks skip the bytes after the body. Version 6 derives it from
        // type and list alone; version 11 also uses the level and the byte at 18.
        kopf = new ChunkKopf(
            typ,
            BinaryPrimitives.ReadUInt32LittleEndian(span[(at + 4)..]),
            liste,
            BinaryPrimitives.ReadUInt32LittleEndian(span[(at + 12)..]),
            ebene,
            19,
            fassung == 6 ? Anhang6(typ, liste) : Leser.Anhang(typ, liste, ebene, unbekannt));
        return true;
    }

    /// <summary>
    /// Der Anhang der Zeile in Fassung 6: eine Aufzaehlung oder der Zeilentyp erweist ihn, sonst bleibt
    /// der Chunkkopf ohne Anhaengsel.
    /// </summary>
    private static int Anhang6(uint typ, uint liste)
    {
        // Types 31 and 201 never get a trailer, even with a non-zero list counter, because this
        // test runs first.
        if (typ is 31 or 201)
        {
            return 0;
        }
        // A non-zero list counter or one of the listed types gives 8 trailer bytes. Example: type
        // 155 gives 0 with list 0 and 8 with list 3; type 13 gives 8 in either case.
        if (liste != 0 || typ is 13 or 44 or 100 or 101 or 102 or 103 or 104 or 105 or 106 or 107 or 108
            or 109 or 110 or 111 or 112 or 113 or 114 or 115 or 118)
        {
            return 8;
        }
        return 0;
    }

    /// <summary>Die zusammengesetzten Chunks der Fassung 5, deren Datensaetze als Liste am Ende stehen.</summary>
    private static bool IstListe5(uint typ) => typ is 50 or 101 or 102 or 104 or 105 or 106 or 107 or 108;

    /// <summary>
    /// Teilt einen Chunkkoerper mit Datensatzliste in seine Datensaetze: am Ende stehen Anzahl und Grenze,
    /// davor je Datensatz vier Bytes mit Typ und Versatz; ein Datensatz reicht bis zum naechsten.
    /// </summary>
    private static List<(uint Typ, int Versatz, int Laenge)> Datensaetze(ReadOnlySpan<byte> k)
    {
        // Example: a 40-byte body with count 2 has its table at 28 (40 − 4 × 3). With boundary 28
        // and entry offsets 14 and then 0, the records are at 16 with length 12 and at 0 with
        // length 14, returned as (0, 14) and then (16, 12).
        var liste = new List<(uint, int, int)>();
        // A body under 4 bytes has no room for count and boundary, so it yields no records.
        if (k.Length < 4)
        {
            return liste;
        }
        ushort anzahl = BinaryPrimitives.ReadUInt16LittleEndian(k[^4..]);
        // The entry table plus the trailing count and boundary words starts at ende. If that
        // position falls at or before the body start, nothing is returned. With a count of at most
        // 65,535 the product stays within int range.
        int ende = k.Length - 4 * (anzahl + 1);
        if (ende <= 0)
        {
            return liste;
        }
        int grenze = BinaryPrimitives.ReadUInt16LittleEndian(k[^2..]);
        // Clamping the boundary to ende keeps every record in front of the table.
        grenze = Math.Min(grenze, ende);
        // Die Zeiger nach ihrem Versatz geordnet.
        var zeiger = new SortedDictionary<int, (uint Typ, int Laenge)>();
        for (int i = 0; i < anzahl; i++)
        {
            ushort typ = BinaryPrimitives.ReadUInt16LittleEndian(k[(ende + 4 * i)..]);
            ushort versatz = BinaryPrimitives.ReadUInt16LittleEndian(k[(ende + 4 * i + 2)..]);
            // Entries are expected from the highest offset down. Each record runs from its offset,
            // rounded up to a multiple of four, to the current boundary: 14 becomes 16, and 16
            // stays 16. An entry whose rounded offset is not below the boundary is dropped.
            int ausrichtung = (versatz + 3) & ~3;
            if (ausrichtung < grenze)
            {
                zeiger[ausrichtung] = (typ, grenze - ausrichtung);
                // The next record ends at this entry's unrounded offset.
                grenze = versatz;
            }
        }
        // The sorted dictionary hands the records back in ascending offset order.
        foreach (var (versatz, (typ, laenge)) in zeiger)
        {
            liste.Add((typ, versatz, laenge));
        }
        return liste;
    }

    /// <summary>Eine 16-Bit-Zahl des Datensatzes (Shape-Ids, Ursprungsermittlung).</summary>
    private static uint S16(ReadOnlySpan<byte> k, int at) =>
        (uint)BinaryPrimitives.ReadInt16LittleEndian(k[at..]);

    /// <summary>Eine 16-Bit-Zahl, falls sie in den Daten steht (Eltern, Master, Stile der Fassung 5).</summary>
    private static uint? S16OderNull(ReadOnlySpan<byte> k, int at) =>
        at < 0 || at + 2 > k.Length ? null : S16(k, at);

    /// <summary>
    /// Each byte is decoded on its own as Windows-1252.
    /// </summary>
    private static string Ansi(ReadOnlySpan<byte> bytes) =>
        SingleByteCharsets.DecodeAll(TextEncodingKind.Windows1252, bytes);

    /// <summary>
    /// Returns the bytes from at up to the first zero byte, or to the end if there is none. An
    /// offset outside the data gives an empty string, which the callers treat as no name.
    /// </summary>
    private static string AnsiBisNull(ReadOnlySpan<byte> bytes, int at)
    {
        if (at < 0 || at >= bytes.Length)
        {
            return string.Empty;
        }
        var rest = bytes[at..];
        int nul = rest.IndexOf((byte)0);
        return Ansi(nul < 0 ? rest : rest[..nul]);
    }

    /// <summary>
    /// Holds all state of one conversion. Tables filled while walking hold colors, fonts, names,
    /// styles, masters and pages. Context fields record where the current chunk belongs. ZuPaket
    /// creates one instance per file, walks once and then builds once.
    /// </summary>
    private sealed class Leser
    {
        private readonly byte[] _dokument;
        private readonly VsdxReadReport _bericht;
        /// <summary>Die Fassung des Stroms (5, 6 oder 11); sie bestimmt die Feldbreiten der Zeichen- und Absatzzeilen.</summary>
        private readonly int _fassung;
        /// <summary>
        /// Offsets on the current path from the top stream. Strom adds an offset before reading and
        /// removes it afterwards, so a cycle is cut, while a stream reached from two parents is
        /// read twice.
        /// </summary>
        private readonly HashSet<uint> _besucht = [];
        /// <summary>
        /// Color table as "#RRGGBB" strings, indexed by position. LiesFarben clears it before
        /// filling, so the last colors stream read wins.
        /// </summary>
        private readonly List<string> _farben = [];
        /// <summary>
        /// Font id to name, filled by LiesSchrift (UTF-16) and LiesSchriftIx (ANSI). The character
        /// rows look fonts up through their 16-bit font field.
        /// </summary>
        private readonly Dictionary<uint, string> _schriften = [];
        /// <summary>
        /// Name id to name. The name indexes map these ids to shape ids, which is why Unterzeiger
        /// reads name lists and name indexes before the other sub-streams.
        /// </summary>
        private readonly Dictionary<uint, string> _namen = [];
        /// <summary>
        /// Names from name indexes outside the master store, keyed by the id given in the index.
        /// Baue looks up each page's name here by the page id.
        /// </summary>
        private readonly Dictionary<uint, string> _seitenNamen = [];
        private readonly List<Blatt> _stile = [];
        /// <summary>
        /// Sorted by id, so masters are written in ascending id order. A second master stream with
        /// the same index replaces the first.
        /// </summary>
        private readonly SortedDictionary<uint, Sammlung> _master = [];
        private readonly List<Sammlung> _seiten = [];
        private readonly Dictionary<uint, string> _masterNamen = [];
        private Sammlung? _sammlung;                  // Seite oder Master, der gerade gelesen wird
        /// <summary>
        /// True while the walk is below a stream of type 29. Name index entries then go to
        /// _masterNamen instead of _seitenNamen.
        /// </summary>
        private bool _imMasterBestand;
        /// <summary>
        /// A value of 1 means no scaling; Skaliert and SkalierteGeometrie then return their input
        /// unchanged.
        /// </summary>
        private double _faktor = 1;                   // Skalierung der Laengenzellen beim Schreiben
        /// <summary>
        /// Makes VSD_MASSSTAB appear at most once, even though MasterFaktor runs twice in Baue.
        /// </summary>
        private bool _massstabGemeldet;
        private bool _fremderZeichensatz;             // Schriften mit anderem Zeichensatz als ANSI
        /// <summary>
        /// Makes VSD_ZEICHENSATZ appear at most once per file.
        /// </summary>
        private bool _zeichensatzGemeldet;
        /// <summary>
        /// Bytes decompressed so far. Lade subtracts this from EntpackBudget before decompressing
        /// the next stream.
        /// </summary>
        private long _entpackt;
        private int _chunks;
        /// <summary>
        /// Media of the master or page being written. Baue gives each master and page a fresh list,
        /// and Fremddaten appends to it.
        /// </summary>
        private List<VisioPaketBauer.Medium> _medien = [];
        private Blatt? _stromBlatt;                   // Blatt, das von StromShape und Fremdzelle verwendet wird
        /// <summary>
        /// Running count across the whole package, so the relationship ids and part names of images
        /// stay distinct. The first image gets rIdVsdBild1 and vsdbild1 plus its extension.
        /// </summary>
        private int _bildZaehler;
        /// <summary>
        /// Makes VSD_BILD_ZU_GROSS appear at most once per file.
        /// </summary>
        private bool _zuGrossGemeldet;

        public Leser(byte[] dokument, VsdxReadReport bericht, int fassung)
        {
            _dokument = dokument;
            _bericht = bericht;
            _fassung = fassung;
        }

        /// <summary>Der Massstab, in dem Master und Stile geschrieben werden: der der ersten Vordergrundseite.</summary>
        private double MasterFaktor()
        {
            // The first page that is not a background page sets the factor; without one, the first
            // page does. With no pages, or no scale on that page, the factor is 1.
            var erste = _seiten.FirstOrDefault(s => !s.Hintergrund) ?? _seiten.FirstOrDefault();
            double faktor = erste?.Seitenblatt.Massstab ?? 1;
            // A page whose own factor differs by more than 1e-9 produces one info finding per
            // file; a missing scale counts as 1 here.
            if (_seiten.Any(s => Math.Abs((s.Seitenblatt.Massstab ?? 1) - faktor) > 1e-9) && !_massstabGemeldet)
            {
                _massstabGemeldet = true;
                _bericht.Add(VsdxFindingSeverity.Info, "VSD_MASSSTAB",
                    "Die Seiten der .vsd nennen verschiedene Zeichnungsmassstaebe; die Master werden im Massstab der ersten Seite gelesen.");
            }
            return faktor;
        }

        private string Skaliert(string wert)
        {
            // Non-numeric values pass unchanged, and so does every value at factor 1. Example:
            // "2.5" at factor 4 becomes "10".
            if (_faktor != 1 && double.TryParse(wert, NumberStyles.Float, CultureInfo.InvariantCulture, out var zahl))
            {
                return Zahl(zahl * _faktor);
            }
            return wert;
        }

        private XElement SkalierteGeometrie(XElement geometrie)
        {
            if (_faktor == 1)
            {
                return geometrie;
            }
            // Works on a copy, so the stored section keeps its unscaled values.
            var kopie = new XElement(geometrie);
            foreach (var zeile in kopie.Elements(VisioPaketBauer.M + "Row"))
            {
                // VisioMassstab names the length cells for the row type in the T attribute; only
                // those cells are scaled.
                string[] laengen = VisioMassstab.LaengenInZeile((string?)zeile.Attribute("T"));
                foreach (var zelle in zeile.Elements(VisioPaketBauer.M + "Cell"))
                {
                    if (laengen.Contains((string?)zelle.Attribute("N")))
                    {
                        var wert = zelle.Attribute("V");
                        if (wert is not null)
                        {
                            wert.Value = Skaliert(wert.Value);
                        }
                    }
                }
            }
            return kopie;
        }

        /// <summary>Liest den Strom eines Zeigers; jeder Versatz wird auf einem Weg nur einmal betreten.</summary>
        public void Strom(Zeiger zeiger, uint index, int tiefe)
        {
            // A pointer of type 0, a level beyond ZeigerTiefe, or an offset already on the current
            // path ends the branch without a finding.
            if (zeiger.Typ == 0 || tiefe > ZeigerTiefe || !_besucht.Add(zeiger.Versatz))
            {
                return;
            }
            // The finally block removes the offset even when reading throws, so only the current
            // path is guarded.
            try { StromInhalt(zeiger, index, tiefe); }
            finally { _besucht.Remove(zeiger.Versatz); }
        }

        private void StromInhalt(Zeiger zeiger, uint index, int tiefe)
        {
            // Compressed streams start after a four-byte header, so schiebung is 4 for them and 0
            // otherwise.
            var (daten, schiebung) = Lade(zeiger);
            // Each matched case below returns, so these table streams never reach StromShape.
            switch (zeiger.Typ)
            {
                case 22:                                                   // Farben
                    LiesFarben(daten, schiebung);
                    return;
                case 215:                                                  // Schriften
                    LiesSchrift(daten, schiebung, index);
                    return;
                // The body starts at schiebung, clamped so that an offset past the data gives an
                // empty span.
                case 25 when zeiger.Art is 0 or 4:                         // Zeichensaetze
                    LiesSchriftIx(daten.AsSpan(Math.Min(schiebung, daten.Length)), index);
                    return;
                // Version 11 stores names as UTF-16, versions 5 and 6 as ANSI.
                case 51 when _fassung == 11:                               // Namen
                    LiesName(daten, schiebung, index);
                    return;
                case 51:
                    LiesNameAnsi(daten, schiebung, index);
                    return;
                // The pattern binds to Art only, so this case needs version 5 and Art 0 or 4.
                case 50 when _fassung == 5 && zeiger.Art is 0 or 4:        // Namensliste
                    LiesNamensListe5(daten, schiebung);
                    return;
                case 201 when _fassung == 5 && zeiger.Art is 0 or 4:       // Namensindex
                    LiesNamensIndex5(daten, schiebung);
                    return;
                case 201 when zeiger.Art is 0 or 4:                        // Namensindex
                    LiesNamensIndex(daten, schiebung);
                    return;
                // Each such stream adds its own info finding, since there is no once flag here.
                // With an open shape stream these types go on to StromShape instead.
                case 12 or 13 or 31 when _stromBlatt is null:
                    // Fremddaten ohne Shape bleiben ungelesen.
                    _bericht.Add(VsdxFindingSeverity.Info, "VSD_FREMDDATEN",
                        "Fremddaten (Bild oder OLE-Objekt) einer .vsd, die keinem Shape zugeordnet sind, werden nicht gelesen.");
                    return;
            }
            // StromShape claims shape streams and every stream below one; only the remaining
            // streams reach the page and master handling.
            if (StromShape(zeiger, daten, schiebung, index, tiefe))
            {
                return;
            }
            // The previous collection is kept so that a page or master nested in another stream
            // restores the outer context.
            var davor = _sammlung;
            switch (zeiger.Typ)
            {
                case 21: // Seite
                    // Bit 0 of the format separates foreground from background pages: format 0x51
                    // gives a foreground page, 0x50 a background page.
                    _sammlung = new Sammlung { Id = index, Hintergrund = (zeiger.Format & 1) == 0 };
                    _seiten.Add(_sammlung);
                    break;
                case 30: // Master
                    _sammlung = new Sammlung { Id = index };
                    // A master with an index already seen replaces the earlier one in the table.
                    _master[index] = _sammlung;
                    break;
            }
            bool imMasterBestand = _imMasterBestand;
            // Everything below a type 29 stream counts as master store; the old flag comes back in
            // the finally block.
            if (zeiger.Typ == 29)
            {
                _imMasterBestand = true;
            }
            try
            {
                // Art 8, 12 and 13 mark chunk chains and Art 5 a pointer list; other kinds are
                // read only by the cases above. Shape stream types pass their index on, so a shape
                // chunk whose id is Keins takes it.
                if (zeiger.Art is 8 or 12 or 13)
                {
                    // Chunkkette ohne Unterzeiger; ein Shapestrom gibt seine Id an den Shapechunk weiter.
                    Chunks(daten, zeiger.Typ is 71 or 72 or 78 ? index : Keins);
                }
                else if (zeiger.Art == 5)
                {
                    Unterzeiger(daten, schiebung, tiefe, zeiger.Typ);
                }
            }
            finally
            {
                // Only types 21 and 30 changed _sammlung, so only they restore it; the
                // master-store flag is restored for every type.
                if (zeiger.Typ is 21 or 30)
                {
                    _sammlung = davor;
                }
                _imMasterBestand = imMasterBestand;
            }
        }

        /// <summary>
        /// Ein Shape als eigener Strom: er oeffnet ein Shapeblatt, in das die Stroeme darunter ihre Zellen
        /// und Chunkketten eintragen.
        /// </summary>
        private bool StromShape(Zeiger zeiger, byte[] daten, int schiebung, uint index, int tiefe)
        {
            // The body is clamped to the data, so an offset past the end gives an empty span.
            var k = daten.AsSpan(Math.Min(schiebung, daten.Length));
            bool einfach = zeiger.Art is 0 or 4 or 5;
            bool istShape = zeiger.Typ is 71 or 72 or 78;
            // A shape stream opens a sheet only inside a page or master, and its sub-streams then
            // write into that sheet through _stromBlatt. If NeuesShape returns null, the
            // sub-streams find no sheet and take the normal route in StromInhalt.
            if (istShape && einfach && _sammlung is not null)
            {
                var blatt = NeuesShape(k, zeiger.Typ, index);
                var davor = _stromBlatt;
                _stromBlatt = blatt;
                try
                {
                    if (zeiger.Art == 5)
                    {
                        Unterzeiger(daten, schiebung, tiefe, zeiger.Typ);
                    }
                }
                finally
                {
                    _stromBlatt = davor;
                }
                // True is returned even without a sheet, so the caller does not read the stream a
                // second time.
                return true;
            }
            // Outside a shape stream the caller handles the stream itself.
            if (_stromBlatt is null)
            {
                return false;
            }
            // Inside a shape stream, a simple stream (Art 0, 4 or 5) is one cell: its type serves
            // as the chunk type and its index as the row id. A pointer list is also expanded.
            if (einfach)
            {
                Zelle(_stromBlatt, zeiger.Typ, index, k);
                if (zeiger.Art == 5)
                {
                    Unterzeiger(daten, schiebung, tiefe, zeiger.Typ);
                }
                return true;
            }
            // Chains below a shape write into its sheet. A chain that is itself a shape stream is
            // left to StromInhalt, which reads it with its own index.
            if (zeiger.Art is 8 or 12 or 13 && !istShape)
            {
                Chunks(daten, Keins, _stromBlatt);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unterzeiger zusammengesetzter Stroeme; jeder wird als eigener Strom gelesen.
        /// </summary>
        private void Unterzeiger(byte[] daten, int schiebung, int tiefe, uint typ)
        {
            var span = daten.AsSpan();
            int zeigerAnfang, anzahl;
            // Pointers take 16 bytes in version 5 and 18 bytes otherwise.
            int laenge = _fassung == 5 ? 16 : 18;
            if (_fassung == 5)
            {
                // Fassung 5: die Unterzeigerzahl steht an einer vom Stromtyp abhaengigen Stelle,
                // alle Stellen in 16 Bit.
                zeigerAnfang = schiebung + UnterzeigerStelle5(typ);
                if (zeigerAnfang + 2 > span.Length)
                {
                    return;
                }
                // The count is read as signed, so it can be negative; it is clamped below.
                anzahl = BinaryPrimitives.ReadInt16LittleEndian(span[zeigerAnfang..]);
                zeigerAnfang += 2;
            }
            else
            {
                // Fassungen 6 und 11: der erste Wert des Stroms fuehrt zur Zeigerliste; dort stehen
                // die Zahl der Unterzeiger und danach die Zeiger.
                if (schiebung + 4 > span.Length)
                {
                    return;
                }
                // The first 32-bit value, taken relative to schiebung minus four, locates the
                // list: the count sits four bytes later and the pointers start eight bytes after
                // the count. Example: schiebung 4 and a value of 20 put the count at 24 and the
                // first pointer at 32. The sum is computed as long so a large value cannot
                // overflow.
                long letzter = (long)BinaryPrimitives.ReadUInt32LittleEndian(span[schiebung..]) + schiebung - 4;
                if (letzter < 0 || letzter + 12 > span.Length)
                {
                    return;
                }
                anzahl = BinaryPrimitives.ReadInt32LittleEndian(span[((int)letzter + 4)..]);
                zeigerAnfang = (int)letzter + 12;
            }
            // A negative count, or one larger than fits, is replaced by the number of whole
            // pointers left. Example: a 100-byte stream with pointers from 32 and 18-byte pointers
            // gives 68 / 18 = 3.
            if (anzahl < 0 || anzahl > (span.Length - zeigerAnfang) / laenge)
            {
                anzahl = Math.Max(0, (span.Length - zeigerAnfang) / laenge);
            }
            var unterzeiger = new List<(uint Id, Zeiger Zeiger)>();
            for (int i = 0; i < anzahl; i++)
            {
                // The position in the list becomes the sub-stream's index, which is how fonts,
                // names, pages, masters and shapes get their ids.
                unterzeiger.Add(((uint)i, LiesZeiger(span, zeigerAnfang + i * laenge, _fassung)));
            }
            // Namenslisten und Namensindexe vorab, damit die Namen bereitstehen.
            foreach (var (i, unter) in unterzeiger.Where(p => p.Zeiger.Typ is 50 or 201))
            {
                Strom(unter, i, tiefe + 1);
            }
            foreach (var (i, unter) in unterzeiger.Where(p => p.Zeiger.Typ is not (50 or 201)))
            {
                Strom(unter, i, tiefe + 1);
            }
        }

        private (byte[] Daten, int Schiebung) Lade(Zeiger zeiger)
        {
            // Both checks run in uint arithmetic before any cast, so the slice stays inside the
            // document and the int casts cannot overflow. A failing pointer aborts the whole file
            // through the caught exception.
            if (zeiger.Versatz > _dokument.Length || zeiger.Laenge > _dokument.Length - zeiger.Versatz)
            {
                throw new InvalidDataException("Ein Zeiger zeigt ueber das Ende des Dokumentstroms.");
            }
            var span = _dokument.AsSpan((int)zeiger.Versatz, (int)zeiger.Laenge);
            if (!zeiger.Komprimiert)
            {
                // An uncompressed stream is copied and starts at offset 0.
                return (span.ToArray(), 0);
            }
            // The remaining budget is negative once earlier streams have used it up; Entpacke then
            // throws at its first entry.
            byte[] daten = Entpacke(span, EntpackBudget - _entpackt);
            _entpackt += daten.Length;
            return (daten, 4); // die Daten beginnen nach vier Bytes Kopf
        }

        /// <summary>
        /// Entpackt einen komprimierten Strom: Ringpuffer von 4096 Bytes, je Markenbyte acht Eintraege;
        /// ein gesetztes Bit steht fuer ein Literal, sonst folgt ein Verweis mit 3 bis 18 Bytes Laenge.
        /// </summary>
        internal static byte[] Entpacke(ReadOnlySpan<byte> roh, long hoechstens)
        {
            // Example reference: lo 0x10 and hi 0x21 give a length of 1 + 3 = 4 and a 12-bit
            // position of 0x210 = 528, mapped to 546, so four bytes are copied from ring positions
            // 546 to 549. Copying byte by byte lets a reference overlap the bytes it is producing.
            var block = new byte[4096];
            var ausgabe = new List<byte>(roh.Length * 2);
            int bis = 0;
            int pos = 0;
            while (pos < roh.Length)
            {
                byte marken = roh[pos++];
                // A marker byte at the very end has nothing to describe and ends decoding.
                if (pos > roh.Length - 1)
                {
                    break;
                }
                for (int bit = 0; bit < 8 && pos < roh.Length; bit++)
                {
                    // The limit is checked before each entry, against the bytes written so far.
                    if (ausgabe.Count > hoechstens)
                    {
                        throw new InvalidDataException("Ein komprimierter Strom entpackt ueber das zulaessige Mass.");
                    }
                    if ((marken & (1 << bit)) != 0)
                    {
                        block[bis & 4095] = roh[pos];
                        ausgabe.Add(roh[pos++]);
                        bis++;
                    }
                    else
                    {
                        // A reference needs two bytes. With only one byte left the group ends; the
                        // outer loop then takes that byte as a marker and stops.
                        if (pos > roh.Length - 2)
                        {
                            break;
                        }
                        byte lo = roh[pos++];
                        byte hi = roh[pos++];
                        int laenge = (hi & 0x0F) + 3;
                        int zurueck = ((hi & 0xF0) << 4) | lo;
                        // Positions above 4078 are reduced by 4078 and the others raised by 18;
                        // ring indexes wrap with & 4095.
                        zurueck = zurueck > 4078 ? zurueck - 4078 : zurueck + 18;
                        for (int i = 0; i < laenge; i++)
                        {
                            byte wert = block[(zurueck + i) & 4095];
                            block[(bis + i) & 4095] = wert;
                            ausgabe.Add(wert);
                        }
                        bis += laenge;
                    }
                }
            }
            return [.. ausgabe];
        }

        private void LiesFarben(byte[] daten, int at)
        {
            // A four-byte header holds the count in byte 2, followed by four bytes per color whose
            // first three are red, green and blue. Example: count 2 reads the entries at at+4 and
            // at+8. An entry cut off by the end of the data ends the table.
            if (at + 4 > daten.Length)
            {
                return;
            }
            byte anzahl = daten[at + 2];
            // Clearing happens only after the header fits, so a stream too short for its header
            // keeps the earlier table.
            _farben.Clear();
            for (int i = 0; i < anzahl && at + 4 + i * 4 + 4 <= daten.Length; i++)
            {
                int p = at + 4 + i * 4;
                _farben.Add(Hex(daten[p], daten[p + 1], daten[p + 2]));
            }
        }

        private void LiesSchrift(byte[] daten, int at, uint id)
        {
            // The name starts four bytes in and has at most 32 UTF-16 characters. An empty name
            // leaves any earlier font under that id in place.
            string name = Utf16BisNull(daten, at + 4, 32);
            if (name.Length > 0)
            {
                _schriften[id] = Sauber(name);
            }
        }

        private void LiesName(byte[] daten, int at, uint id)
        {
            // Vier Bytes Kopf, dann der Name in UTF-16, hoechstens 256 Zeichen.
            string name = Utf16BisNull(daten, at + 4, 256);
            if (name.Length > 0)
            {
                // An empty name leaves any earlier name under that id in place.
                _namen[id] = Sauber(name);
            }
        }

        private void LiesNamensIndex(byte[] daten, int at)
        {
            if (at + 4 > daten.Length)
            {
                return;
            }
            // Anzahl, dann je Eintrag 13 Bytes: Namensindex an Stelle 0, Shape-Id an Stelle 8.
            uint anzahl = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(at));
            int p = at + 4;
            for (uint i = 0; i < anzahl && p + 13 <= daten.Length; i++, p += 13)
            {
                uint nameIx = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(p));
                uint shapeIx = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(p + 8));
                if (_namen.TryGetValue(nameIx, out var name))
                {
                    (_imMasterBestand ? _masterNamen : _seitenNamen)[shapeIx] = name;
                }
            }
        }

        /// <summary>
        /// Ein Schrifteintrag mit ANSI-Namen: der Zeichensatz steht in Byte 2, der Name ab Byte 4
        /// (Fassung 5) bzw. 6. Fremde Zeichensaetze werden vermerkt, der Name dennoch als ANSI gelesen.
        /// </summary>
        private void LiesSchriftIx(ReadOnlySpan<byte> k, uint id)
        {
            // Charset 0 or 1 counts as ANSI. Any other value sets the flag that TextAnsi uses for
            // its one-time finding.
            int anfang = _fassung == 5 ? 4 : 6;
            if (k.Length <= anfang)
            {
                return;
            }
            byte zeichensatz = k[2];
            if (zeichensatz is not (0 or 1))
            {
                _fremderZeichensatz = true;
            }
            string name = AnsiBisNull(k, anfang);
            if (name.Length > 0)
            {
                _schriften[id] = Sauber(name);
            }
        }
        private void LiesNameAnsi(ReadOnlySpan<byte> daten, int at, uint id)
        {
            // The name follows a two-byte header in version 5 and a four-byte header otherwise.
            string name = AnsiBisNull(daten, at + (_fassung == 5 ? 2 : 4));
            if (name.Length > 0)
            {
                _namen[id] = Sauber(name);
            }
        }
        /// <summary>
        /// Fassung 5: die Namensliste als Datensatzliste; Datensaetze vom Typ 51 tragen einen ANSI-Namen,
        /// die Id zaehlt jeden Datensatz.
        /// </summary>
        private void LiesNamensListe5(byte[] daten, int at)
        {
            // An offset equal to the length yields an empty span and no records. The id counts
            // every record, named or not, so a record of another type between two names gives the
            // names ids 0 and 2.
            if (at > daten.Length)
            {
                return;
            }
            var k = daten.AsSpan(at);
            uint shapeId = 0;
            foreach (var (typ, versatz, laenge) in Datensaetze(k))
            {
                if (typ == 51)
                {
                    LiesNameAnsi(k.Slice(versatz, laenge), 0, shapeId);
                }
                shapeId++;
            }
        }
        /// <summary>Namensindex der Fassung 5: Anzahl, dann je Eintrag Namensindex und Shape-Id, alles in 16 Bit.</summary>
        private void LiesNamensIndex5(byte[] daten, int at)
        {
            if (at + 2 > daten.Length)
            {
                return;
            }
            var list = daten.AsSpan(at);
            // A count comes first, then four bytes per entry: the name id and then the shape id,
            // each 16 bits. Reading stops at the count or at the end of the data.
            ushort anzahl = BinaryPrimitives.ReadUInt16LittleEndian(list);
            for (int i = 0; i < anzahl && 2 + 4 * i + 4 <= list.Length; i++)
            {
                ushort nameIx = BinaryPrimitives.ReadUInt16LittleEndian(list[(2 + 4 * i)..]);
                ushort shapeIx = BinaryPrimitives.ReadUInt16LittleEndian(list[(4 + 4 * i)..]);
                if (_namen.TryGetValue(nameIx, out var name))
                {
                    (_imMasterBestand ? _masterNamen : _seitenNamen)[shapeIx] = name;
                }
            }
        }

        /// <summary>
        /// ANSI-Text der Fassungen 5 und 6: nach acht Bytes Kopf ein Byte je Zeichen; der Wert 30
        /// markiert ein Textfeld.
        /// </summary>
        private void TextAnsi(Blatt b, ReadOnlySpan<byte> k)
        {
            // A body of eight bytes or less leaves the sheet's earlier text untouched.
            if (k.Length <= 8)
            {
                return;
            }
            var liste = k[8..];
            var zeichen = new StringBuilder(liste.Length);
            bool eckig = false;
            for (int i = 0; i < liste.Length; i++)
            {
                byte c = liste[i];
                // Each marker byte becomes one placeholder character; in version 5 the three bytes
                // after it are skipped with it.
                if (c == 30)
                {
                    zeichen.Append(Feldplatzhalter);
                    if (_fassung == 5)
                    {
                        i += 3; // in Fassung 5 folgen der Marke drei Bytes
                    }
                    continue;
                }
                // Tracks whether any byte lies outside ASCII, since only such bytes can read
                // differently under a foreign charset.
                eckig |= c >= 0x80;
                zeichen.Append(SingleByteCharsets.Decode(TextEncodingKind.Windows1252, c));
            }
            // The finding needs both a non-ASCII byte and a font with a foreign charset, and it
            // appears once per file.
            if (eckig && _fremderZeichensatz && !_zeichensatzGemeldet)
            {
                _zeichensatzGemeldet = true;
                _bericht.Add(VsdxFindingSeverity.Info, "VSD_ZEICHENSATZ",
                    "Der ANSI-Text einer alten .vsd wird als Windows-1252 gelesen; eine Schrift der " +
                    "Datei nennt einen anderen Zeichensatz, Zeichen jenseits von ASCII koennen deshalb abweichen.");
            }
            // Replaces any text set by an earlier text chunk of the same sheet.
            b.Text = zeichen.ToString();
        }

        /// <summary>
        /// Eine Chunkkette: ein Shape-, Seiten- oder Stilchunk oeffnet ein Blatt, die folgenden Chunks
        /// tragen seine Zellen.
        /// </summary>
        private void Chunks(byte[] daten, uint erstesShape, Blatt? start = null)
        {
            // A start sheet with level −1 stays open for the whole chain, because no chunk level
            // is below 0; only a shape, page or style chunk replaces it.
            var span = daten.AsSpan();
            int akt = 0;
            var ziel = new Zielblatt { Blatt = start };

            while (akt < span.Length)
            {
                // Zero bytes between chunks are padding and are skipped.
                while (akt < span.Length && span[akt] == 0)
                {
                    akt++;
                }
                if (!LiesChunkKopf(span, akt, _fassung, out var kopf))
                {
                    return;
                }
                // Once the file-wide cap is hit, this chain stops, and so does every later chain,
                // since the counter is never reset.
                if (++_chunks > ChunkDeckel)
                {
                    return;
                }
                // Example for version 11: a chunk at 0 with length 30 and an 8-byte trailer has
                // its body at bytes 19 to 48, and the next header is looked for at 57. A length
                // beyond the data is cut at the end. Every header takes at least 12 bytes, so akt
                // always advances and the loop ends.
                int betrag = akt + kopf.KopfLaenge;
                int laenge = (int)Math.Min(kopf.Laenge, span.Length - betrag);
                var inhalt = span.Slice(betrag, laenge);
                akt = (int)Math.Min((long)betrag + laenge + kopf.Anhang, span.Length);

                Verarbeite(ziel, kopf.Typ, kopf.Id, kopf.Ebene, inhalt, erstesShape);
                // In version 5 the records of a list chunk are handled after the chunk itself, one
                // level deeper, with row ids counted 0, 1, 2.
                if (_fassung == 5 && IstListe5(kopf.Typ))
                {
                    // Zusammengesetzte Chunks der Fassung 5 tragen ihre Datensaetze als Liste am Ende;
                    // jeder wird wie ein eigener Chunk eine Ebene tiefer verarbeitet.
                    uint zaehler = 0;
                    foreach (var (typ, versatz, laenge2) in Datensaetze(inhalt))
                    {
                        if (++_chunks > ChunkDeckel)
                        {
                            return;
                        }
                        Verarbeite(ziel, typ, zaehler++, kopf.Ebene + 1, inhalt.Slice(versatz, laenge2), erstesShape);
                    }
                }
            }
        }

        /// <summary>Ein Chunk: oeffnet ein Shape-, Seiten- oder Stilblatt oder traegt eine Zelle in das offene Blatt ein.</summary>
        private void Verarbeite(Zielblatt ziel, uint typ, uint id, int ebene, ReadOnlySpan<byte> koerper, uint erstesShape)
        {
            // Font entries can appear in any chain; they neither open nor close a sheet.
            if (typ == 25)
            {
                // Schrifteintrag
                LiesSchriftIx(koerper, id);
                return;
            }
            // A chunk at the same or a lower level number than the chunk that opened the sheet
            // closes that sheet, unless it opens a new one. Example: a shape opened at level 1
            // takes cells at level 2, while a cell at level 1 closes it and is dropped.
            if (ziel.Blatt is not null && ebene <= ziel.Ebene && typ is not (70 or 71 or 72 or 74 or 78))
            {
                ziel.Blatt = null;
            }
            switch (typ)
            {
                case 71 or 72 or 78:
                    // A shape chunk without its own id (Keins) takes the index of the enclosing
                    // shape stream. In a plain chain that index is Keins again, and NeuesShape
                    // opens nothing.
                    ziel.Blatt = NeuesShape(koerper, typ, id == Keins ? erstesShape : id);
                    ziel.Ebene = ebene;
                    break;
                case 70: // Seitenblatt
                    // Outside a page or master there is no page sheet, and the cells that follow
                    // are dropped.
                    ziel.Blatt = _sammlung?.Seitenblatt;
                    ziel.Ebene = ebene;
                    break;
                case 74: // Stil
                    // Styles are opened even outside pages and masters.
                    ziel.Blatt = NeuerStil(koerper, id);
                    ziel.Ebene = ebene;
                    break;
                default:
                    if (ziel.Blatt is not null)
                    {
                        Zelle(ziel.Blatt, typ, id, koerper);
                    }
                    break;
            }
        }

        /// <summary>
        /// Die Laenge der Anhaengsel hinter einem Chunk der Fassung 11, erschlossen aus Typ, Liste, Ebene
        /// und dem unbekannten Byte des Kopfs.
        /// </summary>
        internal static int Anhang(uint typ, uint liste, ushort ebene, byte unbekannt)
        {
            // The trailer length adds up to three parts, and four types reset it to 0. Examples:
            // type 100 with list 0 at level 1 gives 0 + 0 + 4 = 4. Type 101 with list 0 at level 1
            // gives 8 + 0 + 4 = 12. Type 155 with list 1 gives 8 + 4 = 12. Type 100 at level 2
            // with byte 0x55 gets 4 from the second rule and nothing from the third, so 4.
            int anhang = 0;
            if (liste != 0 || typ is 44 or 101 or 102 or 105 or 106 or 107 or 112 or 113)
            {
                anhang += 8;
            }
            if (liste != 0 || (ebene == 2 && unbekannt == 0x55) ||
                (ebene == 2 && unbekannt == 0x54 && typ == 170) || (ebene == 3 && unbekannt is not (0x50 or 0x54)))
            {
                anhang += 4;
            }
            if (typ is 100 or 101 or 102 or 105 or 106 or 107 or 111 or 113 or 146 or 169 or 180 or 182 or 185 or 199
                && anhang is not 12 and not 4)
            {
                anhang += 4;
            }
            if (typ is 31 or 45 or 201 or 209)
            {
                anhang = 0;
            }
            return anhang;
        }

        /// <summary>
        /// Reads the shape's references from fixed offsets: in versions 6 and 11 every eight bytes
        /// from 10 to 50, and in version 5 16-bit values at 2 and from 6 to 14. A field beyond the
        /// body leaves the parent at 0, and every other reference at uint.MaxValue, which Element
        /// treats as unset.
        /// </summary>
        private Blatt? NeuesShape(ReadOnlySpan<byte> k, uint typ, uint id)
        {
            // Without a page or master, or with id uint.MaxValue, no shape is created, and the
            // chunks that follow have no open sheet.
            if (_sammlung is null || id == uint.MaxValue)
            {
                return null; // ausserhalb einer Seite oder eines Masters gibt es kein Shape
            }
            // Fassungen 6 und 11: Eltern, Master, Mastershape, Fuell-, Linien- und Textstil als
            // 32-Bit-Indexe; Fassung 5 fuehrt Eltern, Master, Linien-, Fuell- und Textstil in 16 Bit.
            var b = _fassung == 5
                ? new Blatt
                {
                    Id = id,
                    Art = typ,
                    Eltern = S16OderNull(k, 2) ?? 0,
                    MasterSeite = S16OderNull(k, 6) ?? uint.MaxValue,
                    MasterShape = S16OderNull(k, 8) ?? uint.MaxValue,
                    Linienstil = S16OderNull(k, 10) ?? uint.MaxValue,
                    Fuellstil = S16OderNull(k, 12) ?? uint.MaxValue,
                    Textstil = S16OderNull(k, 14) ?? uint.MaxValue,
                }
                : new Blatt
                {
                    Id = id,
                    Art = typ,
                    Eltern = U32(k, 10) ?? 0,
                    MasterSeite = U32(k, 18) ?? uint.MaxValue,
                    MasterShape = U32(k, 26) ?? uint.MaxValue,
                    Fuellstil = U32(k, 34) ?? uint.MaxValue,
                    Linienstil = U32(k, 42) ?? uint.MaxValue,
                    Textstil = U32(k, 50) ?? uint.MaxValue,
                };
            // Every shape is appended, even when its id is already present; Baum keeps only the
            // first shape for each id.
            _sammlung.Shapes.Add(b);
            return b;
        }

        /// <summary>
        /// In versions 6 and 11 a style takes its line, fill and text styles from offsets 34, 42
        /// and 50; in version 5 they come from 10, 12 and 14. Each style is appended to _stile and
        /// written in that order, duplicates included.
        /// </summary>
        private Blatt NeuerStil(ReadOnlySpan<byte> k, uint id)
        {
            var b = _fassung == 5
                ? new Blatt
                {
                    Id = id,
                    Art = 74,
                    Linienstil = S16OderNull(k, 10) ?? uint.MaxValue,
                    Fuellstil = S16OderNull(k, 12) ?? uint.MaxValue,
                    Textstil = S16OderNull(k, 14) ?? uint.MaxValue,
                }
                : new Blatt
                {
                    Id = id,
                    Art = 74,
                    Linienstil = U32(k, 34) ?? uint.MaxValue,
                    Fuellstil = U32(k, 42) ?? uint.MaxValue,
                    Textstil = U32(k, 50) ?? uint.MaxValue,
                };
            _stile.Add(b);
            return b;
        }

        private void Zelle(Blatt b, uint typ, uint id, ReadOnlySpan<byte> k)
        {
            // Foreign-data chunks are handled first; for them no other cell is written.
            if (Fremdzelle(b, typ, k))
            {
                return;
            }
            switch (typ)
            {
                case 108: // Geometriechunk — eine Geometriesektion
                    // Each geometry chunk starts a new section, numbered by how many came before
                    // (0, 1, 2 …), and becomes the target of the geometry rows that follow.
                    b.AktuelleGeometrie = new XElement(VisioPaketBauer.M + "Section",
                        new XAttribute("N", "Geometry"),
                        new XAttribute("IX", Zahl(b.Geometrien.Count)));
                    b.Geometrien.Add(b.AktuelleGeometrie);
                    break;
                case 14: // Text
                    // In version 11 the text is UTF-16 after an eight-byte header, cut to an even
                    // byte count. Example: a 15-byte body leaves 7 bytes, trimmed to 6, which
                    // gives three characters.
                    if (_fassung != 11)
                    {
                        TextAnsi(b, k);
                    }
                    else if (k.Length > 8)
                    {
                        b.Text = Encoding.Unicode.GetString(k.Slice(8, (k.Length - 8) & ~1)); // UTF-16
                    }
                    break;
                case 155: // Form
                    // The values are eight-byte doubles placed nine bytes apart from offset 1. A
                    // value outside the body or not finite leaves its cell unset.
                    Zahlen(b, k, ("PinX", 1), ("PinY", 10), ("Width", 19), ("Height", 28),
                        ("LocPinX", 37), ("LocPinY", 46), ("Angle", 55));
                    // Flip bytes become "1" for any non-zero byte and "0" otherwise.
                    Byte(b, k, "FlipX", 63, bool01: true);
                    Byte(b, k, "FlipY", 64, bool01: true);
                    break;
                case 157: // Teilstrecke
                    Zahlen(b, k, ("BeginX", 1), ("BeginY", 10), ("EndX", 19), ("EndY", 28));
                    break;
                case 156: // Textfeld
                    Zahlen(b, k, ("TxtPinX", 1), ("TxtPinY", 10), ("TxtWidth", 19), ("TxtHeight", 28),
                        ("TxtLocPinX", 37), ("TxtLocPinY", 46), ("TxtAngle", 55));
                    break;
                case 133 when _fassung == 5: // Linienmuster der Fassung 5
                    Linie5(b, k);
                    break;
                case 133: // Linienmuster
                    // In versions 6 and 11 the line color is stored as RGB bytes 10 to 12 rather
                    // than as a color index.
                    Zahlen(b, k, ("LineWeight", 1), ("Rounding", 16));
                    if (k.Length >= 13)
                    {
                        b.Zellen["LineColor"] = Hex(k[10], k[11], k[12]);
                    }
                    Byte(b, k, "LinePattern", 14);
                    Byte(b, k, "BeginArrow", 25);
                    Byte(b, k, "EndArrow", 26);
                    Byte(b, k, "LineCap", 27);
                    break;
                case 134 when _fassung == 5: // Flaechenmuster der Fassung 5
                    Fuellung5(b, k);
                    break;
                case 134: // Flaechenmuster
                    Fuellung(b, k);
                    break;
                case 135: // Text
                    Zahlen(b, k, ("LeftMargin", 1), ("RightMargin", 10), ("TopMargin", 19), ("BottomMargin", 28));
                    Byte(b, k, "VerticalAlign", 36);
                    if (k.Length > 37)
                    {
                        // 255 is written as "0"; other values are written as their number.
                        b.Zellen["TextBkgnd"] = k[37] == 255 ? "0" : Zahl(k[37]);
                    }
                    break;
                case 146: // Seite
                    Zahlen(b, k, ("PageWidth", 1), ("PageHeight", 10));
                    // Seiten- und Zeichnungsmassstab: ihr Verhaeltnis skaliert die Laengen der Seite.
                    b.Massstab = Massstab(F64(k, 37), F64(k, 46));
                    break;
                case 137: // Geometrieeigenschaften: Fuell-/Linienunterdrueckung, Sichtbarkeit
                    // Bits 0, 1 and 2 of the first byte give NoFill, NoLine and NoShow. Without an
                    // open section the chunk is dropped.
                    if (b.AktuelleGeometrie is not null && k.Length > 0)
                    {
                        b.AktuelleGeometrie.Add(
                            Cell("NoFill", (k[0] & 0x1) != 0 ? "1" : "0"),
                            Cell("NoLine", (k[0] & 0x2) != 0 ? "1" : "0"),
                            Cell("NoShow", (k[0] & 0x4) != 0 ? "1" : "0"));
                    }
                    break;
                // The last argument is how many doubles the row carries, named X, Y, A, B, C, D in
                // that order. ArcTo gets X, Y and A; Ellipse gets all six.
                case 138: Zeile(b, "MoveTo", id, k, 2); break;
                case 139: Zeile(b, "LineTo", id, k, 2); break;
                case 140: Zeile(b, "ArcTo", id, k, 3); break;
                case 143: Zeile(b, "Ellipse", id, k, 6); break;
                case 144: Zeile(b, "EllipticalArcTo", id, k, 6); break;
                case 195: Zeile(b, "NURBSTo", id, k, 2); break;
                case 193: Zeile(b, "PolylineTo", id, k, 2); break;
                case 141: Zeile(b, "InfiniteLine", id, k, 4); break;
                case 165: Zeile(b, "SplineStart", id, k, 2); break;
                case 166: Zeile(b, "SplineKnot", id, k, 2); break;
                case 131: // Reihenfolge der Kinder
                    // Each chunk adds one id to the z-order list; version 5 reads it as 16 bits.
                    if ((_fassung == 5 ? S16OderNull(k, 0) : U32(k, 0)) is { } rang)
                    {
                        b.Reihenfolge.Add(rang);
                    }
                    break;
                case 148: // Zeichenformat
                    if (_fassung == 5)
                    {
                        Zeichen5(b, id, k);
                    }
                    else
                    {
                        Zeichen(b, id, k);
                    }
                    break;
                case 149: // Absatzformat
                    if (_fassung == 5)
                    {
                        Absatz5(b, id, k);
                    }
                    else
                    {
                        Absatz(b, id, k);
                    }
                    break;
                case 164: // Klebung
                    if (_fassung != 5)
                    {
                        // Glue entries begin at offset 23 in version 6 and at 45 in version 11;
                        // version 5 glue chunks are not read.
                        Klebung(b, k, _fassung == 6 ? 23 : 45);
                    }
                    break;
            }
        }

        private static void Zahlen(Blatt b, ReadOnlySpan<byte> k, params (string Name, int At)[] felder)
        {
            // A field that is present overwrites an earlier value of the same cell.
            foreach (var (name, at) in felder)
            {
                if (F64(k, at) is { } wert)
                {
                    b.Zellen[name] = Zahl(wert);
                }
            }
        }

        private static void Byte(Blatt b, ReadOnlySpan<byte> k, string name, int at, bool bool01 = false)
        {
            // An offset beyond the body leaves the cell unset; with bool01 set, any non-zero byte
            // becomes "1".
            if (at < k.Length)
            {
                b.Zellen[name] = bool01 ? (k[at] != 0 ? "1" : "0") : Zahl(k[at]);
            }
        }

        private void Fuellung(Blatt b, ReadOnlySpan<byte> k)
        {
            // Bytes 0 to 10 must exist for the two colors and the pattern.
            if (k.Length < 11)
            {
                return;
            }
            // Vordergrund in Byte 0 bis 4, Hintergrund in 5 bis 9, das Muster in 10; sind die RGB-Bytes
            // leer, gilt der Farbeintrag.
            bool dx5 = k[1..5].ToArray() is [0, 0, 0, 0] && k[6..10].ToArray() is [0, 0, 0, 0];
            b.Zellen["FillForegnd"] = dx5 ? Farbe(k[0]) : Hex(k[1], k[2], k[3]);
            b.Zellen["FillBkgnd"] = dx5 ? Farbe(k[5]) : Hex(k[6], k[7], k[8]);
            b.Zellen["FillPattern"] = Zahl(k[10]);
        }

        /// <summary>
        /// An index beyond the table is written as its number: with 16 colors, index 20 becomes
        /// "20".
        /// </summary>
        private string Farbe(byte index) =>
            index < _farben.Count ? _farben[index] : Zahl(index);

        /// <summary>Linienmuster der Fassung 5: Staerke und Rundung als Gleitkommazahlen, die Farbe als Farbeintrag in Byte 9, danach Muster, Pfeile und Enden.</summary>
        private void Linie5(Blatt b, ReadOnlySpan<byte> k)
        {
            // Weight is read at 1 and rounding at 12 as doubles; each is left unset if it does not
            // fit.
            Zahlen(b, k, ("LineWeight", 1), ("Rounding", 12));
            if (k.Length > 9)
            {
                b.Zellen["LineColor"] = Farbe(k[9]);
            }
            Byte(b, k, "LinePattern", 10);
            Byte(b, k, "BeginArrow", 21);
            Byte(b, k, "EndArrow", 22);
            Byte(b, k, "LineCap", 23);
        }
        /// <summary>Flaechenmuster der Fassung 5: Vorder- und Hintergrund als Farbeintraege, dann das Muster.</summary>
        private void Fuellung5(Blatt b, ReadOnlySpan<byte> k)
        {
            // Three bytes are required; bytes 0 and 1 index the color table.
            if (k.Length < 3)
            {
                return;
            }
            b.Zellen["FillForegnd"] = Farbe(k[0]);
            b.Zellen["FillBkgnd"] = Farbe(k[1]);
            b.Zellen["FillPattern"] = Zahl(k[2]);
        }
        /// <summary>Zeichenformat der Fassung 5: die Textfarbe als Farbeintrag, Schrift und Zeichenzahl in 16 Bit.</summary>
        private void Zeichen5(Blatt b, uint ix, ReadOnlySpan<byte> k)
        {
            // 20 bytes are needed so that the size double at 12 fits. Style takes the low four
            // bits, while case and position take the low two.
            if (k.Length < 20)
            {
                return;
            }
            // Zeichenzahl, Schrift an Stelle 2, Farbe an 4, Stil, Schreibweise, Lage, Groesse als double an Stelle 12.
            ushort zeichenzahl = BinaryPrimitives.ReadUInt16LittleEndian(k);
            ushort schrift = BinaryPrimitives.ReadUInt16LittleEndian(k[2..]);
            var zeile = new XElement(VisioPaketBauer.M + "Row",
                new XAttribute("IX", Zahl(ix)));
            if (_schriften.TryGetValue(schrift, out var schriftName))
            {
                zeile.Add(Cell("Font", schriftName));
            }
            zeile.Add(Cell("Color", Farbe(k[4])));
            zeile.Add(Cell("Style", Zahl(k[5] & 0x0F)));
            zeile.Add(Cell("Case", Zahl(k[6] & 0b11)));
            zeile.Add(Cell("Pos", Zahl(k[7] & 0b11)));
            if (F64Roh(k, 12) is { } punkt)
            {
                zeile.Add(Cell("Size", Zahl(punkt)));
            }
            // Rows are keyed by row index, so a later row with the same index replaces the earlier
            // one. The character count tells TextMitMarken how far the row reaches.
            b.ZeichenZeilen[ix] = (zeichenzahl, zeile);
        }
        /// <summary>Absatzformat der Fassung 5: Einzuege und Abstaende als Gleitkommazahlen ab Stelle 3, die Ausrichtung in Byte 56.</summary>
        private static void Absatz5(Blatt b, uint ix, ReadOnlySpan<byte> k)
        {
            // 57 bytes hold the six doubles at 3, 12, …, 48, the last ending before byte 56, plus
            // the alignment byte at 56.
            if (k.Length < 57)
            {
                return;
            }
            ushort absatzIx = BinaryPrimitives.ReadUInt16LittleEndian(k);
            var zeile = new XElement(VisioPaketBauer.M + "Row",
                new XAttribute("IX", Zahl(ix)));
            // Einzuege (3) und Abstaende (3)
            string[] namen = ["IndFirst", "IndLeft", "IndRight", "SpLine", "SpBefore", "SpAfter"];
            for (int i = 0; i < namen.Length; i++)
            {
                if (F64(k, 3 + i * 9) is { } wert)
                {
                    zeile.Add(Cell(namen[i], Zahl(wert)));
                }
            }
            zeile.Add(Cell("HorzAlign", Zahl(k[56])));
            // The leading 16-bit value is stored as the paragraph's character count for
            // TextMitMarken.
            b.AbsatzZeilen[ix] = (absatzIx, zeile);
        }

        /// <summary>
        /// Each value is read at 1 + 9 × i. A value that does not fit or is not finite is left out
        /// of the row, while the row itself is still added.
        /// </summary>
        private static void Zeile(Blatt b, string art, uint ix, ReadOnlySpan<byte> k, int zahlen)
        {
            // Eine Geometriezeile ohne Geometriesektion wird verworfen.
            if (b.AktuelleGeometrie is null)
            {
                return;
            }
            var zeile = new XElement(VisioPaketBauer.M + "Row",
                new XAttribute("T", art),
                new XAttribute("IX", Zahl(ix)));
            string[] namen = ["X", "Y", "A", "B", "C", "D"];
            for (int i = 0; i < zahlen; i++)
            {
                if (F64(k, 1 + i * 9) is { } wert)
                {
                    zeile.Add(Cell(namen[i], Zahl(wert)));
                }
            }
            b.AktuelleGeometrie.Add(zeile);
        }

        private void Zeichen(Blatt b, uint ix, ReadOnlySpan<byte> k)
        {
            // 26 bytes hold the size double at 18. The font is the 16-bit field at 4, and the
            // color comes from the RGB bytes 7 to 9.
            if (k.Length < 26)
            {
                return;
            }
            uint zeichenzahl = BinaryPrimitives.ReadUInt32LittleEndian(k);
            ushort schrift = BinaryPrimitives.ReadUInt16LittleEndian(k[4..]);
            var zeile = new XElement(VisioPaketBauer.M + "Row", new XAttribute("IX", Zahl(ix)));
            if (_schriften.TryGetValue(schrift, out var schriftName))
            {
                zeile.Add(Cell("Font", schriftName));
            }
            zeile.Add(Cell("Color", Hex(k[7], k[8], k[9])));
            zeile.Add(Cell("Style", Zahl(k[11] & 0x0F)));
            zeile.Add(Cell("Case", Zahl(k[12] & 0b11)));
            zeile.Add(Cell("Pos", Zahl(k[13] & 0b11)));
            if (F64Roh(k, 18) is { } punkt)
            {
                zeile.Add(Cell("Size", Zahl(punkt)));
            }
            // The strikethrough bit is read only when byte 26 exists.
            if (k.Length > 26)
            {
                zeile.Add(Cell("Strikethru", (k[26] & 0x04) != 0 ? "1" : "0"));
            }
            b.ZeichenZeilen[ix] = (zeichenzahl, zeile);
        }

        private static void Absatz(Blatt b, uint ix, ReadOnlySpan<byte> k)
        {
            // 59 bytes hold the doubles at 5 to 49 and the alignment at 58; the bullet byte at 59
            // is optional.
            if (k.Length < 59)
            {
                return;
            }
            uint absatzIx = BinaryPrimitives.ReadUInt32LittleEndian(k);
            var zeile = new XElement(VisioPaketBauer.M + "Row", new XAttribute("IX", Zahl(ix)));
            string[] namen = ["IndFirst", "IndLeft", "IndRight", "SpLine", "SpBefore", "SpAfter"];
            for (int i = 0; i < namen.Length; i++)
            {
                if (F64(k, 5 + i * 9) is { } wert)
                {
                    zeile.Add(Cell(namen[i], Zahl(wert)));
                }
            }
            zeile.Add(Cell("HorzAlign", Zahl(k[58])));
            if (k.Length > 59)
            {
                zeile.Add(Cell("Bullet", Zahl(k[59])));
            }
            b.AbsatzZeilen[ix] = (absatzIx, zeile);
        }

        /// <summary>
        /// Die Klebungen einer Linie: eine Folge von Eintraegen mit eigener Laenge; ein Eintrag mit der
        /// erkannten Formel nennt das Shape, an dem zuerst der Anfang und dann das Ende klebt.
        /// </summary>
        private static void Klebung(Blatt b, ReadOnlySpan<byte> k, int at)
        {
            // Each entry starts with its 32-bit length. A length of zero, one that does not fit,
            // or one of 2^31 or more (negative after the cast) ends the list. The first match sets
            // the begin target and the next the end target; once both are set, later matches
            // change nothing.
            while (at + 6 <= k.Length)
            {
                int laenge = (int)BinaryPrimitives.ReadUInt32LittleEndian(k[at..]);
                if (laenge <= 0 || laenge > k.Length - at)
                {
                    return;
                }
                var zelle = k.Slice(at, laenge);
                if (zelle.Length >= 20 && zelle[4] == 2 && zelle[6] == 116 &&
                    BinaryPrimitives.ReadUInt32LittleEndian(zelle[7..]) == 0x6000004E &&
                    zelle[15] == 122 && BinaryPrimitives.ReadUInt32LittleEndian(zelle[16..]) == 0x40000073)
                {
                    // The target shape id is the 32-bit value at offset 11 of a matching entry.
                    uint an = BinaryPrimitives.ReadUInt32LittleEndian(zelle[11..]);
                    if (b.AnfangKlebt == uint.MaxValue)
                    {
                        b.AnfangKlebt = an;
                    }
                    else if (b.EndeKlebt == uint.MaxValue)
                    {
                        b.EndeKlebt = an;
                    }
                }
                at += laenge;
            }
        }

        /// <summary>
        /// Writes the colors, styles, masters and pages in that order, each from the state the walk
        /// collected.
        /// </summary>
        public byte[] Baue()
        {
            var paket = new VisioPaketBauer();
            if (_farben.Count > 0)
            {
                paket.Dokumentteile.Add(new XElement(VisioPaketBauer.M + "Colors",
                    _farben.Select((farbe, i) => new XElement(VisioPaketBauer.M + "ColorEntry",
                        new XAttribute("IX", Zahl(i)), new XAttribute("RGB", farbe)))));
            }
            if (_stile.Count > 0)
            {
                // Styles are built at the master factor. XElement enumerates the Select at once,
                // so _faktor keeps this value while every style is written.
                _faktor = MasterFaktor();
                paket.Dokumentteile.Add(new XElement(VisioPaketBauer.M + "StyleSheets",
                    _stile.Select(s => Element(s, "StyleSheet", false))));
            }
            // The factor is set again for the masters, even when there are no styles; the finding
            // still appears at most once.
            _faktor = MasterFaktor(); // Master im Massstab der ersten Vordergrundseite
            foreach (var (id, sammlung) in _master)
            {
                // Each master starts with an empty media list, so only its own images go with it.
                _medien = [];
                // Master names come from name indexes in the master store. Without one the name is
                // "Master-" plus the id, for example "Master-3".
                paket.FuegeMasterHinzu(
                    new XElement(VisioPaketBauer.M + "Master",
                        new XAttribute("ID", Zahl(id)),
                        new XAttribute("NameU", _masterNamen.TryGetValue(id, out var mn) ? mn : $"Master-{id}")),
                    Baum(sammlung, Keins),
                    _medien);
            }

            int seitenzahl = 0;
            foreach (var sammlung in _seiten)
            {
                // Fallback page names count pages from 1 in reading order, background pages
                // included, so an unnamed third page becomes "Seite-3".
                seitenzahl++;
                // Jede Seite wird in ihrem eigenen Massstab geschrieben.
                _faktor = sammlung.Seitenblatt.Massstab ?? 1;
                var seite = new XElement(VisioPaketBauer.M + "Page",
                    new XAttribute("ID", Zahl(sammlung.Id)),
                    new XAttribute("NameU", _seitenNamen.TryGetValue(sammlung.Id, out var namensteil) ? namensteil : $"Seite-{seitenzahl}"));
                if (sammlung.Hintergrund)
                {
                    seite.Add(new XAttribute("Background", "1"));
                }
                seite.Add(Element(sammlung.Seitenblatt, "PageSheet", false));
                _medien = [];
                var connects = new XElement(VisioPaketBauer.M + "Connects");
                // Glue becomes Connect elements, begin before end for each shape, in shape order.
                // An empty Connects element is passed on as null.
                foreach (var eben in sammlung.Shapes)
                {
                    if (eben.AnfangKlebt != uint.MaxValue)
                    {
                        connects.Add(Verbindung(eben.Id, "BeginX", eben.AnfangKlebt));
                    }
                    if (eben.EndeKlebt != uint.MaxValue)
                    {
                        connects.Add(Verbindung(eben.Id, "EndX", eben.EndeKlebt));
                    }
                }
                paket.FuegeSeiteHinzu(seite, Baum(sammlung, Keins), connects.HasElements ? connects : null, _medien);
            }
            // Without pages the package is still built, holding styles and masters only.
            if (_seiten.Count == 0)
            {
                _bericht.Add(VsdxFindingSeverity.Warning, "VSD_KEINE_SEITE", "Die .vsd enthaelt keine lesbare Seite.");
            }
            return paket.Baue();
        }

        /// <summary>
        /// Eine Klebung als Connect des .vsdx-Paketes: vom Linienende zur Zelle <c>PinX</c> des Ziels.
        /// </summary>
        private static XElement Verbindung(uint von, string zelle, uint zu) => new(VisioPaketBauer.M + "Connect",
            new XAttribute("FromSheet", Zahl(von)),
            new XAttribute("FromCell", zelle),
            new XAttribute("ToSheet", Zahl(zu)),
            new XAttribute("ToCell", "PinX"));

        /// <summary>
        /// The first shape for each id wins. A shape whose parent is itself or unknown becomes a
        /// root, and the roots follow the z-order of the collection's sheet.
        /// </summary>
        private XElement Baum(Sammlung sammlung, uint masterZusammenhang)
        {
            var nachId = new Dictionary<uint, Blatt>();
            foreach (var eben in sammlung.Shapes)
            {
                nachId.TryAdd(eben.Id, eben);
            }
            var kinder = new Dictionary<uint, List<Blatt>>();
            var wurzeln = new List<Blatt>();
            foreach (var eben in nachId.Values)
            {
                // Shapes mit bekanntem Eltern-Shape werden dessen Kinder, die uebrigen Wurzeln.
                if (eben.Eltern != eben.Id && nachId.ContainsKey(eben.Eltern))
                {
                    if (!kinder.TryGetValue(eben.Eltern, out var liste))
                    {
                        liste = kinder[eben.Eltern] = [];
                    }
                    liste.Add(eben);
                }
                else
                {
                    wurzeln.Add(eben);
                }
            }
            // A single seen-set serves the whole tree, so each id is written once even when parent
            // links form a loop.
            var gesehen = new HashSet<uint>();
            return Shapes(Ordne(wurzeln, sammlung.Seitenblatt.Reihenfolge), kinder, gesehen, masterZusammenhang, 0);
        }

        /// <summary>
        /// Ordnet Shapes nach der erfassten Reihenfolge; nicht genannte folgen in ihrer natuerlichen
        /// Reihenfolge. Gibt es keine Reihenfolge, bleibt die natuerliche erhalten.
        /// </summary>
        private static IEnumerable<Blatt> Ordne(List<Blatt> liste, List<uint> reihenfolge)
        {
            // Example: shapes with ids 5, 7 and 9 and the order 9, 5 come out as 9, 5, 7. Unlisted
            // shapes keep their relative order after all listed ones.
            if (reihenfolge.Count == 0)
            {
                return liste;
            }
            // Die erste Nennung eines Shapes zaehlt.
            var rang = new Dictionary<uint, int>();
            for (int i = 0; i < reihenfolge.Count; i++)
            {
                rang.TryAdd(reihenfolge[i], i);
            }
            return liste
                .Select((s, i) => (Shape: s, Pos: i))
                .OrderBy(p => rang.TryGetValue(p.Shape.Id, out var r) ? r : int.MaxValue)
                .ThenBy(p => p.Pos)
                .Select(p => p.Shape);
        }

        /// <summary>
        /// Children more than 24 levels below the roots are not written.
        /// </summary>
        private XElement Shapes(IEnumerable<Blatt> liste, Dictionary<uint, List<Blatt>> kinder,
            HashSet<uint> gesehen, uint masterZusammenhang, int tiefe)
        {
            var shapes = new XElement(VisioPaketBauer.M + "Shapes");
            foreach (var b in liste)
            {
                if (!gesehen.Add(b.Id))
                {
                    continue; // Zyklus in den Eltern-Zeigern
                }
                var shape = Element(b, "Shape", true, masterZusammenhang);
                if (kinder.TryGetValue(b.Id, out var unter) && tiefe < 24)
                {
                    // A child inherits its parent's master context, unless the parent names its
                    // own master, so children inside a master instance don't repeat the Master
                    // attribute.
                    uint mitZusammenhang = b.MasterSeite != uint.MaxValue ? b.MasterSeite : masterZusammenhang;
                    shape.Add(Shapes(Ordne(unter, b.Reihenfolge), kinder, gesehen, mitZusammenhang, tiefe + 1));
                }
                shapes.Add(shape);
            }
            return shapes;
        }

        /// <summary>
        /// Attributes and children are added in a fixed order: id, shape head, style references,
        /// cells, the character and paragraph sections in row-index order, geometry sections, text
        /// and foreign data. Cells that VisioMassstab names as lengths are scaled with the current
        /// _faktor.
        /// </summary>
        private XElement Element(Blatt b, string name, bool mitShapeKopf,
            uint masterZusammenhang = Keins)
        {
            var e = new XElement(VisioPaketBauer.M + name);
            if (name != "PageSheet")
            {
                // Page sheets carry no ID attribute.
                e.Add(new XAttribute("ID", Zahl(b.Id)));
            }
            if (mitShapeKopf)
            {
                // Kind 71 becomes Group, 78 Foreign, and every other kind Shape.
                e.Add(new XAttribute("Type", b.Art == 71 ? "Group" : b.Art == 78 ? "Foreign" : "Shape"));
                // The Master attribute is left out when it equals the inherited context.
                if (b.MasterSeite != uint.MaxValue && b.MasterSeite != masterZusammenhang)
                {
                    e.Add(new XAttribute("Master", Zahl(b.MasterSeite)));
                }
                // MasterShape is written only when this shape or an ancestor names a master.
                if (b.MasterShape != uint.MaxValue && (b.MasterSeite != Keins || masterZusammenhang != Keins))
                {
                    e.Add(new XAttribute("MasterShape", Zahl(b.MasterShape)));
                }
            }
            if (b.Linienstil != uint.MaxValue)
            {
                e.Add(new XAttribute("LineStyle", Zahl(b.Linienstil)));
            }
            if (b.Fuellstil != uint.MaxValue)
            {
                e.Add(new XAttribute("FillStyle", Zahl(b.Fuellstil)));
            }
            if (b.Textstil != uint.MaxValue)
            {
                e.Add(new XAttribute("TextStyle", Zahl(b.Textstil)));
            }
            foreach (var (name2, wert) in b.Zellen)
            {
                e.Add(Cell(name2, IstLaengenZelle(name2) ? Skaliert(wert) : wert));
            }
            if (b.ZeichenZeilen.Count > 0)
            {
                e.Add(new XElement(VisioPaketBauer.M + "Section", new XAttribute("N", "Character"),
                    b.ZeichenZeilen.Values.Select(z => z.Zeile)));
            }
            if (b.AbsatzZeilen.Count > 0)
            {
                e.Add(new XElement(VisioPaketBauer.M + "Section", new XAttribute("N", "Paragraph"),
                    b.AbsatzZeilen.Values.Select(z => z.Zeile)));
            }
            foreach (var geometrie in b.Geometrien)
            {
                e.Add(SkalierteGeometrie(geometrie));
            }
            if (b.Text is not null)
            {
                e.Add(TextMitMarken(b));
            }
            if (Fremddaten(b) is { } fremd)
            {
                e.Add(fremd);
            }
            return e;
        }

        /// <summary>
        /// Fremddaten eines Shapes: die Daten als eigenes Teil des .vsdx, ForeignType nach ihrer Art.
        /// </summary>
        private XElement? Fremddaten(Blatt b)
        {
            // Only foreign shapes (kind 78) with collected bytes get a part, and the counter grows
            // by one for each such image across the whole package.
            var daten = b.FremdDaten;
            if (b.Art != 78 || daten is not { Count: > 0 })
            {
                return null;
            }
            var bytes = daten.ToArray();
            _bildZaehler++;
            string id = "rIdVsdBild" + Zahl(_bildZaehler);
            // The part name's extension comes from VsdxBildformat.Endung, based on the bytes
            // themselves.
            _medien.Add(new VisioPaketBauer.Medium(id,
                "vsdbild" + Zahl(_bildZaehler) + VsdxBildformat.Endung(bytes), bytes));
            // OLE-Objekte reisen als Object, sonst nennt die Bildbeschreibung die Art; ohne sie gilt Bitmap.
            string fremdTyp = (b.FremdOle ? 2 : b.FremdArt ?? 1) switch
            {
                0 => "MetaFile",
                1 => "Bitmap",
                2 => "Object",
                4 => "EnhMetaFile",
                var art => "Art" + Zahl(art),
            };
            // OLE data always counts as kind 2. Otherwise the kind from the image description is
            // used, and 1 when there is none. Unknown kinds become "Art" plus their number, for
            // example "Art3".
            return new XElement(VisioPaketBauer.M + "ForeignData",
                new XAttribute("ForeignType", fremdTyp),
                new XElement(VisioPaketBauer.M + "Rel", new XAttribute(VisioPaketBauer.R + "id", id)));
        }

        /// <summary>
        /// Returns true for the four foreign types, so Zelle writes nothing else for them.
        /// </summary>
        private bool Fremdzelle(Blatt b, uint typ, ReadOnlySpan<byte> k)
        {
            switch (typ)
            {
                case 152: // Bildbeschreibung: Versatz und Masse
                    Zahlen(b, k, ("ImgOffsetX", 1), ("ImgOffsetY", 10), ("ImgWidth", 19), ("ImgHeight", 28));
                    if (k.Length >= 40)
                    {
                        // The kind is read at 36 and the recognition value at 38, both 16 bits, so
                        // 40 bytes are needed.
                        int art = BinaryPrimitives.ReadUInt16LittleEndian(k[36..]);
                        ushort erkennung = BinaryPrimitives.ReadUInt16LittleEndian(k[38..]);
                        // Die Erkennung 8 steht fuer eine erweiterte Metadatei (Art 4).
                        b.FremdArt = erkennung == 8 ? 4 : art;
                    }
                    return true;
                case 12: // Metadatei-Daten
                    // Continuation chunks then append to the data started here.
                    b.FremdDaten = null; // der letzte Datenstrom gilt
                    Anhaengen(b, k);
                    return true;
                case 13: // OLE-Objektdaten
                    // The OLE chunk's own body is not stored; only continuation chunks supply its
                    // bytes.
                    b.FremdOle = true;
                    return true;
                case 31: // Fortsetzung
                    // Continuations count only for OLE data or foreign shapes; otherwise they are
                    // dropped.
                    if (b.FremdOle || b.Art == 78) // OLE-Objekte reisen ueber mehrere Chunks
                    {
                        Anhaengen(b, k);
                    }
                    return true;
                default:
                    return false;
            }
        }

        private void Anhaengen(Blatt b, ReadOnlySpan<byte> k)
        {
            // The sum is computed as long so it cannot overflow. Going over the cap discards all
            // data collected so far for this shape; the warning appears once per file.
            if ((long)(b.FremdDaten?.Count ?? 0) + k.Length > FremdDeckel)
            {
                if (!_zuGrossGemeldet)
                {
                    _bericht.Add(VsdxFindingSeverity.Warning, "VSD_BILD_ZU_GROSS",
                        $"Die Fremddaten eines Shapes einer .vsd sind groesser als {FremdDeckel >> 20} MB; sie werden nicht gelesen.");
                    _zuGrossGemeldet = true;
                }
                b.FremdDaten = null;
                return;
            }
            (b.FremdDaten ?? (b.FremdDaten = new List<byte>(k.Length))).AddRange(k);
        }

        private XElement TextMitMarken(Blatt b)
        {
            // Trailing NULs are trimmed before cleaning, and the character counts of the rows are
            // matched against the cleaned text.
            var text = Sauber(b.Text!.TrimEnd('\0'));
            if (text.Contains(Feldplatzhalter, StringComparison.Ordinal))
            {
                // Each text that contains placeholders adds one info finding.
                _bericht.Add(VsdxFindingSeverity.Info, "VSD_TEXTFELD",
                    "Ein Textfeld einer .vsd wird nicht ausgewertet; sein Platzhalter wird weggelassen.");
                text = text.Replace(Feldplatzhalter.ToString(), string.Empty, StringComparison.Ordinal);
            }
            // Marks are grouped by text position. Paragraph marks are collected before character
            // marks, so at the same position pp comes before cp.
            var marken = new SortedDictionary<int, List<XElement>>();
            Marken(b.AbsatzZeilen, "pp");
            Marken(b.ZeichenZeilen, "cp");
            var t = new XElement(VisioPaketBauer.M + "Text");
            int sicht = 0;
            // Example: "Hallo Welt" with character rows 0 (6 characters) and 1 (count 0) gives cp
            // IX 0 at 0 and cp IX 1 at 6, so the output is cp 0, "Hallo ", cp 1, "Welt".
            foreach (var (index, liste) in marken)
            {
                if (index > sicht)
                {
                    t.Add(new XText(text[sicht..index]));
                    sicht = index;
                }
                foreach (var markiert in liste)
                {
                    t.Add(markiert);
                }
            }
            if (sicht < text.Length)
            {
                t.Add(new XText(text[sicht..]));
            }
            return t;

            // Je Formatzeile eine Marke an der kumulierten Zeichenzahl; eine Zeile ohne Zeichenzahl
            // reicht bis zum Textende.
            void Marken(SortedDictionary<uint, (uint Zeichen, XElement Zeile)> zeilen, string art)
            {
                // The marks follow row-index order. A row with count 0 moves the next mark to the
                // text end. A mark beyond the text length stops the loop, while a mark exactly at
                // the end is still written.
                long zeichenmarke = 0;
                foreach (var (index, zeile) in zeilen)
                {
                    if (zeichenmarke > text.Length)
                    {
                        return;
                    }
                    var ort = (int)zeichenmarke;
                    if (!marken.TryGetValue(ort, out var liste))
                    {
                        liste = marken[ort] = [];
                    }
                    liste.Add(new XElement(VisioPaketBauer.M + art, new XAttribute("IX", Zahl(index))));
                    zeichenmarke += zeile.Zeichen == 0 ? text.Length : zeile.Zeichen;
                }
            }
        }

        /// <summary>Das Blatt, in das eine Chunkkette gerade schreibt, und die Ebene seines Chunks.</summary>
        private sealed class Zielblatt
        {
            /// <summary>
            /// Null means there is no open sheet, and Verarbeite drops the cells.
            /// </summary>
            public Blatt? Blatt { get; set; }
            /// <summary>
            /// The default of −1 ensures that a start sheet passed to Chunks is never closed by
            /// level.
            /// </summary>
            public int Ebene { get; set; } = -1;
        }
    }

    /// <summary>
    /// One sheet type serves shapes, page sheets (kind 70) and styles (kind 74). uint.MaxValue in a
    /// reference field means unset, and Element then leaves the attribute out.
    /// </summary>
    private sealed class Blatt
    {
        public uint Id { get; init; }
        public uint Art { get; init; }                // Dateiart des Datensatzes (71 Gruppe, 72 Shape, 78 Fremddaten)
        /// <summary>Art der Fremddaten aus der Bildbeschreibung: 0 Metadatei, 1 Bitmap, 2 Objekt, 4 erweiterte Metadatei.</summary>
        public int? FremdArt { get; set; }
        /// <summary>
        /// Raw foreign bytes. They stay null until data arrives and return to null when a new data
        /// chunk starts or the size cap discards them.
        /// </summary>
        public List<byte>? FremdDaten { get; set; }
        /// <summary>
        /// Set by an OLE data chunk; it makes continuation chunks count and the ForeignType become
        /// Object.
        /// </summary>
        public bool FremdOle { get; set; }
        /// <summary>
        /// NeuesShape overwrites this default with 0 when the parent field is missing.
        /// </summary>
        public uint Eltern { get; set; } = uint.MaxValue;
        public uint MasterSeite { get; set; } = uint.MaxValue;
        public uint MasterShape { get; set; } = uint.MaxValue;
        public uint Linienstil { get; set; } = uint.MaxValue;
        public uint Fuellstil { get; set; } = uint.MaxValue;
        public uint Textstil { get; set; } = uint.MaxValue;
        public Dictionary<string, string> Zellen { get; } = new(StringComparer.Ordinal);
        public List<XElement> Geometrien { get; } = [];
        public XElement? AktuelleGeometrie { get; set; }
        /// <summary>
        /// Sorted by row index, so the sections are written in index order. Zeichen is the number
        /// of characters the row covers, with 0 meaning up to the text end.
        /// </summary>
        public SortedDictionary<uint, (uint Zeichen, XElement Zeile)> ZeichenZeilen { get; } = [];
        public SortedDictionary<uint, (uint Zeichen, XElement Zeile)> AbsatzZeilen { get; } = [];
        /// <summary>
        /// Z-order ids collected from chunks of type 131; Ordne uses the first mention of each id.
        /// </summary>
        public List<uint> Reihenfolge { get; } = [];
        /// <summary>
        /// Target shape ids of the line's begin and end; uint.MaxValue means not glued.
        /// </summary>
        public uint AnfangKlebt { get; set; } = uint.MaxValue;
        public uint EndeKlebt { get; set; } = uint.MaxValue;
        /// <summary>
        /// Raw text as read; it is cleaned only when written.
        /// </summary>
        public string? Text { get; set; }
        /// <summary>Verhaeltnis aus Seiten- und Zeichnungsmassstab; es skaliert die Laengenzellen der Seite.</summary>
        public double? Massstab { get; set; }
    }

    /// <summary>
    /// A page or master: its id is the stream index, Seitenblatt collects the page cells (kind 70),
    /// and Shapes lists the shapes in reading order.
    /// </summary>
    private sealed class Sammlung
    {
        public uint Id { get; init; }
        public bool Hintergrund { get; init; }
        public Blatt Seitenblatt { get; } = new() { Art = 70 };
        public List<Blatt> Shapes { get; } = [];
    }

    /// <summary>Ein Stromzeiger: Typ, Versatz, Laenge und Format (0x02 komprimiert, die Art ab Bit 4).</summary>
    private readonly record struct Zeiger(uint Typ, uint Versatz, uint Laenge, ushort Format)
    {
        /// <summary>
        /// Example: format 0x52 is compressed with kind 5, a pointer list; 0x40 is uncompressed
        /// with kind 4.
        /// </summary>
        public bool Komprimiert => (Format & 0x02) == 0x02;
        public int Art => Format >> 4;
    }

    /// <summary>Der Kopf eines einfachen VisioDocument-Chunks (Fassungen 6 und 11 haengen Anhaengsel an).</summary>
    private readonly record struct ChunkKopf(uint Typ, uint Id, uint Liste, uint Laenge,
        int Ebene, int KopfLaenge, int Anhang);

    /// <summary>
    /// An 18-byte pointer holds the type at 0, the offset at 8, the length at 12 and the format at
    /// 16; bytes 4 to 7 are not read.
    /// </summary>
    private static Zeiger LiesZeiger(ReadOnlySpan<byte> daten, int at)
    {
        if (at < 0 || at + 18 > daten.Length)
        {
            throw new InvalidDataException("Ein Zeiger reicht ueber das Ende des Stroms.");
        }
        return new Zeiger(
            BinaryPrimitives.ReadUInt32LittleEndian(daten[at..]),
            BinaryPrimitives.ReadUInt32LittleEndian(daten[(at + 8)..]),
            BinaryPrimitives.ReadUInt32LittleEndian(daten[(at + 12)..]),
            BinaryPrimitives.ReadUInt16LittleEndian(daten[(at + 16)..]));
    }

    /// <summary>
    /// A .vsdx cell carrying its name in N and its value in V.
    /// </summary>
    private static XElement Cell(string name, string wert) =>
        new(VisioPaketBauer.M + "Cell", new XAttribute("N", name), new XAttribute("V", wert));

    /// <summary>
    /// Null when the four bytes do not lie inside the body.
    /// </summary>
    private static uint? U32(ReadOnlySpan<byte> k, int at) =>
        at < 0 || at + 4 > k.Length ? null : BinaryPrimitives.ReadUInt32LittleEndian(k[at..]);

    private static double? F64(ReadOnlySpan<byte> k, int at) => F64Roh(k, at);

    /// <summary>
    /// NaN and the infinities count as missing, so no non-finite number reaches the package.
    /// </summary>
    private static double? F64Roh(ReadOnlySpan<byte> k, int at)
    {
        if (at < 0 || at + 8 > k.Length)
        {
            return null;
        }
        double wert = BinaryPrimitives.ReadDoubleLittleEndian(k[at..]);
        return double.IsFinite(wert) ? wert : null;
    }

    private static double? Massstab(double? seite, double? zeichnung) => VisioMassstab.Faktor(seite, zeichnung);
    private static bool IstLaengenZelle(string zelle) => VisioMassstab.IstLaengenZelle(zelle);

    /// <summary>
    /// The round-trip format "R" with invariant culture always uses a decimal point and the
    /// shortest exact text, for example 0.1 gives "0.1".
    /// </summary>
    private static string Zahl(double wert) => wert.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Integer arguments (int, uint, byte) bind to this overload rather than the double one,
    /// because long is the better conversion target.
    /// </summary>
    private static string Zahl(long wert) => wert.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Two uppercase hex digits per channel: 255, 128, 0 gives "#FF8000".
    /// </summary>
    private static string Hex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";

    private static string Sauber(string text)
    {
        var s = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A valid surrogate pair is kept whole; a lone surrogate is dropped.
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                s.Append(c).Append(text[++i]);
            }
            else if (!char.IsSurrogate(c) && c != 0xFFFE && c != 0xFFFF)
            {
                // Besides 0x0B, only tab, LF and CR survive among the controls below 0x20; U+FFFE
                // and U+FFFF are dropped too.
                if (c == 0x0B)
                {
                    s.Append('\n'); // hartes Zeilenende in .vsdx als einfacher Zeilenumbruch
                }
                else if (c >= 0x20 || c is '\t' or '\n' or '\r')
                {
                    s.Append(c);
                }
            }
        }
        return s.ToString();
    }

    /// <summary>
    /// Reads up to hoechstens UTF-16 units and stops at a zero unit or when fewer than two bytes
    /// remain. Surrogates are not checked here; LiesSchrift and LiesName pass the result through
    /// Sauber.
    /// </summary>
    private static string Utf16BisNull(byte[] daten, int at, int hoechstens)
    {
        var text = new StringBuilder();
        for (int i = 0; i < hoechstens && at + 2 <= daten.Length; i++, at += 2)
        {
            char c = (char)BinaryPrimitives.ReadUInt16LittleEndian(daten.AsSpan(at));
            if (c == 0)
            {
                break;
            }
            text.Append(c);
        }
        return text.ToString();
    }
}
