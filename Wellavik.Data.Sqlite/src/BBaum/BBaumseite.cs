using System;
using System.Buffers.Binary;
using System.Globalization;
using Wellavik.Data.Sqlite.Datei;

namespace Wellavik.Data.Sqlite.BBaum;

/// <summary>
/// Eine Seite eines B-Baums: ihr Kopf und ihre Zellen-Zeiger, fileformat2.html 1.4.
/// </summary>
internal readonly struct BBaumseite
{
    /// <summary>
    /// Der Zellen-Zeiger <c>i</c> liegt in <c>Daten[_zeigerBeginn + 2*i]</c>,
    /// fileformat2.html 1.5; die Zellzahl steht im Kopf.
    /// </summary>
    private readonly int _zeigerBeginn;

    private readonly int _nutzbar;

    private BBaumseite(
        byte[] daten,
        uint nummer,
        Seitenart art,
        int zellenzahl,
        uint rechts,
        int zeigerBeginn,
        int nutzbar)
    {
        Daten = daten;
        Nummer = nummer;
        Art = art;
        Zellenzahl = zellenzahl;
        RechterZeiger = rechts;
        _zeigerBeginn = zeigerBeginn;
        _nutzbar = nutzbar;
    }

    /// <summary>Die Rohseite.</summary>
    internal byte[] Daten { get; }

    /// <summary>Die Seitennummer; Seite eins beginnt mit dem Kopf der Datei.</summary>
    internal uint Nummer { get; }

    /// <summary>Die Seiten­art aus dem ersten Byte des Seitenkopfs, fileformat2.html 1.5.</summary>
    internal Seitenart Art { get; }

    /// <summary>Die Zahl der Zellen dieser Seite, fileformat2.html 1.4, 1.5.</summary>
    internal int Zellenzahl { get; }

    /// <summary>Der rechte Zeiger einer Innenseite, fileformat2.html 1.4; sonst null.</summary>
    internal uint RechterZeiger { get; }

    /// <summary>Liegt eine Seite unten im Baum?</summary>
    internal bool IstBlatt => Art is Seitenart.IndexBlatt or Seitenart.TabelleBlatt;

    /// <summary>Liegt eine Seite im Baum der Tabelle?</summary>
    internal bool IstTabelle => Art is Seitenart.TabelleInnen or Seitenart.TabelleBlatt;

    /// <summary>Liest und prüft eine Seite des B-Baums.</summary>
    internal static BBaumseite Lies(Seitenleser leser, uint nummer, uint von) =>
        Aus(leser, nummer, leser.Seite(nummer, von));

    /// <summary>
    /// Deutet eine Seite nach ihrem Kopf und behält ihre Bytes.
    /// </summary>
    internal static BBaumseite Aus(Seitenleser leser, uint nummer, byte[] daten)
    {
        int nutzbar = leser.Nutzbar;
        // Page one carries the 100-byte file header first. Cell pointers still count from the
        // start of the page, so Daten is indexed by them directly.
        int o = nummer == 1 ? 100 : 0;

        Seitenart art = daten[o] switch
        {
            (byte)Seitenart.IndexInnen => Seitenart.IndexInnen,
            (byte)Seitenart.TabelleInnen => Seitenart.TabelleInnen,
            (byte)Seitenart.IndexBlatt => Seitenart.IndexBlatt,
            (byte)Seitenart.TabelleBlatt => Seitenart.TabelleBlatt,
            _ => throw Dateifehler.Korrupt(
                nummer,
                string.Create(CultureInfo.InvariantCulture, $"unbekannte Seitenart {daten[o]}.")),
        };

        bool blatt = art is Seitenart.IndexBlatt or Seitenart.TabelleBlatt;
        // Interior pages have four more header bytes, holding the right child pointer at o + 8.
        int kopf = blatt ? 8 : 12;

        int zellenzahl = BinaryPrimitives.ReadUInt16BigEndian(daten.AsSpan(o + 3));
        int zeigerBeginn = o + kopf;
        // Once the pointer array fits inside the usable area, reading pointer i stays on the page
        // for every i from 0 to Zellenzahl − 1. Callers must keep i in that range.
        if (zeigerBeginn + 2L * zellenzahl > nutzbar)
            throw Dateifehler.Korrupt(
                nummer,
                string.Create(CultureInfo.InvariantCulture, $"{zellenzahl} Zellzeiger passen nicht in die Seite."));

        uint rechts = blatt ? 0 : BinaryPrimitives.ReadUInt32BigEndian(daten.AsSpan(o + 8));
        return new BBaumseite(daten, nummer, art, zellenzahl, rechts, zeigerBeginn, nutzbar);
    }

    /// <summary>
    /// Liest die Zelle an ihrer Stelle auf ihrer Seite und berechnet sie nach
    /// fileformat2.html 1.5 und 1.6. Eine Zelle geht über ihre Seite nicht hinaus.
    /// </summary>
    internal Zelle Zelle(int i)
    {
        int zeiger = BinaryPrimitives.ReadUInt16BigEndian(
            Daten.AsSpan(_zeigerBeginn + 2 * i));
        // A cell must start after the pointer array and before the end of the usable area. Whether
        // it also ends in time is checked below.
        if (zeiger < _zeigerBeginn + 2 * Zellenzahl || zeiger >= _nutzbar)
            throw Dateifehler.Korrupt(
                Nummer,
                string.Create(CultureInfo.InvariantCulture, $"Zellzeiger {i} zeigt auf {zeiger}, ausserhalb des Zellbereichs."));

        // The span stops at the usable end, so any field that reaches beyond it fails the length
        // checks instead of reading the reserved bytes.
        var zelle = Daten.AsSpan(zeiger, _nutzbar - zeiger);
        int kopf = 0;
        uint links = 0;
        if (!IstBlatt)
        {
            if (zelle.Length < 4)
                throw ZelleZuKurz(i);
            links = BinaryPrimitives.ReadUInt32BigEndian(zelle);
            kopf = 4;
        }

        // Table interior cells hold only the child pointer and the rowid, so Gesamt, LokalBeginn
        // and LokalLaenge stay zero.
        if (Art == Seitenart.TabelleInnen)
        {
            // fileformat2.html 1.5: Schlüssel, keine Nutzlast.
            if (Varint.Lies(zelle[kopf..], out long rowid) == 0)
                throw ZelleZuKurz(i);
            return new Zelle { LinkesKind = links, Rowid = rowid };
        }

        // A zero length from Varint.Lies is treated as a cell ending too early.
        int laenge = Varint.Lies(zelle[kopf..], out long gesamt);
        if (laenge == 0)
            throw ZelleZuKurz(i);
        kopf += laenge;
        if (gesamt < 0)
            throw Dateifehler.Korrupt(
                Nummer,
                string.Create(CultureInfo.InvariantCulture, $"Zelle {i} hat eine negative Nutzlastlänge."));

        // Only table leaf cells carry a rowid, so index cells leave Rowid at zero.
        long rowid2 = 0;
        if (Art == Seitenart.TabelleBlatt)
        {
            int r = Varint.Lies(zelle[kopf..], out rowid2);
            if (r == 0)
                throw ZelleZuKurz(i);
            kopf += r;
        }

        int lokal = Nutzlastformel.Lokal(gesamt, _nutzbar, IstTabelle);
        // fileformat2.html 1.6: eine Nutzlast, die weiter als die Obergrenze reicht,
        // hat nach dem lokalen Teil noch vier Bytes, auf die Zeiger der ersten Seite des
        // Überlaufs.
        long ende = lokal + (lokal < gesamt ? 4 : 0);
        // The four pointer bytes are included in this check, so the overflow read below stays
        // inside the span.
        if (kopf + ende > zelle.Length)
            throw Dateifehler.Korrupt(
                Nummer,
                string.Create(CultureInfo.InvariantCulture, $"Zelle {i} reicht über den nutzbaren Bereich der Seite hinaus."));

        // Der Zeiger wird nur gelesen, wenn die Nutzlast überläuft.
        uint overflow = lokal < gesamt
            ? BinaryPrimitives.ReadUInt32BigEndian(zelle.Slice(kopf + lokal, 4))
            : 0;

        // LokalBeginn is an offset from the start of the page, not from the start of the cell.
        return new Zelle
        {
            LinkesKind = links,
            Rowid = rowid2,
            Gesamt = gesamt,
            LokalBeginn = zeiger + kopf,
            LokalLaenge = lokal,
            ErsteOverflowseite = overflow,
        };
    }

    private SqliteException ZelleZuKurz(int i) => Dateifehler.Korrupt(
        Nummer,
        string.Create(CultureInfo.InvariantCulture, $"Zelle {i} endet vor ihrem Kopf."));
}
