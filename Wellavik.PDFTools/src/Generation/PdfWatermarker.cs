/*
 * The input is loaded first, and an unchanged copy comes back when loading fails, the trailer has
 * an Encrypt entry, the text is empty or no pages are found. The font and its runs are resolved
 * once, and the text width is measured once. Each page then gets two fresh content streams, its
 * own font objects and a copied page dictionary whose contents and resources are extended. All
 * changes are collected in one list and passed to IncrementalWriter together with the original
 * trailer. Object numbers are handed out in order from one running counter, so no two new objects
 * share a number.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;
using static AlnoTo.Pdf.Writer.IncrementalWriter;

namespace Wellavik.PDFTools.Generation;

/// <summary>Schriftgroesse, Deckkraft (0..1), Drehung in Grad und Grauwert (0..1) eines Text-Wasserzeichens.</summary>
public sealed record WatermarkOptions(double FontSize = 48, double Opacity = 0.3, double Rotation = 45, double Gray = 0.5);

/// <summary>
/// Setzt ein Text-Wasserzeichen auf jede Seite einer fertigen PDF: in Helvetica, um die
/// Seitenmitte gedreht, halbtransparent ueber dem Seiteninhalt; die Aenderung wird als Inkrement
/// angehaengt. Unlesbare oder verschluesselte Dokumente kommen unveraendert zurueck.
/// </summary>
public static class PdfWatermarker
{
    public static byte[] AddTextWatermark(ReadOnlyMemory<byte> pdf, string text, WatermarkOptions options)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(options);

        PdfLoadResult loaded = PdfDocument.Load(pdf);
        if (loaded.Status != PdfLoadStatus.Success || loaded.Document is null
            || loaded.Document.Trailer.ContainsKey("Encrypt") || text.Length == 0)
        {
            return pdf.ToArray();
        }

        PdfDocument doc = loaded.Document;
        ObjectResolver resolver = doc.Resolver;
        List<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, doc.Catalog).ToList();
        if (pages.Count == 0)
        {
            return pdf.ToArray();
        }

        ResolvedFont font = new FontLibrary().Resolve("Helvetica");
        FontResolution resolution = font.Resolve(text);
        // Measured with the standard Helvetica metrics at the chosen size; the width centres the
        // text on every page.
        double textWidth = Standard14Fonts.Measure(StandardFont.Helvetica, text, options.FontSize);
        // Degrees become radians; 45 gives about 0.785, with cos and sin both about 0.707.
        double angle = options.Rotation * Math.PI / 180;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);

        var updates = new List<PdfUpdate>();
        // The counter starts after the document's existing object numbers, and each page uses two
        // numbers for its streams plus whatever its allocator adds.
        int nextObject = PageEditing.NextObjectNumber(doc, resolver);
        foreach (PdfObjectId pageId in pages)
        {
            // Entries that do not resolve to a dictionary are skipped and get no update.
            if (resolver.GetObject(pageId) is not PdfDictionary pageDict) continue;
            (double x0, double y0, double x1, double y1) = PageEditing.MediaBox(resolver, pageDict);

            var openId = new PdfObjectId(nextObject++, 0);
            var markId = new PdfObjectId(nextObject++, 0);
            // The order matters: usage is recorded first, then the first object number is set, and
            // only then are the extra objects and the next free number read.
            FontResourceAllocator allocator = new(0);
            foreach (FontRun run in resolution.Runs)
            {
                allocator.RecordUsage(run.Font, run.Text);
            }
            allocator.SetFirstObjectNumber(nextObject);
            foreach ((PdfObjectId objectId, PdfObject pdfObject) in allocator.ExtraObjects)
            {
                updates.Add(new PdfUpdate(objectId, pdfObject));
            }
            nextObject = allocator.NextObjectNumber;

            // Die Textmitte liegt auf der Seitenmitte: der Anfang der Grundlinie wird um die halbe
            // Breite entlang der gedrehten Achse und um ein Drittel der Groesse quer dazu versetzt.
            double cx = (x0 + x1) / 2;
            double cy = (y0 + y1) / 2;
            double dx = -textWidth / 2;
            double dy = -options.FontSize / 3;
            ContentStreamBuilder c = new();
            c.SaveState();
            // "WmGs" must match the key merged into the page's ExtGState resources further down,
            // or the opacity would not apply.
            c.SetExtGState("WmGs");
            c.SetFillGray(options.Gray);
            c.BeginText();
            // Traced for a media box of 0 0 595 842, a text width of 200, size 48 and rotation 0:
            // cx=297.5, cy=421, dx=-100, dy=-16, so the baseline starts at (197.5, 405).
            c.SetTextMatrix(cos, sin, -sin, cos, cx + dx * cos - dy * sin, cy + dx * sin + dy * cos);
            foreach (FontRun run in resolution.Runs)
            {
                c.SetFont(allocator.NameFor(run.Font), options.FontSize);
                // Fonts that need glyph display are written as glyph ids, and the others as
                // WinAnsi-encoded bytes.
                if (run.Font.RequiresGlyphShow)
                {
                    c.ShowGlyphs(allocator.ResolveShownGlyphIds(run.Font, run.Text));
                }
                else
                {
                    c.ShowBytes(run.Font.EncodeWinAnsi(run.Text));
                }
            }
            c.EndText().RestoreState();
            byte[] overlay = c.ToBytes();

            // Wie bei der unsichtbaren Textschicht: "q" vor und "Q" hinter dem Seiteninhalt, damit
            // dessen Grafikzustand das Wasserzeichen nicht verschiebt.
            updates.Add(new PdfUpdate(openId, new PdfStream(new PdfDictionary(), "q\n"u8.ToArray())));
            // The closing stream first restores the state with "Q" and then draws the overlay, so
            // the watermark is painted after the page content and lies on top of it.
            byte[] closing = new byte[2 + overlay.Length];
            "Q\n"u8.CopyTo(closing);
            overlay.CopyTo(closing, 2);
            updates.Add(new PdfUpdate(markId, new PdfStream(new PdfDictionary(), closing)));

            PdfDictionary fontResources = new();
            foreach ((string key, PdfObject value) in allocator.FontResources)
            {
                fontResources[key] = value;
            }
            PdfDictionary gs = new()
            {
                ["Type"] = new PdfName("ExtGState"),
                ["ca"] = new PdfReal(options.Opacity),
                ["CA"] = new PdfReal(options.Opacity),
            };
            // The page is copied, and the copy is written under the same object id, so it replaces
            // the page in the appended update.
            PdfDictionary copy = PageEditing.Copy(pageDict);
            PageEditing.SetContents(resolver, copy,
                new[] { new PdfReference(openId.Number, 0) },
                new[] { new PdfReference(markId.Number, 0) });
            PageEditing.MergeResourceEntries(resolver, copy, "Font", fontResources);
            PageEditing.MergeResourceEntries(resolver, copy, "ExtGState", new PdfDictionary { ["WmGs"] = gs });
            updates.Add(new PdfUpdate(pageId, copy));
        }

        // When every page was skipped, the updates list is empty and a plain copy of the input is
        // returned.
        return updates.Count == 0 ? pdf.ToArray() : IncrementalWriter.AppendUpdate(pdf, updates, doc.Trailer);
    }
}
