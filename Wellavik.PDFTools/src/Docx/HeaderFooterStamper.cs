/*
 * Draws up to six text slots, left, centre and right at the top and bottom, onto the pages of an
 * existing PDF and appends the changes as an incremental update. For each stamped page it builds a
 * content stream with the text. It wraps the existing content between a "q" stream and a stream
 * holding "Q" plus the text, adds the needed font resources to a copy of the page dictionary, and
 * records that copy under the page's own object id. New object numbers are handed out one after
 * another, starting from the document's next free number.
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

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Kopf- und Fusszeilen zum Stempeln: je drei Texte oben und unten (links, Mitte, rechts), in
/// <paramref name="Font"/> und <paramref name="FontSize"/>, mit <paramref name="Margin"/> Abstand
/// vom Seitenrand (je Seite durch die vier Randwerte ersetzbar). <c>{page}</c> wird zur
/// Seitenzahl (<paramref name="FirstPageNumber"/> auf der Seite <paramref name="PageOffset"/>,
/// davor wird nichts gestempelt), <c>{pages}</c> und <c>{total}</c> zur Zahl der Seiten;
/// <paramref name="DynamicText"/> bildet danach jeden Text je Seite (0-basiert) um.
/// </summary>
public sealed record HeaderFooterOptions(
    string? HeaderLeft,
    string? HeaderCenter,
    string? HeaderRight,
    string? FooterLeft,
    string? FooterCenter,
    string? FooterRight,
    double FontSize,
    double Margin,
    StandardFont Font = StandardFont.Helvetica,
    IReadOnlyList<double>? Color = null,
    int FirstPageNumber = 1,
    int PageOffset = 0,
    double? LeftMargin = null,
    double? RightMargin = null,
    double? TopMargin = null,
    double? BottomMargin = null,
    Func<int, string, string>? DynamicText = null);

/// <summary>
/// Stempelt Kopf- und Fusszeilen auf die Seiten einer fertigen PDF; die Aenderung wird als
/// Inkrement angehaengt. Unlesbare oder verschluesselte Dokumente kommen unveraendert zurueck.
/// </summary>
public static class HeaderFooterStamper
{
    /// <summary>
    /// The name under which the chosen standard font is registered in, and resolved from, the font
    /// library.
    /// </summary>
    private const string FontKey = "Kolumne";

    /// <summary>
    /// Returns the input unchanged when loading is not a plain Success (repaired files included),
    /// when the trailer has /Encrypt, or when no page received any text.
    /// </summary>
    public static byte[] Stamp(byte[] pdf, HeaderFooterOptions options)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(options);

        PdfLoadResult loaded = PdfDocument.Load(pdf);
        if (loaded.Status != PdfLoadStatus.Success || loaded.Document is null
            || loaded.Document.Trailer.ContainsKey("Encrypt"))
        {
            return pdf;
        }

        PdfDocument doc = loaded.Document;
        ObjectResolver resolver = doc.Resolver;
        List<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, doc.Catalog).ToList();
        var library = new FontLibrary();
        library.Add(FontKey, options.Font);
        ResolvedFont font = library.Resolve(FontKey);

        var updates = new List<PdfUpdate>();
        int nextObject = PageEditing.NextObjectNumber(doc, resolver);
        // Pages before PageOffset are left untouched; a negative offset counts as 0.
        for (int index = options.PageOffset < 0 ? 0 : options.PageOffset; index < pages.Count; index++)
        {
            PdfObjectId pageId = pages[index];
            if (resolver.GetObject(pageId) is not PdfDictionary pageDict) continue;
            (double x0, double y0, double x1, double y1) = PageEditing.MediaBox(resolver, pageDict);
            // Example: MediaBox 0 0 595 842 with Margin 36 and FontSize 10 gives left 36, right
            // 559, a header baseline of 842 - 36 - 10 = 796 and a footer baseline of 36. The
            // header baseline is lowered by the font size so the text stays below the top margin.
            double left = x0 + (options.LeftMargin ?? options.Margin);
            double right = x1 - (options.RightMargin ?? options.Margin);
            double headerBaseline = y1 - (options.TopMargin ?? options.Margin) - options.FontSize;
            double footerBaseline = y0 + (options.BottomMargin ?? options.Margin);

            var slots = new List<(string Text, double X, double Y)>();
            void Slot(string? template, int column, double baseline)
            {
                string text = Fill(template, index, pages.Count, options);
                if (text.Length == 0) return;
                double width = Standard14Fonts.Measure(options.Font, text, options.FontSize);
                // Centre example: a text 50 pt wide between 36 and 559 starts at (36 + 559 - 50) /
                // 2 = 272.5; right-aligned, it starts at 509.
                double x = column switch
                {
                    0 => left,
                    1 => (left + right - width) / 2,
                    _ => right - width,
                };
                slots.Add((text, x, baseline));
            }
            Slot(options.HeaderLeft, 0, headerBaseline);
            Slot(options.HeaderCenter, 1, headerBaseline);
            Slot(options.HeaderRight, 2, headerBaseline);
            Slot(options.FooterLeft, 0, footerBaseline);
            Slot(options.FooterCenter, 1, footerBaseline);
            Slot(options.FooterRight, 2, footerBaseline);
            // Pages without any text get no new objects.
            if (slots.Count == 0) continue;

            // The two stream numbers are taken before the font objects, whose numbering starts
            // after them through SetFirstObjectNumber.
            var openId = new PdfObjectId(nextObject++, 0);
            var markId = new PdfObjectId(nextObject++, 0);
            // A new allocator is created for each page and is fed only that page's runs.
            FontResourceAllocator allocator = new(0);
            var resolutions = slots.Select(s => (s.X, s.Y, Runs: font.Resolve(s.Text).Runs)).ToList();
            foreach (var resolution in resolutions)
            {
                foreach (FontRun run in resolution.Runs) allocator.RecordUsage(run.Font, run.Text);
            }
            allocator.SetFirstObjectNumber(nextObject);
            foreach ((PdfObjectId objectId, PdfObject pdfObject) in allocator.ExtraObjects)
            {
                updates.Add(new PdfUpdate(objectId, pdfObject));
            }
            nextObject = allocator.NextObjectNumber;

            ContentStreamBuilder c = new();
            c.SaveState();
            // Three or more values set RGB from the first three, and one or two values set gray
            // from the first. A null color becomes gray 0, and an empty list also falls back to 0.
            IReadOnlyList<double> color = options.Color ?? [0d];
            if (color.Count >= 3) c.SetFillRgb(color[0], color[1], color[2]);
            else c.SetFillGray(color.Count > 0 ? color[0] : 0d);
            foreach (var resolution in resolutions)
            {
                c.BeginText();
                c.SetTextMatrix(1, 0, 0, 1, resolution.X, resolution.Y);
                foreach (FontRun run in resolution.Runs)
                {
                    c.SetFont(allocator.NameFor(run.Font), options.FontSize);
                    // Fonts that require glyph ids are shown by glyph; the others are shown as
                    // WinAnsi bytes.
                    if (run.Font.RequiresGlyphShow) c.ShowGlyphs(allocator.ResolveShownGlyphIds(run.Font, run.Text));
                    else c.ShowBytes(run.Font.EncodeWinAnsi(run.Text));
                }
                c.EndText();
            }
            c.RestoreState();
            byte[] overlay = c.ToBytes();

            // "q" vor und "Q" hinter dem Seiteninhalt, damit dessen Grafikzustand die Zeilen nicht verschiebt.
            updates.Add(new PdfUpdate(openId, new PdfStream(new PdfDictionary(), "q\n"u8.ToArray())));
            // In the closing stream, "Q" comes first to end the wrapper around the old content, so
            // the overlay then draws in the restored state.
            byte[] closing = new byte[2 + overlay.Length];
            "Q\n"u8.CopyTo(closing);
            overlay.CopyTo(closing, 2);
            updates.Add(new PdfUpdate(markId, new PdfStream(new PdfDictionary(), closing)));

            PdfDictionary fontResources = new();
            foreach ((string key, PdfObject value) in allocator.FontResources)
            {
                fontResources[key] = value;
            }
            PdfDictionary copy = PageEditing.Copy(pageDict);
            PageEditing.SetContents(resolver, copy,
                new[] { new PdfReference(openId.Number, 0) },
                new[] { new PdfReference(markId.Number, 0) });
            PageEditing.MergeResourceEntries(resolver, copy, "Font", fontResources);
            updates.Add(new PdfUpdate(pageId, copy));
        }

        return updates.Count == 0 ? pdf : IncrementalWriter.AppendUpdate(pdf, updates, doc.Trailer);
    }

    /// <summary>
    /// The page number is FirstPageNumber + pageIndex - PageOffset: with FirstPageNumber 1 and
    /// PageOffset 2, index 2 shows 1 and index 5 shows 4. {pages} and {total} both give the full
    /// page count, offset pages included. DynamicText receives the 0-based index and the filled
    /// text, and an empty result drops the slot.
    /// </summary>
    private static string Fill(string? template, int pageIndex, int pageCount, HeaderFooterOptions options)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        string number = (options.FirstPageNumber + pageIndex - options.PageOffset).ToString(System.Globalization.CultureInfo.InvariantCulture);
        string total = pageCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string text = template
            .Replace("{page}", number, StringComparison.Ordinal)
            .Replace("{pages}", total, StringComparison.Ordinal)
            .Replace("{total}", total, StringComparison.Ordinal);
        return options.DynamicText is { } dynamic ? dynamic(pageIndex, text) : text;
    }
}
