using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace Wellavik.PDFTools.Assembly;

/// <summary>Teilt PDF-Dokumente in neue, eigenstaendige PDFs auf: an einer Seite, nach Seitenbereichen, alle n Seiten, an
/// Lesezeichen-Eckpunkten oder nach Groesse. Seitenindizes sind 0-basiert.</summary>
public static class PdfSplitter
{
    /// <summary>Ein Teilpunkt fuer <see cref="SplitByBookmarks(System.ReadOnlyMemory{byte},IReadOnlyList{BookmarkSplitPoint})"/>: Die Split-Logik
    /// braucht nur <see cref="StartPage"/>, der Titel wird im Ergebnis-Stueck mitgegeben.</summary>
    /// <param name="Title">Bezeichnung des Teilpunkts.</param>
    /// <param name="StartPage">0-basierter Startseitenindex im Quelldokument.</param>
    public readonly record struct BookmarkSplitPoint(string Title, int StartPage);

    /// <summary>Ergebnis-Stueck pro Teilpunkt aus <see cref="SplitByBookmarks(System.ReadOnlyMemory{byte},IReadOnlyList{BookmarkSplitPoint})"/>.</summary>
    /// <param name="Title">Bezeichnung dieses Stuecks (Titel des Teilpunkts, der dieses Stueck startet).</param>
    /// <param name="StartPage">0-basierter Startseitenindex im Quelldokument.</param>
    /// <param name="PageCount">Anzahl Seiten dieses Stuecks.</param>
    /// <param name="Bytes">Bytes des Ergebnisdokuments fuer dieses Stueck.</param>
    public sealed record BookmarkSplitPart(string Title, int StartPage, int PageCount, byte[] Bytes);

    /// <summary>Ein Stueck aus <see cref="SplitBySize"/>.</summary>
    /// <param name="StartPage">0-basierter Startseitenindex im Quelldokument.</param>
    /// <param name="PageCount">Anzahl Seiten dieses Stuecks.</param>
    /// <param name="Bytes">Bytes des Ergebnisdokuments fuer dieses Stueck.</param>
    /// <param name="ExceedsLimit">Die einzelne Seite ist allein schon groesser als das Limit.</param>
    public sealed record SizeSplitPart(int StartPage, int PageCount, byte[] Bytes, bool ExceedsLimit);

