/*
 * Adds an invisible text layer (render mode 3) over PDF pages and appends the change to the
 * original bytes as an incremental update. Add takes plain text per page, normalizes it, wraps it
 * and shrinks the font with LayoutText and Wrap, then writes it from the top-left margin through
 * BuildInvisibleOverlay. AddPositioned takes word boxes, scales them onto the MediaBox and writes
 * each word with its own text matrix and horizontal scaling through BuildPositionedOverlay. Both
 * follow the same per-page steps: resolve text into font runs, record them in a
 * FontResourceAllocator, reserve two content-stream object numbers before the allocator numbers
 * its font objects, then replace the page with a copy whose contents and font resources are
 * extended. Failed loads, encrypted or page-less documents and inputs that yield no text return an
 * unchanged byte copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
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
/// Legt eine unsichtbare Textschicht (Darstellungs-Modus 3) ueber PDF-Seiten, etwa den
/// OCR-Text gescannter Seiten, damit er durchsuchbar und extrahierbar wird.
///
/// <para>Mit <see cref="AddPositioned"/> traegt die unsichtbare Schicht die Wort-Geometrie
/// (<see cref="TextLayerPage"/>): je Wort positioniert und per horizontaler Skalierung auf
/// seine erkannte Breite gestreckt, damit eine PDF-Textsuche das Wort dort findet, wo der
/// Scan es zeigt.</para>
///
/// <para>Fuer Unicode-Text (z. B. deutsche Umlaute ausserhalb von WinAnsi) kann ein
/// TrueType-Schnitt per <c>unicodeFont</c> eingebettet werden.</para>
/// </summary>
public static class InvisibleTextLayer
{
    /// <summary>Obergrenze der Zeichen je Text: die Textschicht
    /// waere sonst unbegrenzt aufblaehbar.</summary>
    private const int MaxTextChars = 1_048_576;

    /// <summary>
    /// Fuegt je Seite (0-basierter Index) transparenten Text ein und haengt die Aenderung
    /// als Inkrement an. Der Text beginnt <paramref name="margin"/> Punkt vom oberen und linken
    /// Rand einwaerts; die Schriftgroesse wird verkleinert, bis der Text in die Seite passt.
    /// Leere/fehlende Seiten werden uebersprungen; verschluesselte Dokumente unveraendert zurueckgeben.
    /// </summary>
    /// <param name="unicodeFont">TrueType-Schnitt fuer Unicode-Text. Ohne Font:
    /// Standard-Helvetica mit WinAnsi-Zeichensatz.</param>
    public static byte[] Add(
        ReadOnlyMemory<byte> pdf,
        IReadOnlyDictionary<int, string> perPageText,
        double fontSize = 8,
        double margin = 4,
        ReadOnlyMemory<byte>? unicodeFont = null)
    {
        // Only the dictionary itself must be non-null; a null text value is treated as empty
        // below.
        ArgumentNullException.ThrowIfNull(perPageText);

        PdfLoadResult loaded = PdfDocument.Load(pdf);
        // An Encrypt entry in the trailer counts as encrypted, so the input comes back as a plain
        // copy, just as for a failed load.
        if (loaded.Status != PdfLoadStatus.Success || loaded.Document is null
            || loaded.Document.Trailer.ContainsKey("Encrypt"))
        {
            return pdf.ToArray();
        }

        PdfDocument doc = loaded.Document;
        ObjectResolver resolver = doc.Resolver;
        // Page object ids in document order; the 0-based keys of perPageText index into this list.
        List<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, doc.Catalog).ToList();
        if (pages.Count == 0)
        {
            return pdf.ToArray();
        }

        FontLibrary fontLibrary = new();
        // A null or zero-length font falls back to Helvetica with WinAnsi.
        bool unicode = unicodeFont is { Length: > 0 };
        if (unicode)
        {
            // The font is registered under the name that the Resolve call below looks up.
            fontLibrary.Add("UnicodeLayer", unicodeFont!.Value);
        }

        ResolvedFont font = unicode
            ? fontLibrary.Resolve("UnicodeLayer")
            : fontLibrary.Resolve("Helvetica");
        var updates = new List<PdfUpdate>();
        // A single counter shared by all pages: each written page uses two numbers for its content
        // streams plus whatever the allocator adds for fonts.
        int nextObject = PageEditing.NextObjectNumber(doc, resolver);
        bool wroteText = false;

        foreach ((int pageIndex, string text) in perPageText)
        {
            if (pageIndex < 0 || pageIndex >= pages.Count) continue;
            // The Unicode path keeps every character and leaves missing glyphs to font resolution,
            // while the WinAnsi path turns unencodable characters into '?'.
            string clean = unicode
                ? NormalizeWhitespace(text ?? string.Empty)
                : Sanitize(text ?? string.Empty); // WinAnsi-only hat keinen Glyphenfallback
            // Text made only of whitespace passes here but yields no lines in LayoutText and is
            // skipped further down.
            if (clean.Length == 0) continue;

            PdfDictionary? pageDict = resolver.GetObject(pages[pageIndex]) as PdfDictionary;
            if (pageDict is null) continue;

            (double x0, double y0, double x1, double y1) = PageEditing.MediaBox(resolver, pageDict);
            double pageWidth = x1 - x0;
            double pageHeight = y1 - y0;
            // A degenerate or inverted MediaBox leaves the page untouched.
            if (pageWidth <= 0 || pageHeight <= 0) continue;

            // Zeilenumbruch auf die nutzbare Breite; die Schriftgroesse schrumpft, bis die Zeilen
            // in die nutzbare Hoehe passen.
            double usableWidth = Math.Max(1, pageWidth - 2 * margin);
            // Example: an A4 MediaBox of 595 x 842 with margin 4 gives 587 x 834; Math.Max keeps
            // both at least 1 even when the margin exceeds half the page.
            double usableHeight = Math.Max(1, pageHeight - 2 * margin);
            (List<string> lines, double layoutFontSize) = LayoutText(clean, fontSize, usableWidth, usableHeight);
            if (lines.Count == 0) continue;

            // A new allocator per page, so font resources and font objects are created for each
            // page separately and are never shared between pages.
            FontResourceAllocator allocator = new(0);
            List<FontResolution> resolutions = new(lines.Count);
            foreach (string line in lines)
            {
                // Every line is resolved and every run recorded before any object number is
                // assigned, so the allocator knows all fonts and characters used on the page.
                FontResolution resolution = font.Resolve(line);
                resolutions.Add(resolution);
                foreach (FontRun run in resolution.Runs)
                {
                    allocator.RecordUsage(run.Font, run.Text);
                }
            }

            // Numbering order: with nextObject at 40, the opening stream gets 40, the closing
            // stream 41, the allocator's font objects start at 42, and the next page continues
            // from the allocator's NextObjectNumber.
            var textId = new PdfObjectId(nextObject++, 0);
            var closeId = new PdfObjectId(nextObject++, 0);
            allocator.SetFirstObjectNumber(nextObject);
            PdfDictionary fontResources = ToPdfDictionary(allocator.FontResources);
            foreach ((PdfObjectId objectId, PdfObject pdfObject) in allocator.ExtraObjects)
            {
                updates.Add(new PdfUpdate(objectId, pdfObject));
            }
            nextObject = allocator.NextObjectNumber;
            // The first baseline sits one font size below the top margin, e.g. 842 - 4 - 8 = 830;
            // the line height uses the same 1.2 factor that LayoutText assumes.
            byte[] overlay = BuildInvisibleOverlay(resolutions, allocator, layoutFontSize,
                x: x0 + margin,
                yTop: y1 - margin - layoutFontSize,
                lineHeight: layoutFontSize * 1.2);

            // A stream holding only "q" goes before the existing content and the closing stream
            // starts with "Q", so any graphics state left by the existing content is restored
            // before the overlay is drawn in page coordinates.
            updates.Add(new PdfUpdate(textId, new PdfStream(new PdfDictionary(), "q\n"u8.ToArray())));
            byte[] trimmed = new byte[2 + overlay.Length];
            "Q\n"u8.CopyTo(trimmed);
            overlay.CopyTo(trimmed, 2);
            updates.Add(new PdfUpdate(closeId, new PdfStream(new PdfDictionary(), trimmed)));

            // The page is copied and the copy is written under the same object id, which replaces
            // the page in the incremental update.
            PdfDictionary copy = PageEditing.Copy(pageDict);
            PageEditing.SetContents(resolver, copy,
                new[] { new PdfReference(textId.Number, 0) },
                new[] { new PdfReference(closeId.Number, 0) });
            // The font names created by the allocator are merged into the page's Font resources.
            PageEditing.MergeResourceEntries(resolver, copy, "Font", fontResources);
            updates.Add(new PdfUpdate(pages[pageIndex], copy));
            wroteText = true;
        }

        // If no page got text, no empty increment is appended.
        if (!wroteText)
        {
            return pdf.ToArray();
        }
        // All new objects and replaced pages from every page go out in one appended update against
        // the original trailer.
        return IncrementalWriter.AppendUpdate(pdf, updates, doc.Trailer);
    }

    /// <summary>
    /// Legt je Seite Wort fuer Wort unsichtbaren Text an die erkannte Position. Die Wort-Koordinaten
    /// beziehen sich auf <see cref="TextLayerPage.SourceWidth"/>/<see cref="TextLayerPage.SourceHeight"/>
    /// und werden auf die MediaBox skaliert; jedes Wort wird horizontal auf seine erkannte Breite
    /// gestreckt. Woerter ausserhalb von WinAnsi laufen ueber <paramref name="unicodeFont"/>, sofern
    /// vorhanden; Zeichen ohne Glyphe im Schnitt entfallen.
    /// </summary>
    /// <param name="unicodeFont">TrueType-Schnitt fuer Unicode-Woerter — ebenso wie bei
    /// <see cref="Add"/>.</param>
    public static byte[] AddPositioned(
        ReadOnlyMemory<byte> pdf,
        IReadOnlyDictionary<int, TextLayerPage> perPage,
        ReadOnlyMemory<byte>? unicodeFont = null)
    {
        // Null layers or words inside the dictionary are skipped rather than rejected.
        ArgumentNullException.ThrowIfNull(perPage);

        PdfLoadResult loaded = PdfDocument.Load(pdf);
        if (loaded.Status != PdfLoadStatus.Success || loaded.Document is null
            || loaded.Document.Trailer.ContainsKey("Encrypt"))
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

        FontLibrary fontLibrary = new();
        // Helvetica is always available; the Unicode font and its cmap exist only when a non-empty
        // font is passed.
        ResolvedFont helvetica = fontLibrary.Resolve("Helvetica");

        ResolvedFont? unicode = null;
        IReadOnlyDictionary<int, int>? cmapEntries = null;
        if (unicodeFont is { Length: > 0 })
        {
            fontLibrary.Add("UnicodeLayer", unicodeFont.Value);
            unicode = fontLibrary.Resolve("UnicodeLayer");
            // The cmap is parsed separately so that Known can drop characters that have no glyph
            // in the font.
            cmapEntries = TrueTypeFont.Parse(unicodeFont.Value.ToArray()).CmapEntries;
        }

        var updates = new List<PdfUpdate>();
        int nextObject = PageEditing.NextObjectNumber(doc, resolver);
        bool wroteText = false;

        foreach ((int pageIndex, TextLayerPage layer) in perPage)
        {
            // A page is skipped for an index out of range, a null layer, no words or a
            // non-positive source size.
            if (pageIndex < 0 || pageIndex >= pages.Count || layer is null || layer.Words.Count == 0
                || layer.SourceWidth <= 0 || layer.SourceHeight <= 0)
            {
                continue;
            }

            PdfDictionary? pageDict = resolver.GetObject(pages[pageIndex]) as PdfDictionary;
            if (pageDict is null) continue;

            (double x0, double y0, double x1, double y1) = PageEditing.MediaBox(resolver, pageDict);
            double pageWidth = x1 - x0;
            double pageHeight = y1 - y0;
            if (pageWidth <= 0 || pageHeight <= 0) continue;

            // Ein-zu-eins: der Scan-Text liegt so ueber der sichtbaren Abbildung seiner Woerter.
            double sx = pageWidth / layer.SourceWidth;
            // Separate factors per axis map source coordinates onto the MediaBox, e.g. SourceWidth
            // 2480 onto 595.28 points gives sx of about 0.24.
            double sy = pageHeight / layer.SourceHeight;

            var placed = new List<PlacedWord>(layer.Words.Count);
            foreach (TextLayerWord word in layer.Words)
            {
                if (word is null || word.Height <= 0 || word.Width <= 0) continue;

                string raw = word.Text ?? string.Empty;
                // The Unicode font is used only when one was supplied and the trimmed word cannot
                // be represented in WinAnsi; otherwise Sanitize replaces unencodable characters
                // with '?'.
                bool useUnicode = unicode is not null && !WinAnsiEncoding.IsRepresentable(raw.Trim());
                string clean = (useUnicode ? Known(raw, cmapEntries!) : Sanitize(raw)).Trim();
                if (clean.Length == 0) continue;

                // The font size is the scaled box height, clamped to 1..400 points.
                double size = Math.Clamp(word.Height * sy, 1, 400);
                double x = x0 + word.X * sx;
                // Source y grows downward from the top edge while PDF y grows upward, so the
                // baseline is the bottom of the box measured down from y1: with y1 = 842, Y = 100,
                // Height = 40 and sy = 0.24 it lands at 842 - 140 * 0.24 = 808.4.
                double baselineY = y1 - (word.Y + word.Height) * sy;

                double measured = useUnicode
                    ? unicode!.Measure(clean, size)
                    : Standard14Fonts.MeasureHelvetica(clean, size);
                if (measured <= 0) continue;

                double target = word.Width * sx;
                // Tz is a percentage: a word measuring 50 points in a 60-point box gets 100 * 60 /
                // 50 = 120, clamped to 1..1000.
                double tz = Math.Clamp(100.0 * target / measured, 1, 1000);

                // Resolution uses the same cleaned string and the same font as the measurement
                // above.
                FontResolution resolution = (useUnicode ? unicode! : helvetica).Resolve(clean);
                placed.Add(new PlacedWord(resolution, x, baselineY, size, tz));
            }
            // A page whose words were all filtered out gets no streams and no object numbers.
            if (placed.Count == 0) continue;

            var allocator = new FontResourceAllocator(0);
            foreach (PlacedWord placedWord in placed)
            {
                foreach (FontRun run in placedWord.Resolution.Runs)
                {
                    allocator.RecordUsage(run.Font, run.Text);
                }
            }
            // Same numbering order as in Add: two content-stream ids first, then the allocator's
            // objects, then the counter moves past them.
            var textId = new PdfObjectId(nextObject++, 0);
            var closeId = new PdfObjectId(nextObject++, 0);
            allocator.SetFirstObjectNumber(nextObject);
            PdfDictionary fontResources = ToPdfDictionary(allocator.FontResources);
            foreach ((PdfObjectId objectId, PdfObject pdfObject) in allocator.ExtraObjects)
            {
                updates.Add(new PdfUpdate(objectId, pdfObject));
            }
            nextObject = allocator.NextObjectNumber;
            byte[] overlay = BuildPositionedOverlay(placed, allocator);

            updates.Add(new PdfUpdate(textId, new PdfStream(new PdfDictionary(), "q\n"u8.ToArray())));
            byte[] trimmed = new byte[2 + overlay.Length];
            "Q\n"u8.CopyTo(trimmed);
            overlay.CopyTo(trimmed, 2);
            updates.Add(new PdfUpdate(closeId, new PdfStream(new PdfDictionary(), trimmed)));

            PdfDictionary copy = PageEditing.Copy(pageDict);
            PageEditing.SetContents(resolver, copy,
                new[] { new PdfReference(textId.Number, 0) },
                new[] { new PdfReference(closeId.Number, 0) });
            PageEditing.MergeResourceEntries(resolver, copy, "Font", fontResources);
            updates.Add(new PdfUpdate(pages[pageIndex], copy));
            wroteText = true;
        }

        if (!wroteText)
        {
            return pdf.ToArray();
        }
        return IncrementalWriter.AppendUpdate(pdf, updates, doc.Trailer);
    }

    // Behaelt nur Zeichen, fuer die der Unicode-Schnitt eine Glyphe hat; Leerraum wird zu
    // einem Leerzeichen.
    private static string Known(string text, IReadOnlyDictionary<int, int> cmap)
    {
        // Output is capped at MaxTextChars UTF-16 units; the loop stops once that length is
        // reached.
        var sb = new StringBuilder(Math.Min(text.Length, MaxTextChars));
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (sb.Length >= MaxTextChars)
            {
                break;
            }
            if (Rune.IsWhiteSpace(rune))
            {
                sb.Append(' ');
            }
            else if (cmap!.TryGetValue(rune.Value, out int gid) && gid != 0)
            {
                sb.Append(rune.ToString());
            }
        }
        return sb.ToString();
    }

    // Ein positioniertes Wort: eigene absolute Position (Textmatrix) und horizontale Skalierung
    // auf die erkannte Breite (Tz), damit das Wort die erkannte Breite ausfuellt.
    private sealed record PlacedWord(FontResolution Resolution, double X, double Y, double Size, double Tz);

    /// <summary>
    /// Writes all words inside a single BT/ET block; each word sets its own absolute text matrix,
    /// so positions never add up from word to word.
    /// </summary>
    private static byte[] BuildPositionedOverlay(List<PlacedWord> words, FontResourceAllocator allocator)
    {
        ContentStreamBuilder c = new ContentStreamBuilder();
        c.SaveState();
        // Render mode 3 neither fills nor strokes the glyphs, yet the text stays in the content
        // stream for search and extraction.
        c.SetTextRenderMode(TextRenderMode.Invisible);
        c.BeginText();

        foreach (PlacedWord w in words)
        {
            // Horizontal scaling stays in effect across words, so it is set again for every word.
            c.SetHorizontalScaling(w.Tz);
            // A pure translation: the glyph size comes from the font size and Tz, not from this
            // matrix.
            c.SetTextMatrix(1, 0, 0, 1, w.X, w.Y);
            foreach (FontRun run in w.Resolution.Runs)
            {
                c.SetFont(allocator.NameFor(run.Font), w.Size);
                // Fonts that need glyph display get glyph ids mapped by the allocator from the
                // usage recorded earlier; the others get WinAnsi byte codes.
                if (run.Font.RequiresGlyphShow)
                {
                    c.ShowGlyphs(allocator.ResolveShownGlyphIds(run.Font, run.Text));
                }
                else
                {
                    c.ShowBytes(run.Font.EncodeWinAnsi(run.Text));
                }
            }
        }

        c.EndText().RestoreState();
        return c.ToBytes();
    }

    // Beschraenkt den Text auf WinAnsi (CP1252): Leerraum wird zu Leerzeichen,
    // nicht darstellbare Zeichen zu '?'.
    private static string Sanitize(string text)
    {
        // Obergrenze vor der zeichenweisen Schleife: die Eingabe kann beliebig lang sein.
        int n = Math.Min(text.Length, MaxTextChars);
        // Works per UTF-16 char and cuts the input at MaxTextChars; for example, a tab becomes a
        // space, 'ü' stays and 'ł' becomes '?'.
        var sb = new StringBuilder(n);
        for (int i = 0; i < n; i++)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c))
            {
                sb.Append(' ');
            }
            else if (WinAnsiEncoding.TryEncode(c, out _))
            {
                sb.Append(c);
            }
            else
            {
                sb.Append('?');
            }
        }
        return sb.ToString();
    }

    // Fuer den Unicode-Pfad: Leerraum zu Leerzeichen vereinheitlichen und die Laenge kappen.
    private static string NormalizeWhitespace(string text)
    {
        // Nothing is replaced here; characters the font cannot show are handled by font
        // resolution.
        int n = Math.Min(text.Length, MaxTextChars);
        var sb = new StringBuilder(n);
        for (int i = 0; i < n; i++)
        {
            char c = text[i];
            sb.Append(char.IsWhiteSpace(c) ? ' ' : c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Bricht den Text auf die nutzbare Breite um und verkleinert die Schrift (bis 2 pt),
    /// bis die Zeilen in die nutzbare Hoehe passen.
    /// </summary>
    private static (List<string> Lines, double FontSize) LayoutText(
        string text,
        double fontSize,
        double usableWidth,
        double usableHeight)
    {
        // Splitting with RemoveEmptyEntries folds runs of spaces into single word breaks.
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return (new List<string>(), fontSize);
        }
        const int maxIterations = 6;
        const double minFontSize = 2;

        double size = fontSize;
        // Up to six rounds, each scaling the size by usable height over needed height: 150 lines
        // at 8 pt need 1440 points, so with 834 available the next size is 8 * 834 / 1440, about
        // 4.63, and rewrapping at that size can fit more words per line.
        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            List<string> lines = Wrap(words, size, usableWidth);
            double height = lines.Count * size * 1.2; // Zeilenabstand = 1,2 x Schriftgroesse
            // Returns once the lines fit, or at the 2 pt minimum even if they still overflow.
            if (height <= usableHeight || size <= minFontSize)
            {
                return (lines, size);
            }
            size = Math.Max(minFontSize, size * usableHeight / height);
        }

        // Nach der letzten Iteration: Umbruch mit der minimalen Schriftgroesse.
        return (Wrap(words, minFontSize, usableWidth), minFontSize);
    }

    /// <summary>
    /// Greedy wrap measured with Helvetica metrics: a word is added to the current line while the
    /// whole line still fits, and a single word wider than maxWidth gets a line of its own without
    /// being broken.
    /// </summary>
    private static List<string> Wrap(string[] words, double size, double maxWidth)
    {
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (string word in words)
        {
            if (current.Length == 0)
            {
                current.Append(word);
                continue;
            }
            if (Standard14Fonts.MeasureHelvetica(current + " " + word, size) <= maxWidth)
            {
                current.Append(' ').Append(word);
            }
            else
            {
                lines.Add(current.ToString());
                current.Clear().Append(word);
            }
        }
        // Flushes the last line, which the loop never adds itself.
        if (current.Length > 0)
        {
            lines.Add(current.ToString());
        }
        return lines;
    }

    /// <summary>
    /// Moves to the first baseline once, then steps down by lineHeight relative to the start of the
    /// previous line for each further line; the font is set again for each run at the same size.
    /// </summary>
    private static byte[] BuildInvisibleOverlay(
        List<FontResolution> lines,
        FontResourceAllocator allocator,
        double fontSize,
        double x,
        double yTop,
        double lineHeight)
    {
        ContentStreamBuilder c = new ContentStreamBuilder();
        c.SaveState();
        c.SetTextRenderMode(TextRenderMode.Invisible);
        c.BeginText();
        // Right after BeginText the text matrix is the identity, so this offset is an absolute
        // page position.
        c.MoveText(x, yTop);

        bool first = true;
        foreach (FontResolution line in lines)
        {
            if (!first)
            {
                c.MoveText(0, -lineHeight);
            }
            first = false;
            foreach (FontRun run in line.Runs)
            {
                c.SetFont(allocator.NameFor(run.Font), fontSize);
                if (run.Font.RequiresGlyphShow)
                {
                    c.ShowGlyphs(allocator.ResolveShownGlyphIds(run.Font, run.Text));
                }
                else
                {
                    c.ShowBytes(run.Font.EncodeWinAnsi(run.Text));
                }
            }
        }

        c.EndText().RestoreState();
        return c.ToBytes();
    }

    /// <summary>
    /// Copies the allocator's name-to-object entries into a PDF dictionary for the resource merge.
    /// </summary>
    private static PdfDictionary ToPdfDictionary(IReadOnlyDictionary<string, PdfObject> entries)
    {
        var d = new PdfDictionary();
        foreach ((string key, PdfObject val) in entries)
        {
            d[key] = val;
        }
        return d;
    }
}
