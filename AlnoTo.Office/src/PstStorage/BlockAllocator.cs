/*
 * Keeps one allocation bitmap per map page, one bit per cluster, most significant bit first.
 * Allocate hands out aligned cluster runs by first-fit search from a moving start page, and
 * appends pages when nothing fits and no Limit is set. Markiere is the only method here that flips
 * bits; it drops the page's cached longest free run and marks the page dirty, and WriteTo flushes
 * only dirty pages. Frees queued by QueueRelease take effect only in ReleasePending, so freed
 * space is not reused before that call. TryFit runs the same allocation on a copy with a Limit,
 * leaving this instance untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PstStorage;

// Belegungsverzeichnis der Seiten: Zuteilung, Freigabe und Zurückschreiben geänderter Seiten
internal sealed class BlockAllocator
{
    /// <summary>
    /// Bitmap bytes per page; loaded pages are ChecksumOffset bytes long, and index i covers the
    /// file range that starts at ComputeOffset(i).
    /// </summary>
    private readonly List<byte[]> seiten;
    private readonly List<int> laengsteLaeufe; // längster freier Lauf je Seite (-1 = unbekannt)
    private int zeiger; // vorderste Seite, ab der gesucht wird
    private readonly PageLayout seitenkarte;
    private long? grenze; // Dateiende, das nicht überschritten werden darf
    private readonly HashSet<int> geaenderteSeiten = []; // geänderte Seiten
    private readonly HashSet<int> neueSeiten = []; // neue Seiten
    private readonly List<(long Position, int Laenge)> vorgemerkt = []; // vorgemerkte Freigaben

    private BlockAllocator(PageLayout seitenkarte,
        List<byte[]> inhalt)
    {
        this.seitenkarte = seitenkarte;
        seiten = inhalt;
        // Every cache entry starts at -1, so each page's longest run is computed on first use.
        laengsteLaeufe = [.. Enumerable.Repeat(-1, inhalt.Count)];
    }

    /// <summary>
    /// Offset where the next appended page would start; WriteTo grows the stream to it.
    /// </summary>
    public long EndOffset => seitenkarte.ComputeOffset(seiten.Count);

    /// <summary>
    /// Sum of free bytes over all pages, each being MaxFileSize minus its used bytes.
    /// </summary>
    public ulong TotalLength => (ulong)seiten.Sum(FreeBytes);

    public long? Limit
    {
        get => grenze;
        set => grenze = value;
    }

    public int LastIndex => seiten.Count - 1;

    // liest die Inhalte der vorhandenen Seiten
    public static BlockAllocator LoadFromStream(PageLayout seitenkarte,
        Stream datei,
        long ende)
    {
        List<byte[]> inhalt = [];
        // One map every MaxFileSize bytes from MapAreaStart; each map that starts before ende is
        // read whole, and ReadExactly throws if the stream ends early.
        for (long position = seitenkarte.MapAreaStart;
            position < ende;
            position += seitenkarte.MaxFileSize)
        {
            byte[] seite = new byte[seitenkarte.ChecksumOffset];
            datei.Position = position;
            datei.ReadExactly(seite);
            inhalt.Add(seite);
        }

        return new BlockAllocator(seitenkarte, inhalt);
    }

    // baut ein frisches Verzeichnis mit den angegebenen belegten Bereichen
    public static BlockAllocator CreateWithReservations(PageLayout seitenkarte,
        long ende,
        IEnumerable<(long Pos, int Länge)> belegt)
    {
        List<byte[]> inhalt = [];
        // Adds free pages until the next one would start at or past ende.
        while (seitenkarte.ComputeOffset(inhalt.Count) < ende)
            inhalt.Add(BlockIo.CreateFreePage(seitenkarte, inhalt.Count));

        BlockAllocator verzeichnis = new(seitenkarte, inhalt);
        foreach ((long pos, int länge) in belegt)
            verzeichnis.Markiere(pos, länge, belegt: true);

        // Every page is marked dirty so the first WriteTo writes the whole map, not only pages
        // touched by reservations.
        for (int anzahl = 0; anzahl < inhalt.Count; anzahl++)
            verzeichnis.geaenderteSeiten.Add(anzahl);

        return verzeichnis;
    }

    // Cluster-Zuteilung, bei Bedarf mit einer neuen Seite am Dateiende
    public long Allocate(int size, int ausrichtung)
    {
        // Size rounds up to whole clusters and the alignment becomes a step in clusters:
        // RowCapacity 64, size 100 and alignment 512 give 2 clusters starting on every 8th
        // cluster.
        int clustergröße = seitenkarte.RowCapacity;
        int clusteranzahl = (size + clustergröße - 1) / clustergröße;
        int schritt = ausrichtung / clustergröße;

        for (int index = zeiger; index < seiten.Count; ++index)
        {
            // Pages are in file order, so once a page's start plus size passes Limit no later page
            // can fit either.
            if (Limit is { } am && seitenkarte.ComputeOffset(index) + size > am)
                break;

            // The cached longest run is a cheap filter; only pages with a long enough run get the
            // aligned search.
            long gefunden =
                LaengsterFreierLauf(index) >= clusteranzahl
                ? SucheLauf(seiten[index], clusteranzahl, schritt, clustergröße)
                : -1;
            if (gefunden >= 0 &&
                !(Limit is { } max &&
                  seitenkarte.ComputeOffset(index) + gefunden + size > max))
            {
                long neu = seitenkarte.ComputeOffset(index) + gefunden;
                Markiere(neu, size, belegt: true);
                return neu;
            }

            // Only the front page can move zeiger, and only when fully used, so later searches
            // skip it.
            if (index == zeiger && BlockIo.UsedBytes(seitenkarte, seiten[index]) == seitenkarte.MaxFileSize) ++zeiger;
        }

        // With a Limit, running out is a failure rather than growth; TryFit relies on this
        // exception.
        if (Limit is not null) throw new InvalidOperationException(Localization.StringTable.GetString586());
        int seitenzahl = seiten.Count;
        if (seitenzahl >= seitenkarte.AllocationSpan) throw new InvalidOperationException(Localization.StringTable.GetString587());

        // A page appended here is both new and dirty.
        seiten.Add(BlockIo.CreateFreePage(seitenkarte, seitenzahl));
        laengsteLaeufe.Add(-1);
        neueSeiten.Add(seitenzahl);
        geaenderteSeiten.Add(seitenzahl);
        long lage = SucheLauf(
            seiten[seitenzahl],
            clusteranzahl,
            schritt,
            clustergröße);
        long position = seitenkarte.ComputeOffset(seitenzahl) + lage;
        Markiere(position, size, belegt: true);
        return position;
    }

    // prüft an einer Kopie, ob alle Größen bis zum angegebenen Ende Platz finden
    public bool TryFit(
        long ende,
        IEnumerable<(int Groesse, int Ausrichtung)> groessen)
    {
        // Copies every bitmap, so probe allocations leave this instance's pages, cache, pointer
        // and dirty sets unchanged.
        BlockAllocator probe = new(
            seitenkarte,
            [.. seiten.Select(seite => seite.ToArray())]);
        probe.Limit = ende;
        probe.zeiger = zeiger;

        try
        {
            // Largest sizes go first; any InvalidOperationException from Allocate, whether from
            // Limit or the page cap, counts as no fit, and an empty list fits.
            foreach ((int groesse, int ausrichtung) in groessen
                .OrderByDescending(eintrag => eintrag.Groesse))
            {
                probe.Allocate(groesse, ausrichtung);
            }

            return true;
        } catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Free bytes of the first anzahl pages; a larger count just takes all pages.
    /// </summary>
    public long SumLengthOfFirst(int anzahl) =>
        seiten.Take(anzahl).Sum(FreierPlatz);

    /// <summary>
    /// Used bytes of the page minus one PageSize for each special page CountSpecialPages reports at
    /// that index.
    /// </summary>
    public long OffsetOf(int index)
        => BlockIo.UsedBytes(seitenkarte, seiten[index]) - seitenkarte.CountSpecialPages(index) * seitenkarte.PageSize;

    public void RemoveLastBlock()
    {
        int index = seiten.Count - 1;
        // Page 0 is never removed.
        if (index == 0)
            throw new InvalidOperationException(Localization.StringTable.GetString588());

        seiten.RemoveAt(index);
        laengsteLaeufe.RemoveAt(index);
        geaenderteSeiten.Remove(index);
        neueSeiten.Remove(index);
        // Keeps zeiger within the remaining pages; WriteTo does not shrink the stream, so the
        // dropped page's bytes stay in the file.
        zeiger = Math.Min(zeiger, index - 1);
    }

    // merkt eine Freigabe vor, die erst mit ReleasePending wirksam wird
    public void QueueRelease(long pos, int länge)
        => vorgemerkt.Add((pos, länge));

    // gibt alle vorgemerkten Bereiche frei
    public void ReleasePending()
    {
        // Each freed range pulls zeiger back to its page so Allocate searches there again: a range
        // at MapAreaStart + 3 × MaxFileSize + 10 moves zeiger to 3 if it was larger.
        foreach ((long pos, int länge) in vorgemerkt)
        {
            Markiere(pos, länge, belegt: false);
            zeiger = Math.Min(zeiger, (int)((pos - seitenkarte.MapAreaStart) / seitenkarte.MaxFileSize));
        }

        vorgemerkt.Clear();
    }

    // schreibt die geänderten Seiten zurück (alle, wenn alle gesetzt ist)
    public void WriteTo(Stream datei, bool alle = false)
    {
        // The stream grows to cover every page before writing; it is never shrunk here.
        if (datei.Length < EndOffset) datei.SetLength(EndOffset);
        for (int index = 0; index < seiten.Count; ++index)
            if (alle || geaenderteSeiten.Contains(index))
            {
                BlockIo.WritePage(
                    seitenkarte,
                    datei,
                    index,
                    seiten[index],
                    neueSeiten.Contains(index));
            }

        // Cleared so the next WriteTo writes only pages changed after this one.
        geaenderteSeiten.Clear();
        neueSeiten.Clear();
    }

    // sucht einen freien Lauf der gewünschten Länge, Schrittweite in Clustern
    private static long SucheLauf(
        byte[] seite,
        int laenge,
        int schritt,
        int clustergroesse)
    {
        int bits = seite.Length * 8;
        // Candidate starts are always multiples of schritt, since both increments below are.
        for (int bitNummer = 0; bitNummer + laenge <= bits; bitNummer += schritt)
            if ((seite[bitNummer / 8] & (0x80 >> (bitNummer % 8))) == 0)
            {
                int frei = 0;
                while (frei < laenge &&
                    (seite[(bitNummer + frei) / 8] & (0x80 >> ((bitNummer + frei) % 8))) == 0)
                {
                    frei++;
                }

                if (frei == laenge)
                    return (long)bitNummer * clustergroesse;

                // Skips aligned starts already covered by the free bits counted: with step 8 and
                // 10 free bits before a used one, the start moves 8 here and 8 more in the loop,
                // to bit 16.
                bitNummer += frei / schritt * schritt;
            }

        return -1;
    }

    private void Markiere(long position, int laenge, bool belegt)
    {
        // The page is chosen from the start position only, and MarkRange gets the offset relative
        // to that page.
        int index = (int)((position - seitenkarte.MapAreaStart) / seitenkarte.MaxFileSize);
        BlockIo.MarkRange(
            seitenkarte,
            seiten[index],
            position - seitenkarte.ComputeOffset(index),
            laenge,
            belegt);
        // Dropping the cache forces LaengsterFreierLauf to rescan this page.
        laengsteLaeufe[index] = -1;
        geaenderteSeiten.Add(index);
    }

    // längster freier Lauf der Seite (Cluster)
    private int LaengsterFreierLauf(int index)
    {
        if (laengsteLaeufe[index] >= 0) return laengsteLaeufe[index];

        byte[] seite = seiten[index];
        int spitze = 0;
        int lauf = 0;
        // Longest run of zero bits, reset at every set bit; the value is cached until Markiere
        // changes the page.
        for (int bit = 0; bit < seite.Length * 8; bit++)
        {
            lauf = (seite[bit / 8] & (0x80 >> (bit % 8))) == 0 ? lauf + 1 : 0;
            spitze = Math.Max(
                spitze,
                lauf);
        }

        return laengsteLaeufe[index] = spitze;
    }

    private long FreeBytes(byte[] seite) =>
        seitenkarte.MaxFileSize - BlockIo.UsedBytes(seitenkarte, seite);
    /// <summary>
    /// Same computation as FreeBytes, used by SumLengthOfFirst.
    /// </summary>
    private long FreierPlatz(byte[] seite) =>
        seitenkarte.MaxFileSize - BlockIo.UsedBytes(seitenkarte, seite);
}