    /// <summary>Teilt <paramref name="document"/> an Seitenindex <paramref name="pageIndex"/> (0-basiert) in ein PDF mit den Seiten 0..pageIndex-1
    /// und ein PDF mit den Seiten pageIndex..Ende. <paramref name="pageIndex"/> muss zwischen 0 (einschliesslich) und der Seitenanzahl (einschliesslich)
    /// liegen. Jedes Ergebnis ist ein vollstaendiges, unabhaengiges PDF-Dokument.</summary>
    public static (byte[] First, byte[] Second) SplitAt(ReadOnlyMemory<byte> document, int pageIndex)
    {
        (PdfDocument Doc, IReadOnlyList<PdfObjectId> PageIds) = LoadOrThrow(document);
        // pageIndex may equal the page count, so the second result is then a document with no
        // pages; likewise pageIndex 0 gives an empty first result.
        if (pageIndex < 0 || pageIndex > PageIds.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex), pageIndex, "pageIndex muss zwischen 0 und der Seitenanzahl liegen.");
        }

        // With 5 pages and pageIndex 2, the first result gets pages 0 and 1 and the second gets
        // pages 2, 3 and 4.
        List<int> firstIndices = Enumerable.Range(0, pageIndex).ToList();
        List<int> secondIndices = Enumerable.Range(pageIndex, PageIds.Count - pageIndex).ToList();

        byte[] first = BuildFromPages(Doc, PageIds, firstIndices);
        byte[] second = BuildFromPages(Doc, PageIds, secondIndices);
        return (first, second);
    }

    /// <summary>Nur Seiten aus <paramref name="document"/>: ab Index <paramref name="startIndex"/> inklusive <paramref name="count"/> Seiten — ein neues
    /// PDF mit genau diesen Seiten. <paramref name="count"/> = 0 liefert ein Dokument ohne Seiten. Wirft bei Bereich ausserhalb 0..Seitenanzahl.</summary>
    public static byte[] ExtractPages(ReadOnlyMemory<byte> document, int startIndex, int count)
    {
        (PdfDocument Doc, IReadOnlyList<PdfObjectId> PageIds) = LoadOrThrow(document);
        // startIndex may equal the page count when count is 0, which yields a document with no
        // pages.
        ValidateRange(startIndex, count, PageIds.Count);
        List<int> indices = Enumerable.Range(startIndex, count).ToList();
        return BuildFromPages(Doc, PageIds, indices);
    }

    /// <summary>Mehrere Bereiche auf einmal: <paramref name="ranges"/> ist eine Liste aus (Startindex, Anzahl) ab 0. Jeder Bereich wird zu einem
    /// eigenen PDF mit eigenem Dokument; Reihenfolge entspricht der Eingabe.</summary>
    public static IReadOnlyList<byte[]> SplitByRanges(ReadOnlyMemory<byte> document, IReadOnlyList<(int StartIndex, int Count)> ranges)
    {
        // Every range is checked before any output is built, so one bad range throws without any
        // work done. Ranges may overlap or repeat, and each one still becomes its own document.
        ArgumentNullException.ThrowIfNull(ranges);
        (PdfDocument Doc, IReadOnlyList<PdfObjectId> PageIds) = LoadOrThrow(document);
        foreach ((int s, int c) in ranges)
        {
            ValidateRange(s, c, PageIds.Count);
        }

        List<byte[]> results = new(ranges.Count);
        foreach ((int s, int c) in ranges)
        {
            List<int> idx = Enumerable.Range(s, c).ToList();
            results.Add(BuildFromPages(Doc, PageIds, idx));
        }
        return results;
    }

    /// <summary>Feste Stuecke: bricht <paramref name="document"/> in Stuecke zu je <paramref name="n"/> Seiten — das letzte Stueck enthaelt
    /// genau die restlichen Seiten (&lt;= <paramref name="n"/>). Voraussetzung: <paramref name="n"/> &gt;= 1. Jedes Ergebnis ist ein vollstaendiges,
    /// unabhaengiges PDF-Dokument.</summary>
    public static IReadOnlyList<byte[]> SplitEveryNPages(ReadOnlyMemory<byte> document, int n)
    {
        if (n < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(n), n, "n muss mindestens 1 sein.");
        }

        (PdfDocument Doc, IReadOnlyList<PdfObjectId> PageIds) = LoadOrThrow(document);
        List<byte[]> results = new();
        // With 10 pages and n = 4, the parts hold 4, 4 and 2 pages. A document with zero pages
        // gives an empty list.
        for (int start = 0; start < PageIds.Count; start += n)
        {
            int len = Math.Min(n, PageIds.Count - start);
            List<int> idx = Enumerable.Range(start, len).ToList();
            results.Add(BuildFromPages(Doc, PageIds, idx));
        }
        return results;
    }

    /// <summary>Teilt <paramref name="document"/> an Lesezeichen-Eckpunkten (<paramref name="sections"/>): Jedes Stueck reicht von seinem Punkt
    /// bis vor den naechsten Punkt, das letzte bis Seitenende. Liegt der erste Punkt nicht auf Seite 0, beginnt Stueck 1 trotzdem bei Seite 0,
    /// damit keine Seite verloren geht. Mehrere Punkte auf derselben Seite: nur der erste nach der Sortierung zaehlt. Ist <c>sections</c> leer,
    /// kommt eine leere Liste zurueck. Die Titel werden den Stuecken im Ergebnis <see cref="BookmarkSplitPart.Title"/> mitgegeben.</summary>
    public static IReadOnlyList<BookmarkSplitPart> SplitByBookmarks(ReadOnlyMemory<byte> document, IReadOnlyList<BookmarkSplitPoint> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        (PdfDocument Doc, IReadOnlyList<PdfObjectId> PageIds) = LoadOrThrow(document);
        // The document is loaded before this check, so an unreadable PDF throws even when no
        // sections are given.
        if (sections.Count == 0)
        {
            return Array.Empty<BookmarkSplitPart>();
        }

        foreach (BookmarkSplitPoint s in sections)
        {
            // A start page must name an existing page, so any section on a document with zero
            // pages throws.
            if (s.StartPage < 0 || s.StartPage >= PageIds.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(sections), $"Die Startseite {s.StartPage} von »{s.Title}« liegt ausserhalb von " +
                    $"0..{PageIds.Count - 1}.");
            }
        }

        // OrderBy is a stable sort, so among points on the same page the one that came first in
        // the input keeps its title.
        List<BookmarkSplitPoint> ordered = sections.OrderBy(static s => s.StartPage).ToList();
        List<BookmarkSplitPoint> deduped = new();
        foreach (BookmarkSplitPoint s in ordered)
        {
            if (deduped.Count == 0 || deduped[^1].StartPage != s.StartPage)
            {
                deduped.Add(s);
            }
        }

        // Only the start page moves; the title of the first point is kept for the part that now
        // begins at page 0.
        if (deduped[0].StartPage > 0)
        {
            // Seiten vor dem ersten Punkt gehen nicht verloren: Stueck 1 beginnt bei Seite 0.
            deduped[0] = deduped[0] with { StartPage = 0 };
        }

        List<BookmarkSplitPart> results = new(deduped.Count);
        for (int i = 0; i < deduped.Count; i++)
        {
            int start = deduped[i].StartPage;
            // After deduplication the start pages strictly increase, so every part has at least
            // one page.
            int end = i + 1 < deduped.Count ? deduped[i + 1].StartPage : PageIds.Count;
            int len = end - start;
            List<int> idx = Enumerable.Range(start, len).ToList();
            results.Add(new BookmarkSplitPart(deduped[i].Title, start, len, BuildFromPages(Doc, PageIds, idx)));
        }
        return results;
    }

    private static (PdfDocument Doc, IReadOnlyList<PdfObjectId> PageIds) LoadOrThrow(ReadOnlyMemory<byte> document)
    {
        PdfLoadResult result = PdfDocument.Load(document);
        // A partially loaded document is accepted as well as a fully loaded one. Every public call
        // loads the input again.
        if ((result.Status == PdfLoadStatus.Success || result.Status == PdfLoadStatus.Repaired) && result.Document is { } doc)
        {
            IReadOnlyList<PdfObjectId> pageIds = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog);
            return (doc, pageIds);
        }

        throw new ArgumentException("unlesbares/kaputtes PDF", nameof(document));
    }

    private static void ValidateRange(int startIndex, int count, int pageCount)
    {
        // The end is exclusive, so startIndex + count may equal pageCount but may not exceed it.
        if (startIndex < 0 || count < 0 || startIndex + count > pageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(startIndex), startIndex, "Seitenbereich liegt ausserhalb des Dokuments.");
        }
    }

    /// <summary>Baut einen neuen Objektgraph fuer die angeforderten Seiten (0-basierte Indizes in <paramref name="pageIndices"/>):
    /// /Pages-Wurzel plus je eine kopierte Seite und ein Katalog. Die Seiten teilen sich beim Kopieren eine gemeinsame Memo-Map.</summary>
    private static byte[] BuildFromPages(PdfDocument source, IReadOnlyList<PdfObjectId> pageIds, IReadOnlyList<int> pageIndices)
    {
        PdfObjectStore target = new();
        // The /Pages root is reserved before any page is copied, so each copied page can refer to
        // it as its parent. Its content is only set once the kids are known.
        PdfReference pagesRoot = target.Reserve();
        // The memo is shared by all pages of one output document, so an object used by several
        // pages is copied once per output.
        Dictionary<int, PdfReference> memo = new();
        List<PdfReference> kids = new(pageIndices.Count);
        foreach (int idx in pageIndices)
        {
            kids.Add(PdfObjectGraphCopier.CopyPage(source, pageIds[idx], target, pagesRoot, memo));
        }

        target.Set(pagesRoot, new PdfDictionary
        {
            ["Type"] = new PdfName("Pages"),
            ["Kids"] = new PdfArray(kids.Cast<PdfObject>()),
            ["Count"] = new PdfInteger(kids.Count)
        });

        // The catalog is added last and is the root handed to Write.
        PdfReference catalog = target.Add(new PdfDictionary
        {
            ["Type"] = new PdfName("Catalog"),
            ["Pages"] = pagesRoot
        });
        return target.Write(catalog);
    }

    /// <summary>Zerlegt <paramref name="document"/> in Seitenreihenfolge in Stuecke, deren serialisiertes Ergebnis hoechstens
    /// <paramref name="maxBytes"/> gross ist: An das laufende Stueck wird jeweils die naechste Seite angehaengt, solange das per
    /// <see cref="ExtractPages"/> serialisierte Stueck <c>&lt;= maxBytes</c> bleibt. Ist schon eine einzelne Seite groesser als das Limit,
    /// kommt sie allein als Stueck heraus und ist als ueberschritten gekennzeichnet. Ein Dokument mit null Seiten ergibt null Stuecke.</summary>
    /// <param name="document">Quell-PDF.</param>
    /// <param name="maxBytes">Obergrenze je Stueck in Bytes (&gt; 0).</param>
    public static IReadOnlyList<SizeSplitPart> SplitBySize(ReadOnlyMemory<byte> document, long maxBytes)
    {
        // maxBytes must be at least 1.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        (_, IReadOnlyList<PdfObjectId> pageIds) = LoadOrThrow(document);
        List<SizeSplitPart> parts = new();
        if (pageIds.Count == 0)
        {
            return parts;
        }

        int start = 0;
        while (start < pageIds.Count)
        {
            int count = 1;
            // Each candidate is serialised in full because pages can share copied objects, so a
            // part's size is not the sum of its page sizes.
            byte[] best = ExtractPages(document, start, count);
            // A single page over the limit is still emitted on its own and flagged, so every pass
            // moves forward by at least one page and the loop ends.
            bool over = best.Length > maxBytes;
            if (!over)
            {
                // Growth stops at the first candidate over the limit. Example: at maxBytes 100, if
                // page 0 alone is 40 bytes, pages 0–1 are 90 and pages 0–2 are 130, the part is
                // pages 0–1 and the next part starts at page 2.
                while (start + count < pageIds.Count)
                {
                    byte[] candidate = ExtractPages(document, start, count + 1);
                    if (candidate.Length > maxBytes)
                    {
                        break;
                    }
                    best = candidate;
                    count++;
                }
            }

            parts.Add(new SizeSplitPart(start, count, best, over));
            start += count;
        }

        return parts;
    }
}
